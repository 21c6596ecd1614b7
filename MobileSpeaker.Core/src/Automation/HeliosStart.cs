namespace MobileSpeaker.Core.Automation;

/// <summary>
/// Mode is "usb" or "wifi"; NetworkAddress may be null.
/// </summary>
public sealed record HeliosStart(string OutputId, string Mode, string? NetworkAddress, bool LocalPlayback);
