using Velroria.Contracts;

namespace Velroria.Client;

// What the device setup panel should say right now. Pure, so the logic is
// testable against fixtures and shared by anyone else reporting state.
public sealed record DeviceSetupState(
    DeviceSetupStage Stage,
    string Title,
    string Text,
    bool OfferStore)
{
    public bool IsReady => Stage == DeviceSetupStage.Ready;
}

public static class DeviceSetup
{
    /// <summary>
    /// Checks run in order and the first match wins. The driver problem is tested before the
    /// service, because the service can report itself running while the driver is stuck.
    /// </summary>
    public static DeviceSetupState Describe(DeviceSnapshot s, bool? appleSoftwareInstalled = null)
    {
        // Apple's USB driver exists but Windows will not start it: no amount
        // of unplugging fixes that, and usbmuxd happily reports "configured"
        // forever.
        if (s.Devices.Count == 0 && s.Problem != null)
            return new(DeviceSetupStage.NeedsDriverRepair,
                "Apple's USB Driver Needs Attention",
                $"Windows can see your iOS Device, but Apple's USB driver is not " +
                $"starting (Windows error {s.Problem.ErrorCode}).",
                OfferStore: false);

        if (!s.ServiceRunning)
        {
            // Only an explicit false offers the Store. An unknown answer gets the plain connect
            // message.
            if (appleSoftwareInstalled == false)
                return new(DeviceSetupStage.NeedsAppleSoftware,
                    "Apple Devices is needed",
                    "Velroria uses Apple's free Apple Devices app to talk to your " +
                    "iOS Device over USB. Install it from the Microsoft Store, then " +
                    "connect your iOS Device.",
                    OfferStore: true);
            return new(DeviceSetupStage.WaitingForService,
                "Connect your iOS Device",
                "Connect your iOS Device to this PC with a USB cable. Apple's USB " +
                "service starts when an iOS Device is plugged in. If nothing " +
                "changes, open the Apple Devices app once.",
                OfferStore: false);
        }

        // The driver is alive but this particular iPhone never showed up.
        // usbmuxd keeps its placeholder forever, so nothing observable
        // distinguishes "seen" from "pretending to be seen": with no Devices
        // and no USB problem, the plugged state IS the not-seen state.
        if (s.Devices.Count == 0 && s.PluggedIn)
            return new(DeviceSetupStage.NotVisibleToApple,
                "iOS Device Not Seen by Apple's USB Service",
                "Windows lists your iOS Device, but Apple's USB service has not " +
                "picked it up. Unplug the USB cable, wait a few seconds, plug it " +
                "back in and unlock the iOS Device.",
                OfferStore: false);

        // Reached only when the service runs, nothing is listed and nothing is plugged in.
        if (s.Devices.Count == 0)
            return new(DeviceSetupStage.NoDevice, "No iOS Device connected",
                "Connect your iOS Device with a USB cable and unlock it.",
                OfferStore: false);

        // All untrusted is required. One trusted device among several makes the state Ready.
        if (s.Devices.All(d => !d.Trusted))
            return new(DeviceSetupStage.NeedsTrust,
                "Trust this PC on your iOS Device",
                "Unlock your iOS Device, select Trust when asked, and enter its " +
                "passcode.",
                OfferStore: false);

        // Ready carries no body text, only the title.
        return new(DeviceSetupStage.Ready,
            s.Devices.Count == 1 ? "iOS Device connected" : $"{s.Devices.Count} iOS Devices connected",
            "",
            OfferStore: false);
    }
}

public enum DeviceSetupStage
{
    NeedsDriverRepair, NeedsAppleSoftware, WaitingForService, NotVisibleToApple, NoDevice, NeedsTrust, Ready,
}
