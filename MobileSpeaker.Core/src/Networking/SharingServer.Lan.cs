using System.Net;
using System.Net.Sockets;
using MobileSpeaker.Core.Audio;

namespace MobileSpeaker.Core.Networking;
public sealed partial class SharingServer
{
    /// <summary>
    /// Hands each TCP client to HandleAsync the way AttachUsbAsync does; a client that finds all
    /// handshake slots taken, or the server closing, is dropped at once.
    /// </summary>
    private async Task AcceptAsync(LanTransport transport)
    {
        try
        {
            while (true)
            {
                var client = await transport.Listener.AcceptTcpClientAsync(transport.Cancel.Token).ConfigureAwait(false);
                var ip = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
                lock (sessionGate)
                {
                    if (disposed != 0 || !pending.Wait(0)) { client.Dispose(); continue; }
                    // The transport's token ends these sessions when the LAN address changes.
                    Track(HandleAsync(client, ip, transport, transport.Cancel.Token));
                }
            }
        }
        catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { }
    }

    /// <summary>
    /// Offers each registration datagram to the sessions of this transport; only the session whose
    /// token and peer address match accepts it.
    /// </summary>
    private async Task ReceiveUdpAsync(LanTransport transport)
    {
        var buffer = new byte[2048];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        try
        {
            while (true)
            {
                SocketReceiveFromResult received;
                // Windows reports an ICMP port-unreachable for an earlier send, or an oversized
                // datagram, as a failed receive; the socket itself is still fine.
                try { received = await transport.Udp.ReceiveFromAsync(buffer, SocketFlags.None, any, transport.Cancel.Token).ConfigureAwait(false); }
                catch (SocketException e) when (e.SocketErrorCode is SocketError.ConnectionReset or SocketError.MessageSize && !transport.Cancel.IsCancellationRequested) { continue; }
                var now = AudioClock.Now;
                foreach (var session in Volatile.Read(ref sessions))
                {
                    if (session.Lan == transport) { session.Registration.TryAccept(buffer.AsSpan(0, received.ReceivedBytes), (IPEndPoint)received.RemoteEndPoint, now); }
                }
            }
        }
        catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { }
    }
}
