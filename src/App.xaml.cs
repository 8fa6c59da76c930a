using System.Windows;
using SpeedTest.Models;
using SpeedTest.Services;

namespace SpeedTest;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        SplashScreenHost.Show();
        var settings = AppSettings.Load();
        // The view model's constructor reads IsDarkTheme, so the saved theme is applied first.
        ThemeService.Instance.Initialize(settings.Theme);
        MainWindow = new MainWindow();
        MainWindow.Show();
        SplashScreenHost.Close();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ThemeService.Instance.Dispose();
        base.OnExit(e);
    }
}
