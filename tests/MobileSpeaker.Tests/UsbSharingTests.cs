/*
 * Runs one end-to-end USB session over loopback sockets: a fake usbmux service lists one phone and
 * tunnels Connect requests to a listener that plays the phone. The sharing server runs with LAN
 * off, and UsbFallback reaches that phone through the fake mux, so the test reads the control
 * channel just as a phone would. Envelope and OnePhone are shared with the rule tests, and the
 * fixed mux port is why the class joins the serial Ports collection.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using MobileSpeaker.Core.Diagnostics;
using MobileSpeaker.Core.Networking;
using MobileSpeaker.Core.Protocol;
using MobileSpeaker.Windows.Usb;

namespace MobileSpeaker.Tests;

[Collection("Ports")]
public sealed class UsbSharingTests
{
    /// <summary>
    /// Wraps a plist dict in the usbmux envelope: a 16-byte header of total length, 1, 8 and 1,
    /// then the UTF-8 body.
    /// </summary>
    internal static byte[] Envelope(string plistDict)
    {
        var body = Encoding.UTF8.GetBytes($"<plist version=\"1.0\"><dict>{plistDict}</dict></plist>");
        var packet = new byte[16 + body.Length];
        foreach (var (offset, value) in new[] { (0, packet.Length), (4, 1), (8, 8), (12, 1) }) BitConverter.GetBytes(value).CopyTo(packet, offset);
        body.CopyTo(packet, 16);
        return packet;
    }

    /// <summary>
    /// One USB phone with id 7, a name and a serial, the device the fake mux accepts Connect for.
    /// </summary>
    internal const string OnePhone = "<key>DeviceList</key><array><dict><key>DeviceID</key><integer>7</integer><key>Properties</key><dict><key>ConnectionType</key><string>USB</string><key>DeviceName</key><string>Test iPhone</string><key>SerialNumber</key><string>serial-7</string></dict></dict></array>";

    /// <summary>
    /// Plays Apple's usbmux service: lists one USB phone and tunnels Connect to the phone listener.
    /// </summary>
    private static async Task ServeMuxAsync(TcpListener mux, IPEndPoint phone, CancellationToken token)
    {
        var tunnels = new List<Task>();
        try
        {
            while (true)
            {
                var client = await mux.AcceptTcpClientAsync(token);
                var stream = client.GetStream();
                // Requests use the same envelope as replies, so the reply reader parses what the
                // client sent.
                var request = (await UsbMuxClient.ReadResponseAsync(stream, token)).Root!.Element("dict")!.Elements().ToList();
                // In the flattened dict each value sits right after its key.
                var type = request[request.FindIndex(e => e.Value == "MessageType") + 1].Value;
                // A device listing is answered and closed at once; any other request is handled as
                // Connect and must name device 7.
                if (type == "ListDevices") { await stream.WriteAsync(Envelope(OnePhone), token); client.Dispose(); continue; }
                Assert.Equal("7", request[request.FindIndex(e => e.Value == "DeviceID") + 1].Value);
                var tunnel = new TcpClient();
                // The tunnel to the phone listener is opened before the success reply, so the
                // client never writes into an unconnected pipe.
                await tunnel.ConnectAsync(phone, token);
                await stream.WriteAsync(Envelope("<key>MessageType</key><string>Result</string><key>Number</key><integer>0</integer>"), token);
                // Copies both directions; when either one ends, both sockets are disposed so the
                // other copy stops too.
                tunnels.Add(Task.WhenAny(stream.CopyToAsync(tunnel.GetStream(), token), tunnel.GetStream().CopyToAsync(stream, token))
                    .ContinueWith(_ => { tunnel.Dispose(); client.Dispose(); }));
            }
        }
        catch (OperationCanceledException) { }
        // Cancellation only ends the accept loop; tunnels still open are awaited so none outlives
        // the test.
        await Task.WhenAll(tunnels);
    }

    [Fact]
    public async Task PhoneListensOverUsb()
    {
        // One 20-second budget covers every socket wait, so a stalled step fails the test rather
        // than hanging.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var token = timeout.Token;
        var phoneListener = new TcpListener(IPAddress.Loopback, 0);
        phoneListener.Start();
        // The fake mux takes the port UsbMuxClient connects to, so the real client below talks to
        // it without configuration.
        var mux = new TcpListener(IPAddress.Loopback, UsbMuxClient.ServicePort);
        mux.Start();
        using var stopMux = CancellationTokenSource.CreateLinkedTokenSource(token);
        var serving = ServeMuxAsync(mux, (IPEndPoint)phoneListener.LocalEndpoint, stopMux.Token);

        // LAN sharing is off, so the only way the server can reach the phone is the USB tunnel.
        var server = new SharingServer(IPAddress.Loopback, () => new PatternSource(), new ClockedSender(new NullLog()), new NullLog(), "123456", enableLan: false);
        server.Start();
        var usb = new UsbFallback(server, new NullLog(), new UsbMuxClient());
        var states = new List<(UsbFallbackState, int)>();
        usb.Changed += (state, devices) => { lock (states) states.Add((state, devices.Count)); };
        usb.Start();

        // The server's connection arrives here through the fake mux tunnel.
        using var phone = await phoneListener.AcceptTcpClientAsync(token);
        using var control = new ControlChannel(phone.GetStream());
        await control.WriteAsync(Wire.Hello, WifiSharingTests.Hello("123456", "usb"), token);
        var welcome = await control.ReadAsync(token);
        Assert.Equal(Wire.Welcome, welcome.Type);
        Assert.Contains("\"transport\":\"usb\"", Encoding.UTF8.GetString(welcome.Payload));
        int pattern = 0, pings = 0;
        // Loops until the heartbeat has been answered at least once and a frame carrying the test
        // pattern has arrived.
        while (pings == 0 || pattern == 0)
        {
            var frame = await control.ReadAsync(token);
            if (frame.Type == Wire.Ping) { pings++; await control.WriteAsync(Wire.Pong, ReadOnlyMemory<byte>.Empty, token); continue; }
            // Over USB the audio comes on the control channel, as type 3 frames of exactly
            // PcmBytes each.
            Assert.Equal((3, Wire.PcmBytes), (frame.Type, frame.Payload.Length));
            if (PatternSource.Carries(frame.Payload)) pattern++;
        }
        Assert.Equal(1, server.ConnectedCount);
        // The Changed handler runs on another thread, hence the lock around the shared list.
        lock (states) Assert.Contains((UsbFallbackState.Waiting, 1), states);

        // Stops the clients first, then cancels the mux and closes the listeners, and finally
        // waits for the mux loop and its tunnels to finish.
        await usb.DisposeAsync();
        await server.DisposeAsync();
        await stopMux.CancelAsync();
        mux.Stop();
        phoneListener.Stop();
        await serving;
    }
}
