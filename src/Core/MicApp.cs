/*
 * The Galvinex Mic companion app on the phone. MicAppInstaller installs its APK over adb.
 * MicAppLink finds the running app: over Wi-Fi it asks by UDP datagram at the discovery address
 * (GALVINEX_MIC_DISCOVERY, host:port, the local network's broadcast by default) and the app
 * answers "GALVINEX-MIC <tcp port> <name>"; over Bluetooth it opens the app's RFCOMM service on a
 * paired phone (Windows only). AppMicSession then asks for the microphone — "GXMC", version 1,
 * the wanted sample rate and the source — and the app answers "GXMC" with a status code and its
 * sample rate, followed by packets of a 4-byte big-endian length and 16-bit stereo PCM.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZenbeLix.Core;

public static class MicAppInstaller
{
    public static async Task<string> InstallAsync(Adb adb, string serial, CancellationToken ct)
    {
        var apk = AppPaths.FindMicApp()
                  ?? throw new SessionException(Lang.T("Рядом с программой нет файла galvinex-mic.apk", "The file galvinex-mic.apk is missing next to the program"));
        var r = await adb.RunAsync(300_000, ct, "-s", serial, "install", "-r", apk).ConfigureAwait(false);
        var text = r.AllText;
        if (r.Ok && text.Contains("Success", StringComparison.OrdinalIgnoreCase))
        {
            Log.Info(Lang.T("Galvinex Mic установлен на ", "Galvinex Mic installed on ") + serial);
            return Lang.T("Galvinex Mic установлен. Откройте его на телефоне и нажмите «Включить микрофон для компьютера»",
                "Galvinex Mic is installed. Open it on the phone and tap “Turn on the microphone for the computer”");
        }
        string reason =
            text.Contains("INSTALL_FAILED_OLDER_SDK", StringComparison.Ordinal) ? Lang.T("Galvinex Mic нужен Android 8 или новее", "Galvinex Mic needs Android 8 or newer")
            : text.Contains("INSTALL_FAILED_UPDATE_INCOMPATIBLE", StringComparison.Ordinal) ? Lang.T("На телефоне уже есть Galvinex Mic с другой подписью: удалите его на телефоне и попробуйте снова", "The phone already has a Galvinex Mic with another signature: uninstall it on the phone and try again")
            : text.Contains("INSTALL_FAILED_USER_RESTRICTED", StringComparison.Ordinal) ? Lang.T("Телефон отказался от установки с компьютера. Xiaomi: включите «Установка через USB» в параметрах разработчика. Samsung: выключите Auto Blocker", "The phone refused an install from the computer. Xiaomi: switch on “Install via USB” in Developer options. Samsung: switch off Auto Blocker")
            : text.Contains("INSTALL_FAILED_VERIFICATION_FAILURE", StringComparison.Ordinal) ? Lang.T("Телефон остановил установку (Play Protect). Попробуйте снова и нажмите на телефоне «Всё равно установить»", "The phone stopped the install (Play Protect). Try again and tap “Install anyway” on the phone")
            : text.Contains("INSTALL_FAILED_INSUFFICIENT_STORAGE", StringComparison.Ordinal) ? Lang.T("На телефоне не хватает места", "The phone does not have enough space")
            : Lang.T("Телефон не установил Galvinex Mic", "The phone did not install Galvinex Mic");
        throw new SessionException(reason, text);
    }
}

/// <summary>A found, connected Galvinex Mic app.</summary>
public sealed class MicAppConnection(string name, string via, Stream stream) : IDisposable
{
    public string Name { get; } = name;
    /// <summary>Wi-Fi or Bluetooth, as shown to the user.</summary>
    public string Via { get; } = via;
    public Stream Stream { get; } = stream;
    public void Dispose() => Stream.Dispose();
}

public static class MicAppLink
{
    public const int DiscoveryPort = 27183;
    /// <summary>The app's RFCOMM service.</summary>
    public static readonly Guid BluetoothService = new("7a1c3e52-9b4d-4f0e-8c61-5d2f9e8a4b17");

    static IPEndPoint DiscoveryEndPoint()
    {
        var value = Environment.GetEnvironmentVariable("GALVINEX_MIC_DISCOVERY");
        if (!string.IsNullOrWhiteSpace(value))
        {
            if (IPEndPoint.TryParse(value, out var endPoint)) { if (endPoint.Port == 0) endPoint.Port = DiscoveryPort; return endPoint; }
            Log.Warn("GALVINEX_MIC_DISCOVERY: " + value);
        }
        return new IPEndPoint(IPAddress.Broadcast, DiscoveryPort);
    }

    /// <summary>Ищет приложение в той же сети; null — никто не ответил за timeoutMs.</summary>
    public static async Task<MicAppConnection?> FindWifiAsync(int timeoutMs, CancellationToken ct)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeoutMs);
        try
        {
            await udp.SendAsync(Encoding.ASCII.GetBytes("GALVINEX-MIC?"), DiscoveryEndPoint(), limit.Token).ConfigureAwait(false);
            while (true)
            {
                var reply = await udp.ReceiveAsync(limit.Token).ConfigureAwait(false);
                var parts = Encoding.UTF8.GetString(reply.Buffer).Split(' ', 3);
                if (parts.Length < 2 || parts[0] != "GALVINEX-MIC" || !int.TryParse(parts[1], out var port)) continue;
                var name = parts.Length > 2 ? parts[2] : reply.RemoteEndPoint.Address.ToString();
                var client = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
                try { await client.ConnectAsync(reply.RemoteEndPoint.Address, port, ct).ConfigureAwait(false); }
                catch (SocketException e)
                {
                    client.Dispose();
                    Log.Warn(Lang.T("Galvinex Mic ответил по Wi-Fi, но отказал в соединении: ", "Galvinex Mic answered over Wi-Fi but refused the connection: ") + e.Message);
                    return null;
                }
                Log.Info(Lang.T("Galvinex Mic найден по Wi-Fi: «", "Galvinex Mic found over Wi-Fi: «") + name + "»");
                return new MicAppConnection(name, "Wi-Fi", client.GetStream());
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        catch (SocketException e) { Log.Info("Wi-Fi: " + e.Message); return null; }
    }

    /// <summary>Ищет приложение среди сопряжённых телефонов; problem — почему не нашлось.</summary>
    public static async Task<(MicAppConnection?, string?)> FindBluetoothAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
            return (null, Lang.T("Bluetooth в этой версии работает только в Windows, на Mac работает Wi-Fi", "Bluetooth works only on Windows in this version, on a Mac Wi-Fi works"));
        try
        {
            if (!BluetoothRfcomm.RadioOn()) return (null, Lang.T("Bluetooth на компьютере выключен или его нет", "Bluetooth is off on the computer, or it has none"));
            var phones = BluetoothRfcomm.PairedDevices();
            if (phones.Count == 0)
                return (null, Lang.T("Телефон не сопряжён с компьютером по Bluetooth: Параметры Windows > Bluetooth и устройства > Добавить устройство", "The phone is not paired with the computer over Bluetooth: Windows Settings > Bluetooth & devices > Add device"));
            foreach (var phone in phones)
            {
                try
                {
                    var socket = await BluetoothRfcomm.ConnectAsync(phone.Address, BluetoothService, 5000, ct).ConfigureAwait(false);
                    Log.Info(Lang.T("Galvinex Mic найден по Bluetooth: «", "Galvinex Mic found over Bluetooth: «") + phone.Name + "»");
                    return (new MicAppConnection(phone.Name, "Bluetooth", new NetworkStream(socket, ownsSocket: true)), null);
                }
                catch (Exception e) when (e is SocketException or TimeoutException or IOException)
                {
                    Log.Info("«" + phone.Name + Lang.T("»: Galvinex Mic не ответил (", "»: Galvinex Mic did not answer (") + e.Message + ")");
                }
            }
            return (null, Lang.T("Ни один сопряжённый телефон не ответил по Bluetooth. Откройте Galvinex Mic на телефоне и включите его", "No paired phone answered over Bluetooth. Open Galvinex Mic on the phone and switch it on"));
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return (null, Lang.T("Bluetooth Windows недоступен: ", "Windows Bluetooth not available: ") + e.Message);
        }
    }
}

/// <summary>Микрофон телефона через приложение Galvinex Mic.</summary>
public sealed class AppMicSession : IMicSession
{
    private static readonly byte[] Magic = "GXMC"u8.ToArray();
    private readonly MicAppConnection _connection;
    private readonly string? _output;
    private readonly TaskCompletionSource<string> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private AudioPlayer? _player;
    private MicSignal? _signal;
    private Thread? _thread;
    private int _gainDb;
    private int _closed;

    private AppMicSession(MicAppConnection connection, string? output)
    {
        _connection = connection;
        _output = output;
    }

    public string? Output => _output;
    public string Via => _connection.Via;
    public float Level => _signal?.Level ?? 0;
    public Task<string> Completion => _completion.Task;
    public long ReceivedMs => _signal?.ReceivedMs ?? 0;
    public event Action? SilenceDetected;

    public int GainDb
    {
        get => _gainDb;
        set
        {
            _gainDb = Math.Clamp(value, 0, 24);
            if (_signal != null) _signal.GainDb = _gainDb;
        }
    }

    public static async Task<AppMicSession> StartAsync(MicAppConnection connection, string source, string? output, CancellationToken ct)
    {
        var session = new AppMicSession(connection, output);
        try { await session.ConnectAsync(MicSources.Normalize(source), ct).ConfigureAwait(false); return session; }
        catch { await session.DisposeAsync().ConfigureAwait(false); throw; }
    }

    private async Task ConnectAsync(string source, CancellationToken ct)
    {
        _player = AudioPlayer.TryCreate(_output, out var audioError);
        if (_player == null) throw new SessionException(Lang.T("Звук на компьютере не открылся: ", "Sound on the computer did not open: ") + audioError);
        _signal = new MicSignal(_player) { GainDb = _gainDb };
        _signal.SilenceDetected += () => SilenceDetected?.Invoke();

        var sourceBytes = Encoding.UTF8.GetBytes(source);
        var request = new byte[10 + sourceBytes.Length];
        Magic.CopyTo(request, 0);
        request[4] = 1;
        BinaryPrimitives.WriteInt32BigEndian(request.AsSpan(5), AudioPlayer.SampleRate);
        request[9] = (byte)sourceBytes.Length;
        sourceBytes.CopyTo(request, 10);
        var stream = _connection.Stream;
        await stream.WriteAsync(request, ct).ConfigureAwait(false);

        var answer = new byte[12];
        using (var limit = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            limit.CancelAfter(5000);
            try { await stream.ReadExactlyAsync(answer, limit.Token).ConfigureAwait(false); }
            catch (EndOfStreamException) { throw new SessionException(Lang.T("Galvinex Mic закрыл соединение", "Galvinex Mic closed the connection")); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new SessionException(Lang.T("Galvinex Mic на телефоне не ответил", "Galvinex Mic on the phone did not answer")); }
        }
        if (!answer.AsSpan(0, 4).SequenceEqual(Magic))
            throw new SessionException(Lang.T("Телефон ответил не как Galvinex Mic", "The phone did not answer like Galvinex Mic"));
        int status = BinaryPrimitives.ReadInt32BigEndian(answer.AsSpan(4));
        int rate = BinaryPrimitives.ReadInt32BigEndian(answer.AsSpan(8));
        switch (status)
        {
            case 0: break;
            case 1: throw new SessionException(Lang.T("У Galvinex Mic на телефоне нет разрешения на микрофон: откройте приложение и разрешите", "Galvinex Mic on the phone has no microphone permission: open the app and allow it"));
            case 2: throw new SessionException(Lang.T("Микрофон телефона уже слушает другой компьютер", "Another computer is already listening to the phone’s microphone"));
            case 3: throw new SessionException(Lang.T("Микрофон телефона занят (звонок или запись) или недоступен", "The phone’s microphone is busy (a call or a recording) or not available"));
            default: throw new SessionException(Lang.T("Galvinex Mic не принял запрос (код ", "Galvinex Mic did not accept the request (code ") + status + Lang.T("), обновите приложение на телефоне", "), update the app on the phone"));
        }
        Log.Info(Lang.T("Микрофон телефона «", "Phone microphone «") + _connection.Name + Lang.T("» идёт через ", "» comes over ") + Via);
        Log.Info(Lang.T("Телефон прислал звук ", "The phone sent sound at ") + rate + Lang.T(" Гц, обработка ", " Hz, processing ") + source + Lang.T(", в ", ", into ") + (_output ?? Lang.T("выход по умолчанию", "the default output")));
        _thread = new Thread(ReadLoop) { IsBackground = true, Name = "galvinex-mic-app" };
        _thread.Start();
    }

    private void ReadLoop()
    {
        var length = new byte[4];
        var buffer = Array.Empty<byte>();
        try
        {
            var stream = _connection.Stream;
            while (true)
            {
                stream.ReadExactly(length);
                int size = BinaryPrimitives.ReadInt32BigEndian(length);
                if (size < 0 || size > 1_048_576) throw new IOException(Lang.T("неверный размер пакета звука: ", "wrong sound packet size: ") + size);
                if (buffer.Length < size) buffer = new byte[size];
                stream.ReadExactly(buffer, 0, size);
                _signal!.Process(buffer.AsSpan(0, size));
            }
        }
        catch (Exception e)
        {
            Close(e is EndOfStreamException ? Lang.T("Galvinex Mic закрыл соединение", "Galvinex Mic closed the connection") : e.Message);
        }
        finally
        {
            AudioPlayer.ReleaseThread();
        }
    }

    private void Close(string reason)
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        Log.Info(Lang.T("Микрофон (", "Microphone (") + Via + Lang.T(") остановлен: ", ") stopped: ") + reason);
        try { _connection.Dispose(); } catch { }
        _completion.TrySetResult(reason);
    }

    public async ValueTask DisposeAsync()
    {
        Close(Lang.T("выключен", "switched off"));
        var thread = _thread;
        if (thread != null && thread != Thread.CurrentThread)
            await Task.Run(() => thread.Join(2000)).ConfigureAwait(false);
        _player?.Dispose();
    }
}
