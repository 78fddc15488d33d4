/*
 * Works out where the program keeps and finds its files. The data folder comes from
 * GALVINEX_DATA_DIR or from the user's application data folder (Application Support on macOS), and
 * a settings.json under the older folder name is copied in before that folder first exists.
 * Settings, log and the fallback screenshot folder all live in the data folder. Bundled tools are
 * searched beside the program and in a macOS bundle's Resources folder, with a per-tool
 * environment variable taking precedence. AppDir, DataDir and MacBundlePath are computed once,
 * when the class is first used; the Find methods search again on every call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ZenbeLix.Core;

/// <summary>
/// Где лежат параметры: в папке данных пользователя, на macOS — в Application Support
/// домашней папки. Старые параметры с прежним именем переносятся при первом запуске.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// The current name holds settings and log; the older name is only read as a source for copying
    /// settings.json.
    /// </summary>
    public const string AppFolderName = "ZenbeLix";
    public const string OldAppFolderName = "PultAndroid";

    /// <summary>
    /// Версия серверной части, которая ставится в устройство, и хеш её файла.
    /// </summary>
    public const string ServerVersion = "5.0.1";
    public const string ServerSha256 = "764eb6f79811d5211fe9df341120882ba9994c7a61b897d7bf3fb662e53bc536";
    public const string DeviceServerPath = "/data/local/tmp/scrcpy-server.jar";

    /// <summary>
    /// Both files sit in DataDir, so they follow GALVINEX_DATA_DIR or the migrated folder.
    /// </summary>
    public static string SettingsFile => Path.Combine(DataDir, "settings.json");
    public static string LogFile => Path.Combine(DataDir, "log.txt");

    /// <summary>
    /// Куда класть снимки: папка «Изображения» пользователя. Если она недоступна —
    /// папка «Снимки» рядом с параметрами: снимок должен куда‑то лечь всегда.
    /// </summary>
    public static string EnsureScreenshotDir(out bool inPictures)
    {
        // GetFolderPath returns an empty string when the system has no Pictures folder, and the
        // code then goes straight to the fallback.
        var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        if (!string.IsNullOrEmpty(pictures))
        {
            try
            {
                var dir = Path.Combine(pictures, "ZenbeLix");
                // CreateDirectory does nothing when the folder already exists, so repeated calls
                // reuse it; a failure such as missing permission moves on to the fallback.
                Directory.CreateDirectory(dir);
                inPictures = true;
                return dir;
            }
            catch (Exception ex)
            {
                Log.Warn(Lang.T("Папка «Изображения» недоступна: ", "The Pictures folder is not available: ") + ex.Message);
            }
        }
        inPictures = false;
        // The fallback name comes from Lang.T, so it differs with the interface language. This
        // CreateDirectory has no try around it, so a failure here reaches the caller.
        var fallback = Path.Combine(DataDir, Lang.T("Снимки", "Screenshots"));
        Directory.CreateDirectory(fallback);
        return fallback;
    }

    private static string ResolveDataDir()
    {
        // Переопределение через переменную нужно для проверок, но оно же полезно тем, кто
        // хочет положить параметры в общую рабочую папку.
        string dir;
        // A set variable skips the old-name migration entirely.
        var overridden = Environment.GetEnvironmentVariable("GALVINEX_DATA_DIR");
        if (!string.IsNullOrWhiteSpace(overridden))
        {
            dir = overridden;
        }
        else
        {
            // На macOS — Application Support в домашней папке пользователя.
            var applicationData = OperatingSystem.IsMacOS()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Library", "Application Support")
                : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            dir = Path.Combine(applicationData, AppFolderName);
            // Must run before the folder is created below, because the migration acts only while
            // the new folder does not yet exist.
            BringSettingsFromOldName(Path.Combine(applicationData, OldAppFolderName), dir);
        }
        // A failed creation is ignored and the path is still returned; later reads and writes of
        // settings or log then fail there.
        try { Directory.CreateDirectory(dir); } catch { /* путь всё равно возвращается */ }
        return dir;
    }

    /// <summary>
    /// Параметры лежали в своей папке под прежним именем. Если новой папки ещё нет, файл
    /// параметров копируется во временную папку, а та переименовывается в новую: так новая
    /// папка появляется только вместе с перенесёнными параметрами.
    /// </summary>
    private static void BringSettingsFromOldName(string oldDir, string newDir)
    {
        try
        {
            // An existing new folder is never touched, so settings already there are not
            // overwritten.
            if (Directory.Exists(newDir)) return;
            var old = Path.Combine(oldDir, "settings.json");
            if (!File.Exists(old)) return;
            // A leftover from an interrupted earlier attempt is removed first. Example:
            // …/PultAndroid/settings.json is copied to …/ZenbeLix.moving/settings.json, and
            // that folder is then renamed to …/ZenbeLix.
            var temporary = newDir + ".moving";
            if (Directory.Exists(temporary)) Directory.Delete(temporary, true);
            Directory.CreateDirectory(temporary);
            File.Copy(old, Path.Combine(temporary, "settings.json"), true);
            // Only settings.json is carried over; the old folder is left as it was.
            Directory.Move(temporary, newDir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { /* начнём с чистого листа */ }
    }

    /// <summary>Папка .app: …/ZenbeLix.app/Contents/MacOS/.</summary>
    private static string? FindMacBundle()
    {
        // BaseDirectory ends with a separator; without trimming, GetDirectoryName would return the
        // MacOS folder itself and every check would be one level off. Example: …/Galvinex
        // Android.app/Contents/MacOS/ gives directory …/MacOS, contents …/Contents, bundle
        // …/ZenbeLix.app.
        var directory = AppDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var contents = Path.GetDirectoryName(directory);
        var bundle = contents is null ? null : Path.GetDirectoryName(contents);
        return bundle is not null && Path.GetFileName(directory) == "MacOS" &&
               Path.GetFileName(contents) == "Contents" &&
               bundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
            ? bundle
            : null;
    }

    /// <summary>
    /// Static initializers run in the order written: AppDir must stay above MacBundlePath, whose
    /// FindMacBundle reads it and would otherwise see null.
    /// </summary>
    public static string AppDir { get; } = AppContext.BaseDirectory;

    /// <summary>
    /// Resolved once, on first use of the class, and this includes the possible settings migration.
    /// </summary>
    public static string DataDir { get; } = ResolveDataDir();

    /// <summary>
    /// Папка .app, если программу запустили пакетом macOS (…/ZenbeLix.app/Contents/MacOS/).
    /// </summary>
    public static string? MacBundlePath { get; } = FindMacBundle();

    /// <summary>
    /// ADB: своя копия рядом с программой, в Resources пакета .app, иначе общая из PATH.
    /// </summary>
    public static string FindAdb()
    {
        // Unlike FindBeside, the override is returned without checking that the file exists.
        var overridden = Environment.GetEnvironmentVariable("GALVINEX_ADB");
        if (!string.IsNullOrWhiteSpace(overridden)) return overridden;
        var name = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "adb.exe" : "adb";
        // Checked in order: an adb subfolder beside the program, the same subfolder in a macOS
        // bundle's Resources, then the program folder itself.
        var candidates = new[]
        {
            Path.Combine(AppDir, "adb", name),
            Path.Combine(AppDir, "..", "Resources", "adb", name),
            Path.Combine(AppDir, name),
        };
        foreach (var candidate in candidates)
            if (File.Exists(candidate)) return Path.GetFullPath(candidate);
        // A bare name leaves the lookup to the system's PATH search.
        return name;
    }

    /// <summary>
    /// Сервер на устройстве: файл рядом с программой, а в Apple‑пакете — ещё и в Resources.
    /// </summary>
    public static string? FindServer()
        => FindBeside("GALVINEX_SERVER", "scrcpy-server");

    /// <summary>Сервер, выключающий шумоподавитель входа — копия рядом с программой.</summary>
    public static string? FindQuietServer()
        => FindBeside("GALVINEX_SERVER_QUIET", "scrcpy-server-quiet");

    /// <summary>Приложение-микрофон для телефона — собранный APK рядом с программой.</summary>
    public static string? FindMicApp()
        => FindBeside("GALVINEX_MICAPP", "galvinex-mic.apk");

    private static string? FindBeside(string variable, string fileName)
    {
        var overridden = Environment.GetEnvironmentVariable(variable);
        // A set variable decides alone: if its file is missing, the result is null and the bundled
        // copies are not tried.
        if (!string.IsNullOrWhiteSpace(overridden))
        {
            if (!File.Exists(overridden)) return null; // подсказали, а найти не могут? Пусть ругается.
            return overridden;
        }

        // The second candidate covers a macOS bundle, where the program runs from Contents/MacOS
        // and resources sit in Contents/Resources; GetFullPath removes the "..".
        var candidates = new[]
        {
            Path.Combine(AppDir, fileName),
            Path.Combine(AppDir, "..", "Resources", fileName),
        };
        foreach (var candidate in candidates)
            if (File.Exists(candidate)) return Path.GetFullPath(candidate);
        return null;
    }
}
