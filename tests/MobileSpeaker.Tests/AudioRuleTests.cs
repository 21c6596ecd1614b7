/*
 * Rule tests for the audio path: AudioTimeline slot placement and timing, CaptureFanout epoch
 * offsets, PcmConverter resampling, mixing and sample widths, SharedCapture lease counting,
 * MuteProbeDetector and MuteOwnership. Frames builds input as 4-byte frames of one repeated byte,
 * and Take pulls a single slot of Wire.PcmBytes, which the assertions treat as 240 frames. Every
 * test builds its own objects, so nothing is shared between them.
 */
using System.Buffers.Binary;
using MobileSpeaker.Core.Audio;
using MobileSpeaker.Core.Diagnostics;
using MobileSpeaker.Core.Protocol;

namespace MobileSpeaker.Tests;

public sealed class AudioRuleTests
{
    /// <summary>
    /// count * 4 bytes, all set to value, so a frame can be recognised by its byte after it is
    /// placed.
    /// </summary>
    private static byte[] Frames(int count, byte value) => Enumerable.Repeat(value, count * 4).ToArray();

    private static byte[] Take(AudioTimeline timeline)
    {
        var slot = new byte[Wire.PcmBytes];
        timeline.Take(slot);
        return slot;
    }

    [Fact]
    public void TimelinePlacesWritesInSlotsAndCountsTheRest()
    {
        // Epoch 0 makes frame numbers and slot boundaries line up: slot n holds frames n*240 to
        // n*240+239.
        var timeline = new AudioTimeline(0);
        // Frames 120 to 359 straddle slots 0 and 1, byte for byte.
        timeline.Write(120, Frames(240, 7));
        var slot0 = Take(timeline);
        // Frames 120 to 239 land in the second half of slot 0, at bytes 480 onwards, and the
        // unwritten first half stays zero.
        Assert.True(slot0.AsSpan(0, 480).IndexOfAnyExcept((byte)0) < 0 && slot0.AsSpan(480).IndexOfAnyExcept((byte)7) < 0);
        // Slot 0 is taken, so its frames are late; slot 1 keeps its half.
        timeline.Write(0, Frames(10, 9));
        // All 10 frames fall in slot 0, which is already taken, so none are placed and all count
        // as late.
        Assert.Equal(10, timeline.LateFrames);
        // Slot 1 gets frames 240 to 359 in its first 480 bytes.
        Assert.True(Take(timeline).AsSpan(0, 480).IndexOfAnyExcept((byte)7) < 0);
        // Slot 2 was never written, so it comes out as zeros. Per the next assertion, it counts as
        // silent rather than sent.
        Assert.Equal(new byte[Wire.PcmBytes], Take(timeline));
        Assert.Equal((2L, 1L), (timeline.SentSlots, timeline.SilentSlots));
        // Next is slot 3, so slots 3 to 3 + Capacity - 1 fit and what lies beyond is dropped.
        timeline.Write((3L + timeline.Capacity) * 240 - 1, Frames(241, 1));
        Assert.Equal(1, timeline.DroppedSlots);
    }

    [Fact]
    public void CapturePeriodDelaysWhenSlotsAreDue()
    {
        var timeline = new AudioTimeline(1_000_000);
        // 50,000 ticks is one 240-frame slot at 48 kHz, so the first slot is due 5 ms after the
        // epoch.
        Assert.Equal(1_000_000 + 50_000, timeline.NextDue);
        timeline.SetCapturePeriod(20);
        // A 20 ms capture period pushes every due time back by 200,000 ticks.
        Assert.Equal(1_000_000 + 50_000 + 200_000, timeline.NextDue);
        Take(timeline);
        // Taking a slot advances the due time by exactly one slot, and the capture delay stays.
        Assert.Equal(1_000_000 + 100_000 + 200_000, timeline.NextDue);
    }

    [Fact]
    public void FanoutShiftsFramesToEachTimelineAndStopsAfterRemove()
    {
        var fanout = new CaptureFanout(0);
        fanout.SetCapturePeriod(10);
        var early = fanout.Add(0);
        // 5 ms after the fanout's epoch is 240 frames, so the second timeline's frame 0 is the
        // fanout's frame 240.
        var late = fanout.Add(50_000);
        // Both timelines carry the fanout's 10 ms period. Early is due at 0 + 50,000 + 100,000 and
        // late at 50,000 + 50,000 + 100,000, so both sides equal 100,000.
        Assert.Equal(early.NextDue - 50_000, late.NextDue - 100_000);
        // Fanout frame 240 is frame 0 of late but frame 240 of early, so late fills slot 0 while
        // early fills slot 1 and leaves slot 0 silent.
        fanout.Write(240, Frames(240, 3));
        Assert.True(Take(late).AsSpan().IndexOfAnyExcept((byte)3) < 0);
        Assert.Equal(new byte[Wire.PcmBytes], Take(early));
        Assert.True(Take(early).AsSpan().IndexOfAnyExcept((byte)3) < 0);
        fanout.Remove(late);
        // Once late is removed, frames 480 to 719 reach only early, where they are slot 2.
        fanout.Write(480, Frames(240, 4));
        Assert.Equal(new byte[Wire.PcmBytes], Take(late));
        Assert.True(Take(early).AsSpan().IndexOfAnyExcept((byte)4) < 0);
    }

    [Fact]
    public void ConverterResamplesTo48kHz()
    {
        var converter = new PcmConverter(new AudioFormat(44100, 2, 16, false));
        long frames = 0;
        // 100 chunks of 441 frames make 44,100 input frames, one second.
        for (int i = 0; i < 100; i++) frames += converter.Convert(new byte[441 * 4]).Length / 4;
        // One second of 44.1 kHz input gives about 48000 frames, less what the resampler holds.
        Assert.InRange(frames, 47800, 48000);
        Assert.Equal((44100L, frames), (converter.InputFrames, converter.OutputFrames));
    }

    [Fact]
    public void ConverterMixesSurroundAndReadsEveryInputWidth()
    {
        // 5.1 with FL, FR, FC, LFE, BL, BR: full-scale front left only reaches the left side,
        // divided by the left weight 1 + 0.707 + 0.707.
        var surround = new byte[12];
        // One 12-byte frame of six 16-bit channels, with only channel 0 set. 32767 / 2.414 is
        // about 13573, inside the asserted range.
        BinaryPrimitives.WriteInt16LittleEndian(surround, short.MaxValue);
        var mixed = new PcmConverter(new AudioFormat(48000, 6, 16, false, 0x3F)).Convert(surround);
        Assert.InRange(BinaryPrimitives.ReadInt16LittleEndian(mixed), 13500, 13600);
        Assert.Equal(0, BinaryPrimitives.ReadInt16LittleEndian(mixed[2..]));
        // A low-frequency-only frame is left out of the mix.
        var lfe = new byte[12];
        BinaryPrimitives.WriteInt16LittleEndian(lfe.AsSpan(6), short.MaxValue);
        // The value sits at byte 6, channel 3. ReadInt32 checks that both output samples are zero
        // in one read.
        Assert.Equal(0, BinaryPrimitives.ReadInt32LittleEndian(new PcmConverter(new AudioFormat(48000, 6, 16, false, 0x3F)).Convert(lfe)));

        // 24-bit -0.5 and float +0.5 (and a non-finite float as silence).
        byte[] deep = [0x00, 0x00, 0xC0, 0x00, 0x00, 0x40];
        var converted = new PcmConverter(new AudioFormat(48000, 2, 24, false)).Convert(deep);
        // Half of full scale maps to 16384 in 16 bits, with the sign kept.
        Assert.Equal((-16384, 16384), (BinaryPrimitives.ReadInt16LittleEndian(converted), BinaryPrimitives.ReadInt16LittleEndian(converted[2..])));
        var floats = new byte[8];
        BinaryPrimitives.WriteSingleLittleEndian(floats, 0.5f);
        BinaryPrimitives.WriteSingleLittleEndian(floats.AsSpan(4), float.NaN);
        converted = new PcmConverter(new AudioFormat(48000, 2, 32, true)).Convert(floats);
        Assert.Equal((16384, 0), (BinaryPrimitives.ReadInt16LittleEndian(converted), BinaryPrimitives.ReadInt16LittleEndian(converted[2..])));
        // Five bytes are not a whole 6-byte 24-bit stereo frame, so Convert rejects them.
        Assert.Throws<ArgumentException>(() => new PcmConverter(new AudioFormat(48000, 2, 24, false)).Convert(new byte[5]));
        // 16-bit float is rejected already when the converter is built.
        Assert.Throws<NotSupportedException>(() => new PcmConverter(new AudioFormat(48000, 2, 16, true)));
    }

    [Fact]
    public async Task SharedCaptureRunsOneSourceUntilTheLastLease()
    {
        var sources = new List<PatternSource>();
        // The factory records each source it creates, so the test can count them and check their
        // disposal.
        await using var shared = new SharedCapture(() => { var s = new PatternSource(); sources.Add(s); return s; }, new NullLog(), CancellationToken.None);
        var first = await shared.AcquireAsync(CancellationToken.None);
        var second = await shared.AcquireAsync(CancellationToken.None);
        Assert.Single(sources);
        Assert.NotSame(first.Timeline, second.Timeline);
        await first.DisposeAsync();
        // A second dispose of the same lease must not release it twice; otherwise the source would
        // stop while the second lease still holds it.
        await first.DisposeAsync();
        Assert.False(sources[0].Disposed);
        await second.DisposeAsync();
        // Disposing the last lease disposes the source and completes the lease's Completion.
        Assert.True(sources[0].Disposed && second.Completion.IsCompleted);
        await using var third = await shared.AcquireAsync(CancellationToken.None);
        // Acquiring after every lease is gone builds a fresh source.
        Assert.Equal(2, sources.Count);
    }

    [Fact]
    public void ProbeDetectorNeedsThreeTonedBlocks()
    {
        var tone = new byte[480 * 4];
        for (int i = 0; i < 480; i++)
            BinaryPrimitives.WriteInt16LittleEndian(tone.AsSpan(i * 4), (short)(100 * Math.Cos(2 * Math.PI * MuteProbeDetector.Frequency * i / 48000)));
        var detector = new MuteProbeDetector();
        // The silent block does not reset the count. Detection arrives with the third toned block,
        // here the fourth block added, not with three in a row.
        detector.Add(tone); detector.Add(new byte[480 * 4]); detector.Add(tone);
        Assert.False(detector.Detected);
        detector.Add(tone);
        Assert.True(detector.Detected);
    }

    [Fact]
    public void MuteOwnershipRestoresOnlyOwnUnrevokedMute()
    {
        // If the device was muted from the start, the mute is never restored.
        Assert.False(new MuteOwnership(originallyMuted: true).ShouldRestore(true));
        var ours = new MuteOwnership(false);
        ours.Observe(muted: false, ownEvent: true);
        ours.Observe(muted: true, ownEvent: false);
        Assert.True(ours.ShouldRestore(true));
        Assert.False(ours.ShouldRestore(false));
        // A later unmute that is not our own event revokes the claim, so ShouldRestore is false
        // from then on.
        ours.Observe(muted: false, ownEvent: false);
        Assert.True(ours.Revoked);
        Assert.False(ours.ShouldRestore(true));
    }
}
