/*
 * Looks at the computer's USB devices without adb: a Samsung phone on the cable that adb does not
 * list means USB debugging is off on it. On Linux the kernel's device folders are read; elsewhere
 * no list is available and the answer is no.
 */
using ZenbeLix.Core;

namespace ZenbeLix.Util;

public static class UsbProbe
{
    /// <summary>Samsung's USB vendor id.</summary>
    const string SamsungVendor = "04e8";

    /// <summary>GALVINEX_USB_DIR replaces the kernel folder, so a run can show its own devices.</summary>
    static string DevicesDir => Environment.GetEnvironmentVariable("GALVINEX_USB_DIR") is { Length: > 0 } dir ? dir : "/sys/bus/usb/devices";

    static bool _warned;

    public static bool SamsungPhoneOnCable()
    {
        if (!OperatingSystem.IsLinux()) return false;
        try
        {
            foreach (var device in Directory.EnumerateDirectories(DevicesDir))
            {
                var vendor = Path.Combine(device, "idVendor");
                if (File.Exists(vendor) && File.ReadAllText(vendor).Trim().Equals(SamsungVendor, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch (Exception ex)
        {
            if (!_warned) Log.Warn(Lang.T("Список USB-устройств недоступен: ", "List of USB devices not available: ") + ex.Message);
            _warned = true;
        }
        return false;
    }
}
