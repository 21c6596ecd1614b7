/*
 * Maps a USB fallback state and device count to the setup screen's title, hint, button text and
 * action, and decides when pairing may begin.
 */
namespace MobileSpeaker.Windows.Usb;
public sealed record UsbSetupFlow(string Title, string Hint, string Button, UsbSetupAction Action)
{
    /// <summary>
    /// Every state not listed explicitly falls to the last arm: with no devices it shows waiting
    /// text and no action, with one or more it offers Start.
    /// </summary>
    public static UsbSetupFlow For(UsbFallbackState state, int deviceCount) => state switch
    {
        UsbFallbackState.Checking => new("Checking USB", "", "Checking...", UsbSetupAction.None),
        UsbFallbackState.MissingSupport => new("Set up USB", "Get Apple Devices, then open it once. We'll check again automatically.", "Get Apple Devices", UsbSetupAction.Install),
        UsbFallbackState.SupportNotReady => new("Finish USB setup", "Apple USB support isn't responding. Open setup help to get it running. We'll check again automatically.", "Open setup help", UsbSetupAction.Repair),
        _ => deviceCount == 0 ? new("Connect your iPhone", "Use a data cable. Unlock your iPhone and tap Trust if asked.", "Waiting for iPhone...", UsbSetupAction.None) : new("Ready to connect", "Open Mobile Speaker on your iPhone and choose USB.", "Start sharing", UsbSetupAction.Start)
    };
    /// <summary>
    /// True only in Waiting or ChooseDevice with at least one device; the pattern's or binds before
    /// the &amp;&amp; test.
    /// </summary>
    public static bool CanPair(UsbFallbackState state, int deviceCount) => state is UsbFallbackState.Waiting or UsbFallbackState.ChooseDevice && deviceCount > 0;
}
