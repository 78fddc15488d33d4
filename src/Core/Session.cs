/*
 * Processes 16-bit little-endian PCM buffers from the phone microphone. Process boosts each buffer
 * in place, measures its peak level and run of zero samples, then passes it to the AudioPlayer.
 * GainDb stores a fixed-point factor that ApplyGain reads. Level is kept as float bits behind
 * Volatile reads and writes. SessionOptions holds session settings with defaults, and
 * SessionException pairs a user message with optional details.
 */
using System.Diagnostics;
using System.Net.Sockets;
using ZenbeLix.Interop;

namespace ZenbeLix.Core;

/// <summary>
/// Обработка звука с микрофона телефона: усиление, измерение уровня и сообщение,
/// если микрофонный поток долго присылает одни нули.
/// </summary>
internal sealed class MicSignal
{
    /// <summary>Сколько миллисекунд одних нулей подряд считается тишиной.</summary>
    private const int SilenceReportMs = 3_000;

    private readonly AudioPlayer _player;
    private int _levelBits;
    private int _zeroMs;
    private bool _silenceReported;

    private volatile int _gainDb;
    private volatile int _gainFactor = 256;

    public MicSignal(AudioPlayer player) { _player = player; }

    /// <summary>Телефон присылает одни нули дольше <see cref="SilenceReportMs"/>; сообщается один раз.</summary>
    public event Action? SilenceDetected;

    /// <summary>Уровень последнего полученного буфера, 0–1; затухает, а не обрывается скачком.</summary>
    public float Level => BitConverter.Int32BitsToSingle(Volatile.Read(ref _levelBits));

    /// <summary>Всего получено звука, мс.</summary>
    public long ReceivedMs { get; private set; }

    /// <summary>Усиление приёма в дБ: свой микрофон телефона у многих ловит чуть слышно.</summary>
    public int GainDb
    {
        get => _gainDb;
        set
        {
            _gainDb = Math.Clamp(value, 0, 24);
            // The factor is fixed point with 256 meaning 1.0, so 6 dB gives 10^0.3 × 256 ≈ 511,
            // and 24 dB gives 4058.
            _gainFactor = (int)Math.Round(Math.Pow(10, _gainDb / 20.0) * 256);
        }
    }

    public void Process(Span<byte> samples)
    {
        ApplyGain(samples);
        Measure(samples);
        _player.Write(samples);
    }

    private void ApplyGain(Span<byte> samples)
    {
        int f = _gainFactor;
        // At unity gain the buffer is left unchanged.
        if (f == 256) return;
        // A trailing odd byte is skipped.
        for (int i = 0; i + 1 < samples.Length; i += 2)
        {
            int amp = (short)(samples[i] | samples[i + 1] << 8);
            // Shifting right by 8 divides by 256, and the clamp stops wraparound. For example,
            // 20000 × 511 >> 8 = 39921 is clamped to 32767.
            amp = Math.Clamp(amp * f >> 8, short.MinValue, short.MaxValue);
            samples[i] = (byte)amp;
            samples[i + 1] = (byte)(amp >> 8);
        }
    }

    private void Measure(ReadOnlySpan<byte> samples)
    {
        int peak = 0;
        bool sawSignal = false;
        for (int i = 0; i + 1 < samples.Length; i += 2)
        {
            int amp = (short)(samples[i] | samples[i + 1] << 8);
            if (amp != 0) sawSignal = true;
            if (amp < 0) amp = -amp;
            if (amp > peak) peak = amp;
        }
        // Assumes 48 kHz and 4 bytes per frame, so 19200 bytes count as 100 ms. Integer division
        // makes buffers under 192 bytes count as 0 ms.
        int ms = samples.Length * 1000 / AudioPlayer.BytesPerSecond;
        ReceivedMs += ms;
        // The level falls by at most 20% per buffer, so 0.5 decays to 0.4 when the new peak is
        // lower.
        float level = Math.Max(peak / 32768f, Level * 0.8f);
        Volatile.Write(ref _levelBits, BitConverter.SingleToInt32Bits(level));
        // Any nonzero sample restarts the silence count.
        if (sawSignal) { _zeroMs = 0; return; }
        _zeroMs += ms;
        if (_zeroMs >= SilenceReportMs && !_silenceReported)
        {
            // Nothing in the class clears this flag, so the warning fires at most once per
            // instance.
            _silenceReported = true;
            Log.Warn(Lang.T("Телефон присылает с микрофона одну тишину (нули)", "The phone sends only silence from the microphone (zeros)"));
            // A failing handler is logged rather than thrown, so the buffer still reaches the
            // player.
            try { SilenceDetected?.Invoke(); }
            catch (Exception ex) { Log.Error(Lang.T("Ошибка при сообщении о тишине", "Error while reporting silence"), ex); }
        }
    }
}

public sealed class SessionOptions
{
    public required string Serial { get; init; }
    public required string ServerFile { get; init; }
    public int MaxSize { get; init; } = 1600;
    public int BitRate { get; init; } = 8_000_000;
    public int MaxFps { get; init; } = 60;
    public bool ShowTouches { get; init; }
    public bool KeepAwake { get; init; } = true;
    public bool ClipboardAutosync { get; init; } = true;
    public bool Audio { get; init; }
}

/// <summary>Ошибка сеанса: сообщение для пользователя и необязательные подробности.</summary>
public sealed class SessionException : Exception
{
    public SessionException(string userMessage, string? detail = null) : base(userMessage) { Detail = detail; }
    public string? Detail { get; }
}
