/*
 * Decides the interface language and serves translated strings for it. Apply stores the user's
 * preference, then sets Current from the GALVINEX_LANG variable, the explicit choice, or the
 * detected system language, in that order. T, F, Forms and Pick read Current, or the Romanian and
 * Ukrainian tables keyed by the English text, to choose each string. System detection runs lazily
 * once per process, through a Windows locale call, CoreFoundation on macOS, or the POSIX locale
 * variables.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenbeLix.Core;

/// <summary>
/// Runtime language switching. Every user-facing string passes through <see cref="T"/>, so a
/// change takes effect on the next window build with no resource machinery involved — there are
/// no .resx surrogates to keep in sync and the catalogue is greppable in one place.
/// </summary>
public static class Lang
{
    public const string Auto = "auto";

    public const string Russian = "ru";
    public const string English = "en";

    /// <summary>
    /// Romanian (and the rare Moldovan tag that decays into it).
    /// </summary>
    public const string Romanian = "ro";

    /// <summary>
    /// The translation rides on the same table machinery as Romanian rather than being a
    /// one-off branch.
    /// </summary>
    public const string Ukrainian = "uk";

    /// <summary>
    /// Explicit choices only — <see cref="Auto"/> is deliberately absent because it resolves to
    /// one of these before anything is drawn.
    /// </summary>
    public static readonly string[] All = { Russian, English, Romanian, Ukrainian };

    /// <summary>
    /// Lazy means the platform detection runs at most once, on first use, and every later read
    /// reuses that result.
    /// </summary>
    private static readonly Lazy<string> SystemTag = new(DetectSystemTag);

    /// <summary>
    /// English is only the initial value. The static constructor replaces it through Apply before
    /// any other member of the class can be used.
    /// </summary>
    public static string Current { get; private set; } = English;

    /// <summary>
    /// The stored preference. <see cref="Auto"/> survives a restart this way; <see cref="Current"/>
    /// is the decision already made.
    /// </summary>
    public static string Choice { get; private set; } = Auto;

    static Lang()
    {
        // Resolves Auto on first touch, so the environment override and the system language take
        // effect before the first string lookup.
        Apply(Auto);
    }

    public static bool Ru => Current == Russian;

    /// <summary>
    /// Picks the Russian or English string for the current language. Pass literals — the English
    /// side is the catalogue key and must match the source text.
    /// </summary>
    public static string T(string ru, string en)
    {
        // Romanian and Ukrainian look up the English text in their tables. A sentence missing from
        // a table shows in English rather than as an empty string.
        return Current switch
        {
            Russian => ru,
            Romanian => LangRo.Table.TryGetValue(en, out var ro) ? ro : en,
            Ukrainian => LangUk.Table.TryGetValue(en, out var uk) ? uk : en,
            // An unmapped explicit tag decays to the English catalogue — the neutral reference the
            // placeholders were written against — never to the Russian text.
            _ => en,
        };
    }

    /// <summary>
    /// Formats with the invariant culture, so numbers in args do not take separators from the OS
    /// locale.
    /// </summary>
    public static string F(string ru, string en, params object[] args)
        => string.Format(CultureInfo.InvariantCulture, T(ru, en), args);

    /// <summary>
    /// All four translations of one sentence, English-keyed.
    /// </summary>
    public static string[] Forms(string ru, string en)
        => new[]
        {
            ru,
            en,
            LangRo.Table.TryGetValue(en, out var ro) ? ro : en,
            LangUk.Table.TryGetValue(en, out var uk) ? uk : en,
        };

    /// <summary>
    /// Active translation out of four values, for runtime-only lookup tables whose notices can't
    /// reasonably be scanned for at build time.
    /// </summary>
    public static TValue Pick<TValue>(TValue ru, TValue en, TValue ro, TValue uk) =>
        Current switch
        {
            Russian => ru,
            Romanian => ro,
            Ukrainian => uk,
            _ => en,
        };

    /// <summary>
    /// The OS display language, as what the machine reports rather than what Galvinex offers —
    /// "sv" or "fr" on a Swedish or French box, and the title bar should look like it comes off
    /// that box. Unknown reads as "" rather than English: guessing English onto an unreadable
    /// locale would put a reassuring wrong answer on screen and hide that detection failed.
    /// </summary>
    public static string SystemLanguage => SystemTag.Value;

    /// <summary>
    /// <see cref="SystemLanguage"/> decayed to what the catalogue can actually say — Galvinex's own
    /// four languages resolve to themselves and everything else to English, which is what
    /// <see cref="Current"/> does for an undetectable locale anyway.
    /// </summary>
    public static string SystemChoice => FromTag(SystemTag.Value);

    /// <summary>
    /// Whether the machine reports Russian at all — the only input the first-launch picker reads,
    /// so a Russian install still opens in Russian while everything else opens on English.
    /// </summary>
    public static bool SystemIsRussian => SystemChoice == Russian;

    /// <summary>
    /// Matches by prefix after trimming and lowercasing. For example, "ru-RU" gives ru, "mo" gives
    /// ro, "uk-UA" gives uk, and "", "sv" or a Windows fallback such as "x-0409" give English.
    /// </summary>
    public static string FromTag(string tag)
    {
        string s = (tag ?? "").Trim().ToLowerInvariant();
        if (s.StartsWith(Russian)) return Russian;
        if (s.StartsWith(Romanian) || s.StartsWith("mo")) return Romanian;
        if (s.StartsWith(Ukrainian)) return Ukrainian;
        return English;
    }

    /// <summary>
    /// Each language is named in itself, and any other tag falls back to the English label.
    /// </summary>
    public static string NameOf(string language) => language switch
    {
        Russian => "Русский",
        Romanian => "Română",
        Ukrainian => "Українська",
        _ => "English",
    };

    /// <summary>
    /// Anything unrecognised (including "" and "auto") resolves to Auto.
    /// </summary>
    public static string Normalize(string? choice) =>
        choice is Russian or English or Romanian or Ukrainian ? choice : Auto;

    /// <summary>
    /// Resolves and activates. <c>GALVINEX_LANG</c> overrides for one process — it is how the chrome
    /// screenshot renders all four languages off the same build.
    /// </summary>
    public static void Apply(string choice)
    {
        // Choice is always one of the four codes or Auto, so what gets persisted is already
        // normalised.
        Choice = Normalize(choice);
        // The variable is read again on every Apply. Only an exact match of one of the four codes
        // counts, and any other value is ignored.
        string? env = Environment.GetEnvironmentVariable("GALVINEX_LANG")?.Trim().ToLowerInvariant();
        // Precedence: environment override first, then an explicit choice, and for Auto the system
        // language as decayed by FromTag.
        Current = env is Russian or English or Romanian or Ukrainian
            ? env
            : Choice == Auto ? SystemChoice : Choice;
    }

    /// <summary>
    /// BCP-47 tag for the OS interface language, or "" when it could not be determined.
    /// </summary>
    /// <remarks>
    /// Per-platform API rather than <c>CultureInfo.CurrentUICulture</c>, which reads through the
    /// process locale and on .NET 10 / Windows returns the neutral <c>en</c> (dotnet/runtime#120519)
    /// no matter what the system is set to. Windows answers via LCID lookup, which is user-init
    /// independent; macOS asks CoreFoundation; Linux reads the POSIX locale env.
    /// </remarks>
    private static string DetectSystemTag()
    {
        // A failing native call is logged, and detection then falls through to the POSIX variables
        // instead of propagating.
        try
        {
            if (OperatingSystem.IsWindows())
                return WindowsUiLanguage();

            // An empty macOS answer falls through to the environment variables, while the Windows
            // branch returns its result directly.
            if (OperatingSystem.IsMacOS())
            {
                string mac = MacPreferredLanguage();
                if (!string.IsNullOrEmpty(mac))
                    return mac;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("System language unknown: " + ex.Message);
        }

        // Variables are checked in POSIX precedence order, and "C" and "POSIX" are skipped. For
        // example, "ru_RU.UTF-8" becomes "ru-RU".
        foreach (string key in new[] { "LC_ALL", "LC_MESSAGES", "LANG" })
        {
            string? value = Environment.GetEnvironmentVariable(key);
            if (!string.IsNullOrWhiteSpace(value) && value is not ("C" or "POSIX"))
                return value.Split('.')[0].Replace('_', '-');
        }

        // An empty result makes SystemChoice resolve to English.
        return "";
    }

    [DllImport("kernel32.dll")]
    private static extern ushort GetUserDefaultUILanguage();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int LCIDToLocaleName(uint locale, StringBuilder name, int size, uint flags);

    private static string WindowsUiLanguage()
    {
        ushort lcid = GetUserDefaultUILanguage();
        var buffer = new StringBuilder(85); // LOCALE_NAME_MAX_LENGTH
        // A positive return is the written length. Zero means the lookup failed and the code falls
        // back to the primary language id.
        if (LCIDToLocaleName(lcid, buffer, buffer.Capacity, 0) > 0)
            return buffer.ToString();

        // Locale lookup can fail in stripped-down sessions; the primary language id in the LCID
        // still tells the language apart, so fall back to that before guessing.
        return (lcid & 0x3FF) switch
        {
            0x19 => Russian,  // LANG_RUSSIAN
            0x18 => Romanian, // LANG_ROMANIAN
            0x22 => Ukrainian, // LANG_UKRAINIAN
            _ => $"x-{lcid:x4}",
        };
    }

    private const string CoreFoundation =
        "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    private const uint Utf8 = 0x08000100; // kCFStringEncodingUTF8

    [DllImport(CoreFoundation)]
    private static extern nint CFLocaleCopyPreferredLanguages();

    [DllImport(CoreFoundation)]
    private static extern nint CFArrayGetCount(nint array);

    [DllImport(CoreFoundation)]
    private static extern nint CFArrayGetValueAtIndex(nint array, nint index);

    [DllImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool CFStringGetCString(nint text, byte[] buffer, nint size, uint encoding);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(nint item);

    private static string MacPreferredLanguage()
    {
        // A Copy function hands ownership of the array to the caller, so it is released in the
        // finally block. The element fetched with a Get function is not owned and is not released.
        nint list = CFLocaleCopyPreferredLanguages();
        if (list == nint.Zero)
            return "";

        try
        {
            if (CFArrayGetCount(list) < 1)
                return "";

            nint first = CFArrayGetValueAtIndex(list, 0); // e.g. "en-US", "ru-RU"
            const int capacity = 128;
            var buffer = new byte[capacity];
            // The string must fit in 128 bytes including its terminator, or the conversion fails
            // and the result is empty.
            if (first == nint.Zero || !CFStringGetCString(first, buffer, capacity, Utf8))
                return "";

            // The text ends at the first NUL byte, and the whole buffer is used if none is found.
            int length = Array.IndexOf(buffer, (byte)0);
            return Encoding.UTF8.GetString(buffer, 0, length < 0 ? capacity : length);
        }
        finally
        {
            CFRelease(list);
        }
    }
}
