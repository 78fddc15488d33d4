/*
 * Android key code numbers sent to the phone, kept as integer constants. The AndroidKey enum
 * reuses a few of them as named values for the window. AndroidMeta holds the Shift and Ctrl
 * meta-state bits, which can be combined as flags.
 */
namespace ZenbeLix.Core;

/// <summary>Android key codes sent to the phone.</summary>
public static class AndroidKeys
{
    public const int Home = 3;
    public const int Back = 4;
    public const int Digit0 = 7;
    public const int DpadUp = 19;
    public const int DpadDown = 20;
    public const int DpadLeft = 21;
    public const int DpadRight = 22;
    public const int VolumeUp = 24;
    public const int VolumeDown = 25;
    public const int Power = 26;
    public const int LetterA = 29;
    public const int Tab = 61;
    public const int Space = 62;
    public const int Enter = 66;
    public const int Backspace = 67;
    public const int PageUp = 92;
    public const int PageDown = 93;
    public const int ForwardDelete = 112;
    public const int MoveHome = 122;
    public const int MoveEnd = 123;
    public const int Insert = 124;
    public const int AppSwitch = 187;
}

/// <summary>The key codes the window names, taken from <see cref="AndroidKeys"/>.</summary>
public enum AndroidKey
{
    Home = AndroidKeys.Home,
    VolumeUp = AndroidKeys.VolumeUp,
    VolumeDown = AndroidKeys.VolumeDown,
    Power = AndroidKeys.Power,
    /// <summary>
    /// Letter codes run on from LetterA in alphabet order, so V is 29 plus ('V' - 'A') = 21, giving
    /// 50.
    /// </summary>
    V = AndroidKeys.LetterA + ('V' - 'A'),
    AppSwitch = AndroidKeys.AppSwitch,
}

/// <summary>Android meta state flags.</summary>
[Flags]
public enum AndroidMeta
{
    /// <summary>
    /// Each value is a separate bit, so both can be OR'd into one meta state: Shift with Ctrl gives
    /// 0x1001.
    /// </summary>
    MetaShiftOn = 0x1,
    MetaCtrlOn = 0x1000,
}
