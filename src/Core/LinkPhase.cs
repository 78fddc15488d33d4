namespace ZenbeLix.Core;

public enum LinkPhase
{
    /// <summary>The first seconds, until the first answer.</summary>
    Starting,

    /// <summary>The Android build tools (adb) are missing.</summary>
    ToolsMissing,

    /// <summary>No phone is found.</summary>
    NoDevice,

    /// <summary>The device is not authorized (no trust on the phone).</summary>
    Unauthorized,

    /// <summary>The phone is offline.</summary>
    Offline,

    /// <summary>The phone is found, the link is coming up.</summary>
    Connecting,

    /// <summary>The picture is flowing.</summary>
    Streaming,

    /// <summary>The link broke mid-way - a new try is being made.</summary>
    Reconnecting,

    Failed
}

public enum MicPhase
{
    Off,

    /// <summary>On, no phone yet.</summary>
    WaitingForPhone,

    /// <summary>The phone is there, no audio flowing yet.</summary>
    Starting,

    /// <summary>Audio flowing.</summary>
    On,

    /// <summary>A virtual microphone is not installed.</summary>
    NeedsVirtualMic,
    Failed
}

public enum PhoneHint
{
    None,

    SamsungOnCable,

    SamsungRemembered
}
