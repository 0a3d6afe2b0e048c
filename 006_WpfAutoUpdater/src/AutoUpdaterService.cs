using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace WpfAutoUpdater
{
    public record UpdateInfo(
        string Version,
        string Changelog,
        string DownloadUrl,
        string Checksum,
        bool Mandatory
    );

    /// <summary>
    /// Auto-updater service for WPF applications.
    /// Handles update checking, downloading, and applying updates.
    /// </summary>
    public class AutoUpdaterService
    {
        /// <summary>
        /// Shared HttpClient instance for all update operations.
        /// Using Lazy&lt;T&gt; for thread-safe lazy initialization.
        /// </summary>
        private static readonly Lazy<HttpClient> _httpClient = new(() => new HttpClient { Timeout = TimeSpan.FromMinutes(30) });

        /// <summary>
        /// Stable per-install device id, created once and persisted under %LOCALAPPDATA%\Welroria.
        /// Resolved lazily, once per process.
        /// </summary>
        private static readonly Lazy<string> _deviceId = new(ResolveDeviceId);

        private readonly string _apiBaseUrl;
        private readonly string _product;
        private readonly string? _publisherKey;

        /// <summary>
        /// Stable per-install device id.
        /// </summary>
        public static string DeviceId => _deviceId.Value;

        /// <summary>
        /// Display name passed to Updater.exe. Set by the host app at startup; defaults to the
        /// running exe's name when never set.
        /// </summary>
        public static string ProductDisplayName { get; set; }
            = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "Aplikasi");

        /// <summary>
        /// Returns the id stored in the device-id file, creating it on first use. Any failure to
        /// read, create or write that file falls back to a hash of the machine name and app folder,
        /// so a value is always returned.
        /// </summary>
        private static string ResolveDeviceId()
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welroria");
                var file = Path.Combine(dir, "device-id");
                if (File.Exists(file))
                {
                    var existing = File.ReadAllText(file).Trim();
                    if (existing.Length > 0) return existing;
                }
                Directory.CreateDirectory(dir);
                // 128-bit random id, stable for this install forever after the first launch.
                var fresh = Guid.NewGuid().ToString("N");
                File.WriteAllText(file, fresh);
                // The file is read back after writing so that an id which did not survive the
                // write is not reported; a mismatch falls back to the derived id instead.
                var reread = File.ReadAllText(file).Trim();
                return reread == fresh ? reread : DerivedDeviceId();
            }
            catch
            {
                return DerivedDeviceId();
            }
        }

        /// <summary>
        /// Example: SHA-256 gives 32 bytes, shown as 64 hex digits; the first 24 digits (96 bits)
        /// are lowercased and prefixed with "m", giving 25 characters. The result changes if the
        /// machine is renamed or the app folder moves.
        /// </summary>
        private static string DerivedDeviceId()
        {
            // Last-resort fingerprint when the id file can't be used.
            try
            {
                var basis = Environment.MachineName + "|" + AppContext.BaseDirectory;
                var hash = SHA256.HashData(Encoding.UTF8.GetBytes(basis));
                return "m" + Convert.ToHexString(hash).Substring(0, 24).ToLowerInvariant();
            }
            catch { return ""; }
        }

        public AutoUpdaterService(string apiBaseUrl, string product, string? publisherPublicKeySpki = null)
        {
            _apiBaseUrl = apiBaseUrl.TrimEnd('/');
            _product = product;
            _publisherKey = string.IsNullOrWhiteSpace(publisherPublicKeySpki) ? null : publisherPublicKeySpki;
        }

        /// <summary>
        /// True when a publisher public key was configured; the manifest signature is then
        /// verified before an update is applied.
        /// </summary>
        public bool RequiresSignature => _publisherKey != null;

        /// <summary>
        /// End-to-end update: download (progress 0-100), verify SHA-256, extract, verify the
        /// manifest signature and remove the manifest files (when a publisher key is configured),
        /// then apply. Returns true only when the app is shutting down and Updater.exe takes over.
        /// </summary>
        public async Task<bool> DownloadVerifyApplyAsync(
            UpdateInfo update,
            IProgress<int> progress,
            CancellationToken ct,
            bool mayPrompt,
            Action? gracefulShutdown = null)
        {
            // A null progress sink is replaced with one that ignores reports, because
            // DownloadUpdateAsync calls Report without checking for null.
            var zipPath = await DownloadUpdateAsync(update, progress ?? new Progress<int>(_ => { }), ct);
            // The hash is checked before extraction, so a package that fails the check is never
            // unpacked.
            VerifyChecksum(zipPath, update.Checksum);

            var stagingDir = ExtractUpdate(zipPath);

            if (_publisherKey != null)
            {
                // Verification runs on the extracted files, before the manifest files are deleted
                // and before anything is copied into the app folder. The manifest files are
                // removed only after it returns.
                SignatureVerifier.Verify(stagingDir, _publisherKey);

                foreach (var name in new[] { SignatureVerifier.ManifestName, SignatureVerifier.SignatureName })
                {
                    try { File.Delete(Path.Combine(stagingDir, name)); }
                    catch { /* best effort */ }
                }
            }

            // Reached only after every check above has passed; each check aborts by throwing
            // before this line.
            return ApplyAndRestart(stagingDir, gracefulShutdown, mayPrompt);
        }

        public static string GetCurrentVersion()
        {
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var attr = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            if (attr?.InformationalVersion is { Length: > 0 } iv)
            {
                // Build metadata after '+' is removed, so "1.2.3+abc" is reported as "1.2.3".
                var plus = iv.IndexOf('+');
                return plus >= 0 ? iv.Substring(0, plus) : iv;
            }

            var v = assembly.GetName().Version;
            return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }

        /// <summary>
        /// Check the update server for a newer version, identifying this device via request headers.
        /// Returns null when no base URL is set, no update is available, or on any error.
        /// </summary>
        public async Task<UpdateInfo?> CheckForUpdateAsync(string currentVersion, string os = "win")
        {
            if (string.IsNullOrEmpty(_apiBaseUrl)) return null;

            try
            {
                var url = $"{_apiBaseUrl}/api/update/check?" +
                    $"product={Uri.EscapeDataString(_product)}&" +
                    $"version={Uri.EscapeDataString(currentVersion)}&" +
                    $"os={Uri.EscapeDataString(os)}";

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                var deviceId = DeviceId;
                // An empty id is possible only when both the file and the hash fallback failed;
                // the device headers are then left out.
                if (!string.IsNullOrEmpty(deviceId))
                {
                    request.Headers.TryAddWithoutValidation("X-Device-Id", deviceId);
                    request.Headers.TryAddWithoutValidation("X-Device-Name", Environment.MachineName);
                }

                using var response = await _httpClient.Value.SendAsync(request);
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync();
                var data = JObject.Parse(json);

                // A missing or false hasUpdate counts as no update.
                if (!(data["hasUpdate"]?.Value<bool>() ?? false)) return null;

                var version = data["version"]?.Value<string>() ?? "";
                var downloadUrl = data["downloadUrl"]?.Value<string>() ?? "";
                var checksum = data["checksum"]?.Value<string>();

                // Fail closed: never offer an update without a download target and a valid hash.
                if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(downloadUrl) || !IsSha256Hex(checksum))
                    return null;

                return new UpdateInfo(
                    version,
                    data["changelog"]?.Value<string>()!,
                    downloadUrl,
                    checksum!,
                    data["mandatory"]?.Value<bool>() ?? false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Download update package from server.
        /// </summary>
        public async Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<int> progress, CancellationToken ct)
        {
            // A relative URL is appended to the base URL, which had its trailing slash trimmed in
            // the constructor, so the server is expected to return paths that start with '/'.
            var downloadUrl = update.DownloadUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? update.DownloadUrl
                : _apiBaseUrl + update.DownloadUrl;
            // Refuse any plaintext update channel, even if the server returns an http:// URL.
            if (!string.Equals(new Uri(downloadUrl).Scheme, "https", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Refusing to download an update over a non-HTTPS channel.");
            // The name is fixed for each product and version, so a second download of the same
            // version overwrites the earlier file (FileMode.Create).
            var fileName = $"{_product}-{update.Version}.zip";
            var targetPath = Path.Combine(Path.GetTempPath(), fileName);

            using var response = await _httpClient.Value.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            var totalBytes = response.Content.Headers.ContentLength ?? -1;
            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            await using var fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);

            var buffer = new byte[8192];
            long totalRead = 0;
            int bytesRead;

            while ((bytesRead = await stream.ReadAsync(buffer, ct)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                totalRead += bytesRead;

                // When the server sends no Content-Length, the value -1 is reported instead of a
                // percentage. Example: 4,096 of 8,192 bytes reports 50.
                if (totalBytes > 0)
                    progress.Report((int)(totalRead * 100 / totalBytes));
                else
                    progress.Report(-1);
            }

            return targetPath;
        }

        /// <summary>
        /// True if the string is a well-formed 64-hex-digit SHA-256.
        /// </summary>
        public static bool IsSha256Hex(string? s) =>
            s is { Length: 64 } && s.All(Uri.IsHexDigit);

        /// <summary>
        /// Verify file integrity using SHA256 checksum. Fail-closed: a missing or empty
        /// expected checksum aborts the update.
        /// </summary>
        public static void VerifyChecksum(string filePath, string expectedSha256)
        {
            if (string.IsNullOrWhiteSpace(expectedSha256))
                throw new InvalidOperationException("Update has no checksum; refusing to apply (tamper protection).");

            using var sha256 = SHA256.Create();
            using var stream = File.OpenRead(filePath);
            var hashBytes = sha256.ComputeHash(stream);
            var actualHash = Convert.ToHexString(hashBytes).ToLowerInvariant();

            // The expected hash is trimmed and lowercased, so an uppercase hex value from the
            // server still matches.
            if (!string.Equals(actualHash, expectedSha256.Trim().ToLowerInvariant(), StringComparison.Ordinal))
                throw new InvalidOperationException($"Checksum mismatch. Expected: {expectedSha256}, Actual: {actualHash}");
        }

        /// <summary>
        /// Extract update package to temporary staging directory.
        /// </summary>
        public static string ExtractUpdate(string zipPath)
        {
            // A new GUID-named folder is used for each extraction, so staging folders left by
            // earlier runs never mix with this one.
            var stagingDir = Path.Combine(Path.GetTempPath(), $"auto-update-staging-{Guid.NewGuid():N}");
            Directory.CreateDirectory(stagingDir);
            ZipFile.ExtractToDirectory(zipPath, stagingDir, true);
            return stagingDir;
        }

        /// <summary>
        /// True when the current process is already elevated (Administrator).
        /// </summary>
        private static bool IsElevated()
        {
            try
            {
                using var id = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides how to apply the staged update (plain, elevated via UAC, or skipped), refreshes
        /// the Updater files, launches Updater.exe and shuts this app down. Returns true when the
        /// updater was started; false when the plan is to skip (e.g. elevation would be needed but
        /// <paramref name="mayPrompt"/> is false) or the updater could not be started.
        /// <paramref name="gracefulShutdown"/>, when provided, is asked to close this process
        /// instead of calling Environment.Exit directly.
        /// </summary>
        public static bool ApplyAndRestart(string stagingDir, Action? gracefulShutdown, bool mayPrompt)
        {
            // Updater.exe is looked up next to the running executable, not in the current working
            // directory.
            var currentExe = Environment.ProcessPath ?? Assembly.GetExecutingAssembly().Location;
            var appDir = Path.GetDirectoryName(currentExe)!;
            var updaterPath = Path.Combine(appDir, "Updater.exe");

            if (!File.Exists(updaterPath))
                throw new FileNotFoundException("Updater.exe not found in application folder.");

            var plan = UpdateApplyPlan.Decide(UpdateApplyPlan.CanWriteTo(appDir), IsElevated(), mayPrompt);
            if (plan == UpdateApplyMode.Skip)
                return false;

            // This runs only after a non-Skip plan has been chosen, so the updater files are left
            // unchanged when the update is skipped.
            RefreshUpdaterFiles(stagingDir, appDir);

            var startInfo = new ProcessStartInfo
            {
                FileName = updaterPath,
                Arguments = $"{Environment.ProcessId} \"{stagingDir}\" \"{currentExe}\" \"{ProductDisplayName}\"",
                UseShellExecute = plan == UpdateApplyMode.Elevated, // needed for the "runas" elevation.
                CreateNoWindow = plan != UpdateApplyMode.Elevated,
            };
            if (plan == UpdateApplyMode.Elevated)
                startInfo.Verb = "runas";

            try
            {
                Process.Start(startInfo);
            }
            catch (Exception)
            {
                // A launch failure, such as the user declining the UAC prompt, returns false and
                // leaves this app running.
                return false;
            }

            // The app exits only after Updater.exe has started; the process id passed on the
            // command line lets the updater wait for this process to end.
            ExitAfter(gracefulShutdown);
            return true;
        }

        /// <summary>
        /// This overload never asks about elevation and always launches the updater plainly; if the
        /// launch fails, the exception reaches the caller.
        /// </summary>
        public static void ApplyAndRestart(string stagingDir, Action? gracefulShutdown = null)
        {
            var currentExe = Environment.ProcessPath ?? Assembly.GetExecutingAssembly().Location;
            var appDir = Path.GetDirectoryName(currentExe)!;
            var updaterPath = Path.Combine(appDir, "Updater.exe");

            if (!File.Exists(updaterPath))
                throw new FileNotFoundException("Updater.exe not found in application folder.");

            var pid = Environment.ProcessId;
            RefreshUpdaterFiles(stagingDir, appDir);
            Process.Start(new ProcessStartInfo
            {
                FileName = updaterPath,
                Arguments = $"{pid} \"{stagingDir}\" \"{currentExe}\" \"{ProductDisplayName}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            });
            ExitAfter(gracefulShutdown);
        }

        /// <summary>
        /// Runs the host's graceful shutdown hook; exits immediately if no hook was provided or
        /// the hook threw. A background task force-exits after ~3s either way.
        /// </summary>
        private static void ExitAfter(Action? gracefulShutdown)
        {
            // The timer is started before the hook runs, so a hook that hangs or never closes the
            // app still ends the process after about 3 seconds.
            _ = Task.Run(async () =>
            {
                await Task.Delay(3000);
                Environment.Exit(0);
            });

            if (gracefulShutdown is not null)
            {
                try { gracefulShutdown(); }
                catch { Environment.Exit(0); }
            }
            else
            {
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Copies any <c>Updater.*</c> files from the staging dir into the live app folder, best
        /// effort, and returns the names of the files that were copied. Files that are locked or
        /// not writable are skipped.
        /// </summary>
        public static IReadOnlyList<string> RefreshUpdaterFiles(string stagingDir, string appDir)
        {
            var refreshed = new List<string>();
            try
            {
                // Only the top-level Updater.* files are copied, so the updater can be replaced
                // before it is launched to install everything else.
                foreach (var stagedPath in Directory.GetFiles(stagingDir, "Updater.*", SearchOption.TopDirectoryOnly))
                {
                    var name = Path.GetFileName(stagedPath);
                    try
                    {
                        File.Copy(stagedPath, Path.Combine(appDir, name), overwrite: true);
                        refreshed.Add(name);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // Locked or not writable without elevation: skipped.
                    }
                }
            }
            catch (Exception)
            {
                // Staging dir couldn't be processed; leave the installed files as they are.
            }
            return refreshed;
        }

        /// <summary>
        /// Cleanup temporary update files after update.
        /// </summary>
        public static void CleanupTempFiles(string zipPath, string stagingDir)
        {
            try
            {
                if (!string.IsNullOrEmpty(zipPath) && File.Exists(zipPath))
                    File.Delete(zipPath);
            }
            catch { /* best effort */ }

            try
            {
                if (!string.IsNullOrEmpty(stagingDir) && Directory.Exists(stagingDir))
                    Directory.Delete(stagingDir, true);
            }
            catch { /* best effort */ }
        }
    }
}
