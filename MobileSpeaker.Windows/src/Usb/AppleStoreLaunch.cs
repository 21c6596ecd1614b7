namespace MobileSpeaker.Windows.Usb;
/// <summary>
/// How opening the Apple Devices listing went: the Store app, the web page, or neither.
/// </summary>
public enum AppleStoreLaunch { Store, Browser, Failed }
