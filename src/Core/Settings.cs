/*
 * Holds the user's preferences as settable properties with built-in defaults, and converts them to
 * and from a JSON file. Load reads the file and returns a fresh default instance when the file is
 * absent, parses to null, or throws while being read. Save serializes the current instance through
 * a temporary file beside the target. Both methods catch their exceptions and log them as
 * warnings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenbeLix.Core;

// The settings file -- a small JSON, read at launch and written on change.
public sealed class Settings
{
    // The device you last worked with.
    public string? LastSerial { get; set; }
    public string? LastBrand { get; set; }

    // The phone's address for wireless access.
    public string? WifiAddress { get; set; }

    // The phone's tailnet address, kept apart from WifiAddress.
    public string? TailnetAddress { get; set; }

    // How the picture is delivered: "auto" by default.
    public string Quality { get; set; } = "auto";

    // Whether the window stays above the others.
    public bool AlwaysOnTop { get; set; }

    // Keep the phone awake while it is mirrored.
    public bool KeepAwake { get; set; } = true;

    // Turn the phone's own screen off while it is mirrored.
    public bool TurnScreenOff { get; set; }

    // Show where a click lands.
    public bool ShowTouches { get; set; }

    // The right mouse button: "back" by default.
    public string RightClick { get; set; } = "back";

    // The clipboard is shared.
    public bool SharedClipboard { get; set; } = true;

    public bool QuietTyping { get; set; } = true;

    public bool QuietHelperFailed { get; set; }

    // Sound forwarded from the phone to the computer.
    public bool PhoneAudio { get; set; }

    // Where the mirror's sound goes: "virtual" by default.
    public string MicOutput { get; set; } = "virtual";

    // Where the speech to the phone comes from: "mic" by default.
    public string MicSource { get; set; } = "mic";

    // How that reaches the phone: "auto" by default.
    public string MicLink { get; set; } = "auto";

    // Boost of the speech before it leaves the computer, in dB.
    public int MicGainDb { get; set; }

    // Make the phone the system's default microphone.
    public bool MicMakeDefault { get; set; } = true;

    public string? MicPreviousDefaults { get; set; }

    // A settings file without this field is read as Russian.
    public string Language { get; set; } = "auto";

    // The window's place on the desktop and its height -- restored at the next
    // launch. Absent fields mean the window opens where the desktop puts it.
    public int? WindowX { get; set; }
    public int? WindowY { get; set; }
    public double? WindowHeight { get; set; }

    public static Settings Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                string raw = File.ReadAllText(path);
                // A JSON literal null gives null here and falls through to the defaults.
                // Properties absent from the file keep their initializer values, so a file holding
                // only LastSerial still gets Quality "auto" and KeepAwake true.
                var loaded = JsonSerializer.Deserialize(raw, SettingsJson.Default.Settings);
                if (loaded != null)
                {
                    // The check is an ordinal, case-sensitive search of the raw text for the
                    // quoted key name, not a look at the parsed properties.
                    if (!raw.Contains("\"Language\"", StringComparison.Ordinal))
                        loaded.Language = "ru";
                    return loaded;
                }
            }
        }
        catch (Exception e)
        {
            Log.Warn(Lang.T("Настройки не прочитаны, взяты обычные: ",
                            "Settings not read, using the defaults: ") + e.Message);
        }
        // Reached when the file does not exist, when it parses to null, or after any exception has
        // been logged.
        return new Settings();
    }

    public void Save(string path)
    {
        try
        {
            // The text is written to a sibling file ending in .tmp first. The move replaces the
            // target only after that write completes, so a failed write leaves the previous
            // settings file as it was.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, SettingsJson.Default.Settings));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception e)
        {
            Log.Warn(Lang.T("Настройки не сохранены: ", "Settings not saved: ") + e.Message);
        }
    }
}
