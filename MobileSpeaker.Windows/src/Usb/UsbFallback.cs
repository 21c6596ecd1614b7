/*
 * Polls a USB mux client every two seconds, publishes the support state and device list through
 * Changed, and keeps one connection task per device that hands its stream to the sharing server.
 * Only the loop started by Start touches the connections dictionary; Cancel and DisposeAsync stop
 * it through the shared lifetime token, and the loop's finally waits for every connection before
 * clearing them.
 */
using MobileSpeaker.Core.Diagnostics;
using MobileSpeaker.Core.Networking;
using System.Net.Sockets;

namespace MobileSpeaker.Windows.Usb;

public sealed record UsbDevice(int Id, string Label, string? Identity = null)
{
    public override string ToString() => Label;
}

public sealed class UsbFallback(
    SharingServer server,
    IDiagnosticLog log,
    IUsbMuxClient? client = null) : IAsyncDisposable
{
    private readonly CancellationTokenSource lifetime = new();
    private readonly IUsbMuxClient mux = client ?? new UsbMuxClient();
    private readonly Dictionary<string, Connection> connections = new(StringComparer.Ordinal);
    private Task? worker;
    private int disposed;

    /// <summary>
    /// Raised on the polling thread, once per pass, including failed passes.
    /// </summary>
    public event Action<UsbFallbackState, IReadOnlyList<UsbDevice>>? Changed;

    public void Start()
    {
        worker = Task.Run(RunAsync);
    }

    /// <summary>
    /// A successful listing gives Waiting with its devices; a caught listing failure gives no
    /// devices and a state from UnavailableState, consulting serviceInstalled only then.
    /// </summary>
    public static async Task<(UsbFallbackState State, IReadOnlyList<UsbDevice> Devices)>
        CheckSupportAsync(
            Func<CancellationToken, Task<IReadOnlyList<UsbDevice>>> list,
            Func<bool?> serviceInstalled,
            CancellationToken token)
    {
        try
        {
            var devices = await list(token).ConfigureAwait(false);
            return (UsbFallbackState.Waiting, devices);
        }
        catch (Exception exception) when (exception is SocketException or IOException or
                InvalidDataException or System.Xml.XmlException or OperationCanceledException)
        {
            return (AppleUsbSetup.UnavailableState(exception, serviceInstalled()), []);
        }
    }

    /// <summary>
    /// Example: Identity "abc" gives "identity:abc"; no identity and Id 4 gives "id:4".
    /// </summary>
    private static string Key(UsbDevice device) =>
        device.Identity is { } identity ? "identity:" + identity : $"id:{device.Id}";

    private async Task RunAsync()
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                // Reaping finished tasks frees their keys so those devices reconnect this pass;
                // ToArray avoids changing the dictionary mid-enumeration.
                foreach (var key in connections.Where(p => p.Value.Task.IsCompleted)
                    .Select(p => p.Key).ToArray())
                {
                    connections[key].Cancel.Dispose();
                    connections.Remove(key);
                }
                // A listing over two seconds is cancelled, and CheckSupportAsync turns that into
                // an unavailable state, not a loop exit.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                deadline.CancelAfter(TimeSpan.FromSeconds(2));
                (UsbFallbackState State, IReadOnlyList<UsbDevice> Devices) state;
                state = await CheckSupportAsync(
                    mux.ListAsync, AppleUsbSetup.ServiceInstalled, deadline.Token)
                        .ConfigureAwait(false);
                // CheckSupportAsync also swallows lifetime cancellation, so this exits instead of
                // publishing a bogus state.
                lifetime.Token.ThrowIfCancellationRequested();
                Changed?.Invoke(state.State, state.Devices);
                if (state.State == UsbFallbackState.Waiting)
                {
                    // Keeping the first device per key prevents ToDictionary from throwing on
                    // duplicate keys.
                    var desired = state.Devices.GroupBy(Key).Select(g => g.First())
                        .ToDictionary(Key);
                    // A vanished device or a key now on a different Id is cancelled; its task is
                    // reaped on a later pass and a new connection follows.
                    foreach (var existing in connections)
                        if (!desired.TryGetValue(existing.Key, out var device)
                                || device.Id != existing.Value.DeviceId)
                            existing.Value.Cancel.Cancel();
                    // At most eight connections; a cancelled but unreaped key still blocks a
                    // duplicate.
                    foreach (var device in desired)
                        if (!connections.ContainsKey(device.Key) && connections.Count < 8)
                        {
                            var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                            connections.Add(device.Key, new(
                                device.Value.Id, cancel, ConnectAsync(device.Value.Id, cancel.Token)));
                        }
                }
                await Task.Delay(TimeSpan.FromSeconds(2), lifetime.Token)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Any other failure is logged and ends polling for good.
            log.Failure("usb_enumeration_failed", exception);
        }
        finally
        {
            // Cancelling lifetime fires every linked connection token; ConnectAsync catches all
            // exceptions, so WhenAll completes without throwing.
            await lifetime.CancelAsync().ConfigureAwait(false);
            await Task.WhenAll(connections.Values.Select(c => c.Task))
                .ConfigureAwait(false);
            foreach (var c in connections.Values) c.Cancel.Dispose();
            connections.Clear();
        }
    }

    /// <summary>
    /// The two-second deadline covers only opening the connection; the attach runs until token
    /// cancels or the stream fails.
    /// </summary>
    private async Task ConnectAsync(int deviceId, CancellationToken token)
    {
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(2));
            using var connection = await mux.ConnectAsync(deviceId, deadline.Token)
                .ConfigureAwait(false);
            // Skips the attach if this connection was cancelled while opening.
            token.ThrowIfCancellationRequested();
            await server.AttachUsbAsync(connection, token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or SocketException or
                OperationCanceledException or ObjectDisposedException)
        {
        }
        catch (Exception exception)
        {
            log.Failure("usb_connection_failed", exception);
        }
    }

    public void Cancel()
    {
        // Does nothing once disposal has begun.
        if (Volatile.Read(ref disposed) == 0) lifetime.Cancel();
    }

    public async ValueTask DisposeAsync()
    {
        // The exchange lets only the first call dispose; waiting on worker lets its finally drain
        // connections before lifetime, which their sources link to, is disposed.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        await lifetime.CancelAsync().ConfigureAwait(false);
        if (worker is not null) await worker.ConfigureAwait(false);
        lifetime.Dispose();
    }

    private sealed record Connection(int DeviceId, CancellationTokenSource Cancel, Task Task);
}
