/*
 * Plays raw 16-bit stereo 48 kHz PCM through OpenAL. Write gathers bytes into a pending array.
 * Once at least a 20 ms chunk is there, QueuePending recycles finished buffers, drops chunks when
 * the queue runs long, queues the chunk on the single source and starts playback once 60 ms are
 * waiting. While playing, KeepInStep measures the unplayed reserve about once a second and nudges
 * the source pitch so the queue neither drains nor grows; ResetReserve undoes this whenever the
 * source is not playing. Native calls go through a resolver that loads OpenAL from the program
 * folder first, and Write and Dispose serialize on one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenbeLix.Core;

/// <summary>
/// Вывод звука телефона через OpenAL: 16-битное стерео 48 кГц, очередь буферов и мягкая
/// подстройка скорости, чтобы запас в очереди не копился и не кончался. Библиотека OpenAL
/// ищется сначала рядом с программой, затем обычным поиском системы.
/// </summary>
public sealed partial class AudioPlayer : IDisposable
{
    public const int SampleRate = 48000;
    /// <summary>
    /// Four bytes per frame (two channels of two bytes): 48000 × 4 = 192000 bytes per second, the
    /// unit behind every millisecond constant below; ChunkBytes is thus 3840.
    /// </summary>
    public const int BytesPerSecond = SampleRate * 2 * 2;

    private const string Lib = "galvinex_openal";
    private const int AlcDeviceSpecifier = 0x1005;
    private const int AlcAllDevicesSpecifier = 0x1013;
    private const int FormatStereo16 = 0x1103;
    private const int SourceState = 0x1010;
    private const int Playing = 0x1012;
    private const int Stopped = 0x1014;
    private const int BuffersProcessed = 0x1016;
    private const int Pitch = 0x1003;
    private const int ByteOffset = 0x1026;
    private const int ChunkBytes = 20 * BytesPerSecond / 1000; //   20 мс в кусочке — до него байты только в своём буфере
    /// <summary>
    /// 60 ms = 11520 bytes must be queued before a new or stopped source is started.
    /// </summary>
    private const int StartBytes = 60 * BytesPerSecond / 1000;
    private const int MaxQueuedBytes = 300 * BytesPerSecond / 1000; //   больше 300 мс в очереди — кусочки выбрасываются
    /// <summary>
    /// 170 ms = 32640 bytes; staying above this for over two seconds while playing makes
    /// QueuePending drop chunks.
    /// </summary>
    private const int HighBytes = 170 * BytesPerSecond / 1000;

    // Подстройка скорости по запасу очереди: запас меряется минимумом за секунду.
    private const int ReserveLow = 25 * BytesPerSecond / 1000; //  25 мс внизу — замедление
    private const int ReserveHigh = 50 * BytesPerSecond / 1000; //  50 мс сверху — ускорение
    /// <summary>
    /// Pitch change per millisecond of reserve shortfall or excess; slowing is capped at 0.5 % and
    /// speeding up at 1 %.
    /// </summary>
    private const float SlowPerMs = 0.0005f;
    private const float MaxSlow = 0.005f;
    private const float FastPerMs = 0.0002f;
    private const float MaxFast = 0.01f;
    /// <summary>
    /// Once this many buffers exist and none is free, new chunks are skipped.
    /// </summary>
    private const int MaxBuffers = 64;

    /// <summary>
    /// Address of alcSetThreadContext when the thread-local context extension exists, looked up
    /// once by SetThreadContextFunction; null otherwise.
    /// </summary>
    private static unsafe delegate* unmanaged[Cdecl]<nint, byte> _setThreadContext;
    private static bool _threadContextLooked;

    /// <summary>
    /// Every entry point uses the Lib name, so Resolve decides which OpenAL file serves them all.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern nint alcOpenDevice(nint name);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern nint alcCreateContext(nint device, nint attributes);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern byte alcMakeContextCurrent(nint context);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void alcDestroyContext(nint context);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern byte alcCloseDevice(nint device);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern unsafe void alGenSources(int count, uint* sources);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern unsafe void alDeleteSources(int count, uint* sources);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern unsafe void alGenBuffers(int count, uint* buffers);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern unsafe void alDeleteBuffers(int count, uint* buffers);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern unsafe void alBufferData(
        uint buffer, int format, byte* data, int size, int frequency);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern unsafe void alSourceQueueBuffers(uint source, int count, uint* buffers);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern unsafe void alSourceUnqueueBuffers(uint source, int count, uint* buffers);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern unsafe void alGetSourcei(uint source, int parameter, int* value);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void alSourcef(uint source, int parameter, float value);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void alSourcePlay(uint source);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void alSourceStop(uint source);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void alSourceRewind(uint source);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int alGetError();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern nint alcGetString(nint device, int parameter);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern unsafe byte alcIsExtensionPresent(nint device, byte* name);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern unsafe nint alcGetProcAddress(nint device, byte* name);

    private static bool _resolverSet;

    /// <summary>Сколько звука стоит в очереди вывода, в мс.</summary>
    public int QueuedMs => _queuedBytes * 1000 / BytesPerSecond;

    /// <summary>
    /// The pitch actually applied to the source; it changes only when SetSpeed succeeds.
    /// </summary>
    public float Speed => _speed;

    private readonly object _lock = new();
    /// <summary>
    /// Buffers unqueued after playing; they are reused before any new buffer is generated.
    /// </summary>
    private readonly Stack<uint> _free = [];
    /// <summary>
    /// Every buffer ever generated, whether queued or free.
    /// </summary>
    private readonly List<uint> _allBuffers = [];
    /// <summary>
    /// Each unqueued buffer subtracts its own size from _queuedBytes.
    /// </summary>
    private readonly Queue<int> _queuedSizes = []; //   в том же порядке, что и очередь источника
    /// <summary>
    /// Room for four chunks. Write copies as much as fits, so one queued buffer can hold up to
    /// 15360 bytes (80 ms). QueuePending leaves at most three bytes behind, so there is always
    /// room.
    /// </summary>
    private readonly byte[] _pending = new byte[ChunkBytes * 4]; //   здесь собирается кусочек
    /// <summary>
    /// Written round-robin through _recentIndex; the speed-up uses the smallest of the three.
    /// </summary>
    private readonly int[] _recentMins = new int[3]; //   минимумы запаса за три последние секунды
    private nint _device;
    private nint _context;
    private uint _source;
    private int _pendingLength;
    /// <summary>
    /// Bytes in buffers still queued on the source, the part already played included; it changes on
    /// queue, on unqueue and on stop.
    /// </summary>
    private int _queuedBytes;
    private int _buffersMade;
    /// <summary>
    /// Lowest reserve in the current one-second window; int.MaxValue means nothing has been
    /// measured yet.
    /// </summary>
    private int _windowMin = int.MaxValue;
    private float _speed = 1;
    private bool _disposed;
    /// <summary>
    /// Tick count when the queue first rose above HighBytes; zero means it is not above.
    /// </summary>
    private long _highSince;
    /// <summary>
    /// Tick count at which the current measuring window opened; zero means measuring has not
    /// started.
    /// </summary>
    private long _windowStart;
    private int _recentIndex;

    /// <summary>Сколько раз очередь кончалась — выводить было нечего.</summary>
    public int Underruns { get; private set; }

    /// <summary>Сколько кусочков выброшено: очередь переполнена или свободного буфера не нашлось.</summary>
    public int SkippedChunks { get; private set; }

    /// <summary>Наименьший запас очереди за последнюю секунду, мс; −1 — ещё не измерен.</summary>
    public int ReserveMs { get; private set; } = -1;

    /// <summary>Имя устройства; null — устройство по умолчанию.</summary>
    public string? DeviceName { get; private init; }

    /// <summary>
    /// Opens the named or default device, creates a context and checks it through Bind, then
    /// generates one source. Each failure releases what was opened and throws
    /// InvalidOperationException, whose text TryCreate passes on.
    /// </summary>
    private unsafe AudioPlayer(string? deviceName)
    {
        // The resolver must be set before the first native call, because the DllImport name is
        // only a key that Resolve maps to a real file.
        EnsureResolver();
        // fixed over a null array yields a null pointer, and a zero name asks OpenAL for its
        // default device.
        fixed (byte* name = deviceName is null ? null : Utf8Z(deviceName))
        {
            _device = alcOpenDevice(deviceName is null ? 0 : (nint)name);
        }

        if (_device == 0)
            throw new InvalidOperationException(deviceName is null
                ? Lang.T("на компьютере нет устройства вывода звука", "the computer has no sound output device")
                : Lang.T("не открылось устройство «", "the device did not open: «") + deviceName + "»");
        // No attribute list is passed, so the context uses the device's defaults.
        _context = alcCreateContext(_device, 0);
        if (_context == 0 || !Bind())
        {
            Release();
            throw new InvalidOperationException(Lang.T("звуковое устройство компьютера не открылось", "the computer’s sound device did not open"));
        }
        uint generated = 0;
        alGenSources(1, &generated);
        var gensError = alGetError();
        // источник с номером ноль — тоже отказ
        if (gensError != 0 || generated == 0)
        {
            Release();
            throw new InvalidOperationException(Lang.T("звуковое устройство компьютера не открылось", "the computer’s sound device did not open"));
        }
        _source = generated;
    }

    // ─── потоковый контекст OpenAL: ищется один раз ───
    private static unsafe delegate* unmanaged[Cdecl]<nint, byte> SetThreadContextFunction()
    {
        // Shares ResolverLock with EnsureResolver. The flag is set before the lookup, so an absent
        // extension or a thrown error is not queried again.
        lock (ResolverLock)
        {
            if (_threadContextLooked) return _setThreadContext;
            _threadContextLooked = true;
            try
            {
                // Queried with device 0, so the check and the address lookup are not tied to any
                // open device.
                fixed (byte* name = Utf8Z("ALC_EXT_thread_local_context"))
                {
                    if (alcIsExtensionPresent(0, name) != 0)
                        fixed (byte* symbol = Utf8Z("alcSetThreadContext"))
                            _setThreadContext =
                                (delegate* unmanaged[Cdecl]<nint, byte>)alcGetProcAddress(0, symbol);
                }
            }
            catch (Exception ex)
            {
                Log.Warn(Lang.T("OpenAL без потоковых контекстов: ", "OpenAL without thread contexts: ") + ex.Message);
            }

            if (_setThreadContext == null)
                Log.Warn(Lang.T("OpenAL без потоковых контекстов: два звука одновременно могут мешать друг другу", "OpenAL without thread contexts: two sounds at once may get in each other's way"));
            return _setThreadContext;
        }
    }

    /// <summary>
    /// Example: "abc" gives four bytes; the last one is never written and stays zero from
    /// allocation.
    /// </summary>
    private static byte[] Utf8Z(string text)
    {
        // нулевой символ в конце — иначе OpenAL читает строку до конца страницы памяти
        var bytes = new byte[Encoding.UTF8.GetByteCount(text) + 1];
        Encoding.UTF8.GetBytes(text, 0, text.Length, bytes, 0);
        return bytes;
    }

    /// <summary>Имена устройств вывода, как их перечисляет OpenAL.</summary>
    public static unsafe IReadOnlyList<string> OutputDevices()
    {
        var list = new List<string>();
        try
        {
            // Loading OpenAL can throw here when the library is missing; the catch below then
            // leaves the list empty.
            EnsureResolver();
            // полный список устройств — только при расширении ALC_ENUMERATE_ALL_EXT
            bool all;
            fixed (byte* name = Utf8Z("ALC_ENUMERATE_ALL_EXT"))
                all = alcIsExtensionPresent(0, name) != 0;
            // The result is a run of zero-terminated names closed by an empty one. Example: A,
            // NUL, B, NUL, NUL gives A and B, and the loop stops at the empty name.
            var names = (byte*)alcGetString(0, all ? AlcAllDevicesSpecifier : AlcDeviceSpecifier);
            while (names != null && *names != 0)
            {
                var length = 0;
                while (names[length] != 0) length++;
                list.Add(Encoding.UTF8.GetString(names, length));
                names += length + 1;
            }
        }
        catch (Exception ex)
        {
            Log.Warn(Lang.T("Список звуковых выходов недоступен: ", "List of sound outputs not available: ") + ex.GetType().Name + ": " + ex.Message);
        }

        return list;
    }

    /// <summary>Создаёт плеер; на компьютере без звука возвращает null с понятной причиной.</summary>
    public static AudioPlayer? TryCreate(out string? problem)
        => TryCreate(null, out problem);

    /// <summary>Плеер на устройстве с именем; null — устройство по умолчанию; при отказе — null и причина.</summary>
    public static AudioPlayer? TryCreate(string? deviceName, out string? problem)
    {
        try
        {
            problem = null;
            // DeviceName is set after construction through its init accessor.
            return new AudioPlayer(deviceName) { DeviceName = deviceName };
        }
        catch (Exception ex) // нет библиотеки или устройства
        {
            Log.Warn(Lang.T("Звук на компьютере недоступен: ", "Sound on the computer not available: ") + ex.GetType().Name + ": " + ex.Message);
            // Library loading failures map to the missing-file message, an
            // InvalidOperationException from the constructor keeps its own text, and anything else
            // gets a general message.
            problem = ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException
                ? Lang.T("нет файла OpenAL рядом с программой", "the OpenAL file is missing next to the program")
                : ex is InvalidOperationException
                    ? ex.Message
                    : Lang.T("звук компьютера недоступен", "the computer’s sound is not available");
            return null;
        }
    }

    /// <summary>Есть ли звук на компьютере: плеер открывается и сразу закрывается.</summary>
    public static bool IsAvailable(out string? problem)
    {
        // using accepts null, so a failed create is not disposed.
        using var player = TryCreate(out problem);
        return player != null;
    }

    /// <summary>Принимает 16-битный стерео PCM без заголовков.</summary>
    public void Write(ReadOnlySpan<byte> samples)
    {
        // Shares the lock with Dispose, so no write reaches OpenAL after release.
        lock (_lock)
        {
            if (_disposed) return;
            Bind();
            while (samples.Length > 0)
            {
                // Example: 20000 bytes into an empty pending array: 15360 fit and are queued as
                // one buffer, then the remaining 4640 go in and are queued too.
                var fit = Math.Min(samples.Length, _pending.Length - _pendingLength);
                samples[..fit].CopyTo(_pending.AsSpan(_pendingLength));
                _pendingLength += fit;
                samples = samples[fit..];
                if (_pendingLength >= ChunkBytes) QueuePending();
            }
        }
    }

    private unsafe void QueuePending()
    {
        // Example: 3843 pending bytes queue 3840 and carry 3 forward.
        var length = _pendingLength & ~3; //   ровно по выборкам стерео
        if (length == 0) return;
        // вернуть отыгравшие буферы в запас
        int state;
        // State is read before unqueueing, so a source that ran dry is seen here as Stopped.
        alGetSourcei(_source, SourceState, &state);
        int processed;
        alGetSourcei(_source, BuffersProcessed, &processed);
        // Each finished buffer goes back to _free and takes its size off _queuedBytes, so the
        // count matches what the source still holds.
        while (processed-- > 0)
        {
            uint done = 0;
            alSourceUnqueueBuffers(_source, 1, &done);
            if (alGetError() != 0) break;
            _free.Push(done);
            if (_queuedSizes.Count > 0) _queuedBytes -= _queuedSizes.Dequeue();
        }

        if (state == Stopped) // очередь кончилась: начинаем заново
        {
            // After a stop, the rewind returns the source to its initial state and the counters
            // restart at zero. Playback resumes only once 60 ms are queued again.
            alSourceRewind(_source);
            _queuedSizes.Clear();
            _queuedBytes = 0;
            _highSince = 0;
            Underruns++;
        }
        // Pitch is adjusted only while playing; otherwise the measurement restarts and the speed
        // returns to 1.
        if (state == Playing)
            KeepInStep();
        else
            ResetReserve();

        // очередь переполнена или больше двух секунд стоит высокой — новый кусочек выбрасываем
        var cut = _queuedBytes > MaxQueuedBytes;
        // A chunk is also dropped when the queue has stayed above 170 ms for over two seconds
        // while playing. Dropping shortens the delay without stopping playback.
        if (!cut && state == Playing && _queuedBytes > HighBytes)
        {
            var now = Environment.TickCount64;
            if (_highSince == 0) _highSince = now;
            else if (now - _highSince > 2000)
            {
                cut = true;
                _highSince = now - 1600; //   следующий выброс — не раньше чем через 400 мс
            }
        }
        else if (_queuedBytes <= HighBytes)
            _highSince = 0;

        // Buffer 0 means none: either the chunk is cut, or no buffer is free and 64 already exist.
        // The chunk is then counted in SkippedChunks.
        var buffer = 0u;
        if (!cut)
        {
            // A finished buffer is reused first; new ones are generated only up to MaxBuffers.
            if (_free.Count > 0) buffer = _free.Pop();
            else if (_buffersMade < MaxBuffers)
            {
                alGenBuffers(1, &buffer);
                if (alGetError() != 0) buffer = 0;
                else
                {
                    _buffersMade++;
                    _allBuffers.Add(buffer);
                }
            }
        }

        if (buffer != 0)
        {
            fixed (byte* data = _pending)
            {
                // Only the whole-frame length goes into the buffer; leftover bytes stay in
                // _pending.
                alBufferData(buffer, FormatStereo16, data, length, SampleRate);
            }
            alSourceQueueBuffers(_source, 1, &buffer);
            // The size is recorded only when queueing succeeds; otherwise the buffer goes back to
            // _free.
            if (alGetError() == 0)
            {
                _queuedSizes.Enqueue(length);
                _queuedBytes += length;
            }
            else _free.Push(buffer);
        }
        else SkippedChunks++;

        // Also runs when the chunk was skipped, so dropped audio is discarded rather than held
        // back.
        var rest = _pendingLength - length;
        if (rest > 0) Buffer.BlockCopy(_pending, length, _pending, 0, rest);
        _pendingLength = rest;
        // Playback starts, or restarts after an underrun, once at least 60 ms (11520 bytes, three
        // full chunks) are queued.
        if (state != Playing && _queuedBytes >= StartBytes) alSourcePlay(_source);
    }

    /// <summary>
    /// Подстройка скорости (Pitch) по запасу очереди: мало запаса — медленнее, много — быстрее.
    /// </summary>
    private unsafe void KeepInStep()
    {
        // запас = поставленное в очередь минус уже сыгранное
        int played;
        // The reserve is queued bytes minus the bytes played so far, clamped at zero.
        alGetSourcei(_source, ByteOffset, &played);
        if (alGetError() != 0) return; //   неизвестно — до следующего раза
        var reserve = Math.Max(0, _queuedBytes - played);
        if (reserve < _windowMin) _windowMin = reserve;

        var now = Environment.TickCount64;
        // The first call after a reset only opens the window, but its sample still counts toward
        // that window's minimum.
        if (_windowStart == 0)
        {
            _windowStart = now;
            return;
        }

        // A window closes on the first call at least one second after it opened, so its length
        // depends on how often chunks arrive.
        if (now - _windowStart < 1000) return;

        var newestReserve = _windowMin;
        _recentMins[_recentIndex] = newestReserve;
        _recentIndex = (_recentIndex + 1) % _recentMins.Length;
        var currentReserve = Math.Min(_recentMins[0], Math.Min(_recentMins[1], _recentMins[2])); // запас за три секунды

        _windowStart = now;
        _windowMin = int.MaxValue;
        // ReserveMs reports the newest window only, not the three-second minimum.
        ReserveMs = newestReserve * 1000 / BytesPerSecond;

        // замедление — по последней секунде, ускорение — только по трём секундам подряд
        var speed = 1.0f;
        // Example: a newest reserve of 20 ms (3840 bytes) is 5 ms short, so speed = 1 − 5 × 0.0005
        // = 0.9975; any reserve under 15 ms hits the 0.995 limit.
        if (newestReserve < ReserveLow) // мало запаса — замедляем
            speed = 1 - Math.Min(MaxSlow, (ReserveLow - newestReserve) * 1000.0f / BytesPerSecond * SlowPerMs);
        else if (currentReserve > ReserveHigh) //   запас растёт — ускоряем
            speed = 1 + Math.Min(MaxFast, (currentReserve - ReserveHigh) * 1000.0f / BytesPerSecond * FastPerMs);
        // Example: a three-second minimum of 75 ms is 25 ms over, giving 1 + 25 × 0.0002 = 1.005;
        // from 100 ms up the 1.01 limit applies. Between 25 and 50 ms the speed returns to 1.
        SetSpeed(speed);
    }

    /// <summary>Пока звук не играет, запас не меряется: всё сначала, скорость обычная.</summary>
    private void ResetReserve()
    {
        // A zero _windowStart makes the next KeepInStep call open a fresh window.
        _windowStart = 0;
        _windowMin = int.MaxValue;
        // Cleared to zero, not int.MaxValue, so after a restart the three-second minimum stays
        // zero, and there is no speed-up until three windows have passed.
        Array.Clear(_recentMins);
        _recentIndex = 0;
        ReserveMs = -1;
        SetSpeed(1);
    }

    private void SetSpeed(float speed)
    {
        // Changes under 0.00005 are not sent, which also skips the call when a reset finds the
        // speed already at 1.
        if (Math.Abs(speed - _speed) < 0.00005f) return;
        alSourcef(_source, Pitch, speed);
        // _speed follows the source only on success, so after a failed call the difference remains
        // and the value is sent again on the next adjustment.
        if (alGetError() == 0) _speed = speed;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // A second Dispose does nothing, so Release runs once.
            if (_disposed) return;
            _disposed = true;
            Release();
        }
    }

    private static readonly object ResolverLock = new();

    private static void EnsureResolver()
    {
        lock (ResolverLock)
        {
            if (_resolverSet) return;
            // SetDllImportResolver allows one resolver per assembly and throws on a second call,
            // so the flag guards it under the lock.
            _resolverSet = true;
            NativeLibrary.SetDllImportResolver(typeof(AudioPlayer).Assembly, Resolve);
        }
    }

    /// <summary>OpenAL: сначала рядом с программой, затем обычным поиском системы.</summary>
    private static nint Resolve(string name, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Zero for any other library name hands loading back to the runtime's default rules.
        if (name != Lib) return 0;
        string[] names = OperatingSystem.IsWindows() ? ["openal.dll", "soft_oal.dll", "OpenAL32.dll"]
            : OperatingSystem.IsMacOS() ? ["libopenal.dylib", "libopenal.1.dylib"]
            : ["libopenal.so", "libopenal.so.1"];
        // A copy in the program folder wins over the system's library.
        foreach (var candidate in names)
            if (NativeLibrary.TryLoad(Path.Combine(AppContext.BaseDirectory, candidate), out var handle))
                return handle;
        // Then the plain names through the normal search with the caller's search path. If every
        // attempt fails, the zero result leaves the runtime's default lookup of Lib, whose failure
        // surfaces as DllNotFoundException; TryCreate reports that as the missing OpenAL file.
        foreach (var candidate in names)
            if (NativeLibrary.TryLoad(candidate, assembly, searchPath, out var handle))
                return handle;
        return 0;
    }
}
