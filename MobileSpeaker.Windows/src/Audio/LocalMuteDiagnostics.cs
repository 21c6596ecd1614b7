/*
 * Runs a self-test of local-playback muting on the device AudioDevices.Get returns for a null id,
 * returning 0 when all checks pass and throwing IOException at the first failure. Loopback capture
 * through WasapiLoopbackSource must mute the endpoint, still receive a test tone, follow
 * LocalPlaybackPreference toggles without stopping and leave a manual unmute alone. Stopping
 * capture must restore the initial mute state. The current executable is then started twice with
 * owner flags, once killed and once left stalled, and mute must return to its initial value. The
 * volume level and mute state must end as they began.
 */
using System.Diagnostics;
using MobileSpeaker.Core.Audio;
using MobileSpeaker.Core.Diagnostics;

namespace MobileSpeaker.Windows.Audio;

public static class LocalMuteDiagnostics
{
    public static async Task<int> RunAsync()
    {
        var enumerator = NativeAudio.Enumerator();
        var device = AudioDevices.Get(enumerator, null);
        IEndpointVolume? volume = null;
        try
        {
            NativeAudio.Check(device.GetId(out var id));
            var endpoint = typeof(IEndpointVolume).GUID;
            NativeAudio.Check(device.Activate(ref endpoint, 0x17, nint.Zero, out var value));
            volume = (IEndpointVolume)value;
            NativeAudio.Check(volume.GetMute(out var initial));
            NativeAudio.Check(volume.GetMasterVolumeLevelScalar(out var originalVolume));
            // Mute changes made by this test carry their own fresh context.
            var manualContext = Guid.NewGuid();
            try
            {
                using var cts = new CancellationTokenSource();
                await using var diagnostics = new DiagnosticLog();
                var preference = new LocalPlaybackPreference();
                string? status = null;
                // Any status report at all counts as a failure below.
                preference.StatusChanged += value => status = value;
                var sink = new CountingSink();
                await using (var capture = new WasapiLoopbackSource(id, diagnostics, preference))
                {
                    var run = capture.RunAsync(sink, cts.Token);
                    try
                    {
                        await capture.Ready.WaitAsync(TimeSpan.FromSeconds(12));
                        if (status is not null || !IsMuted())
                            throw new IOException($"Muted capture probe failed: {status}");
                        await DiagnosticTone.PlayAsync(3);
                        // Counts batches holding at least one nonzero byte; ten are required, so
                        // the tone must reach loopback even while the endpoint is muted.
                        if (sink.NonzeroWrites < 10)
                            throw new IOException("Muted loopback produced no test audio.");
                        Console.WriteLine($"Muted capture passed: nonzero batches={sink.NonzeroWrites}.");

                        // Enabling playback should bring back the initial mute state, and
                        // disabling it should mute again; after 500 ms the capture task must still
                        // be running.
                        preference.Enabled = true;
                        await WaitAsync(() => IsMuted() == initial);
                        preference.Enabled = false;
                        await WaitAsync(IsMuted);
                        await Task.Delay(500);
                        if (run.IsCompleted || status is not null) throw new IOException("Toggle disrupted capture.");
                        NativeAudio.Check(volume.SetMute(false, ref manualContext));
                        await Task.Delay(500);
                        if (IsMuted()) throw new IOException("Manual unmute was overridden.");
                        Console.WriteLine("Live toggle and manual unmute passed without stopping capture.");

                        // Leaves the endpoint muted with the initial state set as the one to
                        // restore, so the stop check at the end of the using block is meaningful.
                        preference.Enabled = true;
                        await Task.Delay(200);
                        NativeAudio.Check(volume.SetMute(initial, ref manualContext));
                        preference.Enabled = false;
                        await WaitAsync(IsMuted);
                        await Task.Delay(500);
                    }
                    finally
                    {
                        // Cancelling is the normal stop; cancellation from the run task is
                        // expected and swallowed.
                        cts.Cancel();
                        try { await run; } catch (OperationCanceledException) { }
                    }
                }
                if (IsMuted() != initial) throw new IOException("Normal capture stop did not restore mute.");
                Console.WriteLine("Normal capture stop restored the original mute state.");

                // False starts an owner that is killed; true starts one that keeps running but
                // stops pulsing.
                foreach (var stall in new[] { false, true })
                {
                    var startInfo = new ProcessStartInfo(Environment.ProcessPath!)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true
                    };
                    startInfo.ArgumentList.Add(stall ? "--mute-stall-owner" : "--mute-crash-owner");
                    using var owner = Process.Start(startInfo) ?? throw new IOException("Probe owner failed.");
                    try
                    {
                        var ready = await owner.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
                        if (ready != "MUTE_READY")
                            throw new IOException("Probe owner was not ready.");
                        if (!IsMuted())
                            throw new IOException("Probe owner did not mute.");
                        if (!stall)
                        {
                            owner.Kill();
                            await owner.WaitForExitAsync();
                        }
                        await WaitAsync(() => IsMuted() == initial);
                        Console.WriteLine(stall ? "Stalled-owner restoration passed." : "Killed-owner restoration passed.");
                    }
                    finally
                    {
                        // Covers failed checks and the stalled owner, which is still alive at this
                        // point.
                        if (!owner.HasExited)
                        {
                            owner.Kill();
                            await owner.WaitForExitAsync();
                        }
                    }
                }
                NativeAudio.Check(volume.GetMasterVolumeLevelScalar(out var current));
                if (originalVolume != current || IsMuted() != initial)
                    throw new IOException("Original output settings differ.");
                Console.WriteLine("Original mute and volume restored; volume level never changed.");
                return 0;
            }
            finally
            {
                // Puts back the initial mute state on any path, including a throw.
                volume.SetMute(initial, ref manualContext);
            }
        }
        finally
        {
            NativeAudio.Release(volume);
            NativeAudio.Release(device);
            NativeAudio.Release(enumerator);
        }

        bool IsMuted()
        {
            // volume is assigned before any call to this function.
            NativeAudio.Check(volume!.GetMute(out var muted));
            return muted;
        }
    }

    /// <summary>
    /// Mutes the device through MuteGuard and prints MUTE_READY, flushing so that a parent reading
    /// stdout sees it at once. It then loops for at most 15 s while the guard is active, pulsing
    /// every 100 ms unless stall is set. It returns 0 either way.
    /// </summary>
    public static int RunOwner(bool stall)
    {
        var enumerator = NativeAudio.Enumerator();
        var device = AudioDevices.Get(enumerator, null);
        try
        {
            NativeAudio.Check(device.GetId(out var id));
            using var guard = MuteGuard.Start(id, CancellationToken.None);
            Console.WriteLine("MUTE_READY");
            Console.Out.Flush();
            var until = Environment.TickCount64 + 15_000;
            while (guard.Active && Environment.TickCount64 < until)
            {
                if (!stall) guard.Pulse();
                Thread.Sleep(100);
            }
            return 0;
        }
        finally
        {
            NativeAudio.Release(device);
            NativeAudio.Release(enumerator);
        }
    }

    private sealed class CountingSink : IAudioSink
    {
        private int nonzero;
        public long Epoch { get; } = AudioClock.Now;
        public int NonzeroWrites => Volatile.Read(ref nonzero);
        public void SetCapturePeriod(double milliseconds) { }
        /// <summary>
        /// Each batch counts at most once because the loop returns at the first nonzero byte; empty
        /// or all-zero batches are not counted. The Interlocked increment pairs with the Volatile
        /// read in NonzeroWrites.
        /// </summary>
        public void Write(long firstFrame, ReadOnlySpan<byte> pcm)
        {
            foreach (var value in pcm)
                if (value != 0)
                {
                    Interlocked.Increment(ref nonzero);
                    return;
                }
        }
    }

    /// <summary>
    /// Polls every 25 ms and throws once 6 s have passed; a condition already true returns at once
    /// without delay.
    /// </summary>
    internal static async Task WaitAsync(Func<bool> condition)
    {
        var until = Environment.TickCount64 + 6_000;
        while (!condition())
        {
            if (Environment.TickCount64 > until) throw new IOException("Mute state did not settle.");
            await Task.Delay(25);
        }
    }
}
