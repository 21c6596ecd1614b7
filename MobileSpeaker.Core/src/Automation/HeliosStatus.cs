namespace MobileSpeaker.Core.Automation;

/// <summary>
/// State is the sharing state's name in lower case; Connected counts streaming receivers.
/// </summary>
public sealed record HeliosStatus(string State, bool Sharing, int Connected, string Mode);
