// Example of the auto-update library: check the update server, then download over https, verify
// the sha-256 and the publisher's signature, extract, and hand over to Updater beside this program.
//   WpfAutoUpdater.Example <updateServerUrl> <publisherKeySpki>
using WpfAutoUpdater;

var current = AutoUpdaterService.GetCurrentVersion();
// Every run leaves a line beside the program, so a relaunch by Updater can be seen.
File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "example.log"),
    $"{DateTime.Now:O} v{current} {string.Join(' ', args)}{Environment.NewLine}");
Console.WriteLine($"WpfAutoUpdater example, version {current}");
if (args.Length < 2)
{
    Console.WriteLine("usage: WpfAutoUpdater.Example <updateServerUrl> <publisherKeySpki>");
    return 2;
}

var service = new AutoUpdaterService(args[0], "WpfAutoUpdater.Example", args[1]);
var update = await service.CheckForUpdateAsync(current);
if (update is null)
{
    Console.WriteLine("No update.");
    return 0;
}
Console.WriteLine($"Update {update.Version} found: {update.Changelog}");
try
{
    // Returns only when Updater was not started; otherwise this process exits for it.
    if (!await service.DownloadVerifyApplyAsync(update, new PercentPrinter(), CancellationToken.None, mayPrompt: false))
    {
        Console.WriteLine("Not applied: the app folder cannot be written.");
        return 3;
    }
    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine("Update refused: " + e.Message);
    return 1;
}

sealed class PercentPrinter : IProgress<int>
{
    private int _last = -2;

    public void Report(int value)
    {
        if (value == _last) return;
        _last = value;
        Console.WriteLine(value < 0 ? "downloading…" : $"downloaded {value}%");
    }
}
