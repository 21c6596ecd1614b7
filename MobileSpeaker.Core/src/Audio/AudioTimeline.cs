using MobileSpeaker.Core.Protocol;

namespace MobileSpeaker.Core.Audio;

/// <summary>
/// One receiver's audio as 5 ms slots of Wire.FramesPerPacket stereo frames, counted from Epoch:
/// slot n holds frames n * 240 up to (n + 1) * 240. The capture writes ahead and the sender takes
/// slots in order once their time, plus the capture period, has passed.
/// </summary>
public sealed class AudioTimeline(long epoch) : IAudioSink
{
    private const int SlotCount = 200;
    private const long SlotTicks = TimeSpan.TicksPerSecond * Wire.FramesPerPacket / Wire.SampleRate;
    private readonly object gate = new();
    private readonly byte[] slots = new byte[SlotCount * Wire.PcmBytes];
    private readonly bool[] written = new bool[SlotCount];
    private long next, delay;
    public long Epoch { get; } = epoch;
    public int Capacity => SlotCount;
    public long SentSlots { get; private set; }
    public long SilentSlots { get; private set; }
    public long DroppedSlots { get; private set; }
    public long LateFrames { get; private set; }
    /// <summary>
    /// The instant the next slot may be taken: the end of that slot plus the capture period.
    /// </summary>
    public long NextDue { get { lock (gate) return Epoch + (next + 1) * SlotTicks + delay; } }

    public void SetCapturePeriod(double milliseconds) { lock (gate) delay = (long)(milliseconds * TimeSpan.TicksPerMillisecond); }

    public void Write(long firstFrame, ReadOnlySpan<byte> pcm)
    {
        lock (gate)
        {
            long dropped = long.MinValue;
            for (int offset = 0; offset + 4 <= pcm.Length;)
            {
                long frame = firstFrame + offset / 4, slot = Math.DivRem(frame, Wire.FramesPerPacket, out long within);
                if (within < 0) { slot--; within += Wire.FramesPerPacket; }
                // Copies up to the end of this slot or of the input, whichever comes first.
                int bytes = (int)Math.Min(pcm.Length - offset, (Wire.FramesPerPacket - within) * 4) & ~3;
                if (slot < next) LateFrames += bytes / 4;
                else if (slot >= next + SlotCount) { if (slot != dropped) DroppedSlots++; dropped = slot; }
                else
                {
                    int index = (int)(slot % SlotCount);
                    pcm.Slice(offset, bytes).CopyTo(slots.AsSpan(index * Wire.PcmBytes + (int)within * 4));
                    written[index] = true;
                }
                offset += bytes;
            }
        }
    }

    /// <summary>
    /// Copies the next slot into destination and moves on; a slot nothing wrote comes out as silence.
    /// </summary>
    public void Take(Span<byte> destination)
    {
        lock (gate)
        {
            int index = (int)(next++ % SlotCount);
            var slot = slots.AsSpan(index * Wire.PcmBytes, Wire.PcmBytes);
            slot.CopyTo(destination);
            slot.Clear();
            if (written[index]) SentSlots++; else SilentSlots++;
            written[index] = false;
        }
    }
}
