/*
 * Captures what a Windows output device is playing through WASAPI loopback and passes converted
 * frames, each stamped with an output-frame position, to an IAudioSink. WasapiLoopbackSource runs
 * a long-lived worker that opens the chosen or default device. It tries an event-driven loopback
 * stream at the engine's smallest shared period, and otherwise falls back to a plain client plus
 * an optional SharedPeriodLease. When local playback is off, it starts a MuteGuard helper process
 * that keeps the endpoint muted while the parent keeps pulsing a named event, then runs
 * MutedLoopbackProbe to confirm that a quiet test tone still reaches loopback capture. NativeAudio
 * holds the COM activation, HRESULT checks and releases that the other classes share.
 */
using MobileSpeaker.Core.Audio;
using MobileSpeaker.Core.Diagnostics;
using MobileSpeaker.Core.Protocol;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MobileSpeaker.Windows.Audio;

/// <summary>
/// Plays a short, quiet tone on the device and reports whether the existing loopback capture client
/// picks it up while the guard keeps the endpoint muted.
/// </summary>
internal static class MutedLoopbackProbe
{
    public static unsafe bool Check(
        IMMDevice device,
        IAudioCaptureClient capture,
        nint mix,
        AudioFormat format,
        MuteGuard guard,
        CancellationToken token)
    {
        IAudioClient3? client = null;
        IAudioRenderClient? render = null;
        try
        {
            // Discards packets already queued on the capture client, so only audio captured after
            // the tone starts can reach the detector.
            Drain(capture);
            client = NativeAudio.Activate(device);
            // A separate shared-mode render stream with no flags and a 200 ms buffer, using the
            // capture stream's mix format. REFERENCE_TIME counts 100 ns units, so 200 * 10000 =
            // 2,000,000.
            NativeAudio.Check(client.Initialize(0, 0, 200 * 10000L, 0, mix, nint.Zero));
            NativeAudio.Check(client.GetBufferSize(out var frames));
            var renderId = typeof(IAudioRenderClient).GUID;
            NativeAudio.Check(client.GetService(ref renderId, out var raw));
            render = (IAudioRenderClient)raw;
            // The whole buffer is filled once before Start and nothing is written afterwards, so
            // the tone lasts at most one buffer.
            NativeAudio.Check(render.GetBuffer(frames, out var pointer));
            var span = new Span<byte>(pointer.ToPointer(), checked((int)frames * format.BlockAlign));
            span.Clear();
            var sampleBytes = format.Bits / 8;
            for (var frame = 0; frame < (int)frames; frame++)
            {
                // Only the first 0.15 s carries the tone, for example 7200 frames at 48000 Hz, and
                // the rest is silence. An amplitude of 0.005 of full scale keeps the tone quiet.
                var value = frame < format.SampleRate * 0.15 ? 0.005 * Math.Sin(2 * Math.PI * MuteProbeDetector.Frequency * frame / format.SampleRate) : 0;
                for (var channel = 0; channel < format.Channels; channel++)
                {
                    // Frames are interleaved: each frame holds Channels samples of Bits / 8 bytes,
                    // BlockAlign bytes in all.
                    var offset = frame * format.BlockAlign + (channel * sampleBytes);
                    // Float samples are stored as 4-byte floats. 8-bit PCM is unsigned with 128 as
                    // zero, so silent frames become 128 here even after Clear. Wider PCM is signed
                    // and handled below.
                    if (format.Float)
                        BitConverter.TryWriteBytes(span.Slice(offset, 4), (float)value);
                    else if (format.Bits == 8)
                        span[offset] = unchecked((byte)(128 + value * 127));
                    else
                    {
                        // Scales to the signed full range (for 16 bits, value * 32767), and the
                        // loop stores the low byte first.
                        var integer = (long)(value * ((1L << (format.Bits - 1)) - 1));
                        for (var index = 0; index < sampleBytes; index++)
                            span[offset + index] = unchecked((byte)(integer >> (8 * index)));
                    }
                }
            }
            // Flags 0 submits every frame as real data.
            NativeAudio.Check(render.ReleaseBuffer(frames, 0));
            NativeAudio.Check(client.Start());
            var converter = new PcmConverter(format);
            var detector = new MuteProbeDetector();
            // TickCount64 counts milliseconds, so the probe listens for 250 ms.
            var deadline = Environment.TickCount64 + 250;
            while (Environment.TickCount64 < deadline)
            {
                token.ThrowIfCancellationRequested();
                // Pulsing keeps the guard process from timing out during the probe, and a guard
                // that has exited makes the probe return false.
                guard.Pulse();
                if (!guard.Active) return false;
                NativeAudio.Check(capture.GetNextPacketSize(out var packet));
                while (packet > 0)
                {
                    NativeAudio.Check(capture.GetBuffer(out var data, out var captured,
                        out var captureFlags, out _, out _));
                    try
                    {
                        // Packets with flag 2 are treated as silence and skipped, as are null
                        // buffers. The buffer is released in finally even if conversion throws.
                        if ((captureFlags & 2) == 0 && data != 0)
                            detector.Add(converter.Convert(new ReadOnlySpan<byte>(data.ToPointer(),
                                checked((int)captured * format.BlockAlign))));
                    }
                    finally { NativeAudio.Check(capture.ReleaseBuffer(captured)); }
                    NativeAudio.Check(capture.GetNextPacketSize(out packet));
                }
                // Sleeps 5 ms between polls but wakes at once on cancellation, which the next loop
                // check raises unless the deadline has passed.
                token.WaitHandle.WaitOne(5);
            }
            return detector.Detected;
        }
        finally
        {
            client?.Stop();
            NativeAudio.Release(render);
            NativeAudio.Release(client);
            // Draining again after the render stream stops removes leftover tone packets, so the
            // main capture loop does not deliver them.
            Drain(capture);
        }
    }

    /// <summary>
    /// Reads and releases every pending packet without looking at the data; any COM error throws
    /// through NativeAudio.Check.
    /// </summary>
    private static void Drain(IAudioCaptureClient capture)
    {
        NativeAudio.Check(capture.GetNextPacketSize(out var packet));
        while (packet > 0)
        {
            NativeAudio.Check(capture.GetBuffer(out var data, out var frames, out _, out _, out _));
            NativeAudio.Check(capture.ReleaseBuffer(frames));
            NativeAudio.Check(capture.GetNextPacketSize(out packet));
        }
    }
}

/// <summary>
/// Owns a helper process that keeps an output endpoint muted while this object is alive and pulsed.
/// Parent and child share three named events keyed by a per-guard nonce: stop ends the child, pulse
/// shows the parent is still running, and ready tells Start that the mute took effect.
/// </summary>
public sealed class MuteGuard : IDisposable
{
    private readonly EventWaitHandle stop, pulse, ready;
    private Process? process;
    private bool disposed;

    private MuteGuard(string nonce)
    {
        stop = new EventWaitHandle(false, EventResetMode.ManualReset, Name(nonce, "stop"));
        // pulse is auto-reset, so each Set is consumed by one wait in the child's loop; stop and
        // ready stay signaled once set.
        pulse = new EventWaitHandle(false, EventResetMode.AutoReset, Name(nonce, "pulse"));
        ready = new EventWaitHandle(false, EventResetMode.ManualReset, Name(nonce, "ready"));
    }

    /// <summary>
    /// Local\ puts the names in the current session namespace, and the random nonce keeps each
    /// guard's events distinct.
    /// </summary>
    private static string Name(string nonce, string kind) =>
        $@"Local\MobileSpeaker.Mute.{nonce}.{kind}";

    /// <summary>
    /// True only while the child process exists and has not exited, so it is false until Start
    /// assigns it.
    /// </summary>
    public bool Active => process is { HasExited: false };

    public void Pulse() => pulse.Set();

    /// <summary>
    /// Starts a second copy of the current executable in guard mode and waits up to 8 s for it to
    /// report the mute, pulsing all the while. Any failure, including cancellation, disposes the
    /// guard, which signals stop, and the exception is rethrown.
    /// </summary>
    public static MuteGuard Start(string deviceId, CancellationToken token)
    {
        var nonce = Guid.NewGuid().ToString("N");
        var guard = new MuteGuard(nonce);
        try
        {
            using var owner = Process.GetCurrentProcess();
            var executable = Environment.ProcessPath
                ?? throw new IOException("Missing executable.");
            // Relaunching the dotnet host with only these arguments would not run this
            // application, so a host path is rejected.
            if (Path.GetFileNameWithoutExtension(executable)
                .Equals("dotnet", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Use the application executable.");
            var startInfo = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // The child gets the parent's id and UTC start ticks to confirm that its owner is this
            // process and not a later one reusing the id. It also gets the nonce and the device id
            // to mute.
            foreach (var value in new[]
                     { "--mute-guard", owner.Id.ToString(), owner.StartTime.ToUniversalTime().Ticks.ToString(), nonce, deviceId })
                startInfo.ArgumentList.Add(value);
            guard.process = Process.Start(startInfo) ?? throw new IOException("Mute guard did not start.");
            var deadline = Environment.TickCount64 + 8000;
            while (Environment.TickCount64 < deadline)
            {
                token.ThrowIfCancellationRequested();
                guard.Pulse();
                // ready is manual-reset, so once set every later wait succeeds at once. The Active
                // check makes sure the child is still running when Start returns.
                if (guard.ready.WaitOne(25) && guard.Active) return guard;
                // A child that exits early, for example because another guard holds the device
                // mutex, ends the wait at once instead of after 8 s.
                if (!guard.Active) break;
            }
            throw new IOException("Mute guard unavailable.");
        }
        catch
        {
            guard.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Entry point of the child process, returning its exit code. It returns 0 after a normal muted
    /// session, and 1 when the arguments, owner identity, events, device mutex or mute fail, or
    /// when any exception occurs.
    /// </summary>
    public static int Run(string[] args)
    {
        try
        {
            if (args.Length != 5 || args[0] != "--mute-guard" ||
                !Guid.TryParseExact(args[3], "N", out _)) return 1;
            using var owner = Process.GetProcessById(int.Parse(args[1]));
            // The owner must have the recorded start time and the same executable path as this
            // process.
            if (owner.StartTime.ToUniversalTime().Ticks != long.Parse(args[2]) ||
                !string.Equals(owner.MainModule?.FileName, Environment.ProcessPath,
                    StringComparison.OrdinalIgnoreCase)) return 1;
            // OpenExisting throws if the parent has not created these events, and the outer catch
            // turns that into exit code 1.
            using var stop = EventWaitHandle.OpenExisting(Name(args[3], "stop"));
            using var pulse = EventWaitHandle.OpenExisting(Name(args[3], "pulse"));
            using var ready = EventWaitHandle.OpenExisting(Name(args[3], "ready"));
            // Hashing the device id to SHA-256 hex gives a valid mutex name for any id. The mutex
            // allows one guard per device in the session.
            var hash = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(args[4])));
            using var mutex = new Mutex(false, "Local\\MobileSpeaker.Mute.Device." + hash);
            var acquired = false;
            // A mutex left by a guard that died without releasing it counts as acquired.
            try { acquired = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) return 1;
            try
            {
                // Quits without muting if the parent already signaled stop or exited while this
                // process was starting.
                if (stop.WaitOne(0) || owner.HasExited) return 1;
                using var guard = new EndpointMute(args[4]);
                // If the endpoint does not report muted, ready is never set, and Start stops
                // waiting only when this process exits.
                if (!guard.IsMuted) return 1;
                ready.Set();
                var lastPulse = Environment.TickCount64;
                // The mute holds until the owner exits, ownership is revoked, the endpoint stops
                // reporting muted, stop is set, or no pulse arrives for more than 2000 ms. The
                // EndpointMute is then disposed as its using scope closes.
                while (!owner.HasExited && !guard.Ownership.Revoked && guard.IsMuted)
                {
                    // WaitAny returns 0 for stop, 1 for pulse, and WaitTimeout after 100 ms, so
                    // the pulse age is rechecked at least every 100 ms.
                    var index = WaitHandle.WaitAny(new[] { stop, pulse }, 100);
                    if (index == 0) break;
                    if (index == 1) lastPulse = Environment.TickCount64;
                    if (Environment.TickCount64 - lastPulse > 2000) break;
                }
            }
            finally { mutex.ReleaseMutex(); }
            return 0;
        }
        catch { return 1; }
    }

    /// <summary>
    /// Runs its body only once. It sets stop first so the child leaves its loop, then waits up to 5
    /// s for the child to exit before closing the handles; a child that takes longer is not killed.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        stop.Set();
        if (process is not null)
        {
            process.WaitForExit(5000);
            process.Dispose();
        }
        stop.Dispose();
        pulse.Dispose();
        ready.Dispose();
    }
}

internal static class NativeAudio
{
    public static readonly Guid ClientId = new("7ED4EE07-8E67-4CD4-8C1A-2B7A5987AD42");
    public static readonly Guid CaptureId = new("C8ADBD64-E71E-48A0-A4DE-185C395CD317");
    public const uint Loopback = 0x00020000;
    public const uint EventCallback = 0x00040000;

    /// <summary>
    /// Non-negative HRESULTs pass and negative ones become exceptions, so every call wrapped here
    /// either succeeds or throws.
    /// </summary>
    public static void Check(int hr) => Marshal.ThrowExceptionForHR(hr);

    public static void Release(object? value)
    {
        // Releases only runtime-callable wrappers; null and non-COM objects are ignored.
        if (value is not null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
    }

    public static IMMDeviceEnumerator Enumerator() => (IMMDeviceEnumerator)new DeviceEnumerator();

    /// <summary>
    /// Activates the interface identified by ClientId on the device and casts the result to
    /// IAudioClient3.
    /// </summary>
    public static IAudioClient3 Activate(IMMDevice device)
    {
        var id = ClientId;
        Check(device.Activate(ref id, 23, nint.Zero, out var raw));
        return (IAudioClient3)raw;
    }
}

/// <summary>
/// Keeps an extra event-driven shared render stream open at the engine's minimum period, fed only
/// with silence, for capture that had to fall back to plain Initialize. Its Signal joins the
/// capture wait list, so each of its events triggers a refill.
/// </summary>
internal sealed class SharedPeriodLease : IDisposable
{
    private IAudioClient3? client;
    private IAudioRenderClient? render;
    private uint bufferFrames;
    public AutoResetEvent Signal { get; } = new(false);

    public SharedPeriodLease() { }

    public static SharedPeriodLease? TryOpen(IMMDevice device, nint mix, uint minimum, IDiagnosticLog log)
    {
        // A zero minimum period means no lease.
        if (minimum == 0) return null;
        var lease = new SharedPeriodLease();
        try
        {
            lease.client = NativeAudio.Activate(device);
            NativeAudio.Check(lease.client.InitializeSharedAudioStream(
                NativeAudio.EventCallback, minimum, mix, nint.Zero));
            NativeAudio.Check(lease.client.GetBufferSize(out lease.bufferFrames));
            // The event handle stays owned by Signal, and Dispose closes it only after the stream
            // is stopped and released.
            NativeAudio.Check(lease.client.SetEventHandle(lease.Signal.SafeWaitHandle.DangerousGetHandle()));
            var renderId = typeof(IAudioRenderClient).GUID;
            NativeAudio.Check(lease.client.GetService(ref renderId, out var raw));
            lease.render = (IAudioRenderClient)raw;
            // Prefilling before Start hands the engine a full buffer of silence.
            lease.FillSilence();
            NativeAudio.Check(lease.client.Start());
            log.Event("shared_period_lease", $"requested_frames={minimum} buffer_frames={lease.bufferFrames}");
            return lease;
        }
        catch (Exception ex)
        {
            log.Failure("shared_period_unavailable", ex);
            lease.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Fills only the free part of the buffer; for example, 960 buffer frames with 480 of padding
    /// leaves 480. Flag 2 marks those frames silent, so the pointer from GetBuffer is not needed.
    /// </summary>
    public void FillSilence()
    {
        NativeAudio.Check(client!.GetCurrentPadding(out var padding));
        var writable = bufferFrames - padding;
        if (writable == 0) return;
        NativeAudio.Check(render!.GetBuffer(writable, out _));
        NativeAudio.Check(render.ReleaseBuffer(writable, 2));
    }

    /// <summary>
    /// Also runs on a half-opened lease from TryOpen's catch, where client or render may still be
    /// null.
    /// </summary>
    public void Dispose()
    {
        client?.Stop();
        NativeAudio.Release(render);
        NativeAudio.Release(client);
        render = null;
        client = null;
        Signal.Dispose();
    }
}

/// <summary>
/// Captures loopback audio on a dedicated thread from the selected output, or from the default
/// output when selectedOutput is null. Ready completes once the first stream is running, faults if
/// the worker fails, and is cancelled if the worker ends first.
/// </summary>
public sealed class WasapiLoopbackSource : IAudioSource, IAsyncDisposable
{
    private string? selectedOutput;
    private IDiagnosticLog log;
    private LocalPlaybackPreference? playback;
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Ready from running on the capture thread.
    /// </summary>
    private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task? worker;

    public WasapiLoopbackSource(string? selectedOutput, IDiagnosticLog log, LocalPlaybackPreference? playback = null)
    {
        this.selectedOutput = selectedOutput;
        this.log = log;
        this.playback = playback;
    }

    public Task Ready => ready.Task;

    public Task RunAsync(IAudioSink timeline, CancellationToken token)
    {
        // LongRunning gives the blocking capture loop its own thread, and CancellationToken.None
        // makes sure Run starts, since Run observes the token itself.
        return worker = Task.Factory.StartNew(
            () => Run(timeline, token),
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    private void Run(IAudioSink timeline, CancellationToken token)
    {
        using var priority = new AudioThreadPriority();
        var enumerator = NativeAudio.Enumerator();
        try
        {
            // Each pass opens the current device and captures until CaptureDevice returns, for
            // example after a default-device change or a sleep gap, and then reopens.
            while (!token.IsCancellationRequested)
            {
                var device = AudioDevices.Get(enumerator, selectedOutput);
                try
                {
                    // A COM failure is absorbed only when following the default output and the
                    // default has moved to another device. Any other exception propagates, faults
                    // Ready and ends the worker.
                    try { CaptureDevice(enumerator, device, timeline, token); }
                    catch (COMException) when (selectedOutput is null && !token.IsCancellationRequested &&
                        DefaultChanged(enumerator, device))
                    {
                        log.Event("invalidated_output_replaced", "");
                    }
                }
                finally { NativeAudio.Release(device); }
            }
        }
        catch (Exception ex)
        {
            ready.TrySetException(ex);
            throw;
        }
        finally
        {
            NativeAudio.Release(enumerator);
            // TrySetCanceled does nothing if Ready has already completed. Otherwise Ready ends
            // cancelled, using an already-cancelled token when no cancellation was requested.
            ready.TrySetCanceled(token.IsCancellationRequested ? token : new CancellationToken(true));
        }
    }

    private static bool DefaultChanged(IMMDeviceEnumerator enumerator, IMMDevice previous)
    {
        var current = AudioDevices.Get(enumerator, null);
        try
        {
            NativeAudio.Check(previous.GetId(out var previousId));
            NativeAudio.Check(current.GetId(out var currentId));
            return previousId != currentId;
        }
        finally { NativeAudio.Release(current); }
    }

    /// <summary>
    /// Opens one loopback stream on the device and delivers its packets until cancellation, a
    /// device change, a long wakeup gap or an error. Everything it acquires (mix format memory, COM
    /// clients, period lease and mute guard) is released in the finally block.
    /// </summary>
    private unsafe void CaptureDevice(IMMDeviceEnumerator enumerator, IMMDevice device, IAudioSink timeline, CancellationToken token)
    {
        NativeAudio.Check(device.GetId(out var deviceId));
        IAudioClient3? client = null;
        IAudioCaptureClient? capture = null;
        var mix = nint.Zero;
        SharedPeriodLease? periodLease = null;
        MuteGuard? mute = null;
        var muteAttempted = false;
        using var signal = new AutoResetEvent(false);
        var batchStats = new Distribution();
        var callbackStats = new Distribution();
        var captureAgeStats = new Distribution();
        var deliveryStats = new Distribution();
        long discontinuities = 0, invalidTimestamps = 0;

        try
        {
            client = NativeAudio.Activate(device);
            // The mix format is COM task memory, freed at the end with FreeCoTaskMem, and every
            // stream here uses it unchanged.
            NativeAudio.Check(client.GetMixFormat(out mix));
            var format = AudioDevices.ReadFormat(mix);

            // Called once before capture and on every wakeup. With playback enabled it drops any
            // guard, and with an active guard it only pulses. Otherwise it tries once to start a
            // guard and verify it with the probe, reporting the outcome to playback; muteAttempted
            // blocks retries until playback is enabled again.
            void UpdateMute()
            {
                if (playback is null) return;
                if (playback.Enabled)
                {
                    mute?.Dispose();
                    mute = null;
                    muteAttempted = false;
                    playback.Report(null);
                    return;
                }
                if (mute is not null)
                {
                    mute.Pulse();
                    if (mute.Active) return;
                    mute.Dispose();
                    mute = null;
                    // A guard that stopped on its own is not restarted.
                    playback.Report("Computer sound was restored outside the app.");
                    return;
                }
                if (muteAttempted) return;
                muteAttempted = true;
                try
                {
                    mute = MuteGuard.Start(deviceId, token);
                    if (!MutedLoopbackProbe.Check(device, capture!, mix, format, mute, token))
                        throw new IOException("Muted loopback probe failed.");
                    playback.Report(null);
                    log.Event("local_output_muted", "probe_passed=true");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    mute?.Dispose();
                    mute = null;
                    log.Failure("local_mute_unavailable", ex);
                    playback.Report("This output couldn't be muted safely. Computer sound is unchanged.");
                }
                // After an attempt, whether it succeeded or failed, the stream is stopped, reset
                // and restarted. Reset drops queued data and moves the device position back, which
                // the position check in the packet loop treats as a gap.
                NativeAudio.Check(client!.Stop());
                NativeAudio.Check(client.Reset());
                NativeAudio.Check(client.Start());
            }

            // GetDevicePeriod reports 100 ns units, so dividing by 10000 gives milliseconds; this
            // value is kept when neither minimum-period path works.
            NativeAudio.Check(client.GetDevicePeriod(out var defaultPeriod, out _));
            var periodMs = defaultPeriod / 10000.0;
            var shared = client.GetSharedModeEnginePeriod(
                mix, out var defaultFrames, out _, out var minimumPeriod, out _);
            // Preferred path: event-driven loopback at the engine's minimum period; for example,
            // 240 frames at 48000 Hz gives 5 ms.
            var initialized = shared < 0
                ? shared
                : client.InitializeSharedAudioStream(
                    NativeAudio.Loopback | NativeAudio.EventCallback, minimumPeriod, mix, nint.Zero);
            if (initialized >= 0)
                periodMs = minimumPeriod * 1000.0 / format.SampleRate;
            else
            {
                // Fallback: the client is replaced with a fresh one because an audio client can be
                // initialized only once. Initialize then gets a buffer duration equal to periodMs
                // in 100 ns units.
                log.Event("capture_period_fallback", $"hr=0x{initialized:X8}");
                periodLease = SharedPeriodLease.TryOpen(device, mix, minimumPeriod, log);
                if (periodLease is not null)
                    periodMs = minimumPeriod * 1000.0 / format.SampleRate;
                NativeAudio.Release(client);
                client = NativeAudio.Activate(device);
                var latency = (long)(periodMs * 10000);
                NativeAudio.Check(client.Initialize(
                    0, NativeAudio.Loopback | NativeAudio.EventCallback, latency, 0, mix, nint.Zero));
            }
            NativeAudio.Check(client.GetBufferSize(out var bufferFrames));
            // The capture event is set each time data is ready.
            NativeAudio.Check(client.SetEventHandle(signal.SafeWaitHandle.DangerousGetHandle()));
            var captureId = NativeAudio.CaptureId;
            NativeAudio.Check(client.GetService(ref captureId, out var raw));
            capture = (IAudioCaptureClient)raw;
            timeline.SetCapturePeriod(periodMs);

            log.Event("capture_open", $"rate={format.SampleRate} channels={format.Channels} " +
                $"bits={format.Bits} float={format.Float} requested_period_ms={periodMs:F3} " +
                $"buffer_frames={bufferFrames} engine_min_frames={minimumPeriod} " +
                $"engine_default_frames={defaultFrames} event_driven=true render_loopback=true");
            var converter = new PcmConverter(format);
            // Silence used for packets flagged silent, sized for a whole buffer and at least one
            // frame; unsigned 8-bit PCM uses 128 as zero.
            var empty = new byte[Math.Max(format.BlockAlign, (int)bufferFrames * format.BlockAlign)];
            if (format.Bits == 8 && !format.Float) Array.Fill(empty, (byte)128);
            NativeAudio.Check(client.Start());
            UpdateMute();
            // Ready completes only after the stream runs and the first mute attempt has finished.
            ready.TrySetResult();
            // Index 0 is cancellation, 1 the capture event, and 2 the lease event when a lease
            // exists.
            var handles = periodLease is null ? [token.WaitHandle, signal] : new WaitHandle[] { token.WaitHandle, signal, periodLease.Signal };
            var lastPulse = AudioClock.Now;
            var lastProgress = lastPulse;
            var lastSummary = lastPulse;
            long lastCallback = 0, lastNextFrame = long.MinValue;
            var currentPeriodMs = periodMs;
            ulong nextDevicePosition = 0;
            var havePosition = false;
            while (!token.IsCancellationRequested)
            {
                // Timeouts also fall through, so mute pulses and health checks run at least every
                // 100 ms even when no audio arrives.
                if (WaitHandle.WaitAny(handles, 100) == 0) return;
                UpdateMute();
                if (periodLease is not null) periodLease.FillSilence();
                var now = AudioClock.Now;
                // AudioClock ticks are 100 ns, so 20000000 is two seconds without a wakeup; a gap
                // that long is treated as a suspend, and returning ends this capture so the outer
                // loop reopens the device.
                if (now - lastProgress > 20000000)
                {
                    log.Event("audio_paused_during_sleep", "");
                    return;
                }
                lastProgress = now;
                // Runs every 250 ms (2,500,000 ticks). When following the default, a change of
                // default device returns so the outer loop reopens. A device state other than 1
                // throws, and GetCurrentPadding turns a failing client into an exception.
                if (now - lastPulse >= 2500000)
                {
                    if (selectedOutput is null)
                    {
                        var current = AudioDevices.Get(enumerator, null);
                        try
                        {
                            NativeAudio.Check(current.GetId(out var id));
                            if (id != deviceId)
                            {
                                log.Event("default_output_changed", "");
                                return;
                            }
                        }
                        finally { NativeAudio.Release(current); }
                    }
                    NativeAudio.Check(device.GetState(out var state));
                    if (state != 1) throw new IOException("Audio output disconnected.");
                    NativeAudio.Check(client.GetCurrentPadding(out _));
                    lastPulse = now;
                }
                NativeAudio.Check(capture.GetNextPacketSize(out var packet));
                var burst = 0u;
                while (packet > 0)
                {
                    NativeAudio.Check(capture.GetBuffer(
                        out var data, out var frames, out var captureFlags, out var position, out var qpc));
                    try
                    {
                        // For example, 480 frames at 48000 Hz is 10 ms. A batch longer than the
                        // current period raises the period reported to the timeline, and nothing
                        // here lowers it again.
                        var batchMs = frames * 1000.0 / format.SampleRate;
                        burst += frames;
                        if (batchMs > currentPeriodMs)
                        {
                            currentPeriodMs = batchMs;
                            timeline.SetCapturePeriod(currentPeriodMs);
                        }
                        batchStats.Add(batchMs);
                        // qpc is in 100 ns ticks like AudioClock, so this gives the packet's age
                        // in milliseconds.
                        captureAgeStats.Add((AudioClock.Now - (long)qpc) / 10000.0);
                        if (lastCallback != 0) callbackStats.Add((now - lastCallback) / 10000.0);
                        lastCallback = now;
                        if (batchMs > 30) log.Event("capture_large_batch", $"frames={frames} ms={batchMs:F3}");
                        if ((captureFlags & 1) != 0) discontinuities++;
                        // Flag 1 counts as a discontinuity. Flag 4, a timestamp error, ends the
                        // capture because frame placement depends on qpc.
                        if ((captureFlags & 4) != 0)
                        {
                            invalidTimestamps++;
                            throw new IOException("Capture timestamp unavailable.");
                        }
                        // More than half a second of frames in one packet, for example over 24000
                        // at 48000 Hz, is rejected.
                        if (frames > format.SampleRate / 2)
                            throw new IOException("Capture batch exceeds bounds.");
                        // A position that does not continue the last packet, or a discontinuity
                        // flag, starts a new converter and forgets the expected next frame, so no
                        // state carries over the gap. The first packet only records the position.
                        if (havePosition && (position != nextDevicePosition || (captureFlags & 1) != 0))
                        {
                            converter = new PcmConverter(format);
                            lastNextFrame = long.MinValue;
                        }
                        nextDevicePosition = position + frames;
                        havePosition = true;
                        // The difference between output time emitted and input time consumed by
                        // the converter. For example, 9.8 ms out against 10 ms in adds -0.2 ms, or
                        // -2000 ticks, to the packet's qpc before it becomes a timeline frame.
                        var converterLatencyMs = converter.OutputFrames * 1000.0 / Wire.SampleRate -
                            converter.InputFrames * 1000.0 / format.SampleRate;
                        var outputFrame = AudioClock.TicksToFrames(
                            (long)qpc - timeline.Epoch + (long)(converterLatencyMs * 10000));
                        // A frame within 48 frames of where the previous write ended continues
                        // exactly there, so small timestamp jitter leaves no gap or overlap.
                        if (lastNextFrame != long.MinValue &&
                            Math.Abs(outputFrame - lastNextFrame) <= 48)
                            outputFrame = lastNextFrame;
                        var byteCount = checked((int)frames * format.BlockAlign);
                        // The silence buffer grows when a silent packet is larger than it.
                        if ((captureFlags & 2) != 0 && empty.Length < byteCount)
                        {
                            empty = new byte[byteCount];
                            if (format.Bits == 8 && !format.Float) Array.Fill(empty, (byte)128);
                        }
                        var source = (captureFlags & 2) != 0
                            ? empty.AsSpan(0, byteCount)
                            : new ReadOnlySpan<byte>(data.ToPointer(), byteCount);
                        var converted = converter.Convert(source);
                        timeline.Write(outputFrame, converted);
                        // The next expected frame advances by converted.Length / 4.
                        lastNextFrame = outputFrame + converted.Length / 4;
                    }
                    finally { NativeAudio.Check(capture.ReleaseBuffer(frames)); }
                    NativeAudio.Check(capture.GetNextPacketSize(out packet));
                }
                if (burst > 0) deliveryStats.Add(burst * 1000.0 / format.SampleRate);
                // Logs the distributions every 10 s (100,000,000 ticks).
                if (now - lastSummary >= 100000000)
                {
                    log.Event("capture_batch_ms", batchStats.Summary());
                    log.Event("capture_callback_ms", callbackStats.Summary());
                    log.Event("capture_age_ms", captureAgeStats.Summary());
                    lastSummary = now;
                    log.Event("capture_delivery_ms", deliveryStats.Summary());
                }
            }
        }
        finally
        {
            // The mute guard is dropped and the playback report cleared before the stream stops;
            // final statistics are logged before the COM objects are released.
            mute?.Dispose();
            playback?.Report(null);
            client?.Stop();
            log.Event("capture_batch_final_ms", batchStats.Summary());
            log.Event("capture_callback_final_ms", callbackStats.Summary());
            log.Event("capture_age_final_ms", captureAgeStats.Summary());
            log.Event("capture_delivery_final_ms", deliveryStats.Summary());
            log.Event("capture_flags", $"discontinuities={discontinuities} invalid_timestamps={invalidTimestamps}");
            NativeAudio.Release(capture);
            NativeAudio.Release(client);
            periodLease?.Dispose();
            if (mix != nint.Zero) Marshal.FreeCoTaskMem(mix);
        }
    }
    /// <summary>
    /// Waits for the worker to finish, logging failures other than cancellation instead of
    /// rethrowing them; does nothing if RunAsync was never called.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (worker is null) return;
        try { await worker.ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { log.Failure("capture_disposed", ex); }
    }
}

/// <summary>
/// COM binding for the WASAPI capture client. The methods must stay in vtable order, and
/// PreserveSig returns raw HRESULTs for NativeAudio.Check.
/// </summary>
[ComImport]
[Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAudioCaptureClient
{
    /// <summary>
    /// data points at frames * BlockAlign bytes that stay valid until ReleaseBuffer; position is
    /// the device frame position and qpc is the capture time in 100 ns units.
    /// </summary>
    [PreserveSig] int GetBuffer(out nint data, out uint frames, out uint flags,
        out ulong position, out ulong qpc);
    [PreserveSig] int ReleaseBuffer(uint frames);
    [PreserveSig] int GetNextPacketSize(out uint frames);
}
