using System.Windows;
using Ellenex.IolinkAnalyzer.Gui;

namespace Ellenex.IolinkAnalyzer
{
    /// <summary>
    /// Shows the splash screen while the application logic and the main window are created. The
    /// logic's threads are foreground threads, so closing the main window quits the logic.
    /// </summary>
    internal partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            MySplashScreen splash = new MySplashScreen();
            splash.Show();

            AnalyzerAppLogic appLogic = new AnalyzerAppLogic();
            Window mainWindow = new IolinkAnalyzer.MainWindow { DataContext = appLogic };
            mainWindow.Closed += (sender, args) => appLogic.Quit();
            MainWindow = mainWindow;
            mainWindow.Show();

            splash.Close();
        }
    }
}
