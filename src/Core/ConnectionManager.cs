/*
 * Keeps one phone connected over adb and passes its settings to scrcpy. Start runs RunAsync on a
 * background task until StopAsync cancels it, and public calls such as RetryNow and RestartSession
 * reach that task through the _wake signal and the _restartRequested flag. Pick chooses among
 * ready devices, TryWifiAsync probes saved and Tailscale addresses in parallel, BuildOptions turns
 * the quality setting into size, bit rate and frame rate, and WatchSessionAsync waits for the
 * session to end, a restart request or a lost Wi-Fi link. Status changes go through Set, which
 * logs them and raises StatusChanged. EnableWifiAsync needs a phone on the cable to switch it to
 * network mode and saves the addresses it reaches; ForgetWifiAsync clears them, and SendFileAsync
 * installs or copies files using the current session's serial.
 */
using ZenbeLix.Util;

namespace ZenbeLix.Core;

public sealed partial class ConnectionManager
{
    /// <summary>
    /// Starts in the Starting phase with no device name; Set replaces it only when the new value
    /// differs.
    /// </summary>
    public LinkStatus Status { get; private set; } = new(LinkPhase.Starting, null);
    /// <summary>
    /// EnableWifiAsync searches this list for a ready device that is not on TCP; the list starts
    /// empty, so that call fails until a list has been stored.
    /// </summary>
    public IReadOnlyList<AdbDevice> LastDevices { get; private set; } = Array.Empty<AdbDevice>();
    public event Action<LinkStatus>? StatusChanged;
    public event Action<ScrcpySession>? SessionStarted;
    public event Action<ScrcpySession>? SessionEnded;

    /// <summary>
    /// IsStartProblem recognises a detail by these same prefixes, so a change to the wording here
    /// must also be made there.
    /// </summary>
    public static string AdbNotStarting => Lang.T("не запускается adb: ", "adb does not start: ");
    public static string DecoderNotLoading => Lang.T("декодер видео (galvinexcodec) не загружается: ", "the video decoder (galvinexcodec) does not load: ");

    /// <summary>
    /// True when the detail begins, by ordinal comparison, with any form Lang.Forms returns for
    /// either prefix pair.
    /// </summary>
    public static bool IsStartProblem(string detail)
        => Lang.Forms("не запускается adb: ", "adb does not start: ")
            .Concat(Lang.Forms("декодер видео (galvinexcodec) не загружается: ", "the video decoder (galvinexcodec) does not load: "))
            .Any(start => detail.StartsWith(start, StringComparison.Ordinal));
    readonly CancellationTokenSource _stop = new();
    readonly Adb _adb;
    readonly Settings _settings;
    /// <summary>
    /// Called again each time options are built; the default quality clamps the value it returns to
    /// 1024..2400.
    /// </summary>
    readonly Func<int> _preferredMaxSize;
    // Android 12+ shows a note every time an app reads the clipboard. The note is
    // switched off while connected and the previous value is put back afterwards.
    const string HideClipboardNotes =
        "f=/data/local/tmp/.pult_clipnote; [ \"$(getprop ro.build.version.sdk)\" -ge 31 ] || exit 0; " +
        "v=$(settings get secure clipboard_show_access_notifications); " +
        "if [ \"$v\" != \"0\" ]; then [ -f $f ] || echo \"$v\" > $f; settings put secure clipboard_show_access_notifications 0; fi";
    /// <summary>
    /// Hide runs only on SDK 31 and later, and stores the old value in the marker file only when
    /// that file is absent, so a second hide never overwrites the first saved value. Restore does
    /// nothing without the file, puts back 1 when 1 was saved, otherwise deletes the key so the
    /// system default applies, and then removes the file.
    /// </summary>
    const string RestoreClipboardNotes =
        "f=/data/local/tmp/.pult_clipnote; [ -f $f ] || exit 0; v=$(cat $f); " +
        "if [ \"$v\" = \"1\" ]; then settings put secure clipboard_show_access_notifications 1; " +
        "else settings delete secure clipboard_show_access_notifications; fi; rm -f $f";
    /// <summary>
    /// Background task running RunAsync; it is null until Start, and StopAsync waits on it.
    /// </summary>
    Task? _loop;
    /// <summary>
    /// Volatile because public calls such as SendFileAsync and StopAsync read it from other
    /// threads.
    /// </summary>
    volatile ScrcpySession? _session;
    /// <summary>
    /// RestartSession sets this from any thread; WatchSessionAsync resets it to false and then
    /// returns true.
    /// </summary>
    volatile bool _restartRequested;
    bool _decoderChecked;
    bool _plainHelperOnce;
    /// <summary>
    /// Guards the swaps and completion of _wake, so a Wake cannot complete a source that is being
    /// replaced and be lost.
    /// </summary>
    readonly object _signalGate = new();
    /// <summary>
    /// One-shot wake signal that the next waiter replaces once it has completed.
    /// RunContinuationsAsynchronously stops the continuations of a woken waiter from running inline
    /// inside Wake while the lock is held.
    /// </summary>
    TaskCompletionSource _wake = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Tick count of the last TryWifiAsync probe round, read and written with Interlocked; 0 means
    /// no round yet.
    /// </summary>
    long _lastWifiAttempt;
    /// <summary>
    /// Tick count of the last Tailscale peer scan; 0 forces a scan on the first probe round.
    /// </summary>
    long _lastPeerScan;
    /// <summary>
    /// Peer addresses from the last scan, reused between scans; port 5555 is appended when they are
    /// probed.
    /// </summary>
    IReadOnlyList<string> _tailnetPeers = Array.Empty<string>();
    /// <summary>
    /// Last hint seen by FindHint, so a change is logged once rather than on every call.
    /// </summary>
    PhoneHint _loggedHint;

    public ConnectionManager(Adb adb, Settings settings, Func<int> preferredMaxSize)
    {
        _adb = adb;
        _settings = settings;
        _preferredMaxSize = preferredMaxSize;
    }

    public ScrcpySession? Session => _session;
    public bool AdbRunning { get; private set; }

    public void Start()
    {
        // ??= starts the loop only on the first call; later calls do nothing.
        _loop ??= Task.Run(() => RunAsync(_stop.Token));
    }

    /// <summary>
    /// Order matters. Paste notes are restored first, while adb can still reach the phone, using
    /// CancellationToken.None so the coming cancel cannot cut that call short. Then the loop is
    /// cancelled and woken out of any pause, given up to five seconds, and the adb server is
    /// stopped last.
    /// </summary>
    public async Task StopAsync()
    {
        var serial = _session?.Serial;
        if (serial is not null) await SetClipboardNotesAsync(serial, hide: false, timeoutMs: 3000).ConfigureAwait(false);
        _stop.Cancel();
        Wake();
        if (_loop is not null)
        {
            // WhenAny returns after at most 5000 ms even if the loop hangs, and it does not
            // rethrow a failure of the loop.
            try { await Task.WhenAny(_loop, Task.Delay(5000)).ConfigureAwait(false); } catch { }
        }
        await _adb.StopServerIfOursAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// A non-OK result or an exception only logs a warning, so a phone that refuses the setting
    /// never stops connecting or shutting down.
    /// </summary>
    async Task SetClipboardNotesAsync(string serial, bool hide, int timeoutMs)
    {
        try
        {
            var r = await _adb.RunAsync(timeoutMs, CancellationToken.None, "-s", serial, "shell",
                hide ? HideClipboardNotes : RestoreClipboardNotes).ConfigureAwait(false);
            if (!r.Ok) Log.Warn(Lang.T("Заметки о вставке на телефоне не переключились: ", "Paste notes on the phone did not switch: ") + r.AllText.Trim());
        }
        catch (Exception ex)
        {
            Log.Warn(Lang.T("Заметки о вставке на телефоне не переключились: ", "Paste notes on the phone did not switch: ") + ex.Message);
        }
    }

    public void QuietTypingChanged()
    {
        // The saved failure flag is cleared and saved before the restart, so the next session
        // starts without the earlier failure on record.
        _settings.QuietHelperFailed = false;
        _settings.Save(AppPaths.SettingsFile);
        RestartSession();
    }

    /// <summary>
    /// Ends a pause or a watch wait early but does not set the restart flag, so a running session
    /// keeps going.
    /// </summary>
    public void RetryNow() => Wake();

    public void RestartSession()
    {
        // The flag is set before Wake so the woken watcher sees it and returns true.
        _restartRequested = true;
        Wake();
    }

    void Wake()
    {
        // TrySetResult does nothing when the signal has already completed, so repeated calls
        // collapse into one wake.
        lock (_signalGate) _wake.TrySetResult();
    }

    /// <summary>
    /// Waits for the given milliseconds, an early Wake or cancellation. A signal that completed
    /// before the call is replaced first, so only a Wake that arrives during the pause ends it
    /// early.
    /// </summary>
    async Task PauseAsync(int ms, CancellationToken ct)
    {
        Task wait;
        lock (_signalGate)
        {
            if (_wake.Task.IsCompleted) _wake = new(TaskCreationOptions.RunContinuationsAsynchronously);
            wait = _wake.Task;
        }
        // WhenAny does not throw when the delay is cancelled; the next line turns cancellation
        // into OperationCanceledException.
        await Task.WhenAny(wait, Task.Delay(ms, ct)).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
    }

    void Set(LinkStatus status)
    {
        // Unchanged statuses are dropped before logging; a handler that throws is logged instead
        // of reaching the caller.
        if (status == Status) return;
        Status = status;
        Log.Info(Lang.T("Состояние: ", "State: ") + status.Phase +
                 (status.DeviceName is null ? "" : " «" + status.DeviceName + "»") +
                 (status.Hint == PhoneHint.None ? "" : ", " + status.Hint) +
                 (status.Detail is null ? "" : " (" + status.Detail + ")"));
        try { StatusChanged?.Invoke(status); }
        catch (Exception ex) { Log.Error(Lang.T("Ошибка при показе состояния", "Error while showing the state"), ex); }
    }

    /// <summary>
    /// A Samsung seen on USB by UsbProbe wins; otherwise the remembered brand gives the weaker
    /// hint. Example: with no phone on the cable and LastBrand set to "Samsung", the
    /// case-insensitive comparison gives SamsungRemembered.
    /// </summary>
    PhoneHint FindHint()
    {
        var hint = PhoneHint.None;
        if (UsbProbe.SamsungPhoneOnCable())
            hint = PhoneHint.SamsungOnCable;
        else if (string.Equals(_settings.LastBrand, "samsung", StringComparison.OrdinalIgnoreCase))
            hint = PhoneHint.SamsungRemembered;
        // Only the on-cable hint writes a message, and only when the hint changes.
        if (hint != _loggedHint)
        {
            _loggedHint = hint;
            if (hint == PhoneHint.SamsungOnCable)
                Log.Info(Lang.T("На кабеле виден Samsung, но adb его не показывает: отладка по USB выключена (часто это Auto Blocker)",
                    "A Samsung is on the cable but adb does not list it: USB debugging is off (often Auto Blocker)"));
        }
        return hint;
    }

    void RememberBrand(string brand)
    {
        // Settings are saved only when the brand differs; the comparison is ordinal, so a change
        // in case alone also counts.
        if (string.Equals(_settings.LastBrand, brand, StringComparison.Ordinal)) return;
        _settings.LastBrand = brand;
        _settings.Save(AppPaths.SettingsFile);
    }

    /// <summary>
    /// Returns true when a restart was requested, false when the session ended on its own or a
    /// Wi-Fi link stopped answering. Checks run every 8 s over TCP and every 60 s on the cable; on
    /// the cable a timer tick just starts the next wait.
    /// </summary>
    async Task<bool> WatchSessionAsync(ScrcpySession session, AdbDevice device, CancellationToken ct)
    {
        var misses = 0;
        while (true)
        {
            Task wake;
            // A fresh signal is taken before the flag check, so a RestartSession that lands
            // between the check and the wait still completes this signal.
            lock (_signalGate)
            {
                if (_wake.Task.IsCompleted) _wake = new(TaskCreationOptions.RunContinuationsAsynchronously);
                wake = _wake.Task;
            }
            if (_restartRequested) { _restartRequested = false; return true; }
            var ended = await Task.WhenAny(session.Completion, wake,
                Task.Delay(device.IsTcp ? 8000 : 60000, ct)).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            if (ended == session.Completion) return false; // the picture feed ended
            if (_restartRequested) { _restartRequested = false; return true; }
            // A plain wake, such as RetryNow, skips the probe and starts the wait again with a
            // fresh timer.
            if (ended == wake) continue;
            if (device.IsTcp)
            {
                // The reply must contain the echoed word; an OK exit alone does not count.
                var echo = await _adb.RunAsync(5000, ct, "-s", device.Serial, "shell", "echo", "pult").ConfigureAwait(false);
                if (echo.Ok && echo.StdOut.Contains("pult", StringComparison.Ordinal)) { misses = 0; continue; }
                // One answer resets the count to zero, so a miss, then an answer, then a miss
                // never ends the watch.
                misses++;
                // Two misses in a row: the link is gone.
                Log.Warn(Lang.T("Телефон по Wi-Fi не ответил (", "The phone did not answer over Wi-Fi (") + misses + "): " + echo.AllText);
                if (misses >= 2) break;
            }
        }
        // Disconnects the dead address so adb stops listing it.
        await _adb.RunAsync(4000, ct, "disconnect", device.Serial).ConfigureAwait(false);
        return false;
    }

    /// <summary>
    /// Returns null when no device is ready. Example: a ready cable phone and the Wi-Fi phone used
    /// last give the cable phone, because the cable tiers come first; ready[0] is reached only when
    /// every ready device is on Tailscale and none of them was used last.
    /// </summary>
    AdbDevice? Pick(IReadOnlyList<AdbDevice> devices)
    {
        var ready = devices.Where(d => d.Ready).ToList();
        if (ready.Count == 0) return null;
        var last = _settings.LastSerial;
        // The cable before Wi-Fi, Wi-Fi before the internet; within each, the phone
        // used last comes first.
        return ready.FirstOrDefault(d => !d.IsTcp && d.Serial == last) ??
               ready.FirstOrDefault(d => !d.IsTcp) ??
               ready.FirstOrDefault(d => !Tailnet.IsTailnetAddress(d.Serial) && d.Serial == last) ??
               ready.FirstOrDefault(d => !Tailnet.IsTailnetAddress(d.Serial)) ??
               ready.FirstOrDefault(d => d.Serial == last) ??
               ready[0];
    }

    /// <summary>
    /// Without a non-blank saved Wi-Fi or Tailscale address, TryWifiAsync does not probe, not even
    /// the peers.
    /// </summary>
    bool HasCableFreeAddress => !string.IsNullOrWhiteSpace(_settings.WifiAddress) ||
                                !string.IsNullOrWhiteSpace(_settings.TailnetAddress);

    async Task<bool> TryWifiAsync(CancellationToken ct)
    {
        // Returns whether any address connected. A call within 8000 ms of the last round returns
        // false at once without probing.
        if (!HasCableFreeAddress) return false;
        var now = Environment.TickCount64;
        if (now - Interlocked.Read(ref _lastWifiAttempt) < 8000) return false;
        Interlocked.Exchange(ref _lastWifiAttempt, now);
        var addresses = new List<string>();
        void Add(string? address)
        {
            // Skips blanks and duplicates, so a saved Tailscale address that is also a peer is
            // probed only once.
            if (!string.IsNullOrWhiteSpace(address) && !addresses.Contains(address)) addresses.Add(address!);
        }
        Add(_settings.WifiAddress);
        Add(_settings.TailnetAddress);
        // A machine on Tailscale finds its phones among its peers, so the address
        // need not be saved beforehand.
        if (now - _lastPeerScan > 20000 || _lastPeerScan == 0)
        {
            _lastPeerScan = now;
            _tailnetPeers = await Tailnet.AndroidPeersAsync(ct).ConfigureAwait(false);
        }
        foreach (var peer in _tailnetPeers) Add(peer + ":5555");
        // All addresses probe at once.
        var pending = addresses.Select(a => (Address: a, Probe: ConnectAsync(a, ct))).ToList();
        var any = false;
        // Probes are taken in the order they finish, and failures are dropped. A success from a
        // Wi-Fi address ends the loop at once through any.
        while (pending.Count > 0 && !any)
        {
            var done = await Task.WhenAny(pending.Select(p => p.Probe)).ConfigureAwait(false);
            var settled = pending.First(p => p.Probe == done);
            pending.Remove(settled);
            if (!await done.ConfigureAwait(false)) continue;
            any = true;
            // A Wi-Fi success needs nothing more; a Tailscale success is also saved as the address
            // to use next time.
            if (!Tailnet.IsTailnetAddress(settled.Address)) continue;
            // The internet address answered: give the Wi-Fi addresses a short
            // moment to answer too.
            if (_settings.TailnetAddress != settled.Address)
            {
                _settings.TailnetAddress = settled.Address;
                _settings.Save(AppPaths.SettingsFile);
                Log.Info(Lang.T("Адрес телефона в Tailscale: ", "The phone's address in Tailscale: ") + settled.Address);
            }
            var direct = pending.Where(p => !Tailnet.IsTailnetAddress(p.Address)).Select(p => p.Probe).ToArray();
            // Waits at most 1500 ms for all direct probes; the loop then ends because any is true.
            if (direct.Length > 0) await Task.WhenAny(Task.WhenAll(direct), Task.Delay(1500, ct)).ConfigureAwait(false);
        }
        // Whatever is still in flight is left to finish on its own; its exception
        // is observed so it does not go unnoticed.
        foreach (var abandoned in pending)
            _ = abandoned.Probe.ContinueWith(t => t.Exception, TaskScheduler.Default);
        return any;
    }

    async Task<bool> ConnectAsync(string address, CancellationToken ct)
    {
        var r = await _adb.RunAsync(6000, ct, "connect", address).ConfigureAwait(false);
        // Success is read from stdout, and both "connected to" and "already connected to" contain
        // the phrase; a timeout is logged as no answer.
        var ok = r.StdOut.Contains("connected to", StringComparison.OrdinalIgnoreCase);
        if (!ok) Log.Info((Tailnet.IsTailnetAddress(address) ? Lang.T("Интернет ", "Internet ") : "Wi-Fi ") + address + ": " + (r.TimedOut ? Lang.T("нет ответа", "no answer") : r.AllText));
        return ok;
    }

    /// <summary>Why the computer sound is off right now, for the window to say.</summary>
    public string? ComputerAudioProblem { get; private set; }

    /// <summary>
    /// Example: default quality with a preferred size of 3000 gives 2400, 8 Mbit/s and 60 fps; the
    /// same over Tailscale gives 1280, 2 Mbit/s and 30 fps. High quality stays unchanged over the
    /// internet.
    /// </summary>
    SessionOptions BuildOptions(AdbDevice device, string serverFile)
    {
        var audio = false;
        string? audioProblem = null;
        var internet = Tailnet.IsTailnetAddress(device.Serial);
        if (_settings.PhoneAudio)
        {
            if (internet)
                audioProblem = Lang.T("через интернет звук телефона не передаётся, чтобы не тратить трафик",
                    "over the internet the phone’s sound is not sent, to save data");
            else audio = AudioPlayer.IsAvailable(out audioProblem);
        }
        // Stays null when phone audio is switched off in the settings.
        ComputerAudioProblem = audioProblem;
        int maxSize, bitRate;
        var maxFps = 60;
        switch (_settings.Quality)
        {
            case "high": maxSize = 2400; bitRate = 16_000_000; break;
            case "economy": maxSize = 1024; bitRate = 3_000_000; break;
            // Any other Quality value, including an unknown one, falls to this default tier.
            default: maxSize = Math.Clamp(_preferredMaxSize(), 1024, 2400); bitRate = 8_000_000; break;
        }
        if (internet && _settings.Quality != "high")
        {
            // Over the internet: a smaller picture, a lower bit rate and frame rate
            // to save data.
            maxSize = Math.Min(maxSize, 1280);
            // Economy keeps its own lower rate, while the default tier drops from 8 to 2 Mbit/s.
            bitRate = _settings.Quality == "economy" ? 1_200_000 : 2_000_000;
            maxFps = 30;
        }
        return new SessionOptions
        {
            Serial = device.Serial,
            ServerFile = serverFile,
            MaxSize = maxSize,
            BitRate = bitRate,
            MaxFps = maxFps,
            KeepAwake = _settings.KeepAwake,
            ShowTouches = _settings.ShowTouches,
            ClipboardAutosync = _settings.SharedClipboard,
            Audio = audio
        };
    }

    /// <summary>Turns on wireless debugging: once with the cable, then from anywhere the
    /// two can see each other — the same Wi-Fi, or Tailscale once one is around.</summary>
    public async Task<(bool ok, string text)> EnableWifiAsync()
    {
        // Both addresses are read over the cable before tcpip 5555 restarts the phone's adb daemon
        // in network mode.
        var ct = _stop.Token;
        var usb = LastDevices.FirstOrDefault(d => d.Ready && !d.IsTcp);
        if (usb is null) return (false, Lang.T("Сначала подключите телефон кабелем", "First connect the phone with a cable"));

        var ip = await FindPhoneIpAsync(usb.Serial, ct).ConfigureAwait(false);
        var tailnetIp = await FindTailnetIpAsync(usb.Serial, ct).ConfigureAwait(false);
        // Either address is enough, so a phone reachable only through Tailscale can still be set
        // up.
        if (ip is null && tailnetIp is null) return (false, Lang.T("Телефон не подключён к Wi-Fi", "The phone is not connected to Wi-Fi"));

        var r = await _adb.RunAsync(10000, ct, "-s", usb.Serial, "tcpip", "5555").ConfigureAwait(false);
        if (!r.Ok) { Log.Warn("adb tcpip: " + r.AllText); return (false, Lang.T("Телефон не включил режим Wi-Fi", "The phone did not switch to Wi-Fi mode")); }

        var tailnetAddress = tailnetIp is null ? null : tailnetIp + ":5555";
        // The Tailscale address is saved before any connect attempt, so background probing can try
        // it even if every attempt below fails.
        if (tailnetAddress is not null && _settings.TailnetAddress != tailnetAddress)
        {
            _settings.TailnetAddress = tailnetAddress;
            _settings.Save(AppPaths.SettingsFile);
            Log.Info(Lang.T("Адрес телефона в Tailscale: ", "The phone's address in Tailscale: ") + tailnetAddress);
        }

        var address = ip is null ? null : ip + ":5555";
        var wifiOk = false;
        var internetOk = false;
        // Up to four rounds, each after a 1500 ms wait that gives the daemon time to restart. A
        // Wi-Fi success ends the loop, while Tailscale is retried until it answers; with no Wi-Fi
        // address, the loop stops once Tailscale answers or after the second round.
        for (var attempt = 0; attempt < 4 && !wifiOk; attempt++)
        {
            await Task.Delay(1500, ct).ConfigureAwait(false);
            if (address is not null)
            {
                var c = await _adb.RunAsync(6000, ct, "connect", address).ConfigureAwait(false);
                wifiOk = c.StdOut.Contains("connected to", StringComparison.OrdinalIgnoreCase);
                if (!wifiOk) Log.Info("adb connect " + address + ": " + c.AllText);
            }
            if (tailnetAddress is not null && !internetOk)
            {
                var c = await _adb.RunAsync(6000, ct, "connect", tailnetAddress).ConfigureAwait(false);
                internetOk = c.StdOut.Contains("connected to", StringComparison.OrdinalIgnoreCase);
                if (!internetOk) Log.Info("adb connect " + tailnetAddress + ": " + c.AllText);
            }
            if (address is null && (internetOk || attempt >= 1)) break;
        }
        // Only a Wi-Fi address that connected is saved; a failed attempt leaves the old setting in
        // place.
        if (wifiOk)
        {
            _settings.WifiAddress = address;
            _settings.Save(AppPaths.SettingsFile);
            Log.Info(Lang.T("Wi-Fi включён: ", "Wi-Fi on: ") + address);
        }
        // Results are checked from best to worst: both links, Wi-Fi with a Tailscale address not
        // yet reachable from here, Wi-Fi alone, Tailscale alone, and then the two failures.
        if (wifiOk && internetOk) return (true, Lang.T("Готово, кабель можно отключить. Телефон будет виден и через интернет (Tailscale)", "Done, you can unplug the cable. The phone will also be found over the internet (Tailscale)"));
        if (wifiOk && tailnetAddress is not null) return (true, Lang.T("Готово, кабель можно отключить. Для связи через интернет включите Tailscale и на этом компьютере", "Done, you can unplug the cable. To connect over the internet, switch on Tailscale on this computer too"));
        if (wifiOk) return (true, Lang.T("Готово, кабель можно отключить", "Done, you can unplug the cable"));
        if (internetOk) return (true, Lang.T("Готово, кабель можно отключить: телефон виден через интернет (Tailscale)", "Done, you can unplug the cable: the phone is found over the internet (Tailscale)"));
        if (address is null) return (false, Lang.T("Телефон не в Wi-Fi, а через Tailscale не ответил: включите Tailscale на этом компьютере", "The phone is not on Wi-Fi and did not answer through Tailscale: switch on Tailscale on this computer"));
        return (false, Lang.T("Не получилось: компьютер и телефон должны быть в одной сети Wi-Fi", "Did not work: the computer and the phone must be on the same Wi-Fi network"));
    }

    /// <summary>Forget both wireless addresses and disconnect from them.</summary>
    public async Task ForgetWifiAsync()
    {
        // Both addresses are copied before they are cleared, so the disconnects still know what to
        // drop; blank entries are skipped.
        var addresses = new[] { _settings.WifiAddress, _settings.TailnetAddress };
        _settings.WifiAddress = null;
        _settings.TailnetAddress = null;
        _settings.Save(AppPaths.SettingsFile);
        foreach (var address in addresses)
            if (!string.IsNullOrWhiteSpace(address))
                await _adb.RunAsync(4000, _stop.Token, "disconnect", address!).ConfigureAwait(false);
    }

    /// <summary>The phone's address in our Tailscale network, when it is on one.</summary>
    async Task<string?> FindTailnetIpAsync(string serial, CancellationToken ct)
    {
        // Lists every IPv4 address on every interface and returns the first one that
        // Tailnet.IsTailnetAddress accepts, or null.
        var r = await _adb.RunAsync(6000, ct, "-s", serial, "shell", "ip", "-f", "inet", "addr").ConfigureAwait(false);
        foreach (System.Text.RegularExpressions.Match m in
            System.Text.RegularExpressions.Regex.Matches(r.StdOut, @"inet\s+(\d+\.\d+\.\d+\.\d+)"))
        {
            if (Tailnet.IsTailnetAddress(m.Groups[1].Value)) return m.Groups[1].Value;
        }
        return null;
    }

    async Task<string?> FindPhoneIpAsync(string serial, CancellationToken ct)
    {
        // Tries wlan0 first. If it has no IPv4 address, the code falls back to the routing table
        // and takes the src address of the first line that mentions wlan, which covers phones
        // whose Wi-Fi interface has another wlan name.
        var r = await _adb.RunAsync(6000, ct, "-s", serial, "shell", "ip", "-f", "inet", "addr", "show", "wlan0").ConfigureAwait(false);
        var m = System.Text.RegularExpressions.Regex.Match(r.StdOut, @"inet\s+(\d+\.\d+\.\d+\.\d+)");
        if (m.Success) return m.Groups[1].Value;
        r = await _adb.RunAsync(6000, ct, "-s", serial, "shell", "ip", "route").ConfigureAwait(false);
        foreach (var line in r.StdOut.Split('\n'))
        {
            if (!line.Contains("wlan", StringComparison.Ordinal)) continue;
            m = System.Text.RegularExpressions.Regex.Match(line, @"src\s+(\d+\.\d+\.\d+\.\d+)");
            if (m.Success) return m.Groups[1].Value;
        }
        return null;
    }

    /// <summary>Sends a file (drag and drop): an apk installs, anything else
    /// lands in the phone's Downloads and appears in galleries and file apps.</summary>
    public async Task<(bool ok, string text)> SendFileAsync(string localPath)
    {
        // _session is read once, so the serial stays the same for the whole transfer even if the
        // field changes meanwhile.
        var session = _session;
        if (session is null) return (false, Lang.T("Телефон не подключён", "The phone is not connected"));
        var ct = _stop.Token;
        var fileName = Path.GetFileName(localPath);
        if (localPath.EndsWith(".apk", StringComparison.OrdinalIgnoreCase))
        {
            // -r replaces an app that is already installed. Success needs an OK exit and "Success"
            // in the output within 300000 ms, which is five minutes.
            var r = await _adb.RunAsync(300000, ct, "-s", session.Serial, "install", "-r", localPath).ConfigureAwait(false);
            if (r.Ok && r.AllText.Contains("Success", StringComparison.OrdinalIgnoreCase))
                return (true, Lang.T("Приложение установлено: ", "App installed: ") + fileName);
            Log.Warn("adb install: " + r.AllText);
            return (false, Lang.T("Приложение не установилось", "The app was not installed"));
        }
        const string dir = "/sdcard/Download";
        var target = dir + "/" + fileName;
        // Pushes the file under its own name, so it overwrites a file of the same name in
        // Downloads; the limit is 1800000 ms, or 30 minutes, for large files.
        var push = await _adb.RunAsync(1800000, ct, "-s", session.Serial, "push", localPath, target).ConfigureAwait(false);
        if (!push.Ok) { Log.Warn("adb push: " + push.AllText); return (false, Lang.T("Файл не скопировался", "The file was not copied")); }
        // The scan is requested only after the push succeeded, and it uses the path on the phone
        // rather than the local path.
        session.Send(ControlMsg.ScanFile(target));
        return (true, Lang.T("Файл в папке «Загрузки» телефона: ", "The file is in the phone’s Downloads: ") + fileName);
    }
}
