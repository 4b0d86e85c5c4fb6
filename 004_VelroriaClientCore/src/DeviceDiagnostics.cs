using System.Management;

namespace Velroria.Client;

// Asks Windows whether Apple's own USB driver is healthy. usbmuxd cannot
// answer this: it keeps reporting "configured" after the driver gives up,
// which is how an unusable device gridlocked the whole setup flow.
public interface IAppleUsbProbe
{
    /// Non-null when an Apple USB device is present but Windows reports an
    /// error code for it.
    AppleUsbProblem? Find();

    /// True when Windows lists a working iPhone, iPad or Apple Mobile Device
    /// on USB. Unknown (false) when Windows cannot say.
    bool AnyPresent() => false;
}

// Real Windows implementation: queries PnP through WMI for Apple vid/pid
// entries carrying an error code. Returns null when WMI cannot answer.
public sealed class WmiAppleUsbProbe : IAppleUsbProbe
{
    public AppleUsbProblem? Find()
    {
        try
        {
            // The four backslashes reach WQL as two, which LIKE reads as one literal backslash, so
            // this matches IDs starting USB\VID_05AC.
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, PNPDeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity " +
                "WHERE PNPDeviceID LIKE 'USB\\\\VID_05AC%'");
            foreach (ManagementObject device in searcher.Get())
            {
                // A null error code counts as 0, so that entry is treated as healthy.
                var code = Convert.ToInt32(device["ConfigManagerErrorCode"] ?? 0);
                // Only the first failing entry is reported; later ones are never examined.
                if (code != 0)
                    return new AppleUsbProblem(code,
                        device["Name"]?.ToString() ?? "Apple device",
                        device["PNPDeviceID"]?.ToString() ?? "");
            }
        }
        catch
        {
            // WMI unavailable (sandboxed tests): no opinion, not a failure
        }
        return null;
    }

    public bool AnyPresent()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT PNPDeviceID, Name FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB\\\\VID_05AC%' AND Status = 'OK'");
            foreach (ManagementObject device in searcher.Get())
            {
                var name = device["Name"]?.ToString() ?? "";
                // Status = 'OK' already drops failing entries; the name check also skips Apple
                // entries that are not phones, tablets or the mobile device driver.
                if (name.Contains("iPhone", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("iPad", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("Apple Mobile Device", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch
        {
            // WMI unavailable: no opinion, not a failure
        }
        // Reached both when nothing matched and when WMI threw, so false never proves absence.
        return false;
    }
}
