/*
 * Rule tests for the protocol layer: AttemptLimiter, Registration, hello validation,
 * ControlChannel framing, SharingIntent and DiagnosticLog. Times are passed in as plain numbers
 * rather than read from a clock, so every window and expiry is exercised at exact boundaries. The
 * last test uses real files in a temporary directory and deletes it at the end.
 */
using System.Net;
using System.Text;
using MobileSpeaker.Core.Diagnostics;
using MobileSpeaker.Core.Networking;
using MobileSpeaker.Core.Protocol;

namespace MobileSpeaker.Tests;

public sealed class ProtocolRuleTests
{
    [Fact]
    public void LimiterRefusesAfterFiveFailuresPerAddressAndTwentyOverall()
    {
        var limiter = new AttemptLimiter();
        var one = IPAddress.Parse("127.0.0.1");
        // Five checks and failures from one address, at times 0 to 4, are all allowed.
        for (int i = 0; i < 5; i++) { Assert.True(limiter.Allowed(one, i)); limiter.Failed(one, i); }
        // The sixth check from that address is refused.
        Assert.False(limiter.Allowed(one, 10));
        // Failures older than the window no longer count.
        Assert.True(limiter.Allowed(one, 300_000_004));
        // Twenty addresses fail once each, so none reaches its own limit of five; the overall
        // count is what refuses the next, fresh address.
        for (int i = 0; i < 20; i++) limiter.Failed(IPAddress.Parse($"127.0.1.{i}"), 400_000_000);
        Assert.False(limiter.Allowed(IPAddress.Parse("127.0.2.1"), 400_000_001));
    }

    [Fact]
    public void RegistrationClaimsOneEndpointUntilItGoesStale()
    {
        var token = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        // A 4-byte ASCII tag followed by the 16-byte token, 20 bytes in all.
        var message = Encoding.ASCII.GetBytes("MSH1").Concat(token).ToArray();
        var peer = new IPEndPoint(IPAddress.Loopback, 5000);
        var registration = new Registration(IPAddress.Loopback, token);
        Assert.False(registration.TryAccept(message, new IPEndPoint(IPAddress.Parse("127.0.0.2"), 5000), 0));
        Assert.False(registration.TryAccept(message[..19], peer, 0));
        // Right length, but the last token byte is 0 instead of 16.
        Assert.False(registration.TryAccept([.. message[..19], 0], peer, 0));
        Assert.Null(registration.Destination(0));
        Assert.True(registration.TryAccept(message, peer, 0));
        Assert.True(registration.Ready.Task.IsCompleted);
        // After the first claim, the same address on another port is refused.
        Assert.False(registration.TryAccept(message, new IPEndPoint(IPAddress.Loopback, 5001), 1));
        Assert.Equal(peer, registration.Destination(49_999_999));
        // The claim made at 0 lapses at 50,000,000; at 49,999,999 it still holds.
        Assert.Null(registration.Destination(50_000_000));
        // Once stale, even the original peer cannot claim it again.
        Assert.False(registration.TryAccept(message, peer, 50_000_000));
        var fresh = new Registration(IPAddress.Loopback, token);
        Assert.True(fresh.TryAccept(message, peer, 0));
        // Invalidate ends the claim at once, without waiting for it to go stale.
        fresh.Invalidate();
        Assert.Null(fresh.Destination(1));
        Assert.False(fresh.TryAccept(message, peer, 1));
    }

    [Theory]
    [InlineData("""{"protocol":1,"code":"123456","transport":"udp","client":"iPhone"}""", "udp", true)]
    [InlineData("""{"protocol":1,"code":"123456","transport":"usb","client":"iPhone"}""", "udp", false)]
    [InlineData("""{"protocol":1,"code":"654321","transport":"udp","client":"iPhone"}""", "udp", false)]
    [InlineData("""{"protocol":2,"code":"123456","transport":"udp","client":"iPhone"}""", "udp", false)]
    [InlineData("""{"protocol":1,"code":"123456","code":"123456","transport":"udp","client":"iPhone"}""", "udp", false)]
    [InlineData("""{"protocol":1,"code":"123456","transport":"udp","client":"iPad"}""", "udp", false)]
    [InlineData("""[1]""", "udp", false)]
    [InlineData("""{"protocol":1""", "udp", false)]
    public void HelloMustNameProtocolCodeTransportAndClient(string json, string transport, bool valid) =>
        Assert.Equal(valid, Wire.ValidHello(Encoding.UTF8.GetBytes(json), "123456", transport));

    [Fact]
    public async Task ControlFramesAreLengthPrefixedAndBounded()
    {
        var stream = new MemoryStream();
        using var channel = new ControlChannel(stream);
        await channel.WriteAsync(5, new byte[10], CancellationToken.None);
        // A 4-byte big-endian length of 11, that is one type byte plus 10 payload bytes, then the
        // type 5.
        Assert.Equal(new byte[] { 0, 0, 0, 11, 5 }, stream.ToArray()[..5]);
        stream.Position = 0;
        var frame = await channel.ReadAsync(CancellationToken.None);
        Assert.Equal((5, 10), (frame.Type, frame.Payload.Length));
        // A 4096-byte payload plus its type byte exceeds the frame limit.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => channel.WriteAsync(3, new byte[4096], CancellationToken.None));
        // Length 0 leaves no room for a type, and 0x1001 is 4097, beyond the limit.
        foreach (var header in new byte[][] { [0, 0, 0, 0], [0, 0, 0x10, 1] })
            await Assert.ThrowsAsync<InvalidDataException>(() => ControlChannel.ReadAsync(new MemoryStream(header), CancellationToken.None));
        // The header promises 3 bytes, but only 1 follows.
        await Assert.ThrowsAnyAsync<EndOfStreamException>(() => ControlChannel.ReadAsync(new MemoryStream([0, 0, 0, 3, 1]), CancellationToken.None));
    }

    [Fact]
    public void IntentKeepsModeAndCodeUntilStopAndCarriesSuspension()
    {
        var intent = new SharingIntent();
        intent.Start(ConnectionMode.Wifi);
        // Starting generates a code that passes Wire.IsCode.
        Assert.True(intent.CanConnect && Wire.IsCode(intent.Code!));
        // A second start while one is requested is refused.
        Assert.Throws<InvalidOperationException>(() => intent.Start(ConnectionMode.Usb));
        intent.Suspend();
        intent.Stop();
        Assert.False(intent.Requested);
        intent.Start(ConnectionMode.Usb);
        Assert.Equal(ConnectionMode.Usb, intent.Mode);
        // Suspend outlives Stop and the next Start, so the new USB session cannot connect until
        // Resume.
        Assert.False(intent.CanConnect);
        intent.Resume();
        Assert.True(intent.CanConnect);
    }

    [Fact]
    public async Task DiagnosticLogWritesLinesAndKeepsTenNewestFiles()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        for (int i = 0; i < 12; i++)
        {
            var old = Path.Combine(directory, $"diagnostic-old{i:D2}.log");
            File.WriteAllText(old, "");
            // Write times run from 20 hours ago (old00) to 9 hours ago (old11), which orders the
            // files by age.
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddHours(i - 20));
        }
        var log = new DiagnosticLog(directory);
        log.Event("sharing_started", "mode=wifi");
        log.Failure("audio_failed", new IOException("gone"));
        await log.DisposeAsync();
        var lines = File.ReadAllLines(log.Path);
        // The event name and details come after a prefix on each line.
        Assert.EndsWith(" sharing_started mode=wifi", lines[0]);
        Assert.Contains("audio_failed IOException", lines[1]);
        var kept = Directory.GetFiles(directory).Select(Path.GetFileName).ToArray();
        // The new log plus the nine newest old files. old00 to old02 are deleted and old03 is the
        // oldest one kept.
        Assert.Equal(10, kept.Length);
        Assert.DoesNotContain("diagnostic-old02.log", kept);
        Assert.Contains("diagnostic-old03.log", kept);
        Directory.Delete(directory, true);
    }
}
