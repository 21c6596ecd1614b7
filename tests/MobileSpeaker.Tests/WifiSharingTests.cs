/*
 * Runs one end-to-end Wi-Fi session over loopback against the sharing server with USB turned off.
 * A wrong pairing code is refused, then the right code yields a welcome holding a session token
 * and a UDP port; the test registers its socket there and checks that audio datagrams arrive in
 * sequence while a background task answers pings. Closing the server must send a "stopped" error
 * and dispose the audio source.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using MobileSpeaker.Core.Diagnostics;
using MobileSpeaker.Core.Networking;
using MobileSpeaker.Core.Protocol;

namespace MobileSpeaker.Tests;

/// <summary>
/// Test classes in this collection run one after another, so listeners on fixed ports never
/// collide.
/// </summary>
[CollectionDefinition("Ports", DisableParallelization = true)]
public sealed class PortsCollection;

[Collection("Ports")]
public sealed class WifiSharingTests
{
    /// <summary>
    /// Builds the JSON hello a phone sends, with the pairing code and requested transport set by
    /// the caller.
    /// </summary>
    internal static byte[] Hello(string code, string transport) =>
        Encoding.UTF8.GetBytes($$"""{"protocol":1,"code":"{{code}}","transport":"{{transport}}","client":"iPhone"}""");

    /// <summary>
    /// Reads the error field from the JSON payload of an Error frame.
    /// </summary>
    internal static string ErrorCode(ControlFrame frame) =>
        JsonDocument.Parse(frame.Payload).RootElement.GetProperty("error").GetString()!;

    [Fact]
    public async Task PhoneListensOverWifi()
    {
        var source = new PatternSource();
        var states = new List<SharingState>();
        await using var server = new SharingServer(IPAddress.Loopback, () => source, new ClockedSender(new NullLog()), new NullLog(), "123456", enableUsb: false);
        server.StateChanged += (state, _) => { lock (states) states.Add(state); };
        server.Start();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var token = timeout.Token;

        // A wrong code is refused with bad_code before any session exists, and the connection is
        // then dropped.
        using (var wrong = new TcpClient())
        {
            await wrong.ConnectAsync(IPAddress.Loopback, Wire.ControlPort, token);
            using var channel = new ControlChannel(wrong.GetStream());
            await channel.WriteAsync(Wire.Hello, Hello("654321", "udp"), token);
            var refused = await channel.ReadAsync(token);
            Assert.Equal((Wire.Error, "bad_code"), (refused.Type, ErrorCode(refused)));
        }

        using var phone = new TcpClient();
        await phone.ConnectAsync(IPAddress.Loopback, Wire.ControlPort, token);
        using var control = new ControlChannel(phone.GetStream());
        await control.WriteAsync(Wire.Hello, Hello("123456", "udp"), token);
        var welcome = await control.ReadAsync(token);
        Assert.Equal(Wire.Welcome, welcome.Type);
        var json = JsonDocument.Parse(welcome.Payload).RootElement;
        // The token arrives as hex text; its raw bytes are needed both for the UDP hello and for
        // checking each datagram.
        var sessionToken = Convert.FromHexString(json.GetProperty("token").GetString()!);
        using var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        udp.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        var audioPort = new IPEndPoint(IPAddress.Loopback, json.GetProperty("udpPort").GetInt32());
        // Sending "MSH1" plus the token from this socket is what tells the server where to send
        // audio.
        await udp.SendToAsync(Encoding.ASCII.GetBytes("MSH1").Concat(sessionToken).ToArray(), audioPort, token);

        // Answers every ping until the server closes, and keeps the last frame it sent.
        int pongs = 0;
        var heartbeat = Task.Run(async () =>
        {
            while (true)
            {
                var frame = await control.ReadAsync(token);
                if (frame.Type != Wire.Ping) return frame;
                await control.WriteAsync(Wire.Pong, ReadOnlyMemory<byte>.Empty, token);
                Interlocked.Increment(ref pongs);
            }
        });

        var datagram = new byte[2048];
        uint? first = null, last = 0;
        bool pattern = false;
        // Both conditions are needed: at least one pong sent and at least one datagram carrying
        // the pattern.
        while (Volatile.Read(ref pongs) == 0 || !pattern)
        {
            int length = await udp.ReceiveAsync(datagram, token);
            Assert.Equal(Wire.DatagramBytes, length);
            // Each datagram starts with "MSA1" and the 16-byte session token, then a big-endian
            // sequence number at offset 20 and PCM from offset 24.
            Assert.True(datagram.AsSpan(0, 4).SequenceEqual("MSA1"u8) && datagram.AsSpan(4, 16).SequenceEqual(sessionToken));
            uint sequence = BinaryPrimitives.ReadUInt32BigEndian(datagram.AsSpan(20));
            // After the first datagram every sequence must be the previous plus one, for example
            // 41 then 42, so no datagram in between was lost or reordered.
            if (first is not null) Assert.Equal(last + 1, sequence);
            first ??= sequence; last = sequence;
            pattern |= PatternSource.Carries(datagram.AsSpan(24, Wire.PcmBytes));
        }
        lock (states) Assert.Contains(SharingState.Connected, states);
        Assert.Equal(1, server.ConnectedCount);

        // The close notice is the first non-ping frame, so it ends the heartbeat loop and becomes
        // its result.
        await server.CloseAsync(notifyReceiver: true);
        var closing = await heartbeat;
        Assert.Equal((Wire.Error, "stopped"), (closing.Type, ErrorCode(closing)));
        Assert.True(source.Disposed);
    }
}
