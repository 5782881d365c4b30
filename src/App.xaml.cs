/*
 * Shows the splash window at startup; the splash window then initializes the app and opens the
 * main window.
 */
using System.Windows;

namespace PersonalFinanceManager;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Show elegant splash screen first
        var splash = new SplashScreenWindow();
        splash.Show();
    }
}
