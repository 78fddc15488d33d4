/*
 * The rules and error paths the jobs rest on: message layouts, adb output and failures, the
 * phone's messages, the decoder.
 */
using System.Buffers.Binary;
using ZenbeLix.Core;
using ZenbeLix.Interop;
using Xunit;

namespace ZenbeLix.Tests;

/// <summary>
/// Each test checks one piece on its own: control and device message layouts, adb output parsing
/// and failures, the connection loop's report of a missing adb, the H.264 decoder and the frame
/// hand-off.
/// </summary>
public class RuleTests
{
    [Fact]
    public void Control_messages_use_the_servers_big_endian_layout()
    {
        // The key event is laid out as a type byte, then action, key code, repeat count and meta
        // state as big-endian 32-bit values. Here AndroidKey.V gives 0x32, the repeat count is 2
        // and Ctrl is 0x1000.
        Assert.Equal(Convert.FromHexString("0001" + "00000032" + "00000002" + "00001000"),
            ControlMsg.Keycode(ControlMsg.ActionUp, (int)AndroidKey.V, 2, (int)AndroidMeta.MetaCtrlOn));
        // The pressure of 0.5 becomes 0x8000 as a 16-bit fraction, and the screen size 464×1032
        // becomes 01D0 and 0408. For the scroll, 40/16 is 2.5, which is held to 1 and written as
        // 7FFF. -1/16 is -0.0625, which times 32768 gives -2048, written as F800.
        Assert.Equal(Convert.FromHexString("0202" + "FFFFFFFFFFFFFFFE" + "00000005" + "00000006" + "01D0" + "0408" + "8000" + "0000000000000000"),
            ControlMsg.Touch(ControlMsg.ActionMove, ControlMsg.SingleFinger, 5, 6, 464, 1032, 0.5f));
        // Amounts are fractions of 16 notches, held within ±1.
        Assert.Equal(Convert.FromHexString("03" + "00000001" + "00000002" + "0003" + "0004" + "7FFF" + "F800" + "00000000"),
            ControlMsg.Scroll(1, 2, 3, 4, 40, -1));
        // Text is written as a 32-bit byte count followed by UTF-8, so the single character Ж
        // takes two bytes.
        Assert.Equal(Convert.FromHexString("09" + "0000000000000007" + "01" + "00000002" + "D096"), ControlMsg.SetClipboard(7, "Ж", true));
        Assert.Equal(Convert.FromHexString("01" + "00000002" + "6869"), ControlMsg.InjectText("hi"));
        Assert.Equal(Convert.FromHexString("0A01"), ControlMsg.SetDisplayPower(true));
        Assert.Equal(Convert.FromHexString("16" + "00000002" + "2F61"), ControlMsg.ScanFile("/a"));
    }

    [Fact]
    public void Android_keys_share_the_key_code_table()
    {
        Assert.Equal((AndroidKeys.Home, AndroidKeys.AppSwitch, AndroidKeys.VolumeUp, AndroidKeys.VolumeDown, AndroidKeys.Power),
            ((int)AndroidKey.Home, (int)AndroidKey.AppSwitch, (int)AndroidKey.VolumeUp, (int)AndroidKey.VolumeDown, (int)AndroidKey.Power));
        // Ctrl's 0x1000 combined with Shift's 0x1 shows that the meta flags are separate bits that
        // can be OR-ed together.
        Assert.Equal(0x1001, (int)(AndroidMeta.MetaCtrlOn | AndroidMeta.MetaShiftOn));
    }

    static MemoryStream Bytes(string hex) => new(Convert.FromHexString(hex));

    [Fact]
    public void Device_messages_are_read_one_after_another()
    {
        // Four messages sit back to back in one stream. Each read must consume exactly its own
        // message, including the payload of the third one, or the next read starts at the wrong
        // byte. The last message has a length of zero and reads as an empty string, not null.
        var stream = Bytes("00" + "00000002" + "D096" + "01" + "0000000000000009" + "02" + "00010002" + "ABCD" + "00" + "00000000");
        Assert.Equal((DeviceMsg.ClipboardText, "Ж", 0L), ScrcpySession.ReadDeviceMessage(stream));
        Assert.Equal((DeviceMsg.AckClipboard, null, 9L), ScrcpySession.ReadDeviceMessage(stream));
        Assert.Equal(DeviceMsg.UhidOutput, ScrcpySession.ReadDeviceMessage(stream).Type);
        Assert.Equal((DeviceMsg.ClipboardText, "", 0L), ScrcpySession.ReadDeviceMessage(stream));
    }

    [Theory]
    [InlineData("07")]                   // unknown type
    [InlineData("00" + "00040001")]      // clipboard longer than 256 KiB
    [InlineData("00" + "FFFFFFFF")]      // negative length
    [InlineData("00" + "00000005" + "41")] // cut short
    [InlineData("01" + "0000")]          // cut-short acknowledgement
    public void Malformed_device_messages_throw(string hex)
        => Assert.ThrowsAny<IOException>(() => ScrcpySession.ReadDeviceMessage(Bytes(hex)));

    [Fact]
    public void Adb_devices_output_is_parsed()
    {
        // The daemon line, the header and the blank lines are dropped. Extra fields after the
        // state, such as usb: and model:, are not kept.
        var devices = AdbDevice.Parse("* daemon started successfully\nList of devices attached\nR5CT\tdevice usb:1-1 model:SM\n" +
                                      "10.0.0.2:5555\tunauthorized\n\n");
        Assert.Equal([new AdbDevice("R5CT", "device"), new AdbDevice("10.0.0.2:5555", "unauthorized")], devices);
        Assert.True(devices[0].Ready && !devices[0].IsTcp);
        Assert.True(!devices[1].Ready && devices[1].IsTcp);
    }

    [Fact]
    public async Task Adb_that_hangs_times_out_and_one_that_fails_says_why()
    {
        // The sleep lasts 10 s but the run is given 300 ms, so it reports a timeout and counts as
        // not Ok.
        var hung = await new Adb("/bin/sleep").RunAsync(300, CancellationToken.None, "10");
        Assert.True(hung.TimedOut);
        Assert.False(hung.Ok);

        // An executable that cannot be started gives exit code -1, and its path appears in the
        // text so the cause can be seen.
        var missing = await new Adb("/nonexistent/adb").RunAsync(1000, CancellationToken.None, "devices");
        Assert.Equal(-1, missing.ExitCode);
        Assert.Contains("/nonexistent/adb", missing.AllText);

        var failed = await Phone.Adb.RunAsync(5000, CancellationToken.None, "-s", "NOPHONE", "shell", "echo");
        Assert.False(failed.Ok);
        Assert.Contains("device 'NOPHONE' not found", failed.AllText);

        // The token fires at 200 ms, well before the 10 s limit, so cancelling throws instead of
        // returning a timed-out result.
        using var cancel = new CancellationTokenSource(200);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new Adb("/bin/sleep").RunAsync(10000, cancel.Token, "10"));
    }

    [Fact]
    public async Task Missing_adb_is_reported_as_tools_missing()
    {
        var manager = new ConnectionManager(new Adb("/nonexistent/adb"), new Settings(), () => 1032);
        manager.Start();
        await Phone.Until(() => manager.Status.Phase == LinkPhase.ToolsMissing, "tools missing");
        Assert.StartsWith(ConnectionManager.AdbNotStarting, manager.Status.Detail);
        Assert.True(ConnectionManager.IsStartProblem(manager.Status.Detail!));
        await manager.StopAsync();
    }

    [Fact]
    public void Decoder_loads_and_refuses_broken_packets()
    {
        Assert.True(H264Decoder.TryLoad(out var problem), problem);
        using var decoder = new H264Decoder();
        // On a malformed packet, Decode returns false and the decoder keeps no picture size.
        Assert.False(decoder.Decode(Convert.FromHexString("0000000167FFFFFFFF0000000168FF0000000165FFFFFFFFFFFF")));
        Assert.Equal(0, decoder.Width);
    }

    [Fact]
    public void Frames_are_handed_from_the_writer_to_the_reader()
    {
        using var frames = new FrameStore();
        unsafe
        {
            // The buffer for a 2×1 frame holds 8 bytes, four per pixel. The frame becomes readable
            // only after EndWrite.
            var pixels = frames.BeginWrite(2, 1);
            BinaryPrimitives.WriteUInt32LittleEndian(new Span<byte>(pixels, 8), 0xFF112233);
            frames.EndWrite(2, 1);
        }
        uint first = 0;
        // Reading from version 0 returns the stored frame and its version number. Asking again
        // with that version returns false because nothing newer has been written.
        Assert.True(frames.TryRead(0, (p, w, h) => { unsafe { first = *(uint*)p; } Assert.Equal((2, 1), (w, h)); }, out var version));
        Assert.Equal(0xFF112233, first);
        Assert.False(frames.TryRead(version, (_, _, _) => { }, out _));
    }
}
