/*
 * Shows USB setup guidance driven by a shared view model and closes itself once sharing stops or
 * more connections exist than when it opened. The constructor records the starting connection
 * count, subscribes to the model's property changes and renders once. Each change either closes
 * the window or rebuilds every text and visibility from the current USB state, device list and
 * last store launch result. The install button rechecks support before opening the store and keeps
 * the launch outcome for later renders.
 */
using System.Windows;
using MobileSpeaker.Windows.Usb;

namespace MobileSpeaker.App;

public partial class UsbWindow
{
    private readonly MainViewModel model;
    private AppleStoreLaunch? storeLaunch;
    /// <summary>
    /// Baseline for closing: opened with 1 connection, the window closes once the count reaches 2.
    /// </summary>
    private readonly int initialConnections;

    public UsbWindow(MainViewModel model)
    {
        InitializeComponent();
        this.model = model;
        initialConnections = model.ConnectedCount;
        model.PropertyChanged += Changed;
        // Without unsubscribing, the model would keep calling Changed on a closed window.
        Closed += (_, _) => model.PropertyChanged -= Changed;
        Refresh();
    }

    private void Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // This runs on any model property change, not only the connection count.
        if (!model.IsSharing || model.ConnectedCount > initialConnections) Close();
        else Refresh();
    }

    private void Refresh()
    {
        var missing = model.UsbState == UsbFallbackState.MissingSupport;
        // Repair mode covers both missing support and support that is present but not responding.
        var repair = missing || model.UsbState == UsbFallbackState.SupportNotReady;
        Heading.Text = repair
            ? "Set up USB"
            : model.UsbDevices.Count == 0 ? "Connect your cable" : "Finish on your iPhone";
        Status.Text = model.UsbState == UsbFallbackState.Checking
            ? "Checking Apple USB support..."
            : repair
                ? missing
                    ? "Apple USB support isn't available yet."
                    : "Apple USB support isn't responding yet."
                : "Apple USB support is ready.";
        Instruction.Text = repair
            ? missing
                ? "Get Apple Devices from Microsoft Store, then open it once. Connect and unlock your iPhone. Tap Trust if asked."
                : "Start or restart Apple Mobile Device Service, then return here. Open setup help for the steps. We'll check again automatically."
            : model.UsbDevices.Count == 0
                ? "Connect your iPhone with a data cable, unlock it and tap Trust if asked. Choose USB in Mobile Speaker on your iPhone, then scan the computer's QR code."
                : "Choose USB in Mobile Speaker on each iPhone and scan the computer's QR code once. The connections will continue automatically.";
        InstallButton.Visibility = missing ? Visibility.Visible : Visibility.Collapsed;
        // After any store launch attempt the label becomes "Open Microsoft Store"; it only shows
        // while support is missing.
        InstallLabel.Text = storeLaunch is null && missing ? "Get Apple Devices" : "Open Microsoft Store";
        InstallHint.Visibility = missing ? Visibility.Visible : Visibility.Collapsed;
        // A null launch result (no attempt yet) falls to the default hint.
        InstallHint.Text = storeLaunch switch
        {
            AppleStoreLaunch.Store =>
                "Select Get or Install in Microsoft Store, then open Apple Devices once. Checking automatically for USB support...",
            AppleStoreLaunch.Browser =>
                "Finish installing from Apple's Microsoft Store page, then open Apple Devices once. Checking automatically for USB support...",
            AppleStoreLaunch.Failed =>
                "Couldn't open Microsoft Store. Open it from Start and search for Apple Devices. An internet connection and permission to install apps are required.",
            _ => "Opens Apple's Microsoft Store listing. An internet connection and permission to install apps are required. This window will update automatically.",
        };
        // Shown when the service is not ready, or when support is missing and the store could not
        // be opened.
        RepairButton.Visibility = repair
            && (model.UsbState == UsbFallbackState.SupportNotReady
                || storeLaunch == AppleStoreLaunch.Failed)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // Disabled during the async check to stop repeat clicks; the finally block re-enables it
        // even if the check throws.
        InstallButton.IsEnabled = false;
        try
        {
            await model.CheckUsbSetupAsync();
            // The store only opens if the fresh check still reports missing support.
            if (model.UsbState == UsbFallbackState.MissingSupport)
                storeLaunch = AppleUsbSetup.OpenStore();
            Refresh();
        }
        finally
        {
            InstallButton.IsEnabled = true;
        }
    }

    private void Repair_Click(object sender, RoutedEventArgs e)
    {
        // When the help page can't be opened, the user is told where to look instead.
        if (!AppleUsbSetup.TryOpen(AppleUsbSetup.RepairUri))
            MessageBox.Show(this,
                "Open support.apple.com and search for Apple Mobile Device Service.",
                "Mobile Speaker");
    }

    private void Back_Click(object sender, RoutedEventArgs e) => Close();
}
