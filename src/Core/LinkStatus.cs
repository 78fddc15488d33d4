/*
 * Immutable record of the link's phase, device name, transport flags, detail text and phone hint.
 */
namespace ZenbeLix.Core;

public sealed record LinkStatus(LinkPhase Phase, string DeviceName = null, bool ViaWifi = false,
                                string Detail = null, bool ViaInternet = false,
                                PhoneHint Hint = PhoneHint.None);
