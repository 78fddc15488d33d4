/*
 * Runs one mirroring session with a single phone. It pushes the helper jar with adb and forwards a
 * random abstract socket to a local TCP port. It then starts the helper through adb shell and
 * connects the video, optional audio and control sockets in that order. After the 64-byte device
 * name is read, background threads take over: video decodes H.264 into Frames and raises
 * FrameReady, audio feeds raw packets to a player, control-read turns phone messages into
 * clipboard events, and control-write drains the Send queue. Failures on the video or control
 * threads call Close, which runs once, shuts the sockets and completes Completion with the reason;
 * DisposeAsync also kills the helper, waits for the threads, frees Frames and removes the forward.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ZenbeLix.Interop;

namespace ZenbeLix.Core;

/// <summary>
/// Живой сеанс со scrcpy: копирует помощника на телефон, встречается с ним, принимает видео и звук,
/// отправляет нажатия. Один сеанс — одно устройство.
/// </summary>
public sealed class ScrcpySession : IAsyncDisposable
{
    // scrcpy 5.0.1
    private const uint CodecH264 = 0x68323634; // 'h264'
    private const uint CodecRawAudio = 0x00726177; // 'raw'
    /// <summary>
    /// Upper bound of 64 MiB for one video packet; a size that is zero, negative or larger is
    /// treated as a broken stream instead of being allocated.
    /// </summary>
    private const int MaxPacketBytes = 64 * 1024 * 1024;

    private readonly Adb _adb;
    private readonly SessionOptions _options;
    /// <summary>
    /// Filled from the helper's log by OnServerLine, only while it is still null; volatile because
    /// the log callback writes it and other threads read it through Brand.
    /// </summary>
    private volatile string _brand = null!;
    /// <summary>
    /// The adb shell process that runs the helper; ConnectFirstSocketAsync stops retrying once it
    /// has exited, and DisposeAsync kills it.
    /// </summary>
    private System.Diagnostics.Process? _serverProcess;
    private TcpClient? _videoClient;
    private TcpClient? _controlClient;
    private TcpClient? _audioClient;
    private Thread? _audioThread;
    private Thread? _videoThread;
    private Thread? _controlReadThread;
    private Thread? _controlWriteThread;
    /// <summary>
    /// Local port chosen by adb for the forward; it stays 0 until the forward succeeds, and
    /// DisposeAsync removes the forward only when it is positive.
    /// </summary>
    private int _port;
    /// <summary>
    /// Set from 0 to 1 with Interlocked.Exchange in Close so shutdown runs once; Send and AudioLoop
    /// read it to drop messages and stay quiet about errors caused by the shutdown itself.
    /// </summary>
    private int _closed;
    /// <summary>
    /// Separate guard so the joins and cleanup in DisposeAsync run once, even when a failing thread
    /// has already called Close.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Width and height from the latest video configuration packet; both stay 0 until the first one
    /// arrives.
    /// </summary>
    private volatile int _sessionWidth;
    private volatile int _sessionHeight;

    /// <summary>
    /// Unbounded queue between Send, callable from any thread, and ControlWriteLoop; after Close
    /// calls CompleteAdding, Add throws InvalidOperationException, which Send swallows.
    /// </summary>
    private readonly BlockingCollection<byte[]> _outgoing = new();
    /// <summary>
    /// Continuations run asynchronously so code awaiting Completion does not run inline on the
    /// video or control thread that calls Close.
    /// </summary>
    private readonly TaskCompletionSource<string> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// The last 200 helper output lines, locked on the list itself; used by ServerOutput and in
    /// failure explanations.
    /// </summary>
    private readonly List<string> _serverLines = new();
    /// <summary>
    /// Cancelled by Close to wake ControlWriteLoop out of GetConsumingEnumerable when the queue is
    /// empty.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    public string DeviceName { get; private set; } = "";
    public FrameStore Frames { get; } = new();

    private ScrcpySession(Adb adb, SessionOptions options)
    {
        _adb = adb;
        _options = options;
    }

    public string Serial => _options.Serial;
    public (int Width, int Height) VideoSize => (_sessionWidth, _sessionHeight);
    /// <summary>Сколько кадров декодировано за сеанс. Если это число не растёт, картинки нет — значит
    /// проблема в декодере, а не в том, как её показывают.</summary>
    public long FrameCount => Interlocked.Read(ref _frameCount);
    /// <summary>
    /// Result of LooksBlack for the most recently shown frame, written by the video thread.
    /// </summary>
    public bool PictureIsBlack => _black;

    /// <summary>Марка телефона, если сервер её уже назвал; иначе null.</summary>
    public string Brand => _brand;

    /// <summary>
    /// Марка телефона — сообщается, как только сервер назвал устройство в своём журнале.
    /// </summary>
    public event Action<string>? BrandKnown;

    /// <summary>Что сказал сам сервер, если сеанс не начался.</summary>
    public string ServerOutput => JoinServerLines();
    /// <summary>Файл помощника, который копируется на телефон.</summary>
    public string ServerFile => _options.ServerFile;

    /// <summary>
    /// Completes with the close reason from Close through TrySetResult, so the first reason wins.
    /// </summary>
    public Task<string> Completion => _completion.Task;
    /// <summary>Пора перерисовать картинку. Вызывается из потока видео.</summary>
    public event Action? FrameReady;
    /// <summary>Телефон прислал текст своего буфера обмена.</summary>
    public event Action<string>? ClipboardReceived;
    /// <summary>Телефон принял то, что ему передали.</summary>
    public event Action<long>? ClipboardAcknowledged;
    /// <summary>Сервер сообщил, что телефон не даёт вводить нажатия (INJECT_EVENTS).</summary>
    public event Action? InputRefused;
    /// <summary>
    /// Raised on the video thread for every configuration packet, before any frame of the new size
    /// is decoded.
    /// </summary>
    public event Action<int, int>? VideoSizeChanged;
    /// <summary>
    /// Звук телефона не пошёл или прервался; в аргументе — причина. Сеанс живёт без звука.
    /// </summary>
    public event Action<string>? AudioFailed;

    /// <summary>
    /// Просили ли у телефона звук.
    /// </summary>
    public bool AudioRequested => _options.Audio;

    /// <summary>
    /// Почему на компьютере нет звука телефона; null, если звук идёт или его не просили.
    /// </summary>
    public string? AudioProblem { get; private set; }

    /// <summary>
    /// Counts every successfully decoded packet, including frames that are skipped and never shown.
    /// </summary>
    private long _frameCount;
    /// <summary>
    /// Environment.TickCount64 of the last key-frame request; it throttles RequestKeyFrame.
    /// </summary>
    private long _lastResetTicks;
    private volatile bool _black;

    //---------------------------------------------------------------- запуск

    public static async Task<ScrcpySession> StartAsync(Adb adb, SessionOptions options, CancellationToken ct)
    {
        // The constructor is private, so sessions exist only through StartAsync and are either
        // fully connected or disposed.
        var session = new ScrcpySession(adb, options);
        try
        {
            await session.ConnectAsync(ct).ConfigureAwait(false);
            return session;
        }
        catch
        {
            // Any failure, cancellation included, disposes the half-built session: it closes the
            // sockets, kills the helper and removes the forward before rethrowing.
            await session.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private async Task ConnectAsync(CancellationToken ct)
    {
        var serial = _options.Serial;

        // Pushing the jar gets up to 60 seconds, since copying can be slow on some phones.
        var push = await _adb.RunAsync(60000, ct, "-s", serial, "push",
            _options.ServerFile, "/data/local/tmp/scrcpy-server.jar").ConfigureAwait(false);
        if (!push.Ok)
            throw new SessionException(Lang.T("Не удалось скопировать помощника на телефон", "Could not copy the helper to the phone"), push.AllText);

        // A random positive id in 8 hex digits; for example 255 gives "000000ff" and the socket
        // "localabstract:scrcpy_000000ff". The same text goes to the helper as scid so both sides
        // name the same socket.
        int scid = RandomNumberGenerator.GetInt32(1, int.MaxValue);
        string socketName = "localabstract:scrcpy_" + scid.ToString("x8");

        // "tcp:0" lets adb pick a free local port and print it on stdout, and that number is
        // parsed into _port.
        var fwd = await _adb.RunAsync(10000, ct, "-s", serial, "forward", "tcp:0", socketName)
            .ConfigureAwait(false);
        if (!fwd.Ok || !int.TryParse(fwd.StdOut.Trim(), out _port) || _port <= 0)
            throw new SessionException(Lang.T("Не удалось открыть канал к телефону", "Could not open a channel to the phone"), fwd.AllText);

        // With tunnel_forward=true the desktop connects into the forwarded port rather than the
        // phone connecting out, which is why connection attempts follow the start of the helper.
        var args = new List<string>
        {
            "-s", serial, "shell",
            "CLASSPATH=/data/local/tmp/scrcpy-server.jar",
            "app_process", "/", "com.genymobile.scrcpy.Server", AppPaths.ServerVersion,
            "scid=" + scid.ToString("x8"),
            "log_level=info",
            // Звук телефона — только по запросу.
            _options.Audio ? "audio=true" : "audio=false",
            "tunnel_forward=true",
            "video_bit_rate=" + _options.BitRate,
            "max_size=" + _options.MaxSize,
            "max_fps=" + _options.MaxFps,
        };
        if (_options.KeepAwake) args.Add("keep_active=true");
        if (_options.ShowTouches) args.Add("show_touches=true");
        // The clipboard flag is only added when autosync is turned off.
        if (!_options.ClipboardAutosync) args.Add("clipboard_autosync=false");
        // Звук ждут сырым: его без декодера отдают проигрывателю.
        if (_options.Audio) args.Add("audio_codec=raw");

        // Each output line of the helper goes to OnServerLine, which feeds the diagnostics and the
        // brand and input-refusal events.
        _serverProcess = _adb.StartLongRunning(OnServerLine, args.ToArray());

        // Сокеты подключаются по порядку: видео, звук (если его просили), управление.
        // Первый байт на видеосокете показывает, что сервер готов.
        // The socket already confirmed by a byte is the video socket; the connect order must match
        // the order the helper expects: video, audio, control.
        _videoClient = await ConnectFirstSocketAsync(ct).ConfigureAwait(false);
        // No audio socket is opened when audio=false was passed, so the helper then expects only
        // video and control.
        if (_options.Audio)
        {
            _audioClient = new TcpClient(AddressFamily.InterNetwork);
            await _audioClient.ConnectAsync(IPAddress.Loopback, _port, ct).ConfigureAwait(false);
        }
        _controlClient = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
        await _controlClient.ConnectAsync(IPAddress.Loopback, _port, ct).ConfigureAwait(false);

        // Имя устройства сервер шлёт первым делом — только в видеопоток.
        byte[] meta = new byte[64];
        // The name is a 64-byte NUL-padded field, taken up to the first zero byte or in full if
        // none; ReadExactAsync gives it 10 seconds.
        await ReadExactAsync(_videoClient.GetStream(), meta, ct).ConfigureAwait(false);
        int nul = Array.IndexOf<byte>(meta, 0);
        DeviceName = Encoding.UTF8.GetString(meta, 0, nul < 0 ? meta.Length : nul);
        Log.Info(Lang.F("Телефон «{0}» ({1}) подключён, порт {2}", "Phone «{0}» ({1}) connected, port {2}", DeviceName, serial, _port));

        // Threads start only after the name is consumed, so VideoLoop begins exactly at the codec
        // id; as background threads they do not keep the process alive.
        _videoThread = new Thread(VideoLoop) { IsBackground = true, Name = "galvinex-video" };
        _controlReadThread = new Thread(ControlReadLoop) { IsBackground = true, Name = "galvinex-control-read" };
        _controlWriteThread = new Thread(ControlWriteLoop) { IsBackground = true, Name = "galvinex-control-write" };
        _videoThread.Start();
        _controlReadThread.Start();
        _controlWriteThread.Start();
        if (_audioClient != null)
        {
            _audioThread = new Thread(AudioLoop) { IsBackground = true, Name = "galvinex-audio" };
            _audioThread.Start();
        }
    }

    /// <summary>
    /// Звук телефона: сначала код кодека, затем пакеты — заголовок 12 байт (длина в последних четырёх)
    /// и сырые данные, которые сразу уходят проигрывателю.
    /// </summary>
    private void AudioLoop()
    {
        AudioPlayer? player = null;
        byte[]? buf = null;
        // With GALVINEX_AUDIO_DEBUG=1 the player's queue and speed statistics are logged.
        bool debug = Environment.GetEnvironmentVariable("GALVINEX_AUDIO_DEBUG") == "1";
        long lastStat = 0;
        try
        {
            var stream = _audioClient!.GetStream();
            // One 12-byte buffer serves first for the 4-byte codec id and then for every packet
            // header.
            byte[] header = new byte[12];
            ReadExact(stream, header, 4);
            uint id = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(header);
            // An unexpected codec only turns audio off; the method returns without Close, and
            // video and control keep running.
            if (id != CodecRawAudio)
            {
                Log.Warn(Lang.T("Телефон не отдаёт звук, код ", "The phone gives no sound, code ") + id.ToString("x8"));
                AudioProblem = Lang.T("Телефон не отдаёт звук (нужен Android 11 или новее)", "The phone gives no sound (Android 11 or newer is needed)");
                AudioFailed?.Invoke(AudioProblem);
                return;
            }

            // If no player can be created, packets are still read and dropped through
            // player?.Write so the loop stays aligned with the packet headers.
            player = AudioPlayer.TryCreate(out string? audioProblem);
            if (player == null)
            {
                AudioProblem = Lang.T("Звук не включился: ", "The sound did not start: ") + audioProblem;
                AudioFailed?.Invoke(AudioProblem);
            }
            else Log.Info(Lang.T("Звук телефона идёт на компьютер", "Phone sound goes to the computer"));

            while (true)
            {
                ReadExact(stream, header, 12);
                int size = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(8));
                // Sizes above 1 MiB or negative throw, which ends only the audio thread through
                // the catch below.
                if (size < 0 || size > 1024 * 1024) throw new System.IO.IOException(Lang.T("неверный размер пакета звука: ", "wrong sound packet size: ") + size);
                // A zero-length packet has no payload to read.
                if (size == 0) continue;
                // The rented buffer only grows: a 3840-byte packet rents at least 3840 bytes, and
                // a later 2000-byte packet reuses it. The pool may hand out a larger array, hence
                // the slice to size.
                if (buf == null || buf.Length < size)
                {
                    if (buf != null) System.Buffers.ArrayPool<byte>.Shared.Return(buf);
                    buf = System.Buffers.ArrayPool<byte>.Shared.Rent(size);
                }
                ReadExact(stream, buf, size);
                player?.Write(buf.AsSpan(0, size));
                // Statistics are logged at most once a second.
                if (debug && player != null && Environment.TickCount64 - lastStat > 1000)
                {
                    lastStat = Environment.TickCount64;
                    Log.Info(Lang.T(
                        $"Звук: очередь={player.QueuedMs}мс запас={player.ReserveMs}мс скорость={player.Speed.ToString("0.0000", CultureInfo.InvariantCulture)} пропуски={player.SkippedChunks} паузы={player.Underruns}",
                        $"Sound: queue={player.QueuedMs}ms reserve={player.ReserveMs}ms speed={player.Speed.ToString("0.0000", CultureInfo.InvariantCulture)} skipped={player.SkippedChunks} pauses={player.Underruns}"));
                }
            }
        }
        catch (Exception ex)
        {
            // After Close the socket is shut on purpose, so the resulting error is logged and
            // reported only while the session is still open.
            if (Volatile.Read(ref _closed) == 0)
            {
                AudioProblem = Lang.T("Звук прервался: ", "Sound interrupted: ") + ex.Message;
                Log.Warn(AudioProblem);
                AudioFailed?.Invoke(AudioProblem);
            }
        }
        finally
        {
            // The session summary is logged only if the player had pauses or skipped chunks.
            if (player != null && (player.SkippedChunks > 0 || player.Underruns > 0))
                Log.Info(Lang.F("Звук за сеанс: пауз {0}, пропущено кусков {1}", "Sound for the session: {0} pauses, {1} chunks skipped", player.Underruns, player.SkippedChunks));
            player?.Dispose();
            if (buf != null) System.Buffers.ArrayPool<byte>.Shared.Return(buf);
        }
    }

    /// <summary>
    /// Подключается, пока сервер не пришлёт на сокет первый байт, — до этого он ещё не готов.
    /// Не больше 150 попыток; если сервер завершился, сразу объясняет почему.
    /// </summary>
    private async Task<TcpClient> ConnectFirstSocketAsync(CancellationToken ct)
    {
        byte[] one = new byte[1];
        // Up to 150 attempts, each at most a 3-second read plus a 100 ms pause.
        for (int attempt = 0; attempt < 150; attempt++)
        {
            ct.ThrowIfCancellationRequested();

            var server = _serverProcess;
            // A helper that has already exited will never answer, so its log is turned into a
            // reason at once.
            if (server is { HasExited: true })
                throw new SessionException(ExplainServerFailure(), JoinServerLines());

            TcpClient? client = null;
            try
            {
                client = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
                // A connection to the forwarded port can succeed before the helper listens, so
                // only a received byte proves it is ready.
                await client.ConnectAsync(IPAddress.Loopback, _port, ct).ConfigureAwait(false);

                using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The read timeout is linked to the caller's token, so either one can end the
                // read.
                readTimeout.CancelAfter(3000);
                if (await client.GetStream().ReadAsync(one.AsMemory(0, 1), readTimeout.Token).ConfigureAwait(false) == 1)
                    return client;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                client?.Dispose();
                throw;
            }
            catch (Exception)
            {
                // сервер ещё не готов — подождём и попробуем снова
            }
            client?.Dispose();
            await Task.Delay(100, ct).ConfigureAwait(false);
        }
        throw new SessionException(ExplainServerFailure(), JoinServerLines());
    }

    private void OnServerLine(string line)
    {
        lock (_serverLines)
        {
            _serverLines.Add(line);
            // The buffer keeps at most 200 lines, dropping the oldest first.
            if (_serverLines.Count > 200) _serverLines.RemoveAt(0);
        }
        Log.Info(Lang.T("[телефон] ", "[phone] ") + line);

        // Every line mentioning INJECT_EVENTS raises InputRefused again, not just the first one.
        if (line.Contains("INJECT_EVENTS", StringComparison.Ordinal)) InputRefused?.Invoke();

        if (_brand == null && ParseBrand(line) is { } brand)
        {
            _brand = brand;
            BrandKnown?.Invoke(brand);
        }
    }

    /// <summary>Разбор строки журнала сервера вида «… Device: [samsung] SM-S918B (…».</summary>
    public static string? ParseBrand(string line)
    {
        // Example: "Device: [Samsung] X" gives "samsung". "[]" makes close equal at and returns
        // null, and "[  ]" trims to empty and also returns null.
        int at = line.IndexOf("Device: [", StringComparison.Ordinal);
        if (at < 0) return null;
        at += "Device: [".Length;
        int close = line.IndexOf(']', at);
        if (close <= at) return null;
        string brand = line[at..close].Trim().ToLowerInvariant();
        return brand.Length == 0 ? null : brand;
    }

    private string JoinServerLines()
    {
        lock (_serverLines) return string.Join("\n", _serverLines);
    }

    /// <summary>Немногие наглядные причины; остальное — общее «не ответил».</summary>
    private string ExplainServerFailure()
    {
        // Checks run in order and the first match wins; the app_process test needs both phrases in
        // the log.
        string log = JoinServerLines();
        if (log.Contains("Could not find any encoder", StringComparison.OrdinalIgnoreCase))
            return Lang.T("Телефон не смог начать показ экрана", "The phone could not start showing its screen");
        if (log.Contains("not found", StringComparison.OrdinalIgnoreCase) && log.Contains("app_process", StringComparison.Ordinal))
            return Lang.T("На телефоне не запустился помощник", "The helper did not start on the phone");
        return Lang.T("Помощник на телефоне не ответил", "The helper on the phone did not answer");
    }

    //---------------------------------------------------------------- сообщения телефону

    /// <summary>Ставит сообщение в очередь; пишет его отдельный поток — чтение картинки и отправка не ждут друг друга.</summary>
    public void Send(byte[] message)
    {
        // After Close, messages are dropped. If Close slips in between the check and Add, the
        // completed queue throws, which is caught below.
        if (Volatile.Read(ref _closed) != 0) return;
        try { _outgoing.Add(message); }
        catch (InvalidOperationException) { /* сеанс уже закрыт */ }
    }

    private void ControlWriteLoop()
    {
        try
        {
            var stream = _controlClient!.GetStream();
            // Messages are written one by one in the order Send queued them; Close ends the loop
            // through _stop, which is the quiet OperationCanceledException path.
            foreach (var msg in _outgoing.GetConsumingEnumerable(_stop.Token))
                stream.Write(msg, 0, msg.Length);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Close(Lang.T("управление прервалось: ", "control interrupted: ") + ex.Message);
        }
    }

    /// <summary>
    /// Читает одно сообщение телефона: его тип, текст буфера обмена или номер подтверждения.
    /// </summary>
    public static (int Type, string? Text, long Sequence) ReadDeviceMessage(Stream stream)
    {
        // An 8-byte scratch buffer holds the type byte and then the largest fixed field, the
        // 8-byte sequence.
        var scratch = new byte[8];
        ReadExact(stream, scratch, 1);
        switch (scratch[0])
        {
            case DeviceMsg.ClipboardText:
                // Clipboard text is a 4-byte big-endian length of at most 256 KiB, followed by
                // UTF-8 bytes.
                ReadExact(stream, scratch, 4);
                int len = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(scratch);
                if (len is < 0 or > 256 * 1024) throw new System.IO.IOException(Lang.T("неверная длина текста буфера", "wrong clipboard text length"));
                var text = new byte[len];
                ReadExact(stream, text, len);
                return (DeviceMsg.ClipboardText, Encoding.UTF8.GetString(text), 0);
            case DeviceMsg.AckClipboard:
                // The acknowledgement carries an 8-byte big-endian sequence number.
                ReadExact(stream, scratch, 8);
                return (DeviceMsg.AckClipboard, null, System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(scratch));
            case DeviceMsg.UhidOutput:
                ReadExact(stream, scratch, 4);
                // Of the 4 bytes read, only the last two are used, as the payload length; the
                // payload is read so the next message starts at the right byte.
                int datalen = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(scratch.AsSpan(2));
                var data = new byte[datalen];
                ReadExact(stream, data, datalen);
                return (DeviceMsg.UhidOutput, null, 0); // данные UHID читаются и пропускаются
            default:
                // An unknown type cannot be skipped because its length is unknown, so it throws
                // and ControlReadLoop closes the session.
                throw new System.IO.IOException(Lang.T("неизвестное сообщение телефона: ", "unknown message from the phone: ") + scratch[0]);
        }
    }

    private void ControlReadLoop()
    {
        try
        {
            var stream = _controlClient!.GetStream();
            while (true)
            {
                var (type, text, seq) = ReadDeviceMessage(stream);
                if (type == DeviceMsg.ClipboardText) ClipboardReceived?.Invoke(text!);
                else if (type == DeviceMsg.AckClipboard) ClipboardAcknowledged?.Invoke(seq);
            }
        }
        catch (Exception ex)
        {
            // This also runs when Close itself shut the socket; Close then returns at once because
            // _closed is already set.
            Close(Lang.T("связь с телефоном прервалась: ", "connection to the phone interrupted: ") + ex.Message);
        }
    }

    //---------------------------------------------------------------- видео

    private unsafe void VideoLoop()
    {
        H264Decoder? decoder = null;
        byte[]? buf = null;
        try
        {
            // The raw Socket is kept for Available, which shows how many bytes are already waiting
            // without reading them.
            var socket = _videoClient!.Client;
            var stream = _videoClient.GetStream();
            byte[] meta = new byte[12];

            ReadExact(stream, meta, 4);
            uint codec = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(meta);
            // Codec ids 0 and 1 are reported as the phone failing to start; any other mismatch is
            // reported as an unknown video kind.
            if (codec != CodecH264)
                throw new SessionException(
                    codec <= 1 ? Lang.T("Телефон не смог начать показ экрана", "The phone could not start showing its screen")
                               : Lang.T("Телефон прислал видео неизвестного вида", "The phone sent video of an unknown kind"),
                    "codec id 0x" + codec.ToString("x8"));

            // Матрица цвета по SPS последнего ключевого кадра: -1 — неизвестно.
            int packetRange = -1;
            // Full-range flag from the same SPS, passed to CopyBgra together with packetRange.
            bool packetFullRange = false;

            // Сколько прошло с последнего показанного кадра.
            var timer = System.Diagnostics.Stopwatch.StartNew();

            while (true)
            {
                ReadExact(stream, meta, 12);

                // The first header byte's high bit is bit 63 of the big-endian 64-bit field. When
                // set, the packet is a configuration with width at bytes 4–7 and height at 8–11,
                // and the decoder and color info are reset.
                if ((meta[0] & 0x80) != 0) // разбираем пакет конфигурации
                {
                    int width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(meta.AsSpan(4));
                    int height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(meta.AsSpan(8));
                    if (width <= 0 || height <= 0 || width > 16384 || height > 16384)
                        throw new System.IO.IOException(Lang.F("неверный размер видео {0}x{1}", "wrong video size {0}x{1}", width, height));
                    _sessionWidth = width;
                    _sessionHeight = height;
                    decoder?.Dispose();
                    decoder = new H264Decoder();
                    packetRange = -1;
                    Log.Info(Lang.F("Видео {0}x{1}", "Video {0}x{1}", width, height));
                    VideoSizeChanged?.Invoke(width, height);
                    continue;
                }

                // In a media header the 64-bit field is the timestamp with flag bits; bit 62,
                // tested below, marks a key frame.
                ulong pts = System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(meta);
                int size = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(meta.AsSpan(8));
                if (size <= 0 || size > MaxPacketBytes)
                    throw new System.IO.IOException(Lang.T("неверный размер пакета видео: ", "wrong video packet size: ") + size);

                if (buf == null || buf.Length < size)
                {
                    if (buf != null) System.Buffers.ArrayPool<byte>.Shared.Return(buf);
                    buf = System.Buffers.ArrayPool<byte>.Shared.Rent(size);
                }
                ReadExact(stream, buf, size);

                var packet = new ReadOnlySpan<byte>(buf, 0, size);
                bool key = (pts & (1UL << 62)) != 0;
                // The decoder is created here if media arrives before any configuration packet.
                decoder ??= new H264Decoder();

                // По SPS ключевого кадра узнаём матрицу цвета и диапазон, которыми телефон закодировал картинку.
                if (key)
                {
                    var sps = SpsColorInfo.FromPacket(packet);
                    if (sps.Found)
                    {
                        packetFullRange = sps.FullRange;
                        // Codes 1, 5 and 6 are the H.264 matrix codes for BT.709 and BT.601; they
                        // map to 1 and 0, and any other code leaves -1 so the size fallback below
                        // decides.
                        packetRange = sps.MatrixCoefficients switch
                        {
                            1 => 1,
                            5 or 6 => 0,
                            _ => -1,
                        };
                    }
                }

                // A false result means no picture came out. A decoder error on a non-key packet
                // asks for a new key frame; errors on key packets ask for nothing.
                if (!decoder.Decode(packet))
                {
                    // Ошибка на разностном кадре: просим у телефона новый опорный кадр.
                    if (decoder.LastError != 0 && !key)
                        RequestKeyFrame(decoder.LastError);
                    continue;
                }

                // Counted before the skip below, so FrameCount also grows for frames that are
                // never shown.
                Interlocked.Increment(ref _frameCount);

                // Не показываем кадр, если за ним уже пришёл следующий, — но не дольше 80 мс без показа.
                if (socket.Available >= 12 && timer.ElapsedMilliseconds < 80)
                    continue;

                int w = decoder.Width, h = decoder.Height;
                // A null pointer from BeginWrite ends the thread without calling Close.
                byte* pixels = Frames.BeginWrite(w, h);
                if (pixels == null) break;

                // Если SPS матрицу не назвал, решаем по размеру картинки.
                int fullRange;
                if (packetRange >= 0)
                {
                    fullRange = packetRange;
                }
                else
                {
                    // Example: 1080x2400 has a smaller side of 1080, above 576, so 1; 720x576
                    // gives 0.
                    fullRange = Math.Min(w, h) > 576 ? 1 : 0;
                }

                // Rows are w*4 bytes wide. The black check, publishing and timer restart only
                // follow a copy that succeeded.
                if (decoder.CopyBgra(pixels, w * 4, h, fullRange, packetFullRange))
                {
                    _black = LooksBlack(pixels, w, h);
                    Frames.EndWrite(w, h);
                    timer.Restart();
                    FrameReady?.Invoke();
                }
            }
        }
        catch (SessionException ex)
        {
            // The video thread's SessionException carries a Detail such as the codec id, which is
            // logged but left out of the close reason.
            Log.Error(ex.Message + (ex.Detail == null ? "" : " (" + ex.Detail + ")"));
            Close(ex.Message);
        }
        catch (Exception ex)
        {
            Close(Lang.T("показ экрана прервался: ", "screen showing interrupted: ") + ex.Message);
        }
        finally
        {
            decoder?.Dispose();
            if (buf != null) System.Buffers.ArrayPool<byte>.Shared.Return(buf);
        }
    }

    /// <summary>
    /// Просит у телефона новый опорный кадр, но не чаще раза в 1,5 секунды.
    /// </summary>
    private void RequestKeyFrame(int error)
    {
        // Example: a request at 10000 ms makes an error at 11000 ms be ignored, while one at 11600
        // ms sends a new request.
        long now = Environment.TickCount64;
        if (now - Interlocked.Read(ref _lastResetTicks) < 1500) return;
        Interlocked.Exchange(ref _lastResetTicks, now);
        Log.Warn(Lang.T("Декодер сообщил об ошибке ", "The decoder reported error ") + error + Lang.T(", запрошен новый опорный кадр", ", a new key frame was requested"));
        Send(ControlMsg.ResetVideo());
    }

    /// <summary>
    /// Чёрная ли картинка: проверяет сетку 16×16 точек, ни одна не должна быть ярче порога.
    /// </summary>
    private static unsafe bool LooksBlack(byte* bgra, int width, int height)
    {
        const int grid = 16;
        const byte threshold = 10;
        for (int gy = 1; gy <= grid; gy++)
        {
            // The samples sit at interior points height*gy/17; a height of 1700 gives rows 100 to
            // 1600, so the frame edges are never sampled.
            int y = height * gy / (grid + 1);
            var row = bgra + (long)y * width * 4;
            for (int gx = 1; gx <= grid; gx++)
            {
                int x = width * gx / (grid + 1);
                var p = row + x * 4;
                // Only the blue, green and red bytes are checked; alpha is ignored. Any of the 256
                // samples above 10 means the picture is not black.
                if (p[0] > threshold || p[1] > threshold || p[2] > threshold) return false;
            }
        }
        return true;
    }

    //---------------------------------------------------------------- сеть

    private static void ReadExact(Stream stream, byte[] buffer, int count)
    {
        int done = 0;
        while (done < count)
        {
            // Read may return fewer bytes than asked, so the loop continues; a result of 0 means
            // the peer closed and throws.
            int read = stream.Read(buffer, done, count - done);
            if (read <= 0) throw new EndOfStreamException(Lang.T("телефон закрыл соединение", "the phone closed the connection"));
            done += read;
        }
    }

    private static async Task ReadExactAsync(NetworkStream stream, byte[] buffer, CancellationToken ct)
    {
        int done = 0;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 10 seconds cover the whole read, not each call; a timeout surfaces as
        // OperationCanceledException, not as SessionException.
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        while (done < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(done), timeout.Token).ConfigureAwait(false);
            if (read <= 0)
                throw new SessionException(Lang.T("Помощник на телефоне не ответил", "The helper on the phone did not answer"), Lang.T("соединение закрыто при чтении имени устройства", "connection closed while reading the device name"));
            done += read;
        }
    }

    private void Close(string reason)
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        Log.Info(Lang.T("Сеанс закрыт: ", "Session closed: ") + reason);

        // Each step is wrapped so one failure does not skip the rest. Closing the sockets unblocks
        // the blocking reads on the worker threads, which then exit through their catch blocks.
        try { _stop.Cancel(); } catch { }
        try { _outgoing.CompleteAdding(); } catch { }
        try { _videoClient?.Close(); } catch { }
        try { _controlClient?.Close(); } catch { }
        try { _audioClient?.Close(); } catch { }

        _completion.TrySetResult(reason);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Close runs first so the threads unblock before they are joined.
        Close(Lang.T("остановлен", "stopped"));

        Adb.TryKill(_serverProcess);
        try { _serverProcess?.Dispose(); } catch { }

        // Кадры освобождаем только после того, как поток видео закончил.
        var video = _videoThread;
        // The join is skipped when DisposeAsync runs on the video thread itself, because a thread
        // joining itself would only wait out the timeout.
        if (video != null && !ReferenceEquals(video, Thread.CurrentThread))
            await Task.Run(() => video.Join(3000)).ConfigureAwait(false);
        // The joins are bounded (3 s video, 0.5 s control, 1 s audio), so a stuck thread delays
        // disposal but cannot hang it.
        _controlReadThread?.Join(500);
        _controlWriteThread?.Join(500);
        _audioThread?.Join(1000);

        // Frames is freed only after the video join, because the video thread writes into its
        // buffer.
        Frames.Dispose();

        if (_port > 0)
        {
            // Removing the forward gets 4 seconds, and any error is ignored since the session is
            // ending anyway.
            try { await _adb.RunAsync(4000, CancellationToken.None, "-s", _options.Serial, "forward", "--remove", "tcp:" + _port).ConfigureAwait(false); }
            catch { }
        }

        try { _stop.Dispose(); } catch { }
    }
}
