/*
 * Plain stand-in for switching the system's default recording device. On Windows this is done
 * through the Core Audio policy interfaces, which this version does not carry; MicManager only
 * calls it on Windows, and here it leaves the default microphone as it is and says so in the log.
 */
namespace ZenbeLix.Core;

public static class DefaultMic
{
    /// <summary>Делает micName микрофоном по умолчанию; возвращает прежние значения или null.</summary>
    public static string? SwitchTo(string micName)
    {
        Log.Info(Lang.T("Устройство записи «", "Recording device «") + micName +
                 Lang.T("» не найдено, микрофон по умолчанию не изменён", "» not found, the default microphone was not changed"));
        return null;
    }

    /// <summary>Возвращает прежний микрофон по умолчанию, записанный SwitchTo.</summary>
    public static void Restore(string prior, string micName)
        => Log.Warn(Lang.T("Прежний микрофон по умолчанию не вернулся: ", "The previous default microphone did not come back: ") + prior);
}
