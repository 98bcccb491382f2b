/*
 * Builds and shows the main window at startup, calling its resetKey first when the program is
 * launched with exactly one argument equal to reset.
 */
using System;
using System.Windows;

namespace BraneRen
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            MainWindow mainWindow = new MainWindow();

            if (e.Args.Length == 1 && e.Args[0].Equals("reset"))
            {
                mainWindow.resetKey();
            }
            mainWindow.Show();
        }
    }
}
