/*
 * Shares captured audio with up to eight paired receivers, over LAN (a TCP control channel plus a
 * UDP audio socket) or over a caller-supplied USB TcpClient. Each connection runs HandleAsync: a
 * hello checked against the pairing code and a per-address limiter within 5 seconds, admission
 * into the sessions array, then RunSessionAsync racing a control reader, a heartbeat and the audio
 * stream. The lifetime token cancels everything; sessionGate guards sessions and disposed, lanGate
 * serialises LAN restarts, and pending limits connections still in handshake. CloseAsync notifies
 * receivers, stops LAN, waits for every tracked handler, then releases the capture.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using MobileSpeaker.Core.Audio;
using MobileSpeaker.Core.Diagnostics;
using MobileSpeaker.Core.Protocol;

namespace MobileSpeaker.Core.Networking;
public sealed partial class SharingServer : IAsyncDisposable
{
    public const int MaximumClients = 8;
    private readonly IAudioSender sender;
    private readonly IDiagnosticLog log;
    private readonly SharedCapture capture;
    private readonly bool enableLan, enableUsb;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Four slots for connections that have not yet been welcomed; callers take one without
    /// waiting, so a fifth concurrent handshake is refused at once.
    /// </summary>
    private readonly SemaphoreSlim pending = new(4, 4);
    private readonly SemaphoreSlim lanGate = new(1, 1);
    private readonly AttemptLimiter limiter = new();
    /// <summary>
    /// Every tracked connection task, keyed by an increasing id, so CloseAsync can await those
    /// still running.
    /// </summary>
    private readonly ConcurrentDictionary<long, Task> handlers = [];
    private readonly object sessionGate = new();
    /// <summary>
    /// Replaced with a new array under sessionGate and never changed in place, so lock-free readers
    /// using Volatile.Read always see a complete array.
    /// </summary>
    private Session[] sessions = [];
    private LanTransport? lan;
    private long handlerId;
    private int disposed;
    public SharingServer(IPAddress address, Func<IAudioSource> sourceFactory, IAudioSender sender, IDiagnosticLog log, string? code = null, bool enableLan = true, bool enableUsb = true)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork) { throw new ArgumentException("IPv4 required."); }
        if (code is not null && !Wire.IsCode(code)) { throw new ArgumentException("Six-digit pairing code required."); }
        Code = code ?? Wire.NewCode();
        this.enableLan = enableLan;
        this.enableUsb = enableUsb;
        Address = address;
        this.sender = sender; this.log = log;
        capture = new SharedCapture(sourceFactory, log, lifetime.Token);
    }
    public string Code { get; }
    public IPAddress Address { get; private set; }
    /// <summary>
    /// Also false once the transport token is cancelled, which includes cancellation of the server
    /// lifetime it is linked to.
    /// </summary>
    public bool IsLanAvailable { get { var current = Volatile.Read(ref lan); return current is not null && !current.Cancel.IsCancellationRequested; } }
    public string PairingUri => Wire.PairingUri(Address, Code);
    public bool HasSession => Volatile.Read(ref sessions).Length > 0;
    /// <summary>
    /// Counts only sessions whose audio has started; HasSession also counts admitted sessions still
    /// waiting for capture.
    /// </summary>
    public int ConnectedCount => Volatile.Read(ref sessions).Count(static s => Volatile.Read(ref s.Streaming) != 0);
    public event Action<SharingState, string?>? StateChanged;

    public void Start()
    {
        if (enableLan) { StartLan(Address); }
        log.Event("sharing_started"); PublishState();
    }

    /// <summary>
    /// Address and lan change only after both sockets are bound; on failure the new resources are
    /// released and the exception propagates.
    /// </summary>
    private void StartLan(IPAddress address)
    {
        var transport = new LanTransport(address, lifetime.Token);
        try
        {
            transport.Udp.Bind(new IPEndPoint(address, Wire.AudioPort));
            transport.Listener.Start(backlog: 4);
        }
        catch
        {
            transport.Listener.Stop();
            transport.Udp.Dispose();
            transport.Cancel.Dispose();
            throw;
        }
        Address = address;
        Volatile.Write(ref lan, transport);
        transport.Accept = AcceptAsync(transport);
        transport.Receive = ReceiveUdpAsync(transport);
    }

    /// <summary>
    /// Null turns LAN off; the current address with a live transport is a no-op. If binding the new
    /// address throws, the old transport is already stopped and LAN stays off.
    /// </summary>
    public async Task ConfigureLanAsync(IPAddress? address)
    {
        if (address is not null && address.AddressFamily != AddressFamily.InterNetwork) { throw new ArgumentException("IPv4 required."); }
        await lanGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Volatile.Read(ref disposed) != 0) { return; }
            if (address is not null && IsLanAvailable && address.Equals(Address)) { return; }
            await StopLanAsync().ConfigureAwait(false);
            if (address is not null) { StartLan(address); }
        }
        finally { lanGate.Release(); }
    }

    /// <summary>
    /// Exchange gives teardown to exactly one caller. Cancelling, stopping the listener and
    /// disposing the socket unblock the loops; they are awaited before their token source is
    /// disposed.
    /// </summary>
    private async Task StopLanAsync()
    {
        var previous = Interlocked.Exchange(ref lan, null);
        if (previous is null) { return; }
        await previous.Cancel.CancelAsync().ConfigureAwait(false);
        previous.Listener.Stop();
        previous.Udp.Dispose();
        await Task.WhenAll(previous.Accept, previous.Receive).ConfigureAwait(false);
        previous.Cancel.Dispose();
    }

    /// <summary>
    /// The entry is stored before the continuation is attached, so a task that has already finished
    /// is still removed.
    /// </summary>
    private Task Track(Task task)
    {
        var id = Interlocked.Increment(ref handlerId);
        handlers[id] = task;
        _ = task.ContinueWith(_ => handlers.TryRemove(id, out Task? ignored),
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return task;
    }

    /// <summary>
    /// Takes ownership of client and disposes it when refused. Checking disposed and calling Track
    /// under sessionGate ensures any accepted connection is in handlers before CloseAsync reads
    /// them. Loopback is the address used for rate limiting.
    /// </summary>
    public Task AttachUsbAsync(TcpClient client, CancellationToken connectionLifetime = default)
    {
        lock (sessionGate)
        {
            if (!enableUsb || disposed != 0 || !pending.Wait(0))
            {
                client.Dispose();
                return Task.CompletedTask;
            }
            return Track(HandleAsync(client, IPAddress.Loopback, null, connectionLifetime));
        }
    }

    /// <summary>
    /// Silent after disposal, leaving the final Stopped notification to CloseAsync.
    /// </summary>
    private void PublishState(string? message = null)
    {
        if (Volatile.Read(ref disposed) != 0) { return; }
        StateChanged?.Invoke(ConnectedCount > 0 ? SharingState.Connected : SharingState.Waiting, message);
    }

    /// <summary>
    /// Copy-on-write: with three sessions a four-element array is built and published; refused at
    /// MaximumClients or after disposal.
    /// </summary>
    private bool AddSession(Session session)
    {
        lock (sessionGate)
        {
            if (disposed != 0 || sessions.Length >= MaximumClients) { return false; }
            var next = new Session[sessions.Length + 1];
            sessions.CopyTo(next, 0); next[^1] = session;
            Volatile.Write(ref sessions, next);
            return true;
        }
    }
    private async Task HandleAsync(TcpClient client, IPAddress ip, LanTransport? transport, CancellationToken connectionLifetime)
    {
        Session? session = null;
        // The pending slot taken by the caller is released exactly once, either after the welcome
        // or in finally.
        var ownsPending = true;
        var admitted = false;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, connectionLifetime);
        using (client)
        {
            try
            {
                using var channel = new ControlChannel(client.GetStream());
                client.NoDelay = true;
                if (transport is null)
                {
                    client.SendBufferSize = 1024;
                }

                using var handshake = CancellationTokenSource.CreateLinkedTokenSource(linked.Token);
                // The 5-second limit covers the hello read and the handshake replies, not the
                // running session.
                handshake.CancelAfter(TimeSpan.FromSeconds(5));
                var hello = await channel.ReadAsync(handshake.Token).ConfigureAwait(false);
                // The limiter is consulted only after a hello frame arrives, and any failed check,
                // including a limiter refusal, is recorded as another failure for this address.
                if (hello.Type != Wire.Hello || !limiter.Allowed(ip, AudioClock.Now) || !Wire.ValidHello(hello.Payload, Code, transport is null ? "usb" : "udp"))
                {
                    limiter.Failed(ip, AudioClock.Now);
                    await channel.WriteAsync(Wire.Error, Wire.ErrorJson("bad_code"), handshake.Token).ConfigureAwait(false);
                    return;
                }
                // Created before admission so finally can invalidate and dispose it even when
                // AddSession refuses it.
                session = new Session(ip, channel, linked.Token, transport);
                admitted = AddSession(session);
                if (!admitted)
                {
                    await channel.WriteAsync(Wire.Error,
                        Wire.ErrorJson(Volatile.Read(ref disposed) == 0 ? "busy" : "stopped"), handshake.Token).ConfigureAwait(false);
                    return;
                }
                await channel.WriteAsync(Wire.Welcome,
                    transport is null
                        ? Wire.UsbWelcomeJson(Environment.MachineName)
                        : Wire.WelcomeJson(Environment.MachineName, session.Token),
                    handshake.Token).ConfigureAwait(false);
                // Freeing the handshake slot here lets new connections pair while this session
                // runs.
                pending.Release(); ownsPending = false;
                log.Event("session_authenticated", transport is null ? "transport=usb" : "transport=udp");
                await RunSessionAsync(session).ConfigureAwait(false);
            }
            catch (Exception e) when (e is OperationCanceledException or IOException or SocketException or InvalidDataException)
            {
                // Counts as a failed attempt only if no session exists and neither the server nor
                // the caller cancelled; a handshake timeout cancels only the handshake source, so
                // it counts.
                if (session is null && !linked.IsCancellationRequested) { limiter.Failed(ip, AudioClock.Now); }
                log.Event("control_closed", e.GetType().Name);
            }
            catch (Exception ex) { log.Failure("session_failed", ex); }
            finally
            {
                if (ownsPending) { pending.Release(); }
                if (session is not null)
                {
                    // Only admitted sessions are removed and republished; the token source is
                    // disposed last, after RunSessionAsync has already awaited the tasks using it.
                    session.Registration.Invalidate();
                    session.Cancel.Cancel();
                    if (admitted)
                    {
                        lock (sessionGate) { Volatile.Write(ref sessions, sessions.Where(s => s != session).ToArray()); }
                        log.Event("session_ended"); PublishState();
                    }
                    session.Cancel.Dispose();
                }
            }
        }
    }
    /// <summary>
    /// Whichever of the three tasks ends first ends the session, and its exception is rethrown to
    /// HandleAsync; the others are then cancelled and awaited, with their expected exceptions
    /// discarded.
    /// </summary>
    private async Task RunSessionAsync(Session session)
    {
        var control = ReadControlAsync(session); var heartbeat = HeartbeatAsync(session); var audio = StreamAudioAsync(session);
        try { await await Task.WhenAny(control, heartbeat, audio).ConfigureAwait(false); }
        finally
        {
            session.Registration.Invalidate(); await session.Cancel.CancelAsync().ConfigureAwait(false);
            try { await Task.WhenAll(control, heartbeat, audio).ConfigureAwait(false); }
            catch (Exception e) when (e is OperationCanceledException or IOException or SocketException or TimeoutException or InvalidDataException) { }
        }
    }

    private static async Task ReadControlAsync(Session session)
    {
        while (true)
        {
            var frame = await session.Channel.ReadAsync(session.Cancel.Token).ConfigureAwait(false);
            // Each pong must answer an outstanding ping: an unsolicited pong drives AwaitingPong
            // below zero, and any other frame or a pong with a payload ends the session.
            if (frame.Type != Wire.Pong || frame.Payload.Length != 0 || Interlocked.Decrement(ref session.AwaitingPong) < 0) { throw new InvalidDataException("Unexpected control frame."); }
            Interlocked.Exchange(ref session.LastPong, AudioClock.Now);
        }
    }

    private static async Task HeartbeatAsync(Session session)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        while (await timer.WaitForNextTickAsync(session.Cancel.Token).ConfigureAwait(false))
        {
            // With a last pong at 0 s, ticks near 2 and 4 s send pings and the tick near 6 s
            // throws; AudioClock.Now is compared in TimeSpan ticks.
            if (AudioClock.Now - Interlocked.Read(ref session.LastPong) >= TimeSpan.FromSeconds(6).Ticks) { throw new TimeoutException("Heartbeat expired."); }
            Interlocked.Increment(ref session.AwaitingPong);
            await session.Channel.WriteAsync(Wire.Ping, ReadOnlyMemory<byte>.Empty, session.Cancel.Token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// LAN sessions first wait up to 5 seconds for their Registration to become ready; a timeout
    /// surfaces as TimeoutException and is reported as capture_failed. Streaming is set only after
    /// the lease reports Ready, and the method ends when either the capture or the sender finishes.
    /// </summary>
    private async Task StreamAudioAsync(Session session)
    {
        SharedCapture.Lease? lease = null;
        Task? send = null;
        try
        {
            if (session.Lan is not null)
            {
                await session.Registration.Ready.Task.WaitAsync(TimeSpan.FromSeconds(5), session.Cancel.Token).ConfigureAwait(false);
            }
            lease = await capture.AcquireAsync(session.Cancel.Token).ConfigureAwait(false);
            send = session.Lan is null
                ? sender.RunUsbAsync(session.Channel, lease.Timeline, session.Cancel.Token)
                : sender.RunAsync(session.Lan.Udp, session.Registration, session.Token, lease.Timeline, session.Cancel.Token);
            await lease.Ready.WaitAsync(session.Cancel.Token).ConfigureAwait(false);
            Volatile.Write(ref session.Streaming, 1);
            PublishState();
            await await Task.WhenAny(lease.Completion, send).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException && !session.Cancel.IsCancellationRequested)
        {
            log.Failure("audio_failed", e);
            await TryErrorAsync(session, "capture_failed").ConfigureAwait(false);
        }
        finally
        {
            session.Registration.Invalidate();
            // Cancelling before awaiting send stops the sender, and the lease is disposed only
            // after the sender, which reads its Timeline, has finished.
            await session.Cancel.CancelAsync().ConfigureAwait(false);
            if (send is not null)
            {
                try { await send.ConfigureAwait(false); }
                catch (Exception ex) { if (ex is not OperationCanceledException) { log.Failure("sender_ended", ex); } }
            }
            if (lease is not null)
            {
                var timeline = lease.Timeline;
                await lease.DisposeAsync().ConfigureAwait(false);
                // capacity_ms counts each capacity unit as 5 ms, so a capacity of 40 logs 200.
                log.Event("timeline",
                    $"sent={timeline.SentSlots} silent={timeline.SilentSlots} dropped={timeline.DroppedSlots} late_frames={timeline.LateFrames} capacity_ms={timeline.Capacity * 5}");
            }
        }
    }
    /// <summary>
    /// Best effort within 300 ms, using its own deadline rather than the session token so it still
    /// works while the session is shutting down.
    /// </summary>
    private static async Task TryErrorAsync(Session session, string code)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        try
        {
            await session.Channel.WriteAsync(Wire.Error, Wire.ErrorJson(code), deadline.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or ObjectDisposedException or SocketException) { }
    }
    public ValueTask DisposeAsync() => CloseAsync(notifyReceiver: true);
    /// <summary>
    /// Setting disposed under sessionGate makes repeat calls return at once and stops new
    /// admissions. Receivers are told "stopped" before the lifetime is cancelled, so the message
    /// can still be written. Stopping LAN under lanGate, after disposed is set, keeps
    /// ConfigureLanAsync from restarting it; the capture is disposed only after every handler has
    /// ended.
    /// </summary>
    public async ValueTask CloseAsync(bool notifyReceiver)
    {
        Session[] snapshot;
        lock (sessionGate)
        {
            if (disposed != 0) { return; }
            Volatile.Write(ref disposed, 1);
            snapshot = sessions;
        }
        foreach (var session in snapshot) { session.Registration.Invalidate(); }
        if (notifyReceiver)
        {
            await Task.WhenAll(snapshot.Select(session => TryErrorAsync(session, "stopped"))).ConfigureAwait(false);
        }
        await lifetime.CancelAsync().ConfigureAwait(false);
        await lanGate.WaitAsync().ConfigureAwait(false);
        try { await StopLanAsync().ConfigureAwait(false); } finally { lanGate.Release(); }
        await Task.WhenAll(handlers.Values).ConfigureAwait(false);
        await capture.DisposeAsync().ConfigureAwait(false);
        lifetime.Dispose();
        pending.Dispose();
        // Raised directly because PublishState is silent once disposed is set.
        log.Event("sharing_stopped"); StateChanged?.Invoke(SharingState.Stopped, null);
    }

    /// <summary>
    /// Owns one LAN binding: the control listener, a non-blocking UDP socket and a token source
    /// linked to the server lifetime. Accept and Receive start as completed tasks so StopLanAsync
    /// can always await them.
    /// </summary>
    private sealed class LanTransport(IPAddress address, CancellationToken lifetime)
    {
        public TcpListener Listener { get; } = new(address, Wire.ControlPort) { ExclusiveAddressUse = true };
        public CancellationTokenSource Cancel { get; } = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        public Socket Udp { get; } = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
        {
            ExclusiveAddressUse = true,
            SendBufferSize = 8 * 1024,
            ReceiveBufferSize = 8 * 1024,
            Blocking = false,
        };
        public Task Accept { get; set; } = Task.CompletedTask;
        public Task Receive { get; set; } = Task.CompletedTask;
    }

    /// <summary>
    /// Per-connection state; the counters are public fields so Interlocked and Volatile can operate
    /// on them directly.
    /// </summary>
    private sealed class Session
    {
        public Session(IPAddress ip, ControlChannel channel, CancellationToken lifetime, LanTransport? lan)
        {
            Lan = lan;
            Channel = channel;
            Cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            // The Token property initializer runs before this body, so Registration receives the
            // session's random 16-byte token.
            Registration = new Registration(ip, Token);
        }
        public ControlChannel Channel { get; }
        public CancellationTokenSource Cancel { get; }
        public Registration Registration { get; }
        public LanTransport? Lan { get; }
        public byte[] Token { get; } = RandomNumberGenerator.GetBytes(16);
        public long LastPong = AudioClock.Now;
        public int AwaitingPong;
        public int Streaming;
    }
}
