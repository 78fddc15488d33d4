/*
 * Points the program at the stand-in phone in stubs/ for the whole test run, with its own data
 * and phone folders, and OpenAL writing its sound to a file.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ZenbeLix.Core;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZenbeLix.Tests;

static class Phone
{
    public const string Serial = "ZNB0PHONE001";
    public static readonly string Stubs = FindStubs();
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "zenbelix-tests-" + Environment.ProcessId);
    public static readonly string State = Path.Combine(Dir, "phone");
    public static readonly string Wave = Path.Combine(Dir, "sound.wav");

    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Path.Combine(Dir, "alsoft.conf"), "[general]\ndrivers=wave\n[wave]\nfile=" + Wave + "\n");
        foreach (var (name, value) in new[] {
            ("GALVINEX_ADB", Path.Combine(Stubs, "adb")), ("GALVINEX_SERVER", Path.Combine(Stubs, "scrcpy-server")),
            ("GALVINEX_DATA_DIR", Path.Combine(Dir, "data")), ("GALVINEX_PHONE_DIR", State),
            ("GALVINEX_TAILSCALE", Path.Combine(Stubs, "tailscale")), ("GALVINEX_MIC_DISCOVERY", "127.0.0.1:27183"),
            ("GALVINEX_LANG", "en"), ("ALSOFT_CONF", Path.Combine(Dir, "alsoft.conf")) })
        {
            Environment.SetEnvironmentVariable(name, value);
            setenv(name, value, 1);
        }
        Lang.Apply("en");
    }

    static string FindStubs()
    {
        for (var dir = AppContext.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
            if (File.Exists(Path.Combine(dir, "stubs", "adb"))) return Path.Combine(dir, "stubs");
        throw new DirectoryNotFoundException("stubs/adb");
    }

    public static Adb Adb => new(Path.Combine(Stubs, "adb"));

    static ConnectionManager? _last;

    /// <summary>A fresh phone: no Wi-Fi, not away, empty logs, and no loop that a failed test left running.</summary>
    public static void Reset()
    {
        _last?.StopAsync().GetAwaiter().GetResult();
        if (Directory.Exists(State)) Directory.Delete(State, true);
        Directory.CreateDirectory(State);
    }

    public static string Read(string name)
    {
        var file = Path.Combine(State, name);
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    public static void Write(string name, string text) => File.WriteAllText(Path.Combine(State, name), text);

    public static async Task Until(Func<bool> done, string what, int ms = 20000)
    {
        for (var waited = 0; !done(); waited += 50)
        {
            if (waited > ms) throw new TimeoutException(what);
            await Task.Delay(50);
        }
    }

    /// <summary>The program's connection loop, stopped by the next Reset.</summary>
    public static ConnectionManager Manager(Settings? settings = null) => _last = new ConnectionManager(Adb, settings ?? new Settings(), () => 1032);

    /// <summary>The program's connection loop, running until the first session shows a frame; the phone's state files are made first.</summary>
    public static async Task<(ConnectionManager Manager, ScrcpySession Session)> ConnectAsync(Settings? settings = null, params string[] state)
    {
        Reset();
        foreach (var name in state) Write(name, "");
        var manager = Manager(settings);
        var started = new TaskCompletionSource<ScrcpySession>(TaskCreationOptions.RunContinuationsAsynchronously);
        manager.SessionStarted += s => started.TrySetResult(s);
        manager.Start();
        var session = await started.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await Until(() => manager.Status.Phase == LinkPhase.Streaming && session.FrameCount > 0, "streaming");
        return (manager, session);
    }
}
