/*
 * Finds the virtual microphone among the computer's audio outputs and, where it can, installs the
 * VB-CABLE driver that provides it. InstallAsync runs the whole flow: DownloadAsync fetches a
 * driver pack zip, the zip is unpacked, PickSetup chooses the setup for this CPU, LogSigner logs
 * its signature, the setup runs, and FindOutput is polled until the device shows up. Every failure
 * path ends in a user-facing message, and some also open the web page or the unpacked folder
 * through Open. Only cancellation of the caller's token escapes as an exception.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ZenbeLix.Core;

/// <summary>
///     VB-CABLE: the driver that makes the virtual microphone. On Windows the app installs it itself, downloading the
///     driver pack from VB-Audio's site and running its setup as administrator; elsewhere the site is opened.
/// </summary>
public static class VirtualMic
{
    /// <summary>
    /// DownloadAsync tries these in this order, and the first one that downloads and starts like a
    /// zip wins, so pack 46 is preferred over 47 and 45.
    /// </summary>
    private static readonly string[] PackNames =
    {
        "VBCABLE_Driver_Pack46.zip",
        "VBCABLE_Driver_Pack47.zip",
        "VBCABLE_Driver_Pack45.zip"
    };

    public const string WebPage = "https://vb-audio.com/Cable/";
    /// <summary>
    /// Upper bound for a download, 30 MiB = 31,457,280 bytes, checked against the declared length
    /// and again while streaming.
    /// </summary>
    private const long MaxPackBytes = 30L * 1024 * 1024;

    /// <summary>
    ///     The virtual microphone's playback side among the computer's output devices - or null.
    ///     GALVINEX_VIRTUAL_MIC names the device to look for; otherwise "CABLE Input" on Windows and
    ///     "VB-Cable" or "BlackHole" elsewhere.
    /// </summary>
    public static string? FindOutput(IReadOnlyList<string>? outputs = null)
    {
        // With no list passed in, the devices are read fresh on every call, which lets the install
        // loop see a device that appeared after setup.
        outputs ??= AudioPlayer.OutputDevices();

        var preferred = Environment.GetEnvironmentVariable("GALVINEX_VIRTUAL_MIC");
        var names = !string.IsNullOrWhiteSpace(preferred)
            ? new[] { preferred }
            : OperatingSystem.IsWindows()
                ? new[] { "CABLE Input" }
                : new[] { "VB-Cable", "BlackHole" };

        // Names form the outer loop, so list order beats device order: with both a VB-Cable and a
        // BlackHole device present, the VB-Cable one is returned.
        foreach (var name in names)
            foreach (var device in outputs)
                if (device.Contains(name, StringComparison.OrdinalIgnoreCase))
                    return device;

        return null;
    }

    /// <summary>The device as a microphone's name: drops the "OpenAL Soft on " prefix and turns "CABLE Input" into "CABLE Output".</summary>
    public static string MicrophoneName(string output)
    {
        var name = output.StartsWith("OpenAL Soft on ", StringComparison.Ordinal)
            ? output["OpenAL Soft on ".Length..]
            : output;

        // Only the first occurrence is replaced, e.g. "OpenAL Soft on CABLE Input (VB-Audio
        // Virtual Cable)" becomes "CABLE Output (VB-Audio Virtual Cable)". Names without it come
        // back with only the prefix removed.
        var i = name.IndexOf("CABLE Input", StringComparison.OrdinalIgnoreCase);
        return i < 0 ? name : name[..i] + "CABLE Output" + name[(i + "CABLE Input".Length)..];
    }

    /// <summary>Whether there is an installer to run here. The rest of the world gets the site.</summary>
    public static bool CanInstallHere => OperatingSystem.IsWindows() ||
                                         Environment.GetEnvironmentVariable("GALVINEX_VBCABLE_TEST") == "1";

    /// <summary>
    ///     Downloads the driver and runs its installer as the administrator - and waits for Windows to show the device.
    ///     <paramref name="progress" /> gets short user-facing steps; the returned text is the whole outcome, in one place
    ///     for the button and the log. A cancelled <paramref name="ct" /> throws instead.
    /// </summary>
    public static async Task<(bool, string)> InstallAsync(Action<string> progress, CancellationToken ct)
    {
        // Outside Windows, unless GALVINEX_VBCABLE_TEST is exactly "1", nothing is downloaded: the
        // site is opened and a failure with instructions is returned.
        if (!CanInstallHere)
        {
            OpenWebPage();
            return (false, Lang.T(
                "Открыт сайт VB-CABLE: скачайте пакет для Mac, установите его и снова включите микрофон",
                "The VB-Cable site is open: download the package for Mac, install it and switch the microphone on again"));
        }

        var folder = Path.Combine(AppPaths.DataDir, "vbcable");
        var zip = Path.Combine(folder, "pack.zip");
        var unpacked = Path.Combine(folder, "pack");

        try
        {
            Directory.CreateDirectory(folder);

            progress(Lang.T("Скачиваю VB-CABLE с сайта VB-Audio…", "Downloading VB-CABLE from the VB-Audio site…"));
            var source = await DownloadAsync(zip, ct).ConfigureAwait(false);
            if (source == null)
            {
                OpenWebPage();
                return (false, Lang.T(
                    "VB-CABLE не скачался. Открыт его сайт: скачайте «VBCABLE Driver Pack», распакуйте и запустите установку от администратора",
                    "VB-CABLE did not download. Its site is open: download “VBCABLE Driver Pack”, unzip it and run the setup as administrator"));
            }

            Log.Info(Lang.T("VB-CABLE скачан: ", "VB-CABLE downloaded: ") + source + ", " +
                     new FileInfo(zip).Length + Lang.T(" байт", " bytes"));

            // The old tree is removed first because ExtractToDirectory without an overwrite flag
            // throws on an existing file, and stale files could mislead PickSetup.
            if (Directory.Exists(unpacked)) Directory.Delete(unpacked, true);
            ZipFile.ExtractToDirectory(zip, unpacked);

            var setup = PickSetup(unpacked);
            if (setup == null)
            {
                Log.Warn(Lang.T("В пакете VB-CABLE нет программы установки: ",
                    "No setup program in the VB-CABLE package: ") + string.Join(", ",
                    Directory.GetFiles(unpacked, "*", SearchOption.AllDirectories).Select(Path.GetFileName)));
                OpenFolder(unpacked);
                return (false, Lang.T(
                    "Пакет скачан, но установщик не найден. Открыта папка с ним: запустите VBCABLE_Setup_x64 от администратора",
                    "The package is downloaded but the setup was not found. Its folder is open: run VBCABLE_Setup_x64 as administrator"));
            }

            LogSigner(setup);
            progress(Lang.T("Windows спросит разрешение: нажмите «Да», затем «Установить»",
                "Windows will ask for permission: click Yes, then Install"));

            // Recorded only so the log can note that the device already existed; success below
            // depends solely on the device being visible after setup.
            var before = FindOutput();

            int exit;
            try
            {
                ProcessStartInfo startInfo;
                // Off Windows this branch is reached only under the test variable, and it hands
                // the setup path to /bin/sh with the same flags instead of elevating.
                if (!OperatingSystem.IsWindows())
                {
                    startInfo = new ProcessStartInfo("/bin/sh", new[] { setup, "-i", "-h" })
                    {
                        WorkingDirectory = Path.GetDirectoryName(setup)
                    };
                }
                else
                {
                    // "runas" is the elevation prompt; the setup runs quietly.
                    startInfo = new ProcessStartInfo(setup)
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        Arguments = "-i -h",
                        WorkingDirectory = Path.GetDirectoryName(setup)
                    };
                }

                using var process = Process.Start(startInfo) ?? throw new InvalidOperationException(Lang.T("установка не запустилась", "the setup did not start"));
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The linked source cancels when the caller cancels or after 10 minutes; the catch
                // clauses below tell the two apart by checking ct.
                limit.CancelAfter(TimeSpan.FromMinutes(10));
                await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
                // The exit code is only logged; whether the install counts as done is decided by
                // the device check that follows.
                exit = process.ExitCode;
            }
            catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
            {
                return (false, Lang.T("Установка отменена", "Installation cancelled")); // the administrator looked at the prompt and said no
            }

            Log.Info(Lang.T("Установка VB-CABLE закончилась, код ", "VB-CABLE setup finished, code ") + exit);

            progress(Lang.T("Жду, когда Windows покажет новое устройство…",
                "Waiting for Windows to show the new device…"));
            // Up to 20 checks with one-second delays give the device about 20 seconds to appear
            // before the restart advice is returned.
            for (var i = 0; i < 20; i++)
            {
                var appeared = FindOutput();
                if (appeared != null)
                {
                    Log.Info(Lang.T("Виртуальный микрофон появился: ", "The virtual microphone appeared: ") + appeared +
                             (before == null ? "" : Lang.T(" (был и раньше)", " (was there before)")));
                    return (true, Lang.T("Виртуальный микрофон установлен", "The virtual microphone is installed"));
                }

                await Task.Delay(1000, ct).ConfigureAwait(false);
            }

            return (false, Lang.T(
                "Установка закончилась, но устройство пока не видно. Перезагрузите компьютер и снова включите микрофон",
                "The installation finished but the device is not visible yet. Restart the computer and switch the microphone on again"));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            // Any other cancellation here comes from the 10-minute limit, since download failures,
            // including timeouts, are handled inside DownloadAsync.
            return (false, Lang.T("Установка не закончилась за 10 минут", "The installation did not finish in 10 minutes"));
        }
        catch (Exception e)
        {
            // Everything else, such as a corrupt zip, an IO error or a failed process start, is
            // logged with its exception and reported with its message.
            Log.Error(Lang.T("Установка VB-CABLE не удалась", "VB-CABLE setup failed"), e);
            return (false, Lang.T("Установка не удалась: ", "The installation failed: ") + e.Message);
        }
    }

    /// <summary>
    ///     Tries the driver packs one after another from VB-Audio's download address (or GALVINEX_VBCABLE_URL) and
    ///     returns the address of the first one that arrived as a zip - or null.
    /// </summary>
    private static async Task<string?> DownloadAsync(string target, CancellationToken ct)
    {
        // Pack names are appended directly, so a replacement base address needs its trailing
        // slash.
        var baseUrl = Environment.GetEnvironmentVariable("GALVINEX_VBCABLE_URL") ??
                      "https://download.vb-audio.com/Download_CABLE/";

        // A request that times out throws an exception that the generic catch below logs, and then
        // the next pack is tried.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenbeLix/" +
                                                      (typeof(VirtualMic).Assembly.GetName().Version?.ToString(3) ?? "1"));

        foreach (var name in PackNames)
        {
            var url = baseUrl + name;
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the declared length can
                // be checked before any body is read.
                using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    Log.Info("VB-CABLE: " + url + Lang.T(" ответил ", " answered ") + (int)response.StatusCode);
                    continue;
                }

                // A missing Content-Length does not match the pattern, so such a response is still
                // downloaded and the running total enforces the cap.
                if (response.Content.Headers.ContentLength is > MaxPackBytes)
                    continue;

                // The body goes to a .part file and replaces the target only after passing the zip
                // check, so a rejected download never becomes pack.zip.
                var tmp = target + ".part";
                await using (var file = File.Create(tmp))
                await using (var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                {
                    var buffer = new byte[81920];
                    long total = 0;
                    int n;
                    while ((n = await body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    {
                        total += n;
                        // Checked before writing, so the file never holds more than MaxPackBytes;
                        // the IOException lands in the generic catch and the next pack is tried.
                        if (total > MaxPackBytes) throw new IOException(Lang.T("файл слишком большой", "the file is too big"));
                        await file.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    }
                }

                if (!LooksLikeZip(tmp))
                {
                    Log.Warn("VB-CABLE: " + url + Lang.T(" прислал не архив", " did not send an archive"));
                    File.Delete(tmp);
                    continue;
                }

                File.Move(tmp, target, true);
                return url;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Caller cancellation stops the loop instead of trying the remaining packs.
                throw;
            }
            catch (Exception e)
            {
                Log.Warn("VB-CABLE: " + url + ": " + e.Message);
            }
        }

        return null;
    }

    private static bool LooksLikeZip(string path)
    {
        using var file = File.OpenRead(path);
        Span<byte> magic = stackalloc byte[4];
        // Only the first two bytes are compared with the zip signature letters PK; a file shorter
        // than four bytes counts as not a zip.
        return file.Read(magic) == 4 && magic[0] == 'P' && magic[1] == 'K';
    }

    /// <summary>
    ///     The setup program for this architecture: the x64/amd64 one on x64, the arm64 one on ARM, otherwise one with no
    ///     architecture in its name; on ARM without an arm64 setup, the x64 one.
    /// </summary>
    public static string? PickSetup(string folder)
    {
        // Candidates are .exe files anywhere below the folder with "setup" in their file name,
        // shortest full path first, so the shortest matching path is preferred.
        var setups = Directory.GetFiles(folder, "*.exe", SearchOption.AllDirectories)
            .Where(f => Path.GetFileName(f).Contains("setup", StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.Length).ToList();
        if (setups.Count == 0) return null;

        // On any architecture other than X64 and Arm64, the name must contain none of x64, arm and
        // amd64, which also rules out arm64 builds.
        var chosen = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => setups.FirstOrDefault(f => Has(f, "x64") || Has(f, "amd64")),
            Architecture.Arm64 => setups.FirstOrDefault(f => Has(f, "arm64")),
            _ => setups.FirstOrDefault(f => !Has(f, "x64") && !Has(f, "arm") && !Has(f, "amd64"))
        };

        // Arm64 falls back to an x64 setup only when there is no arm64 one; if that also fails,
        // the result is null.
        if (chosen == null && RuntimeInformation.OSArchitecture == Architecture.Arm64)
            chosen = setups.FirstOrDefault(f =>
                Has(f, "x64")); // Windows 11 on ARM runs the other program fine; only when there is no ARM one

        return chosen;
    }

    /// <summary>
    /// Only the file name is tested, so a directory named x64 does not make every file inside it
    /// match.
    /// </summary>
    internal static bool Has(string file, string part) =>
        Path.GetFileName(file).Contains(part, StringComparison.OrdinalIgnoreCase);

    private static void LogSigner(string file)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // Throws when the file has no readable signature; in either case the signer is only
            // logged and the install goes on.
            var cert = X509Certificate.CreateFromSignedFile(file);
            Log.Info(Lang.T("Подпись установщика VB-CABLE: ", "VB-CABLE setup signature: ") + cert.Subject);
        }
        catch (Exception e)
        {
            Log.Warn(Lang.T("У установщика VB-CABLE не прочиталась подпись: ",
                "Could not read the VB-CABLE setup signature: ") + e.Message);
        }
    }

    public static void OpenWebPage() => Open(WebPage);
    private static void OpenFolder(string path) => Open(path);

    /// <summary>
    /// A failure to launch is only logged, so callers still return their message to the user.
    /// </summary>
    private static void Open(string target)
    {
        try
        {
            if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            else if (OperatingSystem.IsMacOS()) Process.Start("open", new[] { target });
            else Process.Start("xdg-open", new[] { target });
        }
        catch (Exception e)
        {
            Log.Warn(Lang.T("Не открылось: ", "Did not open: ") + target + ": " + e.Message);
        }
    }
}
