using System.Windows;
using Melromex.Shared.Updating;
using WpfAutoUpdater;

namespace Melromex.Controller;

/// <summary>"Check for updates": asks the update server, and on a yes hands over to Updater.</summary>
public static class UpdateService
{
    public const string Product = "Melromex.Controller";
    /// <summary>
    /// Set and cleared on the UI thread; a second click while a check runs returns at once.
    /// </summary>
    private static bool _checking;

    /// <summary>
    /// Async void, since it is fired from a menu; every exception is caught below because nothing
    /// awaits it.
    /// </summary>
    public static async void CheckNow()
    {
        if (_checking) return;
        _checking = true;
        var owner = Application.Current.MainWindow;
        try
        {
            // Falls back to the saved settings when the main window is not the controller's.
            var settings = (owner as MainWindow)?.State.Settings ?? ControllerSettings.Load();
            AutoUpdaterService.ProductDisplayName = "Melromex Controller";
            // The public key the downloaded package is verified against.
            var service = new AutoUpdaterService(settings.UpdateBase, Product, ProductSigning.PublicKeySpki);
            var update = await service.CheckForUpdateAsync(AutoUpdaterService.GetCurrentVersion());
            if (update is null)
            {
                MessageBox.Show(owner, "You have the latest version.", "Melromex", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var ask = $"Version {update.Version} is available.\n\n{update.Changelog}\n\nInstall it now? The controller closes and starts again.";
            if (MessageBox.Show(owner, ask, "Melromex", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            var handedOver = await service.DownloadVerifyApplyAsync(update, new Progress<int>(), CancellationToken.None,
                mayPrompt: true, gracefulShutdown: () => Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown()));
            if (!handedOver)
                MessageBox.Show(owner, "The update was not installed: the program folder cannot be written from here.",
                    "Melromex", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception e)
        {
            ControllerLog.Append("update", e.Message);
            MessageBox.Show(owner, "The update failed: " + e.Message, "Melromex", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { _checking = false; }
    }
}
