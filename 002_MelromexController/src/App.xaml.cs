using System.IO;
using System.Windows;
using Melromex.Shared.Updating;
using Melromex.Ui.Wpf;

namespace Melromex.Controller;

/// <summary>The start: settings, theme, leftover update staging, then the main window.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var settings = ControllerSettings.Load();
        Theme.Apply(settings.Theme);
        UpdateStaging.CleanStale(Path.GetTempPath(), DateTime.UtcNow);
        // Closing the main window ends the program (ShutdownMode in App.xaml).
        MainWindow = new MainWindow(settings);
        MainWindow.Show();
    }
}
