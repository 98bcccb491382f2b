/*
 * A plain about window whose only behaviour is closing itself when its close button is clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace BraneRen
{
    /// <summary>
    /// Interaction logic for aboutdlg.xaml
    /// </summary>
    public partial class AboutDlg : Window
    {
        public AboutDlg()
        {
            InitializeComponent();
        }

        private void button_Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
