namespace MobileSpeaker.Windows.Usb;
/// <summary>
/// What the guided setup button does.
/// </summary>
public enum UsbSetupAction { None, Install, Repair, Start }
