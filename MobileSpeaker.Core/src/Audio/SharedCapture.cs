/*
 * Shares one audio capture among many clients by reference counting. The first AcquireAsync
 * creates a source running into a CaptureFanout, and each caller gets a Lease carrying its own
 * timeline from that fanout. Disposing the last lease cancels and disposes the source, and a later
 * acquire starts a fresh run. One semaphore serialises starting, releasing and disposal.
 */
using MobileSpeaker.Core.Diagnostics;

namespace MobileSpeaker.Core.Audio;

public sealed class SharedCapture(Func<IAudioSource> factory, IDiagnosticLog log, CancellationToken lifetime) : IAsyncDisposable
{
    private readonly SemaphoreSlim gate = new(1, 1);
    private CaptureRun? current;
    private bool disposed;

    public async Task<Lease> AcquireAsync(CancellationToken token)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (current is null)
            {
                // Linking to the lifetime token lets a shutdown of the owner also stop the running
                // capture.
                var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
                IAudioSource? source = null;
                try
                {
                    source = factory();
                    var fanout = new CaptureFanout(AudioClock.Now);
                    current = new CaptureRun(source, fanout, cancel, source.RunAsync(fanout, cancel.Token));
                    log.Event("shared_capture_started");
                }
                catch
                {
                    // If the factory or the start of RunAsync throws, the half-built run is torn
                    // down and current stays null.
                    await cancel.CancelAsync().ConfigureAwait(false);
                    if (source is not null) await source.DisposeAsync().ConfigureAwait(false);
                    cancel.Dispose();
                    throw;
                }
            }
            current.Clients++;
            return new Lease(this, current, current.Fanout.Add(AudioClock.Now));
        }
        finally { gate.Release(); }
    }

    private async ValueTask ReleaseAsync(CaptureRun run, AudioTimeline timeline)
    {
        // The timeline leaves the fanout before the gate is taken, so the removal is not delayed
        // by other callers holding the gate.
        run.Fanout.Remove(timeline);
        await gate.WaitAsync().ConfigureAwait(false);
        // The ReferenceEquals check stops a lease from an already stopped run from ending a newer
        // run that a later acquire started.
        try { if (--run.Clients == 0 && ReferenceEquals(current, run)) await StopRunAsync().ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    private async Task StopRunAsync()
    {
        var run = current; current = null;
        if (run is null) return;
        await run.Cancel.CancelAsync().ConfigureAwait(false);
        // Cancellation is the expected way a run ends, so only other exceptions are logged.
        try { await run.Completion.ConfigureAwait(false); }
        catch (Exception ex) { if (ex is not OperationCanceledException) log.Failure("shared_capture_ended", ex); }
        // The token source is disposed even if disposing the source throws.
        try { await run.Source.DisposeAsync().ConfigureAwait(false); }
        finally { run.Cancel.Dispose(); }
        log.Event("shared_capture_stopped");
    }

    public async ValueTask DisposeAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        // After this, AcquireAsync throws, and leases still outstanding only decrement their run's
        // count because current is null.
        try { disposed = true; await StopRunAsync().ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    internal sealed class CaptureRun(
        IAudioSource source, CaptureFanout fanout, CancellationTokenSource cancel, Task completion)
    {
        public IAudioSource Source { get; } = source;
        public CaptureFanout Fanout { get; } = fanout;
        public CancellationTokenSource Cancel { get; } = cancel;
        public Task Completion { get; } = completion;
        /// <summary>
        /// A plain field, changed only while the gate is held.
        /// </summary>
        public int Clients;
    }

    public sealed class Lease : IAsyncDisposable
    {
        private readonly SharedCapture owner;
        private readonly CaptureRun run;
        internal Lease(SharedCapture owner, CaptureRun run, AudioTimeline timeline)
        {
            this.owner = owner;
            this.run = run;
            Timeline = timeline;
        }
        public AudioTimeline Timeline { get; }
        public Task Ready => run.Source.Ready;
        public Task Completion => run.Completion;
        private int released;
        /// <summary>
        /// The exchange makes a repeated dispose release the run only once.
        /// </summary>
        public ValueTask DisposeAsync() => Interlocked.Exchange(ref released, 1) == 0
            ? owner.ReleaseAsync(run, Timeline) : ValueTask.CompletedTask;
    }
}
