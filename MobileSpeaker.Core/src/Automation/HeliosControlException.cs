namespace MobileSpeaker.Core.Automation;

/// <summary>
/// A refusal the controller is meant to act on: the code goes back as the error code, the message
/// as its text.
/// </summary>
public sealed class HeliosControlException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
