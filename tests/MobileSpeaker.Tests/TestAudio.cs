/*
 * Fake capture source for the audio tests: it writes a fixed stereo frame into a sink at
 * wall-clock pace until cancelled. Runs and Disposed let a test see how often it was started and
 * whether it was released. Carries checks that a buffer holds nothing but that frame.
 */
using System.Buffers.Binary;
using MobileSpeaker.Core.Audio;

namespace MobileSpeaker.Tests;

/// <summary>
/// Plays a capture device: writes every frame as the pattern (1000, -1000) in real time, each
/// batch a little after its time, as WASAPI delivers it.
/// </summary>
internal sealed class PatternSource : IAudioSource
{
    public static readonly byte[] Frame = [0xE8, 0x03, 0x18, 0xFC];
    public int Runs;
    public bool Disposed;
    public Task Ready => Task.CompletedTask;

    public async Task RunAsync(IAudioSink timeline, CancellationToken token)
    {
        // Interlocked, because runs may start on different threads.
        Interlocked.Increment(ref Runs);
        timeline.SetCapturePeriod(20);
        // Starts at the sink's current frame, so the first write lands where the timeline's
        // present is.
        long written = AudioClock.TicksToFrames(AudioClock.Now - timeline.Epoch);
        var pcm = new byte[48000 * 4];
        for (int i = 0; i < pcm.Length; i += 4) Frame.CopyTo(pcm, i);
        while (!token.IsCancellationRequested)
        {
            // The delay ignores the token, so cancellation ends the loop at its check instead of
            // throwing.
            await Task.Delay(10, CancellationToken.None);
            long now = AudioClock.TicksToFrames(AudioClock.Now - timeline.Epoch);
            // Writes the frames elapsed since the last write, capped at 48,000 (the one second
            // held in pcm), so a long stall cannot read past the buffer.
            timeline.Write(written, pcm.AsSpan(0, (int)Math.Min(now - written, 48000) * 4));
            written = now;
        }
    }

    public ValueTask DisposeAsync() { Disposed = true; return ValueTask.CompletedTask; }

    public static bool Carries(ReadOnlySpan<byte> pcm)
    {
        // An empty span returns true.
        for (int i = 0; i < pcm.Length; i += 4)
            if (BinaryPrimitives.ReadInt32LittleEndian(pcm[i..]) != BinaryPrimitives.ReadInt32LittleEndian(Frame)) return false;
        return true;
    }
}
