/*
 * A status window whose owner pushes text and progress values in through two write-only
 * properties; its cancel button only closes the window.
 */
using System.Windows;
using System.Windows.Controls;

namespace BraneRen
{
    /// <summary>
    /// Simple dialog with a button, a status label and a progressbar
    /// </summary>
    public partial class FileStatusDialog : Window
    {
        public string StatusText
        {
            set
            {
                label_Status.Content = value;
            }
        }

        public int ProgressBarUpdate
        {
            set
            {
                // The value goes straight to the bar, so its range is set by the bar's Minimum and
                // Maximum.
                ProgressBar_status.Value = value;
            }
        }
        public FileStatusDialog()
        {
            InitializeComponent();
        }
        private void button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
