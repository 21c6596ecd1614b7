/*
 * Restoration is allowed only when the state started unmuted, is still muted, and no outside
 * unmute was ever observed.
 */
namespace MobileSpeaker.Core.Audio;

public sealed class MuteOwnership(bool originallyMuted)
{
    private int revoked;
    public bool ChangedMute => !originallyMuted;
    public bool Revoked => Volatile.Read(ref revoked) != 0;
    /// <summary>
    /// Only an unmute that did not come from this code revokes, and once revoked the flag never
    /// resets.
    /// </summary>
    public void Observe(bool muted, bool ownEvent) { if (!ownEvent && !muted) Interlocked.Exchange(ref revoked, 1); }
    public bool ShouldRestore(bool currentlyMuted) => ChangedMute && !Revoked && currentlyMuted;
}
