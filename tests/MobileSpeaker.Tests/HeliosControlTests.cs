/*
 * Drives HeliosControlConnection the way a controller would, over two anonymous pipe pairs, with
 * one JSON request per line and one JSON reply per line. RecordingTarget stands in for the app: it
 * logs every start, refuses a start while active, and hangs on the output "slow" until cancelled.
 * That lets the test check routing, ids, error codes, malformed lines and cancelling a request
 * still in flight. Closing the request pipe ends RunAsync.
 */
using System.IO.Pipes;
using System.Text.Json;
using MobileSpeaker.Core.Automation;

namespace MobileSpeaker.Tests;

public sealed class HeliosControlTests
{
    private sealed class RecordingTarget : IHeliosControlTarget
    {
        /// <summary>
        /// Guarded by a lock in StartAsync, since a start can run alongside the connection's other
        /// requests.
        /// </summary>
        public readonly List<HeliosStart> Starts = [];
        public bool Active, Stopped;
        public Task<object> OutputsAsync(CancellationToken cancellationToken) =>
            Task.FromResult<object>(new { outputs = new[] { new { id = "speakers", name = "Speakers" } } });
        public Task<HeliosStatus> StatusAsync(CancellationToken cancellationToken) =>
            Task.FromResult(new HeliosStatus(Active ? "waiting" : "stopped", Active, 0, "usb"));
        public async Task StartAsync(HeliosStart settings, CancellationToken cancellationToken)
        {
            // Recorded before the active check, so refused starts are counted too.
            lock (Starts) Starts.Add(settings);
            if (Active) throw new HeliosControlException("ALREADY_ACTIVE", "Stop first.");
            // A start on the output "slow" waits until it is cancelled.
            if (settings.OutputId == "slow") await Task.Delay(Timeout.Infinite, cancellationToken);
            Active = true;
        }
        public Task StopAsync() { Active = false; Stopped = true; return Task.CompletedTask; }
    }

    [Fact]
    public async Task ControllerDrivesSharingOverLines()
    {
        var target = new RecordingTarget();
        // toConnection and fromController carry requests from the test to the connection.
        // fromConnection and toController carry the replies back.
        using var toConnection = new AnonymousPipeServerStream(PipeDirection.Out);
        using var fromController = new AnonymousPipeClientStream(PipeDirection.In, toConnection.ClientSafePipeHandle);
        using var fromConnection = new AnonymousPipeServerStream(PipeDirection.In);
        using var toController = new AnonymousPipeClientStream(PipeDirection.Out, fromConnection.ClientSafePipeHandle);
        // AutoFlush sends each line as soon as it is written; without it, the connection could
        // wait for input that is still buffered.
        var send = new StreamWriter(toConnection) { AutoFlush = true };
        var receive = new StreamReader(fromConnection);
        // Bounds every reply read and the run, so a missing reply fails the test instead of
        // hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        async Task<JsonElement> Ask(string line)
        {
            // An empty line sends nothing and only reads the next reply. This is used for the
            // unasked ready line and for a second pending reply.
            if (line.Length > 0) await send.WriteLineAsync(line);
            return JsonDocument.Parse((await receive.ReadLineAsync(timeout.Token))!).RootElement;
        }

        var connection = new HeliosControlConnection(target, simulated: true);
        var run = connection.RunAsync(new StreamReader(fromController), new StreamWriter(toController), timeout.Token);
        var ready = await Ask("");
        // The connection writes this line before any request, with protocol 1 and the simulated
        // flag passed to its constructor.
        Assert.Equal((1, true), (ready.GetProperty("protocol").GetInt32(), ready.GetProperty("simulated").GetBoolean()));

        var outputs = await Ask("""{"id":1,"method":"outputs"}""");
        Assert.Equal(1, outputs.GetProperty("id").GetInt32());
        Assert.Equal("speakers", outputs.GetProperty("result").GetProperty("outputs")[0].GetProperty("id").GetString());
        // A string id is echoed back as given.
        var status = (await Ask("""{"id":"s","method":"status"}""")).GetProperty("result");
        Assert.Equal(("stopped", false, "usb"), (status.GetProperty("state").GetString(), status.GetProperty("sharing").GetBoolean(), status.GetProperty("mode").GetString()));

        const string start = """{"id":3,"method":"start","params":{"outputId":"speakers","mode":"wifi","networkAddress":"127.0.0.1","localPlayback":true}}""";
        Assert.Equal(JsonValueKind.Object, (await Ask(start)).GetProperty("result").ValueKind);
        Assert.Equal(new HeliosStart("speakers", "wifi", "127.0.0.1", true), target.Starts[0]);
        // The target's HeliosControlException surfaces as the error code of the reply.
        Assert.Equal("ALREADY_ACTIVE", (await Ask(start)).GetProperty("error").GetProperty("code").GetString());
        var badMode = await Ask("""{"id":5,"method":"start","params":{"outputId":"speakers","mode":"bluetooth"}}""");
        Assert.Equal("BAD_REQUEST", badMode.GetProperty("error").GetProperty("code").GetString());
        // The bluetooth request never reached the target, so only the two start calls for speakers
        // are recorded.
        Assert.Equal(2, target.Starts.Count);
        var malformed = await Ask("not json");
        // A line that is not JSON has no id to echo, so the reply carries a null id.
        Assert.Equal((JsonValueKind.Null, "BAD_REQUEST"), (malformed.GetProperty("id").ValueKind, malformed.GetProperty("error").GetProperty("code").GetString()));

        Assert.Equal(JsonValueKind.Object, (await Ask("""{"id":6,"method":"stop"}""")).GetProperty("result").ValueKind);
        Assert.True(target.Stopped && !target.Active);

        // Sent without reading a reply, since none comes while the start hangs. The loop waits
        // until the target has seen it.
        await send.WriteLineAsync("""{"id":7,"method":"start","params":{"outputId":"slow","mode":"usb"}}""");
        while (target.Starts.Count < 3) await Task.Delay(10);
        var replies = new[] { await Ask("""{"id":8,"method":"cancel","params":{"id":7}}"""), await Ask("") }
            .ToDictionary(r => r.GetProperty("id").GetInt32());
        Assert.Equal("CANCELLED", replies[7].GetProperty("error").GetProperty("code").GetString());
        Assert.True(replies[8].TryGetProperty("result", out _));

        // Closing the request pipe ends the connection's input, which lets RunAsync finish.
        toConnection.Dispose();
        await run;
        await connection.DisposeAsync();
    }
}
