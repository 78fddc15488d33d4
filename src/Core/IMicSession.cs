namespace ZenbeLix.Core;

/// <summary>
///     One live session behind the "microphone is on" switch.
/// </summary>
public interface IMicSession : IAsyncDisposable
{
    /// <summary>The output the session plays into.</summary>
    string? Output { get; }

    /// <summary>The way the sound goes, as shown to the user.</summary>
    string Via { get; }

    /// <summary>Captured level right now, 0..1.</summary>
    float Level { get; }

    /// <summary>Finishes when the session has ended.</summary>
    Task<string> Completion { get; }

    /// <summary>The session heard only silence.</summary>
    event Action SilenceDetected;

    /// <summary>The gain of the sent sound, in dB.</summary>
    int GainDb { get; set; }

    /// <summary>Milliseconds of sound received.</summary>
    long ReceivedMs { get; }
}
