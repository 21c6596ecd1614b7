/*
 * Routes process startup by command-line flag: each maintenance or test flag runs one job on the
 * dispatcher and ends the process with that job's exit code, while an unrecognized or absent flag
 * opens the main window. Flags are checked in order and the first match returns, so later branches
 * never run for it. Only the normal and lifecycle-check paths create the diagnostic log and
 * subscribe to theme changes, and OnExit undoes both. UpdateTheme sets the shared brush resources
 * at start and again on each Windows preference change.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Net;
using Microsoft.Win32;
using MobileSpeaker.Core.Diagnostics;
using MobileSpeaker.Core.Networking;
using MobileSpeaker.Windows.Networking;
using MobileSpeaker.Windows.Audio;

namespace MobileSpeaker.App;

public partial class App : Application
{
    /// <summary>
    /// Stays null in every flag mode before the normal path, which is why OnExit and the failure
    /// handler use null-conditional calls.
    /// </summary>
    DiagnosticLog? log;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The or-pattern binds tighter than &&, so this matches exactly one argument that is
        // either control flag.
        if (e.Args.Length == 1 && e.Args[0] is "--helios-control" or "--helios-control-test")
        {
            // Closing the window must not end the process before the host is disposed; closing it
            // cancels the host instead, and Shutdown is called explicitly afterwards.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            UpdateTheme();
            Dispatcher.InvokeAsync(async () =>
            {
                var host = new HeliosControlHost(Dispatcher, e.Args[0] == "--helios-control-test");
                MainWindow? window = null;
                if (e.Args[0] == "--helios-control")
                {
                    window = new MainWindow(new NullLog(), false, host.Model);
                    window.Closed += (_, _) => host.Cancel();
                    window.Show();
                }
                var code = 0;
                // Any exception from the run becomes exit code 1, but disposal and window closing
                // still happen before shutdown.
                try { await host.RunAsync(); }
                catch { code = 1; }
                await host.DisposeAsync();
                window?.Close();
                Shutdown(code);
            });
            return;
        }
        if (e.Args.FirstOrDefault() == "--mute-guard")
        {
            // MuteGuard.Run executes on the thread pool so the dispatcher stays free, and its
            // return value becomes the process exit code.
            Dispatcher.InvokeAsync(async () => Shutdown(await Task.Run(() => MuteGuard.Run(e.Args))));
            return;
        }
        if (e.Args.FirstOrDefault() == "--mute-check")
        {
            Dispatcher.InvokeAsync(async () =>
            {
                try { Shutdown(await Task.Run(LocalMuteDiagnostics.RunAsync)); }
                catch { Shutdown(1); }
            });
            return;
        }
        if (e.Args.FirstOrDefault() is "--mute-crash-owner" or "--mute-stall-owner")
        {
            Dispatcher.InvokeAsync(async () =>
            {
                try { Shutdown(await Task.Run(() =>
                    LocalMuteDiagnostics.RunOwner(e.Args[0] == "--mute-stall-owner"))); }
                catch { Shutdown(1); }
            });
            return;
        }
        if (e.Args.Length == 2 && e.Args[0] == "--update-smoke")
        {
            Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    await ReleaseUpdater.LaunchHelperAsync(e.Args[1], CancellationToken.None);
                    Shutdown(0);
                }
                catch
                {
                    Shutdown(1);
                }
            });
            return;
        }
        if (e.Args.FirstOrDefault() == "--apply-update")
        {
            Dispatcher.InvokeAsync(async () =>
            {
                var result = await ReleaseUpdater.ApplyAsync(e.Args);
                // Only result 2 shows the message; every result, including 2, is passed through
                // unchanged as the exit code.
                if (result == 2)
                    MessageBox.Show(
                        "The update couldn't finish. Reopen Mobile Speaker. A previous copy may also be available alongside it.",
                        "Mobile Speaker");
                Shutdown(result);
            });
            return;
        }
        if (e.Args.FirstOrDefault() == "--configure-firewall")
        {
            try
            {
                // Requires exactly three arguments: the flag, a parseable IP address and a scope
                // of Private or Public; any mismatch throws into the same catch that shows the
                // failure message.
                if (e.Args.Length != 3 || !IPAddress.TryParse(e.Args[1], out var address) || e.Args[2] is not ("Private" or "Public"))
                    throw new ArgumentException();
                FirewallSetup.Apply(Environment.ProcessPath!, address, e.Args[2] == "Public");
                MessageBox.Show("Connection allowed. Try sharing again.", "Mobile Speaker", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception)
            {
                MessageBox.Show(
                    "Couldn't allow the connection. Check your network and administrator permission, then try again.",
                    "Mobile Speaker",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            // Exit code 0 on both success and failure, since the outcome is reported only through
            // the message box.
            Shutdown();
            return;
        }

        UpdateTheme();
        SystemEvents.UserPreferenceChanged += ThemeChanged;
        log = new DiagnosticLog();
        log.Event("app_started", $"version={ReleaseUpdater.Current.ToString(3)} protocol=1");
        if (e.Args.Contains("--lifecycle-check"))
        {
            Dispatcher.InvokeAsync(RunLifecycleCheckAsync);
            return;
        }
        var win = new MainWindow(log, e.Args.Contains("--preview"));
        // The list pattern matches only when there are exactly two arguments, for example
        // "--update-ready abc" binds nonce to "abc"; startup is confirmed only after the window
        // has loaded.
        if (e.Args is [var flag, var nonce] && flag == "--update-ready")
        {
            win.Loaded += (_, _) => ReleaseUpdater.ConfirmStartup(nonce);
        }
        win.Show();
    }

    /// <summary>
    /// Exits 1 on any exception and 0 otherwise; the model is disposed by the await using before
    /// Shutdown runs.
    /// </summary>
    async void RunLifecycleCheckAsync()
    {
        var result = 0;
        try
        {
            await using var model = new MainViewModel(log!, false, false, false);
            await model.ToggleAsync();
            var pairing = model.ManualDetails;
            if (!model.IsSharing || model.Qr is null || string.IsNullOrEmpty(pairing)) throw new InvalidOperationException("USB start failed.");
            // Each of the 20 suspend, resume and network-check cycles must keep sharing on, keep
            // the same pairing text and return to Waiting.
            for (var i = 0; i < 20; i++)
            {
                await model.SuspendAsync();
                await model.ResumeAsync();
                await model.CheckNetworkAsync();
                if (!model.IsSharing || model.ManualDetails != pairing || model.State != SharingState.Waiting)
                    throw new InvalidOperationException("Resume lost sharing intent or pairing.");
            }
            await model.SuspendAsync();
            // Resume is started alongside Stop, and the checks that follow require Stop to win: no
            // sharing, no QR and empty pairing details, even after a further resume.
            await Task.WhenAll(model.ResumeAsync(), model.StopAsync());
            await model.ResumeAsync();
            await model.CheckNetworkAsync();
            if (model.IsSharing || model.Qr is not null || model.ManualDetails.Length != 0)
                throw new InvalidOperationException("Stop did not cancel reconnect.");
            log!.Event("lifecycle_check_passed", "resume_cycles=20 stop_race=true no_phone_contacted=true");
        }
        catch (Exception ex)
        {
            result = 1;
            log?.Failure("lifecycle_check_failed", ex);
        }
        Shutdown(result);
    }

    /// <summary>
    /// SystemEvents can raise this event on another thread, so the update is marshalled onto the
    /// dispatcher that owns Resources.
    /// </summary>
    void ThemeChanged(object sender, UserPreferenceChangedEventArgs e) => Dispatcher.InvokeAsync(UpdateTheme);

    void UpdateTheme()
    {
        using var personalize = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
        // Dark only when the value exists as an int equal to 0; a missing key or value falls back
        // to the light palette.
        var dark = personalize?.GetValue("AppsUseLightTheme") is int value && value == 0;
        Resources["PageBrush"] = Brush(dark ? "#202124" : "#FAFAFC");
        Resources["TextBrush"] = Brush(dark ? "#F3F3F5" : "#202126");
        Resources["QuietBrush"] = Brush(dark ? "#B7BBC4" : "#60636D");
        Resources["LineBrush"] = Brush(dark ? "#51545D" : "#D8DAE0");
        Resources["PrimaryBrush"] = Brush(dark ? "#357BCD" : "#1764C0");
    }

    static SolidColorBrush Brush(string color) => new(
        (Color)ColorConverter.ConvertFromString(color));

    protected override void OnExit(ExitEventArgs e)
    {
        SystemEvents.UserPreferenceChanged -= ThemeChanged;
        // Blocks until the log's asynchronous disposal finishes, because the process ends once
        // OnExit returns.
        log?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        base.OnExit(e);
    }
}
