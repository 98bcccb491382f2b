/*
 * A modal prompt that reports the user's choice through DialogResult: activate sets true and
 * cancel sets false, so ShowDialog returns that value to the caller.
 */
using System.Windows;
using System.Windows.Controls;

namespace BraneRen
{
    /// <summary>
    /// Interaction logic for KeyWindow.xaml
    /// </summary>
    public partial class KeyWindow : Window
    {
        public int state;

        public KeyWindow()
        {
            InitializeComponent();
        }

        private void btn_activate_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult works only when the window was opened with ShowDialog.
            this.DialogResult = true;
            this.Close();
        }

        private void btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
