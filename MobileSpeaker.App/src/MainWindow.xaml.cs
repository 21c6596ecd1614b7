/*
 * Drives the main sharing window by mirroring a MainViewModel into WPF controls and passing button
 * and mode choices back to the model. Every model PropertyChanged runs Refresh, which rebuilds
 * each panel's visibility, text and enabled state from model state plus the window's own flags,
 * then resizes the window. A controlled model locks the local choices so the only action is
 * stopping. A preview window skips timers and saved settings and writes PNG snapshots of each
 * state. Closing is cancelled once, the model is disposed, and a second Close then goes through.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MobileSpeaker.Core.Diagnostics;
using MobileSpeaker.Core.Networking;
using MobileSpeaker.Core.Protocol;
using MobileSpeaker.Windows.Usb;
using MobileSpeaker.Windows.Networking;
using Microsoft.Win32;

namespace MobileSpeaker.App;

[SupportedOSPlatform("windows")]
public partial class MainWindow : Window
{
  private readonly MainViewModel model;
  private readonly IDiagnosticLog log;
  private readonly DispatcherTimer networkTimer = new() { Interval = TimeSpan.FromSeconds(2) };
  /// <summary>
  /// mayClose lets the second Close pass ClosingAsync; networkChecking keeps timer ticks from
  /// overlapping; addingDevice keeps the pairing view open while phones are already connected.
  /// </summary>
  private bool mayClose, networkChecking, addingDevice;
  /// <summary>
  /// Cancelled as soon as closing starts, so an update download, helper launch or guided setup
  /// continuation stops or returns early.
  /// </summary>
  private readonly CancellationTokenSource updateLifetime = new();
  private bool updating;
  /// <summary>
  /// True only while Refresh writes the radio buttons, so Mode_Changed ignores those writes instead
  /// of feeding them back into model.Mode.
  /// </summary>
  private bool refreshingModes;
  private readonly bool preview, controlled;
  private string? previewUri;
  /// <summary>
  /// Replaces the guided hint after a setup action; ModelChanged clears it whenever UsbState is
  /// anything other than MissingSupport.
  /// </summary>
  private string? setupMessage;
  /// <summary>
  /// Set while a guided setup action runs, so repeated Share clicks are ignored and the button is
  /// disabled.
  /// </summary>
  private bool setupActing;

  public MainWindow(IDiagnosticLog log, bool preview = false, MainViewModel? controlledModel = null)
  {
    InitializeComponent();
    this.log = log;
    this.preview = preview; controlled = controlledModel is not null;
    // A window created without a model builds its own, with USB probing and networking turned on.
    model = controlledModel ?? new(log, probeUsb: true, enableNetworking: true, controlledModes: false);
    model.PropertyChanged += ModelChanged;
    // Saved output, adapter and playback choices are applied only to a standalone live window,
    // before the checkbox below reads them.
    if (!preview && !controlled) { var saved = SavedSettings.Load(); model.OutputId = saved.OutputId; model.AdapterAddress = saved.Address; model.Playback.Enabled = saved.PlaySoundOnComputer; }
    LocalPlayback.IsChecked = model.Playback.Enabled;
    UsbMode.IsChecked = true;
    // The model receives the horizontal DPI scale when the window loads and again on every DPI
    // change.
    Loaded += (_, _) => model.SetDpi(VisualTreeHelper.GetDpi(this).DpiScaleX);
    DpiChanged += (_, e) => model.SetDpi(e.NewDpi.DpiScaleX);
    Closing += ClosingAsync;
    // Live windows poll every two seconds and follow suspend and resume; only standalone ones also
    // check USB setup on load. Preview windows render snapshots once content has rendered.
    if (!preview)
    { networkTimer.Tick += NetworkTick; networkTimer.Start(); if (!controlled) Loaded += async (_, _) => await model.CheckUsbSetupAsync(); SystemEvents.PowerModeChanged += PowerChanged; }
    else ContentRendered += RenderPreviews;
    Refresh();
  }

  /// <summary>
  /// Any model property change clears a stale setup message unless USB support is still missing,
  /// then redraws the whole window.
  /// </summary>
  private void ModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
  { if (model.UsbState != UsbFallbackState.MissingSupport) setupMessage = null; Refresh(); }

  /// <summary>
  /// Recomputes all visible state from the model on every call, so the order of earlier calls does
  /// not matter; controlled mode overrides the shared choices afterwards.
  /// </summary>
  private void Refresh()
  {
    // Stopping ends add-device mode, so the next share starts on the ready view.
    if (model.State == SharingState.Stopped) addingDevice = false;
    // Example: Connected with addingDevice true shows the pairing panel again so a further phone
    // can join.
    var showReady = model.State == SharingState.Waiting || (model.State == SharingState.Connected && addingDevice);
    var guided = IsUsbGuided; var usb = UsbSetupFlow.For(model.UsbState, model.UsbDevices.Count);
    ReadyPanel.Visibility = model.State == SharingState.Stopped || guided ? Visibility.Visible : Visibility.Collapsed;
    ReadyTitle.Text = guided ? usb.Title : "Ready to share"; ReadyHint.Text = guided ? setupMessage ?? usb.Hint : ""; ReadyHint.Visibility = guided ? Visibility.Visible : Visibility.Collapsed;
    DoneGuidedButton.Visibility = guided && addingDevice && model.ConnectedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
    PairingPanel.Visibility = showReady && !guided ? Visibility.Visible : Visibility.Collapsed;
    ConnectedPanel.Visibility = model.State == SharingState.Connected && !addingDevice ? Visibility.Visible : Visibility.Collapsed;
    ConnectedTitle.Text = model.ConnectedTitle; DoneAddingButton.Visibility = showReady && model.ConnectedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
    refreshingModes = true; UsbMode.IsChecked = PairingUsbMode.IsChecked = model.Mode == ConnectionMode.Usb; WifiMode.IsChecked = PairingWifiMode.IsChecked = model.Mode == ConnectionMode.Wifi; refreshingModes = false;
    QrImage.Source = model.Qr; ManualText.Text = model.ManualDetails; QrBorder.Visibility = model.Qr is null ? Visibility.Collapsed : Visibility.Visible;
    ManualButton.Visibility = model.Qr is null ? Visibility.Collapsed : Visibility.Visible;
    // The QR bitmap is sized in device-independent units so it is drawn pixel for pixel: at scale
    // 1.5, a 300-pixel image gets 200 units, which is 300 physical pixels.
    if (model.Qr is not null) { var scale = VisualTreeHelper.GetDpi(this).DpiScaleX; QrImage.Width = model.Qr.PixelWidth / scale; QrImage.Height = model.Qr.PixelHeight / scale; QrImage.Stretch = Stretch.None; }
    PairingTitle.Text = model.PairingTitle; PairingHint.Text = model.PairingHint; ShareButton.Content = model.ButtonText;
    // In guided mode the button runs the setup flow's action and is enabled only when the model is
    // idle, no action is running, and the flow offers an action.
    ShareButton.IsEnabled = model.IsSharing || !model.Busy; if (guided) { ShareButton.Content = usb.Button; ShareButton.IsEnabled = !model.Busy && !setupActing && usb.Action != UsbSetupAction.None; }
    StopGuidedButton.Visibility = guided && model.IsSharing ? Visibility.Visible : Visibility.Collapsed;
    SettingsButton.IsEnabled = !controlled && !model.Busy && !model.IsSharing;
    if (controlled)
    {
      LocalPlayback.IsChecked = model.Playback.Enabled;
      PairingUsbMode.IsEnabled = LocalPlayback.IsEnabled = UsbMode.IsEnabled = WifiMode.IsEnabled = PairingWifiMode.IsEnabled = false;
      ShareButton.Content = model.IsSharing ? "Stop sharing" : "Start from Helios";
      ShareButton.IsEnabled = model.IsSharing;
      if (!model.IsSharing) { ReadyTitle.Text = "Ready for Helios"; ReadyHint.Text = "Choose an output in Helios, then approve sharing."; ReadyHint.Visibility = Visibility.Visible; }
    }
    // A model error takes precedence; playback status is shown only while sharing.
    var error = model.Error ?? (model.IsSharing ? model.PlaybackStatus : null);
    ErrorText.Text = error; ErrorText.Visibility = error is null ? Visibility.Collapsed : Visibility.Visible;
    // Manual details stay hidden unless pairing is shown with a QR code; Manual_Click toggles them
    // otherwise.
    if (!showReady || model.Qr is null) ManualText.Visibility = Visibility.Collapsed;
    UsbButton.Visibility = model.Mode == ConnectionMode.Usb && showReady ? Visibility.Visible : Visibility.Collapsed;
    UpdateHeight();
  }

  /// <summary>
  /// Guided USB setup covers USB mode while stopped, and while waiting or adding a device as long
  /// as UsbSetupFlow says pairing is not yet possible.
  /// </summary>
  private bool IsUsbGuided => model.Mode == ConnectionMode.Usb && (model.State == SharingState.Stopped || ((model.State == SharingState.Waiting || addingDevice) && !UsbSetupFlow.CanPair(model.UsbState, model.UsbDevices.Count)));

  private void Mode_Changed(object sender, RoutedEventArgs e)
  {
    // Events raised during InitializeComponent arrive before model is assigned.
    if (model is null || refreshingModes) return;
    model.Mode = sender == UsbMode || sender == PairingUsbMode ? ConnectionMode.Usb : ConnectionMode.Wifi;
  }
  private void Add_Click(object sender, RoutedEventArgs e)
  { addingDevice = true; Refresh(); }
  private void LocalPlayback_Changed(object sender, RoutedEventArgs e)
  {
    if (model is null) return;
    model.Playback.Enabled = LocalPlayback.IsChecked == true;
    if (preview || controlled) return;
    // A failed save is logged only; the checkbox change still applies to the model.
    try { new SavedSettings(model.OutputId, model.AdapterAddress?.ToString(), model.Playback.Enabled).Save(); } catch (Exception ex) { log.Failure("settings_save_failed", ex); }
  }
  private void DoneAdding_Click(object sender, RoutedEventArgs e)
  { addingDevice = false; Refresh(); }
  private async void Share_Click(object sender, RoutedEventArgs e)
  {
    // A controlled window can only stop sharing; starting comes from the controller.
    if (controlled)
    {
      if (model.IsSharing) await model.StopAsync();
      return;
    }
    // Preview toggles between Stopped and Waiting, using the snapshot URI when set or else a
    // loopback URI with a new code.
    if (preview) { model.SetPreview(model.IsSharing ? SharingState.Stopped : SharingState.Waiting, previewUri ?? Wire.PairingUri(System.Net.IPAddress.Loopback, Wire.NewCode()), "Design preview"); return; }
    if (IsUsbGuided)
    {
      if (setupActing) return;
      setupActing = true; Refresh();
      try
      {
        // The requested action and sharing state are captured before USB state is rechecked, so
        // the result can be compared afterwards.
        var requested = UsbSetupFlow.For(model.UsbState, model.UsbDevices.Count).Action; var wasSharing = model.IsSharing; await model.CheckUsbSetupAsync();
        // Gives up if guided mode ended, the window is closing, or sharing started or stopped
        // during the check.
        if (!IsUsbGuided || updateLifetime.IsCancellationRequested || wasSharing != model.IsSharing) return;
        // Acts only if the action is unchanged, so a click made before a state change, for example
        // after support finished installing, does not trigger a different step.
        var action = UsbSetupFlow.For(model.UsbState, model.UsbDevices.Count).Action; if (action != requested) return;
        if (action == UsbSetupAction.Install)
        {
          var launch = AppleUsbSetup.OpenStore();
          setupMessage = launch == AppleStoreLaunch.Failed
              ? "Couldn't open Microsoft Store. Open it from Start and search for Apple Devices." : "Finish installing Apple Devices, then open it once. We'll check again automatically.";
          Refresh(); return;
        }
        // Repair opens a support URI; a message is set only when that fails to open.
        if (action == UsbSetupAction.Repair) { if (!AppleUsbSetup.TryOpen(AppleUsbSetup.RepairUri)) setupMessage = "Open support.apple.com and search for Apple Mobile Device Service."; Refresh(); return; }
        // Only Start falls through to the toggle below; every other guided action,
        // including None, ends here.
        if (action != UsbSetupAction.Start) return;
      }
      finally { setupActing = false; Refresh(); }
    }
    // Reached for non-guided clicks and for the guided Start action.
    await model.ToggleAsync();
  }
  private async void StopGuided_Click(object sender, RoutedEventArgs e) => await model.StopAsync();
  private void Manual_Click(object sender, RoutedEventArgs e)
  { ManualText.Visibility = ManualText.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; UpdateHeight(); }
  /// <summary>
  /// Example: pairing panel with an error and manual details gives 580 + 50 + 30 = 660; without the
  /// pairing panel the height is 500.
  /// </summary>
  private void UpdateHeight() => Height = PairingPanel.Visibility == Visibility.Visible ? 580 + (ErrorText.Visibility == Visibility.Visible ? 50 : 0) + (ManualText.Visibility == Visibility.Visible ? 30 : 0) + (UsbButton.Visibility == Visibility.Visible ? 30 : 0) + (DoneAddingButton.Visibility == Visibility.Visible ? 28 : 0) : 500;
  /// <summary>
  /// The modal USB window works on the same model, so its changes reach Refresh here.
  /// </summary>
  private void Usb_Click(object sender, RoutedEventArgs e) => new UsbWindow(model) { Owner = this }.ShowDialog();
  private async void Settings_Click(object sender, RoutedEventArgs e)
  {
    try
    {
      var settings = await SettingsWindow.CreateAsync(model.OutputId, model.AdapterAddress); settings.Owner = this;
      if (settings.ShowDialog() == true)
      {
        // Chosen output and adapter are saved with the current playback choice before any update
        // is installed; a save failure ends in the catch below.
        model.OutputId = settings.OutputId; model.AdapterAddress = settings.AdapterAddress; new SavedSettings(model.OutputId, model.AdapterAddress?.ToString(), model.Playback.Enabled).Save();
        if (settings.Update is not null) await InstallUpdateAsync(settings.Update);
      }
    }
    catch (Exception ex) { log.Failure("settings_failed", ex); MessageBox.Show(this, "Couldn't read your audio or network devices. Check that they are connected.", "Mobile Speaker", MessageBoxButton.OK, MessageBoxImage.Information); }
  }
  private async Task InstallUpdateAsync(AvailableRelease available)
  {
    // Updates are refused while sharing, while another update runs, or in preview.
    if (model.IsSharing || updating || preview) return;
    // The whole window is disabled so no share or settings action can start during the update.
    updating = true; IsEnabled = false;
    try
    {
      ErrorText.Text = "Downloading verified update..."; ErrorText.Visibility = Visibility.Visible;
      using var releases = ReleaseUpdater.CreateClient(); var stage = ReleaseUpdater.NewStage();
      // Cancellation from closing surfaces as OperationCanceledException, which returns without a
      // message.
      await releases.DownloadAsync(available, stage, updateLifetime.Token);
      // Sharing is checked again after the download, before the helper is launched.
      if (model.IsSharing) throw new InvalidOperationException("Sharing is active.");
      await ReleaseUpdater.LaunchHelperAsync(stage, updateLifetime.Token);
      // The timer and power subscription are removed first, as in ClosingAsync. mayClose is set
      // before Close so ClosingAsync does not dispose the model a second time.
      networkTimer.Stop(); SystemEvents.PowerModeChanged -= PowerChanged;
      await model.DisposeAsync(); mayClose = true; Close();
    }
    catch (OperationCanceledException) { return; }
    catch (Exception ex)
    {
      // Any other failure is logged and reported; the finally block re-enables the window and
      // redraws it.
      log.Failure("update_failed", ex);
      MessageBox.Show(this, "The update couldn't be installed. Your current version hasn't been replaced. Try again later.", "Mobile Speaker");
    }
    finally { updating = false; IsEnabled = true; Refresh(); }
  }

  private async void NetworkTick(object? sender, EventArgs e)
  {
    // A tick that arrives while the previous async check is still awaiting is skipped.
    if (networkChecking) return; networkChecking = true;
    // USB setup is rechecked only for a standalone window in USB mode that is not sharing; the
    // network check runs on every tick.
    try { if (!controlled && !model.IsSharing && model.Mode == ConnectionMode.Usb) await model.CheckUsbSetupAsync(); await model.CheckNetworkAsync(); }
    finally { networkChecking = false; }
  }
  private void PowerChanged(object sender, PowerModeChangedEventArgs e)
  {
    // Suspend and resume are handed to the window dispatcher, where the model's async work runs.
    if (e.Mode == PowerModes.Suspend) Dispatcher.InvokeAsync(async () => await model.SuspendAsync()); else if (e.Mode == PowerModes.Resume) Dispatcher.InvokeAsync(async () => await model.ResumeAsync());
  }

  private async void ClosingAsync(object? sender, System.ComponentModel.CancelEventArgs e)
  {
    // The second Close, issued after disposal, passes straight through.
    if (mayClose) return;
    // Cancels the first close and stops further ticks and power events, so nothing reaches the
    // model while it is disposed.
    updateLifetime.Cancel(); e.Cancel = true; IsEnabled = false; networkTimer.Stop(); SystemEvents.PowerModeChanged -= PowerChanged;
    await model.DisposeAsync();
    mayClose = true; Close();
  }

  [SuppressMessage("Microsoft.Reliability", "CA2007:Consider calling ConfigureAwait on the awaited task", Justification = "This is a visual-preview continuation on Dispatcher. Calling ConfigureAwait(false) would move the subsequent WPF Dispatcher.InvokeAsync, Dispatcher.UnhandledException, RenderTargetBitmap.Render and FileStream work off the dispatcher thread and violate WPF thread affinity. ConfigureAwait(true) captures the dispatcher context and is appropriate for this UI code.")]
  private async void RenderPreviews(object? sender, EventArgs e)
  {
    // Unsubscribed first so the snapshots are taken only once.
    ContentRendered -= RenderPreviews;
    var directory = Path.Combine(AppContext.BaseDirectory, "preview"); Directory.CreateDirectory(directory);
    // Adapters are listed off the UI thread; without a default adapter the loopback address is
    // used in the pairing URI.
    var code = Wire.NewCode(); var network = await Task.Run(NetworkAdapters.List); var address = NetworkAdapters.Default(network)?.Address ?? IPAddress.Loopback; previewUri = Wire.PairingUri(address, code);
    model.SetUsbPreview(UsbFallbackState.Waiting, [new UsbDevice(1, "iPhone")]);
    // Four window snapshots; the last is Connected with addingDevice set, showing the add-phone
    // view.
    foreach (var state in new[] { (SharingState.Stopped, "Stopped", false), (SharingState.Waiting, "Waiting", false), (SharingState.Connected, "Connected", false), (SharingState.Connected, "Add-iPhone", true) })
    {
      // Waiting on an empty Render-priority dispatcher call lets pending layout and rendering
      // finish before capture.
      model.SetPreview(state.Item1, Wire.PairingUri(address, code), $"{address}   {code}"); addingDevice = state.Item3; Refresh(); await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render); UpdateLayout();
      // Captures the content at 96 DPI, sized from its laid-out width and height.
      var content = (FrameworkElement)Content; var bitmap = new RenderTargetBitmap((int)content.ActualWidth, (int)content.ActualHeight, 96, 96, PixelFormats.Pbgra32); bitmap.Render(content);
      var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using var file = File.Create(Path.Combine(directory, state.Item2 + ".png")); encoder.Save(file);
    }
    addingDevice = false;
    // Guided USB screens are captured while stopped with no devices, for each setup state.
    foreach (var state in new[] { UsbFallbackState.Checking, UsbFallbackState.MissingSupport, UsbFallbackState.SupportNotReady, UsbFallbackState.Waiting })
    {
      // previewUri was assigned above, before any snapshot.
      model.SetPreview(SharingState.Stopped, previewUri!, "Design preview"); model.SetUsbPreview(state, Array.Empty<UsbDevice>()); Refresh(); await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render); UpdateLayout();
      var content = (FrameworkElement)Content; var bitmap = new RenderTargetBitmap((int)content.ActualWidth, (int)content.ActualHeight, 96, 96, PixelFormats.Pbgra32); bitmap.Render(content);
      var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using var file = File.Create(Path.Combine(directory, $"Guided-{state}.png")); encoder.Save(file);
    }
    model.SetPreview(SharingState.Waiting, Wire.PairingUri(address, code), $"{address}   {code}");
    // Each USB dialog state is captured in a non-modal UsbWindow, with two devices only for
    // ChooseDevice, then the window is closed.
    foreach (var state in new[] { UsbFallbackState.Checking, UsbFallbackState.MissingSupport, UsbFallbackState.SupportNotReady, UsbFallbackState.Waiting, UsbFallbackState.ChooseDevice }) { model.SetUsbPreview(state, state == UsbFallbackState.ChooseDevice ? new[] { new UsbDevice(1, "iPhone"), new UsbDevice(2, "Second iPhone") } : Array.Empty<UsbDevice>()); var window = new UsbWindow(model) { Owner = this }; window.Show(); await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render); window.UpdateLayout(); var dialogContent = (FrameworkElement)window.Content; var dialogBitmap = new RenderTargetBitmap((int)dialogContent.ActualWidth, (int)dialogContent.ActualHeight, 96, 96, PixelFormats.Pbgra32); dialogBitmap.Render(dialogContent); var dialogEncoder = new PngBitmapEncoder(); dialogEncoder.Frames.Add(BitmapFrame.Create(dialogBitmap)); using var dialogFile = File.Create(Path.Combine(directory, $"Usb-{state}.png")); dialogEncoder.Save(dialogFile); window.Close(); }
    // The settings window is created with no stored output or adapter and captured the same way.
    var settings = await SettingsWindow.CreateAsync(null, null); settings.Owner = this; settings.Show(); await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render); settings.UpdateLayout();
    var panel = (FrameworkElement)settings.Content; var settingsBitmap = new RenderTargetBitmap((int)panel.ActualWidth, (int)panel.ActualHeight, 96, 96, PixelFormats.Pbgra32); settingsBitmap.Render(panel);
    var settingsEncoder = new PngBitmapEncoder(); settingsEncoder.Frames.Add(BitmapFrame.Create(settingsBitmap)); using var settingsFile = File.Create(Path.Combine(directory, "Settings.png")); settingsEncoder.Save(settingsFile);
    settings.Close();
  }
}
