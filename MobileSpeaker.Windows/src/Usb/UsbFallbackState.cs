namespace MobileSpeaker.Windows.Usb;
/// <summary>
/// Checking comes before any result; Waiting means support answers, whatever the device count.
/// </summary>
public enum UsbFallbackState { Checking, MissingSupport, SupportNotReady, Waiting, ChooseDevice }
