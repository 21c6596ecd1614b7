namespace MobileSpeaker.Core.Audio;

/// <summary>
/// The capture's single sink: every write reaches each receiver's timeline, with frame numbers
/// moved from this epoch to the timeline's. Add and Remove may run while the capture writes.
/// </summary>
public sealed class CaptureFanout(long epoch) : IAudioSink
{
    private readonly object gate = new();
    /// <summary>
    /// Copy-on-write, replaced only under gate, so Write reads a snapshot without locking.
    /// </summary>
    private (AudioTimeline Timeline, long Shift)[] targets = [];
    private double? period;
    public long Epoch { get; } = epoch;

    public AudioTimeline Add(long now)
    {
        var timeline = new AudioTimeline(now);
        lock (gate)
        {
            if (period is { } milliseconds) timeline.SetCapturePeriod(milliseconds);
            Volatile.Write(ref targets, [.. targets, (timeline, AudioClock.TicksToFrames(now - Epoch))]);
        }
        return timeline;
    }

    public void Remove(AudioTimeline timeline)
    {
        lock (gate) Volatile.Write(ref targets, targets.Where(t => t.Timeline != timeline).ToArray());
    }

    public void SetCapturePeriod(double milliseconds)
    {
        lock (gate)
        {
            period = milliseconds;
            foreach (var target in targets) target.Timeline.SetCapturePeriod(milliseconds);
        }
    }

    public void Write(long firstFrame, ReadOnlySpan<byte> pcm)
    {
        foreach (var target in Volatile.Read(ref targets)) target.Timeline.Write(firstFrame - target.Shift, pcm);
    }
}
