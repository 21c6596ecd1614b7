using System.Net.Sockets;

namespace MobileSpeaker.Windows.Usb;

public interface IUsbMuxClient
{
    Task<IReadOnlyList<UsbDevice>> ListAsync(CancellationToken token);
    /// <summary>
    /// The returned client's stream is the tunnel to the phone; the caller owns it.
    /// </summary>
    Task<TcpClient> ConnectAsync(int deviceId, CancellationToken token);
}
