/*
 * Turns Avalonia key input into Android key codes and meta flags to send to the device. Special
 * keys come from a fixed table, letters and digits from an offset to the first code of their
 * range, and modifiers from OR-ed flags. A code of 0 means there is no mapping.
 */
using Avalonia.Input;
using ZenbeLix.Core;

namespace ZenbeLix.Ui;

/// <summary>
/// Перевод клавиш Авалонии в коды клавиш Андроида для передачи на устройство.
/// </summary>
public static class KeyMap
{
    /// <summary>Клавиша, не печатающая символа. 0 — такой нет.</summary>
    public static bool TrySpecial(Key key, out int androidKey)
    {
        // Keys outside the table yield 0 and false.
        androidKey = key switch
        {
            Key.Enter => AndroidKeys.Enter,
            Key.Back => AndroidKeys.Backspace,
            Key.Delete => AndroidKeys.ForwardDelete,
            Key.Tab => AndroidKeys.Tab,
            Key.Escape => AndroidKeys.Back,
            Key.Left => AndroidKeys.DpadLeft,
            Key.Right => AndroidKeys.DpadRight,
            Key.Up => AndroidKeys.DpadUp,
            Key.Down => AndroidKeys.DpadDown,
            Key.Home => AndroidKeys.MoveHome,
            Key.End => AndroidKeys.MoveEnd,
            Key.PageUp => AndroidKeys.PageUp,
            Key.PageDown => AndroidKeys.PageDown,
            Key.Insert => AndroidKeys.Insert,
            _ => 0
        };
        return androidKey != 0;
    }

    /// <summary>Буква или цифра. По физической клавише, чтобы раскладка ввода не мешала, и как запасной — по знаку.</summary>
    public static bool TryLetterOrDigit(Key key, PhysicalKey physical, out int androidKey)
    {
        androidKey = 0;
        // The physical position is tried first, so a non-Latin layout still sends the letter at
        // that spot. The logical key is used only when the physical key is outside both ranges,
        // for example None. Physical C gives 29 + 2 = 31, and Digit5 gives 7 + 5 = 12. The
        // subtraction assumes A to Z and 0 to 9 are consecutive in each enum.
        if (physical >= PhysicalKey.A && physical <= PhysicalKey.Z)
            androidKey = AndroidKeys.LetterA + (physical - PhysicalKey.A);
        else if (physical >= PhysicalKey.Digit0 && physical <= PhysicalKey.Digit9)
            androidKey = AndroidKeys.Digit0 + (physical - PhysicalKey.Digit0);
        else if (key >= Key.A && key <= Key.Z) androidKey = AndroidKeys.LetterA + (key - Key.A);
        else if (key >= Key.D0 && key <= Key.D9) androidKey = AndroidKeys.Digit0 + (key - Key.D0);
        return androidKey != 0;
    }

    /// <summary>Клавиша V для вставки: по физическому положению, а без него — по знаку.</summary>
    public static bool IsPaste(Key key, PhysicalKey physical)
        => physical == PhysicalKey.V || (physical == PhysicalKey.None && key == Key.V);

    /// <summary>Модификаторы в виде meta-флагов Андроида.</summary>
    public static int MetaState(KeyModifiers modifiers, bool macCommandAsCtrl)
    {
        // Flags combine, so Shift with Ctrl gives 0x1 | 0x1000 = 0x1001.
        int m = 0;
        if (modifiers.HasFlag(KeyModifiers.Shift)) m |= 0x1;     // META_SHIFT_ON
        if (modifiers.HasFlag(KeyModifiers.Alt)) m |= 0x2;       // META_ALT_ON
        if (modifiers.HasFlag(KeyModifiers.Control)) m |= 0x1000;// META_CTRL_ON
        // With macCommandAsCtrl the Meta key sets the Ctrl flag, so Ctrl plus Command still gives
        // just 0x1000.
        if (modifiers.HasFlag(KeyModifiers.Meta)) m |= macCommandAsCtrl ? 0x1000 : 0x10000; // META_META_ON
        return m;
    }
}
