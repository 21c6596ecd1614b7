/*
 * Contracts between a capture source that signals readiness and then runs against a sink receiving
 * PCM chunks tagged with their first frame number.
 */
namespace MobileSpeaker.Core.Audio;

public interface IAudioSink
{
    long Epoch { get; }
    void SetCapturePeriod(double milliseconds);
    void Write(long firstFrame, ReadOnlySpan<byte> pcm);
}

public interface IAudioSource : IAsyncDisposable
{
    Task Ready { get; }
    Task RunAsync(IAudioSink timeline, CancellationToken token);
}
