/*
 * Updates the app through a helper process. The running app copies its own executable into a fresh
 * stage folder as UpdateHelper.exe and starts it with the target path, its own process id and
 * start time, and a nonce. It then polls a named event that the helper sets once the staged
 * manifest, signature and new.exe have been verified. The helper then waits for the original
 * process to exit and passes the replacement to AtomicUpdate.ReplaceAsync. Its callback starts the
 * new executable and waits for ConfirmStartup, running in that new instance, to set a second named
 * event.
 */
using System.Diagnostics;
using System.IO;
using MobileSpeaker.Core.Networking;
using MobileSpeaker.Core.Protocol;
using MobileSpeaker.Windows;
namespace MobileSpeaker.App;
internal static class ReleaseUpdater
{
    /// <summary>
    /// The client carries the embedded public key; callers dispose it.
    /// </summary>
    public static GitHubReleases CreateClient()
        => new(PublicKey, source: UpdateSource.Website);
    public static Version Current => typeof(App).Assembly.GetName().Version!;
    /// <summary>
    /// Re-reads the embedded PEM on every access; if the resource were missing, the null stream
    /// would make the StreamReader constructor throw.
    /// </summary>
    public static string PublicKey
    {
        get
        {
            using Stream key = typeof(App).Assembly.GetManifestResourceStream(
                "MobileSpeaker.ReleasePublicKey.pem")!;
            using StreamReader reader = new(key);
            return reader.ReadToEnd();
        }
    }
    /// <summary>
    /// Each call gives a different folder, named by 32 hex digits; the folder is not created here.
    /// </summary>
    public static string NewStage() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MobileSpeaker",
        "Updates",
        Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The stage must already hold manifest.json, signature.bin and new.exe, because the helper
    /// reads them from its own directory, which is this stage.
    /// </summary>
    public static async Task LaunchHelperAsync(string stage, CancellationToken token)
    {
        string executable = Environment.ProcessPath!;
        // The same file name is required again by ApplyAsync for its target.
        if (!Path.GetFileName(executable).Equals("MobileSpeaker.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Use the standalone release to update.");
        string helper = Path.Combine(stage, "UpdateHelper.exe");
        // The helper is a copy of this executable, so the original can be replaced while the copy
        // runs; File.Copy throws if the name exists, which a fresh stage avoids.
        File.Copy(executable, helper);
        // The nonce makes the event name unique to this launch; ApplyAsync rejects anything that
        // is not a 32-hex-digit GUID.
        var nonce = Guid.NewGuid().ToString("N");
        using EventWaitHandle started = new(false, EventResetMode.ManualReset,
            @"Local\MobileSpeaker.Helper." + nonce);
        using Process parent = Process.GetCurrentProcess();
        var info = new ProcessStartInfo(helper)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = stage
        };
        // The order must match ApplyAsync: args[1] target, args[2] process id, args[3] UTC start
        // ticks, args[4] nonce. The start time lets the helper detect a reused process id.
        foreach (string argument in new[]
        {
            "--apply-update", executable, parent.Id.ToString(),
            parent.StartTime.ToUniversalTime().Ticks.ToString(), nonce
        }) info.ArgumentList.Add(argument);
        using Process child = Process.Start(info) ?? throw new IOException("Update helper did not start.");
        try
        {
            // TickCount64 is monotonic, so clock changes do not shift the 15-second limit.
            long deadline = Environment.TickCount64 + 15_000;
            while (Environment.TickCount64 < deadline)
            {
                token.ThrowIfCancellationRequested();
                // A non-blocking check; once signalled, the helper waits up to 30 seconds for this
                // process to exit.
                if (started.WaitOne(0)) return;
                // An exit before the signal means ApplyAsync failed its checks.
                if (child.HasExited)
                    throw new IOException("Update verification failed.");
                await Task.Delay(50, token);
            }
            throw new IOException("Update helper could not verify the replacement.");
        }
        catch (Exception)
        {
            // Timeout, cancellation and failure all end the helper so it cannot go on to replace
            // the app; the wait ignores the token because the token may already be cancelled.
            if (!child.HasExited)
            {
                child.Kill();
                await child.WaitForExitAsync(CancellationToken.None);
            }
            throw;
        }
    }

    /// <summary>
    /// Returns 0 on success, 1 if it failed while the parent still ran, and 2 if it failed after
    /// the parent exited; it does not throw.
    /// </summary>
    public static async Task<int> ApplyAsync(string[] args)
    {
        string? target = null;
        bool parentExited = false;
        try
        {
            // args[0] is the flag and is not checked here.
            if (args.Length != 5 || !Guid.TryParseExact(args[4], "N", out _))
                throw new InvalidDataException();
            target = Path.GetFullPath(args[1]);
            string stage = AppContext.BaseDirectory;
            if (!Path.GetFileName(target).Equals("MobileSpeaker.exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException();
            using (Process parent = Process.GetProcessById(int.Parse(args[2])))
            {
                // A matching start time and module path show that the process id still names the
                // app that launched this helper.
                if (parent.StartTime.ToUniversalTime().Ticks != long.Parse(args[3])
                    || !string.Equals(parent.MainModule?.FileName, target, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Parent changed.");
                byte[] manifest = await File.ReadAllBytesAsync(Path.Combine(stage, "manifest.json"));
                byte[] signature = await File.ReadAllBytesAsync(Path.Combine(stage, "signature.bin"));
                SignedRelease release = SignedRelease.Verify(manifest, signature, PublicKey);
                // Current is the helper's own version, which is the running app's version because
                // the helper is a copy of it.
                if (!release.IsNewerThan(Current)) throw new InvalidDataException("Update is not newer.");
                string payload = Path.Combine(stage, "new.exe");
                // This stream stays open through the replacement, so other processes can only read
                // new.exe between verification and replacement.
                await using FileStream verified = new(payload, FileMode.Open, FileAccess.Read, FileShare.Read);
                await release.VerifyFileAsync(verified);
                // OpenExisting throws if the launching process has already closed the event, which
                // ends the update with 1.
                using (EventWaitHandle helperReady = EventWaitHandle.OpenExisting(@"Local\MobileSpeaker.Helper." + args[4]))
                    helperReady.Set();
                // After 30 seconds a TimeoutException is thrown; parentExited is still false at
                // that point, so the result is 1.
                await parent.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
                parentExited = true;
                await AtomicUpdate.ReplaceAsync(payload, target, async () =>
                {
                    // A separate nonce and name prefix keep this startup event apart from the
                    // helper event.
                    string startup = Guid.NewGuid().ToString("N");
                    using EventWaitHandle started = new(false, EventResetMode.ManualReset,
                        @"Local\MobileSpeaker.Started." + startup);
                    var info = new ProcessStartInfo(target)
                    {
                        UseShellExecute = false,
                        WorkingDirectory = Path.GetDirectoryName(target)!
                    };
                    info.ArgumentList.Add("--update-ready");
                    info.ArgumentList.Add(startup);
                    using Process child = Process.Start(info) ?? throw new IOException("Updated application did not start.");
                    // The blocking wait runs on the thread pool; the callback returns true only if
                    // ConfirmStartup signals within 20 seconds.
                    bool confirmed = await Task.Run(() => started.WaitOne(TimeSpan.FromSeconds(20)));
                    if (confirmed) return true;
                    // An instance that never confirmed is killed before false is returned.
                    if (!child.HasExited)
                    {
                        child.Kill();
                        await child.WaitForExitAsync();
                    }
                    return false;
                });
                return 0;
            }
        }
        catch
        {
            return parentExited ? 2 : 1;
        }
    }

    /// <summary>
    /// Runs in the updated instance; a malformed nonce or an event that no longer exists is
    /// ignored.
    /// </summary>
    public static void ConfirmStartup(string nonce)
    {
        if (!Guid.TryParseExact(nonce, "N", out _)) return;
        try
        {
            using EventWaitHandle ready = EventWaitHandle.OpenExisting(@"Local\MobileSpeaker.Started." + nonce);
            ready.Set();
        }
        catch (WaitHandleCannotBeOpenedException)
        {
        }
    }

}
