/*
 * Settings dialog: CreateAsync loads audio outputs and network adapters off the UI thread and
 * preselects the saved choices, and after DialogResult is true the caller reads OutputId,
 * AdapterAddress and Update. The update button works in two steps: the first click checks for a
 * release, and once one is found the next click stores it in Update and closes the dialog. The
 * firewall button relaunches the app elevated with --configure-firewall and does not wait for the
 * result.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Windows;
using MobileSpeaker.Core.Networking;
using MobileSpeaker.Windows.Audio;
using MobileSpeaker.Windows.Networking;
namespace MobileSpeaker.App;
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Holds the result of the last check; when it is non-null, the next click installs instead of
    /// checking.
    /// </summary>
    AvailableRelease? available;
    public string? OutputId => (Outputs.SelectedItem as OutputDevice)?.Id;
    /// <summary>
    /// The "Automatic" entry is a string, so selecting it gives null.
    /// </summary>
    public IPAddress? AdapterAddress => (Networks.SelectedItem as NetworkAdapter)?.Address;
    public AvailableRelease? Update { get; private set; }
    readonly CancellationTokenSource lifetime = new();
    SettingsWindow()
    {
        InitializeComponent();
        UpdateStatus.Text = "Version " + ReleaseUpdater.Current.ToString(3);
        // Closing the window cancels a check that is still running.
        Closed += (_, _) => lifetime.Cancel();
    }
    async void Update_Click(object sender, RoutedEventArgs e)
    {
        if (available is not null)
        {
            Update = available;
            DialogResult = true;
            return;
        }
        UpdateButton.IsEnabled = false;
        UpdateStatus.Text = "Checking...";
        try
        {
            using GitHubReleases releases = ReleaseUpdater.CreateClient();
            // If the window closes mid-check, the cancellation is swallowed so no status is
            // written.
            available = await releases.CheckAsync(ReleaseUpdater.Current, lifetime.Token);
            UpdateStatus.Text = available is null ? "You're up to date." : "Update available: " + available.Release.Version;
            UpdateButton.Content = available is null ? "Check again" : "Install update";
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // On other errors, available keeps its previous value, so the next click checks again.
            UpdateStatus.Text = "Couldn't verify an update. Try again later.";
        }
        finally
        {
            UpdateButton.IsEnabled = true;
        }
    }
    public static async Task<SettingsWindow> CreateAsync(string? output,
        IPAddress? adapter)
    {
        IReadOnlyList<OutputDevice> devices = await Task.Run(AudioDevices.List);
        IReadOnlyList<NetworkAdapter> adapters = await Task.Run(NetworkAdapters.List);
        SettingsWindow window = new();
        window.Outputs.ItemsSource = devices;
        // Falls back to the first device when the saved id is absent or null.
        window.Outputs.SelectedItem = devices.FirstOrDefault(d => d.Id == output) ?? devices[0];
        var choices = new List<object> { "Automatic" };
        choices.AddRange(adapters);
        window.Networks.ItemsSource = choices;
        // A null or unknown address matches no adapter, so "Automatic" is selected.
        window.Networks.SelectedItem = adapters.FirstOrDefault(n => n.Address.Equals(adapter))
            ?? choices[0];
        return window;
    }
    void Done_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    async void AllowConnection_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Adapters are listed again here; with "Automatic" selected, NetworkAdapters.Default
            // chooses from this fresh list.
            IReadOnlyList<NetworkAdapter> adapters = await Task.Run(NetworkAdapters.List);
            NetworkAdapter? adapter = Networks.SelectedItem as NetworkAdapter
                ?? NetworkAdapters.Default(adapters);
            if (adapter is null)
            {
                MessageBox.Show(this, "Connect to Wi-Fi or Ethernet first.", "Mobile Speaker");
                return;
            }
            // The profile label is shown to the user and passed to the elevated instance.
            string network = adapter.Private ? "Private" : "Public";
            if (MessageBox.Show(this,
                $"Allow Mobile Speaker through Windows Firewall on this {network} connection?\n\nThis adds two incoming rules limited to this app, this connection and your local network. Windows will ask for administrator permission.",
                "Allow connection",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // The runas verb needs UseShellExecute; declining the elevation prompt throws
            // Win32Exception, which leads to the "No changes" message.
            var startInfo = new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            startInfo.ArgumentList.Add("--configure-firewall");
            startInfo.ArgumentList.Add(adapter.Address.ToString());
            startInfo.ArgumentList.Add(network);
            using Process? _ = Process.Start(startInfo);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(this, "No changes were made. You can try again when you're ready.", "Mobile Speaker");
        }
        catch (Exception)
        {
            MessageBox.Show(this, "Couldn't prepare the connection. Check your network and try again.", "Mobile Speaker");
        }
    }
}
