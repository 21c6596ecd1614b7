using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using MobileSpeaker.Core.Automation;
using MobileSpeaker.Core.Diagnostics;
using MobileSpeaker.Core.Networking;
using MobileSpeaker.Windows.Audio;
using MobileSpeaker.Windows.Networking;

namespace MobileSpeaker.App;

// Bridges the protocol connection to the window's own view model.

internal sealed class HeliosControlHost : IHeliosControlTarget, IAsyncDisposable {
    private readonly Dispatcher dispatcher;
    private readonly MainViewModel model;
    private readonly CancellationTokenSource lifetime = new();
    private readonly bool simulated;
    private readonly HeliosControlConnection connection;

    public HeliosControlHost(Dispatcher dispatcher, bool simulated) {
        this.dispatcher = dispatcher;
        this.simulated = simulated;
        // Simulated mode passes false for the first two flags, so the model is built with those
        // features disabled.
        model = new MainViewModel(new NullLog(), !simulated, !simulated, true);
        connection = new HeliosControlConnection(this, simulated);
    }

    public MainViewModel Model => model;

    public Task RunAsync() => Task.Run(async () => {
        // Stdout and stdin carry the protocol conversation.
        using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false, true), false, 1024, true);
        // AutoFlush sends each reply as soon as it is written, so the controller never waits on
        // buffered output.
        await using var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false), 1024, true)
            { AutoFlush = true };
        // Token-bound read and write: cancellation ends a blocked conversation promptly.
        await connection.RunAsync(input, output, lifetime.Token);
    });

    public async Task<object> OutputsAsync(CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();
        if (simulated) {
            return new {
                outputs = new[] { new { id = "simulated-output", name = "Simulated silent output" } },
                networks = new[] { new { address = "192.0.2.1", name = "Simulated network (never connected)" } },
            };
        }
        // Enumeration is native Core Audio and native adapter calls; neither belongs on the
        // window's own thread.
        var outputs = await Task.Run(AudioDevices.List, cancellationToken);
        var networks = await Task.Run(NetworkAdapters.List, cancellationToken);
        return new {
            outputs = outputs.Where(d => d.Id is not null)
                .Select(d => new { id = d.Id!, name = d.Name }),
            networks = networks.Select(n => new { address = n.Address.ToString(), name = n.Name }),
        };
    }

    public Task<HeliosStatus> StatusAsync(CancellationToken cancellationToken) =>
        dispatcher.InvokeAsync(() => new HeliosStatus(
            model.State.ToString().ToLowerInvariant(), model.IsSharing, model.ConnectedCount,
            model.Mode == ConnectionMode.Usb ? "usb" : "wifi"), priority: DispatcherPriority.Normal,
            cancellationToken: cancellationToken).Task;

    public async Task StartAsync(HeliosStart settings, CancellationToken cancellationToken) {
        if (simulated) {
            if (settings.OutputId != "simulated-output" || (settings.Mode == "wifi" &&
                settings.NetworkAddress != "192.0.2.1")) {
                throw new HeliosControlException("STALE_SELECTION", "Choose a currently listed output and network.");
            }
        } else {
            // Re-enumerate at start time: only a still-present choice may be used, and a
            // removed or renamed one fails once rather than falling back to a default.
            var outputs = await Task.Run(AudioDevices.List, cancellationToken);
            // Outputs with a null Id are never offered by OutputsAsync, so they can never match a
            // selection either.
            if (!outputs.Any(o => o.Id is not null && o.Id == settings.OutputId)) {
                throw new HeliosControlException("STALE_SELECTION", "The selected audio output is no longer available.");
            }
            if (settings.Mode == "wifi") {
                var networks = await Task.Run(NetworkAdapters.List, cancellationToken);
                if (!IPAddress.TryParse(settings.NetworkAddress, out var selected) ||
                    !networks.Any(n => n.Address.Equals(selected))) {
                    throw new HeliosControlException("STALE_SELECTION", "The selected network address is no longer available.");
                }
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        // A cancel must survive the dispatcher hop: once the queued start may already be
        // running, the stop request is routed to the window's own thread rather than
        // waiting behind it.
        var registration = cancellationToken.Register(() => dispatcher.InvokeAsync(async () => await model.StopAsync()));
        try {
            await dispatcher.InvokeAsync(async () => {
                // Exact one-operation refusal — never a queued or duplicate start.
                cancellationToken.ThrowIfCancellationRequested();
                // This check and the settings that follow run on the dispatcher thread, so two
                // concurrent start requests cannot both pass it.
                if (model.IsSharing || model.Busy) {
                    throw new HeliosControlException("ALREADY_ACTIVE", "Stop the current sharing session before starting another.");
                }
                model.Mode = settings.Mode == "usb" ? ConnectionMode.Usb : ConnectionMode.Wifi;
                model.OutputId = settings.OutputId;
                // Wifi mode was validated above; in usb mode the address is not used, so one that
                // does not parse is left unset.
                model.AdapterAddress = IPAddress.TryParse(settings.NetworkAddress, out var address) ? address : null;
                model.Playback.Enabled = settings.LocalPlayback;
                await model.StartSharingAsync();
                // A cancel that arrives while StartSharingAsync is awaited is reported here, after
                // the registered stop has been queued.
                cancellationToken.ThrowIfCancellationRequested();
            }).Task.Unwrap();
        } finally {
            // Disposing the registration keeps a cancel that arrives after the start has finished
            // from stopping a session that is already established.
            registration.Dispose();
        }
    }

    public Task StopAsync() => dispatcher.InvokeAsync(async () => {
        await model.StopAsync();
    }).Task.Unwrap();

    // Cancels the host's lifetime token, ending the running conversation.
    public void Cancel() => lifetime.Cancel();

    public async ValueTask DisposeAsync() {
        // The conversation is cancelled before the connection is disposed, so a pending read is
        // not left blocked during disposal.
        lifetime.Cancel();
        await connection.DisposeAsync();
        // The model is disposed on the window's thread.
        await dispatcher.InvokeAsync(async () => await model.DisposeAsync()).Task.Unwrap();
        // The token source is disposed last, after every consumer of its token has finished.
        lifetime.Dispose();
    }
}
