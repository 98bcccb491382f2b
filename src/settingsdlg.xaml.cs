/*
 * A settings window with one option, Warnings, mapped onto a checkbox; the caller sets it before
 * showing the window and reads it back after the finished button closes it.
 */
using System.Windows;
using System.Windows.Controls;

namespace BraneRen
{
    /// <summary>
    /// Interaction logic for settingsdlg.xaml
    /// </summary>
    public partial class SettingsDlg : Window
    {
        public bool Warnings
        {
            get
            {
                // IsChecked is nullable, so an indeterminate (null) state reads as false.
                if (cb_Warnings.IsChecked == true)
                    return true;
                else
                    return false;
            }
            set
            {
                cb_Warnings.IsChecked = value;
            }
        }

        public SettingsDlg()
        {
            InitializeComponent();
        }

        private void btn_Finished_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
