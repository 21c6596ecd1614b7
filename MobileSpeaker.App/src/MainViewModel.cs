/*
 * Drives a WPF window that shares this computer's audio with iPhones. It keeps the user's request
 * to share (the intent) separate from the live transport, which is a server plus an optional USB
 * fallback. Start, network checks, recovery and stop all run under one semaphore, so a transport
 * is never being built and torn down at the same time. Server, USB and playback events arrive off
 * the UI thread; they are posted to the dispatcher and dropped unless they come from the transport
 * still installed. Pairing text and the QR image are rebuilt from the server's address and code
 * and the selected mode.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using MobileSpeaker.Core.Diagnostics;
using MobileSpeaker.Core.Networking;
using MobileSpeaker.Core.Protocol;
using MobileSpeaker.Windows.Audio;
using MobileSpeaker.Windows.Usb;
using MobileSpeaker.Windows.Networking;
using QRCoder;

namespace MobileSpeaker.App;

public sealed class MainViewModel : INotifyPropertyChanged, IAsyncDisposable
{
    /// <summary>
    /// Serializes every step that builds or closes the transport. EnsureStartedAsync,
    /// UpdateLanAsync and CloseTransportAsync run only while a caller holds it. SemaphoreSlim is
    /// not reentrant, so a holder must never call a method that takes it again.
    /// </summary>
    private readonly SemaphoreSlim actions = new(1, 1);
    private readonly IDiagnosticLog log;
    public MobileSpeaker.Core.Audio.LocalPlaybackPreference Playback { get; } = new();
    private readonly SharingIntent intent = new();
    private readonly bool probeUsb;
    private readonly bool enableNetworking;
    private readonly bool controlledModes;
    /// <summary>
    /// Cancelled only on dispose, so an in-flight USB support check ends early instead of running
    /// to its deadline.
    /// </summary>
    private readonly CancellationTokenSource usbChecks = new();
    private readonly SemaphoreSlim usbCheckGate = new(1, 1);
    private SharingServer? server;
    private UsbFallback? usb;
    private SharingState state = SharingState.Stopped;
    private string? error;
    private bool busy, disposed;
    private string? currentUri;
    private double dpiScale = 1;
    private bool hasConnected;
    /// <summary>
    /// Bumped on every start and every transport close. A USB check captures it and discards its
    /// result if it changed meanwhile, so a slow check cannot overwrite the state of a newer
    /// session.
    /// </summary>
    private int usbGeneration;
    private ConnectionMode mode;
    /// <summary>
    /// A mode change refreshes only the QR and pairing text; it does not rebuild the server or its
    /// LAN listener.
    /// </summary>
    public ConnectionMode Mode { get => mode; set { if (mode == value) return; mode = value; UpdatePairing(); Changed(); } }
    public int ConnectedCount { get; private set; }
    public string? PlaybackStatus { get; private set; }
    public string ConnectedTitle => ConnectedCount == 1 ? "Connected to iPhone" : $"{ConnectedCount} iPhones connected";
    public string? OutputId { get; set; }
    public System.Net.IPAddress? AdapterAddress { get; set; }
    public SharingState State { get => state; private set { state = value; Changed(); Changed(nameof(ButtonText)); Changed(nameof(IsSharing)); } }
    /// <summary>
    /// Becomes true as soon as the intent is requested, before any server exists, so the button
    /// reads "Stop sharing" while starting.
    /// </summary>
    public bool IsSharing => intent.Requested || State != SharingState.Stopped;
    public string? ManualDetails { get; private set; } = "";
    /// <summary>
    /// Precedence is: a live connection first, then reconnecting after an earlier connection, then
    /// the hint for the current mode.
    /// </summary>
    public string PairingTitle => ConnectedCount > 0 ? "Add iPhone" : hasConnected ? "Reconnecting" : Mode == ConnectionMode.Usb ? "Scan to pair" : "Scan to listen";
    public string PairingHint => Mode == ConnectionMode.Wifi && server != null && !server.IsLanAvailable ? "Waiting for Wi-Fi or Ethernet." : hasConnected && ConnectedCount == 0 ? "Reconnecting automatically to your iPhones." : Mode == ConnectionMode.Usb ? "Choose USB on your iPhone, then scan." : "Choose Wi-Fi on your iPhone, then scan.";
    public bool Busy { get => busy; private set { busy = value; Changed(); } }
    public string? Error { get => error; private set { error = value; Changed(); } }
    public string ButtonText => IsSharing ? "Stop sharing" : "Start sharing";
    public BitmapSource? Qr { get; private set; }
    public bool UsbAvailable { get; private set; }
    public UsbFallbackState UsbState { get; private set; }
    public IReadOnlyList<UsbDevice> UsbDevices { get; private set; } = [];
    /// <summary>
    /// When controlledModes is true, USB probing runs only in Usb mode and the LAN listener only in
    /// Wifi mode.
    /// </summary>
    public MainViewModel(IDiagnosticLog log, bool probeUsb = true, bool enableNetworking = true, bool controlledModes = false)
    {
        this.log = log;
        this.probeUsb = probeUsb;
        this.enableNetworking = enableNetworking;
        this.controlledModes = controlledModes;
        // Playback may raise StatusChanged on any thread. The update is posted to the dispatcher
        // and skipped once disposed.
        Playback.StatusChanged += status => System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            if (!disposed)
            {
                PlaybackStatus = status;
                Changed(nameof(PlaybackStatus));
            }
        });
    }
    public async Task ToggleAsync()
    {
        // Stop wins whenever sharing is shown, even mid-start. A start request is ignored while
        // another action holds Busy.
        if (IsSharing) await StopAsync();
        else if (!Busy) await StartSharingAsync();
    }
    public async Task StartSharingAsync()
    {
        // The intent and the Waiting state are set before waiting for the lock, so the UI reacts
        // at once. A second start while already requested returns here.
        if (disposed || intent.Requested) return;
        usbGeneration++;
        intent.Start(Mode);
        hasConnected = false;
        State = SharingState.Waiting;
        await actions.WaitAsync();
        Busy = true;
        Error = null;
        try { await EnsureStartedAsync(); }
        finally { Busy = false; actions.Release(); }
    }
    private async Task EnsureStartedAsync()
    {
        // Returns when a server already exists, so CheckNetworkAsync can call this repeatedly
        // without side effects.
        if (disposed || !intent.CanConnect || server is not null) return;
        var code = intent.Code;
        try
        {
            // Re-checks after any await. If a stop or suspend changed the intent or its code,
            // nothing is built.
            if (!intent.CanConnect || intent.Code != code || disposed) return;
            server = new SharingServer(System.Net.IPAddress.Loopback, () => new WasapiLoopbackSource(OutputId, log, Playback), new ClockedSender(log), log, code, false, !controlledModes || Mode == ConnectionMode.Usb);
            var created = server;
            // The handler captures created rather than the field, so OnStateChanged can ignore
            // events from a server that has since been replaced.
            server.StateChanged += (next, message) => OnStateChanged(created, next, message);
            UpdatePairing();
            server.Start();
            State = SharingState.Waiting;
            Error = null;
            if (probeUsb && (!controlledModes || Mode == ConnectionMode.Usb))
            {
                usb = new UsbFallback(server, log, null);
                var fallback = usb;
                usb.Changed += (next, devices) => UsbChanged(fallback, next, devices);
                usb.Start();
            }
            await UpdateLanAsync();
        }
        catch (Exception e)
        {
            // Any failure closes whatever was built without notifying receivers. The intent stays
            // requested, so a later network check retries. AddressAlreadyInUse gets its own
            // message about another open copy.
            log.Failure("start_failed", e);
            await CloseTransportAsync(false);
            Error = e is System.Net.Sockets.SocketException socket && socket.SocketErrorCode == System.Net.Sockets.SocketError.AddressAlreadyInUse ? "Mobile Speaker is already open. Close the other copy and try again." : "Waiting to reconnect. Check your connection.";
        }
    }
    /// <summary>
    /// Events from a replaced fallback, or arriving while the intent cannot connect, are dropped.
    /// </summary>
    private void UsbChanged(UsbFallback source, UsbFallbackState status, IReadOnlyList<UsbDevice> devices) => System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
    {
        if (disposed || usb != source || !intent.CanConnect) return;
        UsbAvailable = true;
        UsbState = status;
        UsbDevices = devices;
        Changed(nameof(UsbAvailable));
        Changed(nameof(UsbState));
        Changed(nameof(UsbDevices));
    });
    /// <summary>
    /// The probe runs on the thread pool with a 2-second deadline, also linked to the dispose
    /// token, and a cancellation ends it silently. Its result is discarded if a start or close
    /// bumped usbGeneration while it ran.
    /// </summary>
    public async Task CheckUsbSetupAsync()
    {
        if (disposed || !probeUsb) return;
        await usbCheckGate.WaitAsync();
        var generation = usbGeneration;
        try
        {
            if (disposed) return;
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(usbChecks.Token);
            deadline.CancelAfter(TimeSpan.FromSeconds(2));
            var support = await Task.Run(async () => await UsbFallback.CheckSupportAsync(new UsbMuxClient().ListAsync, AppleUsbSetup.ServiceInstalled, deadline.Token));
            if (disposed || generation != usbGeneration) return;
            UsbAvailable = true;
            UsbState = support.State;
            UsbDevices = support.Devices;
            Changed(nameof(UsbAvailable));
            Changed(nameof(UsbState));
            Changed(nameof(UsbDevices));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            log.Failure("usb_setup_check_failed", e);
        }
        finally
        {
            usbCheckGate.Release();
        }
    }
    private void OnStateChanged(SharingServer? source, SharingState next, string? message) =>
        System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            // The null-forgiving use of source below relies on this check: server is either null
            // or a created instance.
            if (disposed || server != source || !intent.CanConnect) return;
            // A failure tears the transport down but keeps the intent. The view stays in Waiting
            // until a network check rebuilds the server.
            if (next == SharingState.Stopped) await RecoverAsync(message, source);
            else
            {
                ConnectedCount = source!.ConnectedCount;
                Changed(nameof(ConnectedCount));
                if (ConnectedCount > 0) hasConnected = true;
                // Stopped is reserved for "not sharing". While requested, a server with no
                // listeners shows as Waiting.
                State = ConnectedCount > 0 ? SharingState.Connected : SharingState.Waiting;
                // A message replaces Error, and a Connected event with no message clears it. Other
                // states leave Error unchanged.
                if (message != null) Error = message; else if (next == SharingState.Connected) Error = null;
            }
        });
    public async Task CheckNetworkAsync()
    {
        // Returns immediately while busy instead of queueing, so repeated checks don't pile up
        // behind a long action.
        if (disposed || !intent.CanConnect || Busy) return;
        await actions.WaitAsync();
        Busy = true;
        try
        {
            if (!intent.CanConnect || disposed) return;
            // Rebuilds a server that recovery tore down; otherwise it only refreshes the LAN
            // adapter.
            if (server is null) await EnsureStartedAsync();
            else await UpdateLanAsync();
        }
        catch (Exception e)
        {
            log.Failure("network_check_failed", e);
        }
        finally
        {
            Busy = false;
            actions.Release();
        }
    }
    private async Task UpdateLanAsync()
    {
        var current = server;
        if (current is null || !enableNetworking) return;
        // In controlled modes, any mode other than Wifi turns the LAN listener off.
        if (controlledModes && Mode != ConnectionMode.Wifi)
        {
            await current.ConfigureLanAsync(null);
            return;
        }
        try
        {
            var adapters = await Task.Run(NetworkAdapters.List);
            if (disposed || !intent.CanConnect || server != current) return;
            // With no chosen adapter, NetworkAdapters.Default picks one. If the chosen address is
            // not among the current adapters, null is passed, the same value used above in
            // non-Wifi controlled mode.
            var selected = AdapterAddress is null ? NetworkAdapters.Default(adapters) : adapters.FirstOrDefault(a => a.Address.Equals(AdapterAddress));
            await current.ConfigureLanAsync(selected?.Address);
            Error = null;
        }
        catch (Exception e)
        {
            log.Failure("lan_setup_failed", e);
            // The error is shown only in Wifi mode. In Usb mode a LAN failure is just logged.
            if (Mode == ConnectionMode.Wifi) Error = controlledModes ? "Wi-Fi couldn't start. Check the selected network and try again." : "Wi-Fi couldn't start. USB is still available.";
        }
        finally
        {
            // Runs in finally so the pairing text also refreshes after a failure or after the
            // early return above.
            UpdatePairing();
        }
    }
    private void UpdatePairing()
    {
        if (server is null) return;
        // USB pairs over loopback. Wi-Fi has no URI until a LAN address exists, which clears
        // the QR code.
        var uri = Mode == ConnectionMode.Usb ? Wire.PairingUri(System.Net.IPAddress.Loopback, server.Code) : server.IsLanAvailable ? server.PairingUri : null;
        // The bitmap is rebuilt only when the URI actually changes. currentUri is kept so SetDpi
        // can redraw it.
        if (currentUri != uri) { currentUri = uri; Qr = uri is null ? null : MakeQr(uri, (int)(208 * dpiScale)); Changed(nameof(Qr)); }
        var code = "Pairing code: " + server.Code;
        ManualDetails = Mode == ConnectionMode.Usb ? code : server.IsLanAvailable ? $"{server.Address}   {server.Code}" : "";
        Changed(nameof(ManualDetails)); Changed(nameof(PairingHint));
    }
    public async Task SuspendAsync()
    {
        // Passing no expected server makes RecoverAsync close whatever transport is current.
        intent.Suspend();
        await RecoverAsync("Waiting for the computer to wake.", null);
    }
    public async Task ResumeAsync()
    {
        intent.Resume();
        // Suspend left no server, so this check rebuilds one through EnsureStartedAsync if the
        // intent can connect.
        await CheckNetworkAsync();
    }
    private async Task RecoverAsync(string? message, SharingServer? expected = null)
    {
        await actions.WaitAsync();
        Busy = true;
        try
        {
            // A late Stopped event from a server that is already replaced or closed is ignored.
            if (expected != null && server != expected) return;
            await CloseTransportAsync(false);
            // After the user stops, Requested is false, so State and Error are left for StopAsync
            // to set.
            if (intent.Requested)
            {
                State = SharingState.Waiting;
                Error = message;
            }
        }
        finally
        {
            Busy = false;
            actions.Release();
        }
    }
    private async Task CloseTransportAsync(bool notifyReceiver)
    {
        usbGeneration++;
        // The fields are cleared before the awaits, so callbacks running during the close see a
        // mismatch and drop the old transport's events.
        var old = server; server = null;
        var oldUsb = usb; usb = null;
        // Cancel before the receiver closes. Otherwise its EOF restarts an
        // intentionally inactive USB bridge and can strand this close.
        if (!notifyReceiver) oldUsb?.Cancel();
        if (old != null) await old.CloseAsync(notifyReceiver);
        // The second Cancel covers the notifyReceiver path, where cancelling must come after the
        // receiver is told.
        oldUsb?.Cancel();
        if (oldUsb != null) await oldUsb.DisposeAsync();
        // Resets the USB display to Checking with no devices until a new fallback or check
        // reports.
        ConnectedCount = 0; Changed(nameof(ConnectedCount));
        UsbState = UsbFallbackState.Checking;
        UsbDevices = [];
        Changed(nameof(UsbState));
        Changed(nameof(UsbDevices));
        UsbAvailable = false;
        Changed(nameof(UsbAvailable));
        // Recovery keeps the requested state visible as Waiting. StopAsync overrides it with
        // Stopped afterwards.
        if (intent.Requested) State = SharingState.Waiting;
    }
    public async Task StopAsync(string? message = null)
    {
        // The intent changes before waiting for the lock, so code that rechecks it while this
        // waits sees the stop.
        intent.Stop();
        await actions.WaitAsync();
        Busy = true;
        try
        {
            // True here, so connected receivers are notified, unlike in recovery.
            await CloseTransportAsync(true);
            hasConnected = false;
            Qr = null; currentUri = null; ManualDetails = ""; Changed(nameof(Qr)); Changed(nameof(ManualDetails));
            State = SharingState.Stopped;
            Error = message;
        }
        catch (Exception e)
        {
            log.Failure("stop_failed", e);
            // Even if closing throws, the view ends in Stopped with a message.
            State = SharingState.Stopped;
            Error = "Sharing stopped. Reopen Mobile Speaker to try again.";
        }
        finally { Busy = false; actions.Release(); }
    }
    /// <summary>
    /// Fills the view with sample data and no server. A Connected preview shows two phones.
    /// </summary>
    public void SetPreview(SharingState preview, string uri, string details)
    {
        ConnectedCount = preview == SharingState.Connected ? 2 : 0; currentUri = uri; Qr = MakeQr(uri, (int)(208 * dpiScale)); ManualDetails = details; State = preview;
        Changed(nameof(Qr)); Changed(nameof(ManualDetails));
    }
    public void SetUsbPreview(UsbFallbackState status, IReadOnlyList<UsbDevice> devices)
    {
        UsbState = status;
        UsbDevices = devices;
        Changed(nameof(UsbState));
    }
    /// <summary>
    /// Redraws the QR at the new scale only when one is shown. At scale 1.5 the target becomes 312
    /// pixels.
    /// </summary>
    public void SetDpi(double scale) { dpiScale = scale; if (currentUri != null) { Qr = MakeQr(currentUri, (int)(208 * dpiScale)); Changed(nameof(Qr)); } }
    /// <summary>
    /// Module size is the target divided by the matrix count, at least 1. For example, 208 over a
    /// 29-row matrix gives 7 pixels per module. OnLoad caching lets the stream be disposed, and
    /// Freeze makes the image usable from any thread.
    /// </summary>
    public static BitmapSource MakeQr(string uri, int targetPixels = 208)
    {
        using var data = QRCodeGenerator.GenerateQrCode(uri, QRCodeGenerator.ECCLevel.M);
        using var generator = new PngByteQRCode(data);
        using var stream = new MemoryStream(generator.GetGraphic(Math.Max(1, targetPixels / data.ModuleMatrix.Count)));
        var image = new BitmapImage();
        image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze();
        return image;
    }
    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    public async ValueTask DisposeAsync()
    {
        // Set first so callbacks already queued on the dispatcher return without touching state.
        // Then the USB check is cancelled and a full stop runs.
        disposed = true;
        usbChecks.Cancel();
        await StopAsync();
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
