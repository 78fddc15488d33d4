/*
 * Starts the desktop app. Main sets up logging, loads settings, applies the language and hooks
 * process-wide error handlers, then builds and runs the Avalonia app, optionally with software
 * rendering. App then creates the main window from the settings Main loaded and an Adb built on
 * the found adb path, so Main must run before App reads Program.Settings.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Simple;
using ZenbeLix.Core;
using ZenbeLix.Ui;

namespace ZenbeLix;

internal static class Program
{
    /// <summary>
    /// Drops everything from the first '+', so "1.2.3+abc" becomes "1.2.3"; without the attribute
    /// the null falls through to "1.0".
    /// </summary>
    public static string Version { get; } = typeof(Program).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        .Split('+')[0] ?? "1.0";

    public static Settings Settings { get; private set; } = new();

    [STAThread]
    public static int Main(string[] args)
    {
        // Logging is set up first so every later step, settings loading included, can write to the
        // log.
        Log.Init(AppPaths.LogFile);
        Settings = Settings.Load(AppPaths.SettingsFile);
        Lang.Apply(Settings.Language);
        Log.Info(Lang.F("Запуск {0} {1}, {2}", "Start {0} {1}, {2}", "ZenbeLix", Version,
            System.Runtime.InteropServices.RuntimeInformation.OSDescription)
            + Lang.T(", язык системы ", ", system language ") + (Lang.SystemLanguage.Length == 0 ? "?" : Lang.SystemLanguage)
            + Lang.T(", язык программы ", ", program language ") + Lang.Choice + " (" + Lang.Current + ")");

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Log.Error(Lang.T("Необработанная ошибка: ", "Unhandled error: ") + e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error(Lang.T("Ошибка в фоновой задаче", "Error in a background task"), e.Exception);
            e.SetObserved();
        };

        try
        {
            var builder = AppBuilder.Configure<App>().UsePlatformDetect();
            // Software rendering is switched on by the --software argument or by the variable set
            // to exactly "1".
            if (args.Contains("--software") || Environment.GetEnvironmentVariable("GALVINEX_SOFTWARE") == "1")
            {
                Log.Info(Lang.T("Режим без видеокарты", "Software rendering mode"));
                // Each platform gets options listing only software rendering, so whichever backend
                // UsePlatformDetect picks draws without the graphics card.
                builder = builder.With(new Win32PlatformOptions { RenderingMode = [Win32RenderingMode.Software] })
                    .With(new X11PlatformOptions { RenderingMode = [X11RenderingMode.Software] })
                    .With(new AvaloniaNativePlatformOptions { RenderingMode = [AvaloniaNativeRenderingMode.Software] });
            }
            // Returns the desktop lifetime's exit code; an exception thrown during startup or the
            // run is logged and becomes exit code 1.
            return builder.StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Log.Error(Lang.T("Программа остановилась: ", "The program stopped: ") + ex);
            return 1;
        }
    }
}

public sealed class App : Avalonia.Application
{
    public override void Initialize()
    {
        Name = "ZenbeLix";
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new SimpleTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var settings = Program.Settings;
            var adb = new Adb(AppPaths.FindAdb());
            // A missing helper only changes this log text; the window is still created.
            Log.Info("adb: " + adb.Path + Lang.T(", помощник: ", ", helper: ") + (AppPaths.FindServer() ?? Lang.T("не найден", "not found")));
            desktop.MainWindow = new ZenbeLix.Ui.MainWindow(settings, adb);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
