/*
 * Messages between the computer and the helper on the phone, in the helper's binary layout
 * (big-endian). ControlMsg builds what the computer sends on the control socket; DeviceMsg names
 * the types the phone sends back, which ScrcpySession.ReadDeviceMessage reads.
 */
using System.Buffers.Binary;
using System.Text;

namespace ZenbeLix.Core;

public static class ControlMsg
{
    // Message types.
    const byte TypeKeycode = 0;
    const byte TypeText = 1;
    const byte TypeTouch = 2;
    const byte TypeScroll = 3;
    const byte TypeBackOrScreenOn = 4;
    const byte TypeExpandNotificationPanel = 5;
    const byte TypeSetClipboard = 9;
    const byte TypeSetDisplayPower = 10;
    const byte TypeRotateDevice = 11;
    const byte TypeResetVideo = 17;
    const byte TypeScanFile = 22;

    // Key and motion actions as Android numbers them.
    public const int ActionDown = 0;
    public const int ActionUp = 1;
    public const int ActionMove = 2;

    /// <summary>Pointer ids: the finger that follows the mouse and the mirrored second finger of a pinch.</summary>
    public const long SingleFinger = -2;
    public const long PinchFinger = -3;

    /// <summary>The helper takes at most this many bytes of text in one message.</summary>
    public const int MaxTextBytes = 300;

    public static byte[] Keycode(int action, int keycode, int repeat, int metaState)
    {
        var m = new byte[14];
        m[0] = TypeKeycode;
        m[1] = (byte)action;
        BinaryPrimitives.WriteInt32BigEndian(m.AsSpan(2), keycode);
        BinaryPrimitives.WriteInt32BigEndian(m.AsSpan(6), repeat);
        BinaryPrimitives.WriteInt32BigEndian(m.AsSpan(10), metaState);
        return m;
    }

    /// <summary>Text typed as key presses; the caller keeps it within MaxTextBytes.</summary>
    public static byte[] InjectText(string text) => WithText(TypeText, 1, text);

    public static byte[] Touch(int action, long pointerId, int x, int y, int width, int height, float pressure)
    {
        var m = new byte[32];
        m[0] = TypeTouch;
        m[1] = (byte)action;
        BinaryPrimitives.WriteInt64BigEndian(m.AsSpan(2), pointerId);
        WritePosition(m.AsSpan(10), x, y, width, height);
        // Pressure 0..1 as a 16-bit fraction; action button and buttons stay 0 for a finger.
        BinaryPrimitives.WriteUInt16BigEndian(m.AsSpan(22), (ushort)Math.Round(Math.Clamp(pressure, 0f, 1f) * 0xFFFF));
        return m;
    }

    /// <summary>Scroll amounts up to ±16 notches, sent as signed 16-bit fractions of 16.</summary>
    public static byte[] Scroll(int x, int y, int width, int height, float horizontal, float vertical)
    {
        var m = new byte[21];
        m[0] = TypeScroll;
        WritePosition(m.AsSpan(1), x, y, width, height);
        BinaryPrimitives.WriteInt16BigEndian(m.AsSpan(13), Fraction(horizontal / 16));
        BinaryPrimitives.WriteInt16BigEndian(m.AsSpan(15), Fraction(vertical / 16));
        return m;
    }

    public static byte[] BackOrScreenOn(int action) => [TypeBackOrScreenOn, (byte)action];

    public static byte[] ExpandNotificationPanel() => [TypeExpandNotificationPanel];

    public static byte[] RotateDevice() => [TypeRotateDevice];

    public static byte[] ResetVideo() => [TypeResetVideo];

    public static byte[] SetDisplayPower(bool on) => [TypeSetDisplayPower, on ? (byte)1 : (byte)0];

    /// <summary>Puts text on the phone's clipboard; with paste, the phone also pastes it where the cursor is.</summary>
    public static byte[] SetClipboard(long sequence, string text, bool paste)
    {
        var body = Encoding.UTF8.GetBytes(text);
        var m = new byte[14 + body.Length];
        m[0] = TypeSetClipboard;
        BinaryPrimitives.WriteInt64BigEndian(m.AsSpan(1), sequence);
        m[9] = paste ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteInt32BigEndian(m.AsSpan(10), body.Length);
        body.CopyTo(m, 14);
        return m;
    }

    /// <summary>Asks the phone to add a file it has just received to its media library.</summary>
    public static byte[] ScanFile(string path) => WithText(TypeScanFile, 1, path);

    static byte[] WithText(byte type, int offset, string text)
    {
        var body = Encoding.UTF8.GetBytes(text);
        var m = new byte[offset + 4 + body.Length];
        m[0] = type;
        BinaryPrimitives.WriteInt32BigEndian(m.AsSpan(offset), body.Length);
        body.CopyTo(m, offset + 4);
        return m;
    }

    static void WritePosition(Span<byte> at, int x, int y, int width, int height)
    {
        BinaryPrimitives.WriteInt32BigEndian(at, x);
        BinaryPrimitives.WriteInt32BigEndian(at[4..], y);
        BinaryPrimitives.WriteUInt16BigEndian(at[8..], (ushort)width);
        BinaryPrimitives.WriteUInt16BigEndian(at[10..], (ushort)height);
    }

    static short Fraction(float value)
        => (short)Math.Clamp(Math.Round(Math.Clamp(value, -1f, 1f) * 0x8000), short.MinValue, short.MaxValue);
}

/// <summary>Types of the messages the phone sends to the computer.</summary>
public static class DeviceMsg
{
    public const int ClipboardText = 0;
    public const int AckClipboard = 1;
    public const int UhidOutput = 2;
}
