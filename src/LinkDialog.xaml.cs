/*
 * Lets the user choose one entry from a list the caller fills through the public collection; after
 * a true dialog result, filename holds the chosen item's FullPath.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace BraneRen
{
    /// <summary>
    /// Simple Dialog for selection of filename
    /// </summary>
    public partial class LinkDialog : Window
    {
        public String filename;
        public ObservableCollection<FileSystemObject> listBox_Choices_ItemsSource;
        public LinkDialog()
        {
            InitializeComponent();

            listBox_Choices_ItemsSource = new ObservableCollection<FileSystemObject>();
            // Items added to the collection later show up in the list without further code.
            listBox_Choices.ItemsSource = listBox_Choices_ItemsSource;
        }

        private void button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void button_Select_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            // With no selection the result is still true, but filename stays unchanged, which is
            // null for a new dialog.
            if(listBox_Choices.SelectedIndex != -1)
            {
                FileSystemObject curItem = listBox_Choices.SelectedItem as FileSystemObject;
                filename = curItem.FullPath;
            }
        }
    }
}
