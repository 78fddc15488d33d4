/*
 * Streams a phone's microphone to the computer. One background loop, started on first enable, owns
 * the active session and decides on each pass whether to stop, keep waiting on a live session, or
 * start a new one. Sound comes either through a companion app found over Wi-Fi or Bluetooth, or
 * through a helper pushed over adb that the computer reaches through a forwarded local port.
 * Public methods only flip volatile flags and complete a shared wake signal, so the loop re-reads
 * state on its next pass. Each session reports its end through a completion task, which the loop
 * awaits next to the wake signal.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Channels;

namespace ZenbeLix.Core;

/// <summary>
/// Управляет передачей микрофона телефона на компьютер.
/// </summary>
public sealed class MicManager
{
    /// <summary>
    /// Compared against the MicOutput and MicLink settings; any MicOutput value other than
    /// OutputSpeakers means a virtual output is looked up.
    /// </summary>
    public const string OutputVirtual = "virtual";
    public const string OutputSpeakers = "speakers";
    public const string LinkAuto = "auto";
    public const string LinkBluetooth = "bluetooth";

    private readonly Adb _adb;
    private readonly Settings _settings;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private Task? _loop;
    /// <summary>
    /// Written by the background loop and read from callers such as Level, ApplyGain and StopAsync,
    /// hence volatile.
    /// </summary>
    private volatile IMicSession? _session;
    private volatile string? _serial;
    private volatile bool _enabled;
    private volatile bool _restart;
    /// <summary>
    /// A field rather than a local because RunAppAsync makes one attempt per loop pass, and the
    /// count of consecutive companion-app failures must survive between passes.
    /// </summary>
    private int _appFailures;
    /// <summary>
    /// Completed by Wake and replaced by NextWake once done. Asynchronous continuations keep the
    /// loop from resuming inline on the caller's thread while Wake still holds _gate.
    /// </summary>
    private TaskCompletionSource _wake = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public MicManager(Adb adb, Settings settings)
    {
        _adb = adb;
        _settings = settings;
    }

    /// <summary>Включён ли захват микрофона пользователем.</summary>
    public bool Enabled => _enabled;
    /// <summary>Адрес телефона, к которому микрофон привязан сейчас.</summary>
    public string? PhoneSerial => _serial;

    /// <summary>Ставит приложение микрофона на телефон.</summary>
    public Task<string> InstallAppAsync(string serial, CancellationToken ct) => MicAppInstaller.InstallAsync(_adb, serial, ct);

    public MicState State { get; private set; } = new(MicPhase.Off, null);
    /// <summary>Громкость потока с телефона 0..1. Для полоски уровня в интерфейсе.</summary>
    public float Level => _session?.Level ?? 0;

    /// <summary>Состояние изменилось. Вызывается из фонового потока.</summary>
    public event Action<MicState>? StateChanged;

    /// <summary>Поток с микрофона телефона затих.</summary>
    public event Action? SilenceDetected;

    /// <summary>Включить захват.</summary>
    public void Enable()
    {
        _enabled = true;
        _restart = true;
        EnsureLoop();
        Wake();
    }

    /// <summary>Выключить захват.</summary>
    public void Disable()
    {
        _enabled = false;
        Wake();
    }

    /// <summary>
    /// Новое усиление применяется к уже идущему потоку сразу, без обрыва связи.
    /// </summary>
    public void ApplyGain()
    {
        // Only an existing session is changed; a session created later takes MicGainDb when the
        // loop starts it.
        if (_session is { } session)
            session.GainDb = _settings.MicGainDb;
    }

    /// <summary>Поднять поток заново, например после перезагрузки или смены сети.</summary>
    public void Restart()
    {
        // Does nothing while disabled, because Enable already sets _restart itself.
        if (!_enabled) return;
        _restart = true;
        Wake();
    }

    /// <summary>
    /// С какого телефона брать микрофон.
    /// </summary>
    public void SetPhone(string? serial)
    {
        // Examples: null to "A" wakes the loop without forcing a restart; "A" to "B" forces a
        // restart and wakes; "A" to null only stores null, and the loop sees it on its next pass.
        if (serial == _serial) return;
        // Смена одного выбранного телефона на другой требует новой сессии.
        bool changed = serial != null && _serial != null && serial != _serial;
        _serial = serial;
        if (changed) _restart = true;
        if (serial != null) Wake();
    }

    /// <summary>
    /// Остановить цикл и сессию и вернуть прежний микрофон по умолчанию.
    /// </summary>
    public async Task StopAsync()
    {
        // Cancelling _stop ends the loop's waits. The loop gets at most five seconds, and after
        // that the session is disposed here anyway so the default microphone can still be
        // restored.
        _enabled = false;
        _stop.Cancel();
        Wake();
        if (_loop != null)
            try { await Task.WhenAny(_loop, Task.Delay(5000)).ConfigureAwait(false); } catch { }
        var session = _session;
        _session = null;
        if (session != null) await session.DisposeAsync().ConfigureAwait(false);
        RestoreDefault();
    }

    private void EnsureLoop()
    {
        lock (_gate)
        {
            // The lock and ??= make concurrent Enable calls start exactly one loop; it runs until
            // _stop is cancelled.
            _loop ??= Task.Run(() => RunAsync(_stop.Token));
        }
    }

    private void Wake()
    {
        lock (_gate)
            _wake.TrySetResult();
    }

    private Task NextWake()
    {
        lock (_gate)
        {
            // A completed signal is replaced, so one Wake is consumed by one pass instead of
            // waking every later wait at once. A pending signal is returned unchanged.
            if (_wake.Task.IsCompleted)
                _wake = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            return _wake.Task;
        }
    }

    private void Set(MicState state)
    {
        // Equality is whatever MicState defines; repeated identical states are neither logged nor
        // raised.
        if (state == State) return;
        State = state;
        Log.Info(Lang.T("Микрофон: ", "Microphone: ") + state.Phase + (state.Detail == null ? "" : $" ({state.Detail})") + (state.Output == null ? "" : $" → {state.Output}"));
        // A throwing subscriber is logged and swallowed so it cannot fault the loop that called
        // Set.
        try { StateChanged?.Invoke(state); }
        catch (Exception e) { Log.Error(Lang.T("Ошибка при показе состояния микрофона", "Error while showing the microphone state"), e); }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        int failures = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Событие берётся до чтения состояния: сигнал между проверками
                // не потеряется.
                var wake = NextWake();
                var serial = _serial;

                // Disabled: tear down, restore the previous default microphone, reset the failure
                // count, then sleep until the next signal.
                if (!_enabled)
                {
                    await StopSessionAsync().ConfigureAwait(false);
                    RestoreDefault();
                    failures = 0;
                    Set(new MicState(MicPhase.Off, null));
                    await wake.WaitAsync(ct).ConfigureAwait(false);
                    continue;
                }

                var session = _session;
                // Keep the current session unless a restart is requested or it has already ended.
                // A wake just starts a new pass, which re-checks enabled, phone and restart.
                if (session != null && !_restart && !session.Completion.IsCompleted)
                {
                    // Сессия живёт. Ждём, пока она оборвётся или придёт сигнал.
                    if (await Task.WhenAny(session.Completion, wake.WaitAsync(ct)).ConfigureAwait(false) == session.Completion)
                    {
                        // The session ended on its own. If still enabled, show Starting and pause
                        // up to 1.5 s, or less if a signal arrives, before the next pass starts a
                        // new one.
                        await StopSessionAsync().ConfigureAwait(false);
                        if (_enabled)
                        {
                            Set(new MicState(MicPhase.Starting));
                            await Task.WhenAny(NextWake(), Task.Delay(1500, ct)).ConfigureAwait(false);
                        }
                    }
                    continue;
                }

                // Cleared before stopping the old session, so a Restart arriving during the start
                // below sets it again and is checked at the session hand-off.
                _restart = false;
                await StopSessionAsync().ConfigureAwait(false);

                // Куда слышно на компьютере: виртуальный кабель или колонки.
                string? output = null;
                // With OutputSpeakers, output stays null and playback goes to the default output
                // device.
                if (_settings.MicOutput != OutputSpeakers)
                {
                    output = VirtualMic.FindOutput();
                    if (output == null)
                    {
                        Set(new MicState(MicPhase.NeedsVirtualMic));
                        await wake.WaitAsync(ct).ConfigureAwait(false);
                        continue;
                    }
                }
                // Без виртуального выхода или без смены устройства по умолчанию
                // прежний микрофон по умолчанию возвращается.
                if (output == null || !_settings.MicMakeDefault)
                    RestoreDefault();

                // Без телефона по adb, в режиме Bluetooth и через Tailscale звук идёт
                // через приложение на телефоне, иначе — через помощника scrcpy.
                if (_settings.MicLink == LinkBluetooth || serial == null || Tailnet.IsTailnetAddress(serial))
                {
                    await RunAppAsync(serial, output, wake, ct).ConfigureAwait(false);
                    continue;
                }

                // The helper file is looked up on every attempt, so adding it next to the program
                // takes effect on the next signal.
                string? server = AppPaths.FindServer();
                if (server == null)
                {
                    Set(new MicState(MicPhase.Failed, Lang.T("нет файла scrcpy-server рядом с программой", "the file scrcpy-server is missing next to the program")));
                    await wake.WaitAsync(ct).ConfigureAwait(false);
                    continue;
                }

                Set(new MicState(MicPhase.Starting, null, output));
                try
                {
                    // StartAsync disposes a half-built session itself before rethrowing, so
                    // nothing is stored here on failure.
                    var created = await MicSession.StartAsync(_adb, serial, server, _settings.MicSource, output, ct).ConfigureAwait(false);
                    created.GainDb = _settings.MicGainDb;
                    created.SilenceDetected += () => SilenceDetected?.Invoke();
                    _session = created;
                    failures = 0;
                    // If the user disabled or asked for a restart while the session was starting,
                    // the next pass handles it before any default switch or On state.
                    if (!_enabled || _restart) continue;
                    if (output != null) MakeDefault(output);
                    Set(new MicState(MicPhase.On, null, output, output != null && _settings.MicPreviousDefaults != null, created.Via));
                }
                catch (SessionException e)
                {
                    // Подробности пишутся только в журнал.
                    failures++;
                    Log.Warn(Lang.T("Микрофон не включился: ", "Microphone did not start: ") + e.Message + (e.Detail == null ? "" : "\n" + e.Detail));
                    // Counts within this loop: failures 1 and 2 show Starting and retry after up
                    // to 2 s; failure 3 shows Failed, resets the count and waits for a signal.
                    // Without a selected phone it fails at once.
                    if (failures < 3 && _serial != null)
                    {
                        Set(new MicState(MicPhase.Starting, null, output));
                        await Task.WhenAny(wake, Task.Delay(2000, ct)).ConfigureAwait(false);
                        _restart = true;
                        continue;
                    }
                    failures = 0;
                    Set(new MicState(MicPhase.Failed, e.Message));
                    await wake.WaitAsync(ct).ConfigureAwait(false);
                    _restart = true;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception e)
            {
                // Unexpected errors show Failed and pause 3 s, so a repeating fault does not spin
                // the loop.
                Log.Error(Lang.T("Сбой микрофона", "Microphone failure"), e);
                Set(new MicState(MicPhase.Failed, e.Message));
                try { await Task.Delay(3000, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            }
        }
        // Reached only after cancellation, so no session outlives the loop.
        await StopSessionAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Поток через приложение Galvinex Mic на телефоне: по Wi-Fi или по Bluetooth.
    /// </summary>
    private async Task RunAppAsync(string? serial, string? output, Task wake, CancellationToken ct)
    {
        // Each call makes one discovery and start attempt and then returns to RunAsync, which sees
        // _restart or the live session on its next pass.
        bool bluetoothOnly = _settings.MicLink == LinkBluetooth;
        // During repeated searches this keeps WaitingForPhone on screen instead of flipping back
        // to Starting on every pass.
        if (State.Phase != MicPhase.WaitingForPhone)
            Set(new MicState(MicPhase.Starting, Lang.T("ищу Galvinex Mic на телефоне", "looking for Galvinex Mic on the phone"), output));

        // Сначала ищем приложение в той же сети Wi-Fi.
        MicAppConnection? connection = null;
        // Почему телефон не нашёлся по Bluetooth: показывается в режиме только Bluetooth.
        string? problem = null;
        // Wi-Fi discovery is skipped in Bluetooth-only mode and limited to 1.5 s otherwise.
        if (!bluetoothOnly)
            connection = await MicAppLink.FindWifiAsync(timeoutMs: 1500, ct).ConfigureAwait(false);
        // Bluetooth — в режиме только Bluetooth и запасным путём на Windows.
        if (connection == null && (bluetoothOnly || OperatingSystem.IsWindows()))
            (connection, problem) = await MicAppLink.FindBluetoothAsync(ct).ConfigureAwait(false);
        // Nothing found by any allowed route.
        if (connection == null)
        {
            // Через Tailscale микрофон телефона не слушается вовсе — экономим
            // интернет-трафик. В той же сети или по кабелю всё работает.
            if (!bluetoothOnly && Tailnet.IsTailnetAddress(serial))
            {
                Set(new MicState(MicPhase.Failed, Lang.T(
                    "Через интернет микрофон не включается, чтобы не тратить трафик. Дома по Wi-Fi или кабелю работает",
                    "The microphone does not work over the internet, to save data. At home it works over Wi-Fi or the cable")));
                await wake.WaitAsync(ct).ConfigureAwait(false);
                _restart = true;
                return;
            }
            // Телефон не найден: ждём сигнала или паузы и пробуем снова.
            Set(new MicState(MicPhase.WaitingForPhone, bluetoothOnly ? problem : null));
            // Retry period: 15 s on Windows, 5 s elsewhere, or sooner on a signal. Cancellation is
            // rethrown so RunAsync can exit.
            await Task.WhenAny(wake, Task.Delay(OperatingSystem.IsWindows() ? 15_000 : 5000, ct)).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            _restart = true;
            return;
        }

        try
        {
            // On success the app-failure count resets, matching the helper path's reset of its
            // local counter.
            var created = await AppMicSession.StartAsync(connection, _settings.MicSource, output, ct).ConfigureAwait(false);
            created.GainDb = _settings.MicGainDb;
            created.SilenceDetected += () => SilenceDetected?.Invoke();
            _session = created;
            _appFailures = 0;
            if (!_enabled || _restart) return;
            if (output != null) MakeDefault(output);
            Set(new MicState(MicPhase.On, null, output, output != null && _settings.MicPreviousDefaults != null, created.Via));
        }
        catch (SessionException e)
        {
            // Три неудачи подряд — сообщение в окне, и цикл ждёт сигнала.
            Log.Warn(Lang.T("Микрофон через Galvinex Mic не включился: ", "Microphone through Galvinex Mic did not start: ") + e.Message + (e.Detail == null ? "" : "\n" + e.Detail));
            // Pre-increment: values 1 and 2 retry after up to 2 s; the third consecutive failure
            // shows Failed and waits for a signal.
            if (++_appFailures < 3)
            {
                await Task.WhenAny(wake, Task.Delay(2000, ct)).ConfigureAwait(false);
                _restart = true;
                return;
            }
            _appFailures = 0;
            Set(new MicState(MicPhase.Failed, e.Message));
            await wake.WaitAsync(ct).ConfigureAwait(false);
            _restart = true;
        }
    }

    /// <summary>
    /// The field is cleared before disposal, so Level and ApplyGain stop reaching a session that is
    /// closing.
    /// </summary>
    private async Task StopSessionAsync()
    {
        var session = _session;
        _session = null;
        if (session != null) await session.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// На Windows делает виртуальный микрофон устройством записи по умолчанию и
    /// запоминает прежнее.
    /// </summary>
    private void MakeDefault(string output)
    {
        // A previous default that is already saved is never overwritten, so repeated starts cannot
        // record the virtual microphone itself as the device to restore.
        if (!_settings.MicMakeDefault || !OperatingSystem.IsWindows() || _settings.MicPreviousDefaults != null) return;
        // A null result means nothing was recorded, and then nothing is saved.
        string? prior = DefaultMic.SwitchTo(VirtualMic.MicrophoneName(output));
        if (prior == null) return;
        _settings.MicPreviousDefaults = prior;
        _settings.Save(AppPaths.SettingsFile);
    }

    /// <summary>Вернуть прежний микрофон по умолчанию, см. MakeDefault.</summary>
    public void RestoreDefault()
    {
        // The saved value is cleared and written to the settings file before restoring, so the
        // restore runs once even if called repeatedly, for example from both the loop and
        // StopAsync.
        string? prior = _settings.MicPreviousDefaults;
        if (prior == null) return;
        _settings.MicPreviousDefaults = null;
        _settings.Save(AppPaths.SettingsFile);
        // Without a virtual output currently found, a fixed output name is used to derive the
        // microphone name passed to Restore.
        DefaultMic.Restore(prior, VirtualMic.MicrophoneName(
            VirtualMic.FindOutput() ?? "CABLE Input (VB-Audio Virtual Cable)"));
    }
}

/// <summary>Источники звука микрофона телефона.</summary>
public static class MicSources
{
    /// <summary>Обычный микрофон телефона.</summary>
    public const string Normal = "mic";
    /// <summary>Микрофон с обработкой, как при голосовом вызове.</summary>
    public const string Voice = "mic-voice-communication";
    /// <summary>Сырой поток без обработки, если Android его поддерживает.</summary>
    public const string Raw = "mic-unprocessed";

    /// <summary>
    /// Null or any unknown value falls back to Normal; for example "foo" yields "mic".
    /// </summary>
    public static string Normalize(string? value)
        => value is Normal or Voice or Raw ? value : Normal;
}

/// <summary>
/// Поток с микрофона телефона через помощника scrcpy, воспроизводимый на компьютере.
/// </summary>
public sealed class MicSession : IMicSession, IAsyncDisposable
{
    /// <summary>
    /// Fixed path on the phone, overwritten by each push and used as the helper's class path.
    /// </summary>
    public const string DeviceJarPath = "/data/local/tmp/galvinex-mic.jar";

    /// <summary>Идентификатор сырого потока: «raw».</summary>
    private const uint CodecRawAudio = 0x0072_6177;

    private readonly Adb _adb;
    private readonly string _serial;
    private readonly string _serverFile;
    private readonly string _source;
    private readonly string? _output;
    private Process? _serverProcess;
    private TcpClient? _client;
    private AudioPlayer? _player;
    private Thread? _thread;
    /// <summary>
    /// Local port chosen by adb forward; kept so DisposeAsync can remove that forward. Zero means
    /// no forward was made.
    /// </summary>
    private int _port;
    /// <summary>
    /// Guards Close, which both the reader thread and DisposeAsync can call.
    /// </summary>
    private int _closed;
    private int _disposed;
    private MicSignal? _signal;
    private int _gainDb;
    /// <summary>
    /// Recent helper output, read by the explain methods to choose a readable failure reason.
    /// </summary>
    private readonly List<string> _serverLines = new();
    private readonly TaskCompletionSource<string> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private MicSession(Adb adb, string serial, string serverFile, string source, string? output)
    {
        _adb = adb;
        _serial = serial;
        _serverFile = serverFile;
        _source = MicSources.Normalize(source);
        _output = output;
    }

    public string Serial => _serial;
    /// <summary>На какое устройство вывода слышен звук. Null — по умолчанию.</summary>
    public string? Output => _output;
    /// <summary>По какому каналу идёт поток — по USB-кабелю или по Wi-Fi. Только для показа.</summary>
    public string Via => !_serial.Contains(':') ? Lang.T("кабель", "cable") : "Wi-Fi";
    public float Level => _signal?.Level ?? 0;
    public Task<string> Completion => _completion.Task;
    public event Action? SilenceDetected;

    /// <summary>
    /// Усиление микрофона в дБ, от 0 до 24.
    /// </summary>
    public int GainDb
    {
        get => _gainDb;
        set
        {
            // Examples: 30 becomes 24 and -5 becomes 0. The value is stored even before the signal
            // exists, and ConnectAsync hands it to MicSignal when it creates it.
            _gainDb = Math.Clamp(value, 0, 24);
            if (_signal != null) _signal.GainDb = _gainDb;
        }
    }

    public long ReceivedMs => _signal?.ReceivedMs ?? 0;

    /// <summary>
    /// Запустить помощника на телефоне, открыть канал и принять поток.
    /// </summary>
    public static async Task<MicSession> StartAsync(Adb adb, string serial, string serverFile, string source, string? output, CancellationToken ct)
    {
        var session = new MicSession(adb, serial, serverFile, source, output);
        // Any failure, including cancellation, disposes the half-built session, which kills the
        // helper and removes the forward.
        try { await session.ConnectAsync(ct).ConfigureAwait(false); return session; }
        catch { await session.DisposeAsync().ConfigureAwait(false); throw; }
    }

    private async Task ConnectAsync(CancellationToken ct)
    {
        // Local audio is opened first, so a missing output fails before anything is pushed to the
        // phone.
        _player = AudioPlayer.TryCreate(_output, out var audioError);
        if (_player == null) throw new SessionException(Lang.T("Звук на компьютере не открылся: ", "Sound on the computer did not open: ") + audioError);
        _signal = new MicSignal(_player) { GainDb = _gainDb };
        _signal.SilenceDetected += () => SilenceDetected?.Invoke();

        // Up to 60 s allowed for copying the helper jar to the phone.
        var push = await _adb.RunAsync(60_000, ct, "-s", _serial, "push", _serverFile, DeviceJarPath).ConfigureAwait(false);
        if (!push.Ok) throw new SessionException(Lang.T("Не удалось скопировать помощника на телефон", "Could not copy the helper to the phone"), push.AllText);

        // Случайный scid, чтобы не столкнуться с другим сеансом scrcpy.
        int scid = System.Security.Cryptography.RandomNumberGenerator.GetInt32(1, int.MaxValue);
        // tcp:0 lets adb pick a free local port and print it; that output is parsed into _port.
        // The socket name carries scid as eight hex digits, for example 255 becomes "000000ff".
        var forward = await _adb.RunAsync(10_000, ct, "-s", _serial, "forward", "tcp:0", "localabstract:scrcpy_" + scid.ToString("x8")).ConfigureAwait(false);
        if (!forward.Ok || !int.TryParse(forward.StdOut.Trim(), out _port) || _port <= 0)
            throw new SessionException(Lang.T("Не удалось открыть канал к телефону", "Could not open a channel to the phone"), forward.AllText);

        // Видео и управление не нужны — лишние потоки только мешают.
        _serverProcess = _adb.StartLongRunning(OnServerLine,
            "-s", _serial, "shell", "CLASSPATH=" + DeviceJarPath, "app_process", "/",
            "com.genymobile.scrcpy.Server", AppPaths.ServerVersion, "scid=" + scid.ToString("x8"),
            "log_level=info", "video=false", "control=false", "audio=true",
            "audio_source=" + _source, "audio_codec=raw", "tunnel_forward=true");

        // Сначала имя устройства (64 байта), затем идентификатор кодека.
        _client = await ConnectFirstSocketAsync(ct).ConfigureAwait(false);
        var stream = _client.GetStream();
        var name = new byte[64];
        await ReadExactAsync(stream, name, 10_000, ct).ConfigureAwait(false);
        var head = new byte[4];
        await ReadExactAsync(stream, head, 15_000, ct).ConfigureAwait(false);
        // Big-endian four-byte id; any value other than CodecRawAudio means the helper did not
        // start audio capture.
        uint codec = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(head);
        if (codec != CodecRawAudio)
        {
            // Помощник мог ещё не дописать причину в журнал: ждём до секунды.
            for (int i = 0; i < 10 && !JoinServerLines().Contains("Audio", StringComparison.Ordinal); i++)
                await Task.Delay(100, ct).ConfigureAwait(false);
            throw new SessionException(ExplainNoSound(), $"codec id 0x{codec:x8}\n{JoinServerLines()}");
        }

        Log.Info(Lang.T("Микрофон телефона идёт на компьютер: ", "Phone microphone goes to the computer: ") + (_output ?? Lang.T("выход по умолчанию", "the default output")) + Lang.T(", обработка ", ", processing ") + _source + Lang.T(", порт ", ", port ") + _port);
        // A dedicated background thread, because ReadLoop blocks on synchronous reads for the
        // whole session.
        _thread = new Thread(ReadLoop) { IsBackground = true, Name = "galvinex-mic" };
        _thread.Start();
    }

    /// <summary>
    /// Читает пакеты звука и передаёт их дальше, пока соединение живо.
    /// </summary>
    private void ReadLoop()
    {
        byte[]? buffer = null;
        var header = new byte[12];
        try
        {
            var stream = _client!.GetStream();
            while (true)
            {
                // Each packet has a 12-byte header whose last four bytes are the big-endian
                // payload size. For example, bytes 00 00 0F 00 give 3840.
                ReadExact(stream, header, 12);
                int size = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(8));
                // Negative sizes or sizes above 1 MiB end the session through the catch below.
                if (size < 0 || size > 1_048_576) throw new IOException(Lang.T("неверный размер пакета звука: ", "wrong sound packet size: ") + size);
                if (size == 0) continue;
                // The pooled buffer only grows. Rented arrays may be longer than requested, so
                // only the first size bytes are passed on.
                if (buffer == null || buffer.Length < size)
                {
                    if (buffer != null) System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
                    buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(size);
                }
                ReadExact(stream, buffer, size);
                _signal!.Process(buffer.AsSpan(0, size));
            }
        }
        catch (Exception e)
        {
            // Any read error, including the socket closed by Close during disposal, ends the
            // session with a reason; Close ignores calls after the first.
            Close(Lang.T("микрофон прервался: ", "microphone interrupted: ") + e.Message);
        }
        finally
        {
            if (buffer != null) System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
            // Called on the reader thread before it exits, which the player appears to require for
            // any thread that fed it audio.
            AudioPlayer.ReleaseThread();
        }
    }

    /// <summary>
    /// Понятная причина, почему звук с телефона не пошёл.
    /// </summary>
    private string ExplainNoSound()
    {
        string lines = JoinServerLines();
        // Reasons are picked by matching known helper log text, with a generic message when
        // nothing matches.
        if (lines.Contains("not supported before Android 11", StringComparison.Ordinal))
            return Lang.T("Микрофон телефона так не передаётся: нужен Android 11 или новее", "The phone’s microphone cannot be sent this way: Android 11 or newer is needed");
        if (lines.Contains("Failed to start audio capture", StringComparison.Ordinal))
            return Lang.T("Телефон не дал включить микрофон. Разблокируйте его и попробуйте снова", "The phone did not let the microphone start. Unlock it and try again");
        return Lang.T("Телефон не отдаёт звук микрофона", "The phone does not give out the microphone sound");
    }

    private async Task<TcpClient> ConnectFirstSocketAsync(CancellationToken ct)
    {
        var one = new byte[1];
        // Up to 150 attempts. Each attempt can take up to 3 s waiting for the ready byte, plus a
        // 100 ms pause. A helper that has exited stops the attempts early with its log attached.
        for (int attempt = 0; attempt < 150; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            var server = _serverProcess;
            if (server != null && server.HasExited)
                throw new SessionException(ExplainServerExit(), JoinServerLines());
            TcpClient? candidate = null;
            try
            {
                candidate = new TcpClient(System.Net.Sockets.AddressFamily.InterNetwork) { NoDelay = true };
                await candidate.ConnectAsync(System.Net.IPAddress.Loopback, _port, ct).ConfigureAwait(false);
                // Помощник шлёт один байт, когда готов; без него соединение ещё не настоящее.
                using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                readTimeout.CancelAfter(3000);
                // A read of zero bytes means the other end closed, so the candidate is dropped and
                // the next attempt is made.
                if (await candidate.GetStream().ReadAsync(one.AsMemory(0, 1), readTimeout.Token).ConfigureAwait(false) == 1)
                    return candidate;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                candidate?.Dispose();
                throw;
            }
            catch
            {
            }
            candidate?.Dispose();
            await Task.Delay(100, ct).ConfigureAwait(false);
        }
        throw new SessionException(ExplainServerExit(), JoinServerLines());
    }

    /// <summary>Понятная причина, почему помощник на телефоне не ответил.</summary>
    private string ExplainServerExit()
    {
        string lines = JoinServerLines();
        if (lines.Contains("not supported before Android 11", StringComparison.Ordinal))
            return Lang.T("Микрофон телефона так не передаётся: нужен Android 11 или новее", "The phone’s microphone cannot be sent this way: Android 11 or newer is needed");
        return Lang.T("Помощник микрофона на телефоне не ответил", "The microphone helper on the phone did not answer");
    }

    /// <summary>
    /// Запоминает последние строки журнала помощника и пишет их в журнал программы.
    /// </summary>
    private void OnServerLine(string line)
    {
        lock (_serverLines)
        {
            _serverLines.Add(line);
            // Keeps only the last 100 lines by dropping the oldest; the lock pairs with
            // JoinServerLines.
            if (_serverLines.Count > 100) _serverLines.RemoveAt(0);
        }
        Log.Info(Lang.T("[микрофон] ", "[microphone] ") + line);
    }

    private string JoinServerLines()
    {
        lock (_serverLines) return string.Join("\n", _serverLines);
    }

    private static void ReadExact(System.IO.Stream stream, byte[] buffer, int count)
    {
        int done = 0;
        while (done < count)
        {
            // Blocking read; a return of zero or less means the phone closed the stream, which
            // ReadLoop turns into Close.
            int n = stream.Read(buffer, done, count - done);
            if (n <= 0) throw new EndOfStreamException(Lang.T("телефон закрыл соединение", "the phone closed the connection"));
            done += n;
        }
    }

    /// <summary>
    /// Читает буфер целиком, но не дольше заданного времени.
    /// </summary>
    private async Task ReadExactAsync(NetworkStream stream, byte[] buffer, int timeoutMs, CancellationToken ct)
    {
        int done = 0;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(timeoutMs);
        try
        {
            while (done < buffer.Length)
            {
                int n = await stream.ReadAsync(buffer.AsMemory(done), timeout.Token).ConfigureAwait(false);
                if (n <= 0) throw new SessionException(ExplainServerExit(),
                    Lang.T("соединение закрыто\n", "connection closed\n") + JoinServerLines());
                done += n;
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new SessionException(Lang.T("Телефон не начал передавать микрофон", "The phone did not start sending the microphone"), Lang.T("нет ответа за ", "no answer in ") + timeoutMs + Lang.T(" мс\n", " ms\n") + JoinServerLines());
        }
    }

    private void Close(string reason)
    {
        // The first caller wins. Closing the client unblocks ReadLoop, and completing the task
        // lets MicManager see the end.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        // Received time is shown in whole seconds, for example 65432 ms gives 65 s.
        Log.Info(Lang.T("Микрофон остановлен: ", "Microphone stopped: ") + reason + (ReceivedMs > 0 ? Lang.F(" (передано {0} с)", " ({0} s received)", ReceivedMs / 1000) : ""));
        try { _client?.Close(); } catch { }
        _completion.TrySetResult(reason);
    }

    public async ValueTask DisposeAsync()
    {
        // Runs once. Close first stops the reader, then the helper process is killed.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Close(Lang.T("выключен", "switched off"));
        Adb.TryKill(_serverProcess);
        try { _serverProcess?.Dispose(); } catch { }
        var thread = _thread;
        // Waits up to 2 s for the reader on a pool thread, but never on the reader thread itself,
        // which could not join itself. The player is disposed only after this wait.
        if (thread != null && thread != Thread.CurrentThread)
            await Task.Run(() => thread.Join(2000)).ConfigureAwait(false);
        _player?.Dispose();
        if (_port > 0)
        {
            // Uses no cancellation token so the forward is still removed when disposal follows a
            // cancelled start; errors are ignored.
            try { await _adb.RunAsync(4000, CancellationToken.None, "-s", _serial, "forward", "--remove", "tcp:" + _port).ConfigureAwait(false); } catch { }
        }
    }
}
