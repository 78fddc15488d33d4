/*
 * Immutable record of the link's phase, device name, transport flags, detail text and phone hint.
 */
namespace ZenbeLix.Core;

public sealed record LinkStatus(LinkPhase Phase, string DeviceName = null, bool ViaWifi = false,
                                string Detail = null, bool ViaInternet = false,
                                PhoneHint Hint = PhoneHint.None);

/// <summary>
/// The microphone route's phase, detail text, the output it plays into, whether that output was
/// made the system's default microphone, and the way the sound comes.
/// </summary>
public sealed record MicState(MicPhase Phase, string? Detail = null, string? Output = null,
                              bool SystemDefault = false, string? Via = null);
