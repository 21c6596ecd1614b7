/*
 * Holds a thread-safe on/off flag and forwards status text to listeners, dropping any report
 * identical to the previous one.
 */
namespace MobileSpeaker.Core.Audio;

public sealed class LocalPlaybackPreference
{
    private readonly object gate = new();
    private int enabled;
    private string? lastStatus;
    public bool Enabled { get => Volatile.Read(ref enabled) != 0; set => Volatile.Write(ref enabled, value ? 1 : 0); }
    public event Action<string>? StatusChanged;
    /// <summary>
    /// The comparison runs under the lock but the event fires outside it, so a slow handler never
    /// holds the lock.
    /// </summary>
    public void Report(string status)
    { lock (gate) { if (lastStatus == status) return; lastStatus = status; } StatusChanged?.Invoke(status); }
}
