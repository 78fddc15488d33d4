/*
 * One test per job, through the program's own classes joined as the window joins them, against
 * the stand-in phone.
 */
using ZenbeLix.Core;
using Xunit;

namespace ZenbeLix.Tests;

public class JobTests
{
    [Fact]
    public async Task Connecting_shows_the_phone_picture()
    {
        var (manager, session) = await Phone.ConnectAsync();
        await Phone.Until(() => session.FrameCount > 3, "frames");
        Assert.Equal("ZenbeLix stand-in phone", manager.Status.DeviceName);
        Assert.Equal((464, 1032), session.VideoSize);
        Assert.False(session.PictureIsBlack);
        var colours = new HashSet<uint>();
        Assert.True(session.Frames.TryRead(0, (pixels, w, h) =>
        {
            unsafe { for (var i = 0; i < w * h; i += 97) colours.Add(((uint*)pixels)[i]); }
        }, out _));
        Assert.True(colours.Count > 10);
        await manager.StopAsync();
    }

    [Fact]
    public async Task Quality_setting_reaches_the_server_arguments()
    {
        var (manager, _) = await Phone.ConnectAsync(new Settings { Quality = "economy" });
        Assert.Contains("video_bit_rate=3000000 max_size=1024 max_fps=60", Phone.Read("adb.log"));
        await manager.StopAsync();
    }

    [Fact]
    public async Task Control_messages_reach_the_phone()
    {
        var (manager, session) = await Phone.ConnectAsync();
        var rotated = new TaskCompletionSource<(int, int)>();
        session.VideoSizeChanged += (w, h) => rotated.TrySetResult((w, h));
        session.Send(ControlMsg.Touch(ControlMsg.ActionDown, ControlMsg.SingleFinger, 100, 200, 464, 1032, 1f));
        session.Send(ControlMsg.Scroll(10, 20, 464, 1032, 0, -1));
        session.Send(ControlMsg.Keycode(ControlMsg.ActionDown, (int)AndroidKey.Home, 0, 0));
        session.Send(ControlMsg.BackOrScreenOn(ControlMsg.ActionUp));
        session.Send(ControlMsg.ExpandNotificationPanel());
        session.Send(ControlMsg.SetDisplayPower(false));
        session.Send(ControlMsg.RotateDevice());
        await Phone.Until(() => Phone.Read("control.log").Contains("rotate_device"), "control log");
        Assert.Equal(
            "touch action=0 pointer=-2 x=100 y=200 size=464x1032 pressure=1.00\n" +
            "scroll x=10 y=20 size=464x1032 h=0.00 v=-1.00\n" +
            "keycode action=0 code=3 repeat=0 meta=0\n" +
            "back_or_screen_on action=1\nexpand_notification_panel\nset_display_power on=0\nrotate_device\n",
            Phone.Read("control.log"));
        Assert.Equal((1032, 464), await rotated.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        await manager.StopAsync();
    }

    [Fact]
    public async Task Clipboard_goes_both_ways()
    {
        var (manager, session) = await Phone.ConnectAsync();
        var received = new TaskCompletionSource<string>();
        session.ClipboardReceived += text => received.TrySetResult(text);
        Phone.Write("clipboard", "from the phone");
        Assert.Equal("from the phone", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        using var injector = new TextInjector(session, () => Task.FromResult<string?>(null));
        injector.Paste("from the computer");
        await Phone.Until(() => Phone.Read("phone_clipboard") == "from the computer", "phone clipboard");
        Assert.Contains("set_clipboard sequence=1 paste=1 'from the computer'", Phone.Read("control.log"));
        await manager.StopAsync();
    }

    [Fact]
    public async Task Typing_sends_ascii_as_text_and_other_text_by_paste_then_restores_the_clipboard()
    {
        var (manager, session) = await Phone.ConnectAsync();
        using var injector = new TextInjector(session, () => Task.FromResult<string?>("computer text"));
        injector.NotePhoneClipboard("phone text");
        injector.Type("hi");
        injector.Type("Жук");
        await Phone.Until(() => Phone.Read("phone_clipboard") == "phone text", "clipboard restored");
        Assert.Equal("text 'hi'\nset_clipboard sequence=1 paste=1 'Жук'\nset_clipboard sequence=0 paste=0 'phone text'\n",
            Phone.Read("control.log"));
        await manager.StopAsync();
    }

    [Fact]
    public async Task Sent_files_are_pushed_and_scanned_and_apks_installed()
    {
        var (manager, _) = await Phone.ConnectAsync();
        var photo = Path.Combine(Phone.Dir, "photo.jpg");
        var app = Path.Combine(Phone.Dir, "app.apk");
        File.WriteAllText(photo, "jpeg");
        File.WriteAllText(app, "apk");
        Assert.True((await manager.SendFileAsync(photo)).ok);
        Assert.True((await manager.SendFileAsync(app)).ok);
        Assert.Equal("jpeg", File.ReadAllText(Path.Combine(Phone.State, "files", "photo.jpg")));
        Assert.Equal("app.apk\n", Phone.Read("installed"));
        await Phone.Until(() => Phone.Read("control.log").Contains("scan_file '/sdcard/Download/photo.jpg'"), "scan");
        await manager.StopAsync();
    }

    [Fact]
    public async Task Wifi_is_switched_on_and_forgotten()
    {
        var settings = new Settings();
        var (manager, _) = await Phone.ConnectAsync(settings);
        var (ok, _) = await manager.EnableWifiAsync();
        Assert.True(ok);
        Assert.Equal("127.0.0.1:5555", settings.WifiAddress);
        Assert.Equal("127.0.0.1:5555", Settings.Load(AppPaths.SettingsFile).WifiAddress);
        Assert.Contains("tcpip 5555\n", Phone.Read("adb.log"));
        Assert.Equal("127.0.0.1:5555", Phone.Read("connected"));
        await manager.ForgetWifiAsync();
        Assert.Null(settings.WifiAddress);
        Assert.Contains("disconnect 127.0.0.1:5555\n", Phone.Read("adb.log"));
        Assert.Equal("", Phone.Read("connected"));
        await manager.StopAsync();
    }

    [Fact]
    public async Task Pulling_the_cable_after_wifi_was_switched_on_moves_the_picture_to_wifi()
    {
        var (manager, first) = await Phone.ConnectAsync();
        var next = new TaskCompletionSource<ScrcpySession>(TaskCreationOptions.RunContinuationsAsynchronously);
        manager.SessionStarted += s => next.TrySetResult(s);
        Assert.True((await manager.EnableWifiAsync()).ok);
        Phone.Write("unplugged", "");
        var session = await next.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(first.Completion.IsCompleted);
        Assert.Equal("127.0.0.1:5555", session.Serial);
        await Phone.Until(() => manager.Status is { Phase: LinkPhase.Streaming, ViaWifi: true } && session.FrameCount > 0, "streaming over Wi-Fi");
        await manager.StopAsync();
    }

    [Fact]
    public async Task Phone_is_found_through_tailscale_and_streams_at_internet_quality()
    {
        Environment.SetEnvironmentVariable("GALVINEX_PHONE_IP", "100.101.102.103");
        try
        {
            var settings = new Settings { WifiAddress = "127.0.0.2:5555" };
            var (manager, session) = await Phone.ConnectAsync(settings, "tcpip", "unplugged");
            Assert.Equal("100.101.102.103:5555", session.Serial);
            Assert.Equal("100.101.102.103:5555", Settings.Load(AppPaths.SettingsFile).TailnetAddress);
            Assert.True(manager.Status.ViaInternet);
            Assert.Contains("video_bit_rate=2000000 max_size=1032 max_fps=30", Phone.Read("adb.log"));
            await manager.StopAsync();
        }
        finally { Environment.SetEnvironmentVariable("GALVINEX_PHONE_IP", null); }
    }

    [Fact]
    public async Task Phone_going_away_is_reported_and_reconnected()
    {
        var (manager, first) = await Phone.ConnectAsync();
        var again = new TaskCompletionSource<ScrcpySession>(TaskCreationOptions.RunContinuationsAsynchronously);
        manager.SessionStarted += s => again.TrySetResult(s);
        Phone.Write("away", "");
        await Phone.Until(() => manager.Status.Phase == LinkPhase.NoDevice, "no device");
        Assert.True(first.Completion.IsCompleted);
        File.Delete(Path.Combine(Phone.State, "away"));
        Assert.NotSame(first, await again.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        await Phone.Until(() => manager.Status.Phase == LinkPhase.Streaming, "streaming again");
        await manager.StopAsync();
    }

    [Fact]
    public async Task Restart_asked_while_the_phone_is_away_leaves_the_next_session_running()
    {
        Phone.Reset();
        Phone.Write("away", "");
        var manager = Phone.Manager();
        var started = new TaskCompletionSource<ScrcpySession>(TaskCreationOptions.RunContinuationsAsynchronously);
        manager.SessionStarted += s => started.TrySetResult(s);
        manager.Start();
        await Phone.Until(() => manager.Status.Phase == LinkPhase.NoDevice, "no device");
        manager.RestartSession();
        File.Delete(Path.Combine(Phone.State, "away"));
        var session = await started.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await Phone.Until(() => session.FrameCount > 0, "frames");
        await Task.Delay(1500);
        Assert.False(session.Completion.IsCompleted);
        Assert.Equal(LinkPhase.Streaming, manager.Status.Phase);
        await manager.StopAsync();
    }

    [Fact]
    public async Task Phone_sound_plays_through_openal()
    {
        var (manager, session) = await Phone.ConnectAsync(new Settings { PhoneAudio = true });
        Assert.True(session.AudioRequested);
        Assert.Contains("audio=true", Phone.Read("adb.log"));
        await Phone.Until(() => Sound(Phone.Wave), "sound in " + Phone.Wave);
        Assert.Null(session.AudioProblem);
        await manager.StopAsync();
    }

    /// <summary>True once the file OpenAL writes holds anything but silence.</summary>
    internal static bool Sound(string wave)
    {
        try
        {
            using var file = new FileStream(wave, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var data = new byte[file.Length];
            file.ReadExactly(data);
            return data.Skip(100).Any(b => b != 0);
        }
        catch (IOException) { return false; }
    }

    [Fact]
    public async Task Phone_microphone_runs_through_its_phases_and_stops()
    {
        Phone.Reset();
        File.Delete(Phone.Wave);
        var mic = new MicManager(Phone.Adb, new Settings { MicOutput = MicManager.OutputSpeakers });
        var phases = new List<MicPhase>();
        mic.StateChanged += s => { lock (phases) phases.Add(s.Phase); };
        mic.SetPhone(Phone.Serial);
        mic.Enable();
        await Phone.Until(() => mic.State.Phase == MicPhase.On, "mic on: " + mic.State.Detail);
        Assert.Equal("cable", mic.State.Via);
        Assert.Contains("video=false control=false audio=true audio_source=mic audio_codec=raw", Phone.Read("adb.log"));
        await Phone.Until(() => Sound(Phone.Wave), "mic sound");
        mic.Disable();
        await Phone.Until(() => mic.State.Phase == MicPhase.Off, "mic off");
        lock (phases) Assert.Equal([MicPhase.Starting, MicPhase.On, MicPhase.Off], phases.Distinct());
        await mic.StopAsync();
    }

    [Fact]
    public async Task Phone_microphone_comes_through_the_mic_app_over_wifi()
    {
        Phone.Reset();
        File.Delete(Phone.Wave);
        using var app = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Phone.Stubs, "galvinex-mic")) { RedirectStandardOutput = true })!;
        try
        {
            await app.StandardOutput.ReadLineAsync();
            var mic = new MicManager(Phone.Adb, new Settings { MicOutput = MicManager.OutputSpeakers });
            mic.Enable();
            await Phone.Until(() => mic.State.Phase == MicPhase.On, "mic on: " + mic.State.Detail);
            Assert.Equal("Wi-Fi", mic.State.Via);
            await Phone.Until(() => Sound(Phone.Wave), "mic sound");
            await mic.StopAsync();
        }
        finally { app.Kill(); }
    }

    [Fact]
    public async Task Mic_app_is_installed_over_adb()
    {
        Phone.Reset();
        var apk = Path.Combine(Phone.Dir, "galvinex-mic.apk");
        File.WriteAllText(apk, "apk");
        Environment.SetEnvironmentVariable("GALVINEX_MICAPP", apk);
        var mic = new MicManager(Phone.Adb, new Settings());
        Assert.StartsWith("Galvinex Mic is installed", await mic.InstallAppAsync(Phone.Serial, CancellationToken.None));
        Assert.Equal("galvinex-mic.apk\n", Phone.Read("installed"));
    }

    [Fact]
    public void Settings_are_saved_and_loaded()
    {
        var file = Path.Combine(Phone.Dir, "settings.json");
        new Settings { Quality = "high", WifiAddress = "10.0.0.2:5555", Language = "uk", MicGainDb = 6 }.Save(file);
        var loaded = Settings.Load(file);
        Assert.Equal(("high", "10.0.0.2:5555", "uk", 6), (loaded.Quality, loaded.WifiAddress, loaded.Language, loaded.MicGainDb));
    }

    [Fact]
    public void Language_switch_changes_the_texts()
    {
        Environment.SetEnvironmentVariable("GALVINEX_LANG", null);
        try
        {
            Lang.Apply(Lang.Russian);
            Assert.Equal("Телефон не подключён", Lang.T("Телефон не подключён", "The phone is not connected"));
            Lang.Apply(Lang.Ukrainian);
            Assert.Equal("Телефон не підключено", Lang.T("Телефон не подключён", "The phone is not connected"));
            Lang.Apply(Lang.English);
            Assert.Equal("The phone is not connected", Lang.T("Телефон не подключён", "The phone is not connected"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("GALVINEX_LANG", "en");
            Lang.Apply("en");
        }
    }
}
