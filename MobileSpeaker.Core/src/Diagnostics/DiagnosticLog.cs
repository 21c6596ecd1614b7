/*
 * Writes diagnostic lines to a per-process log file through a bounded queue that one background
 * task drains. Event and Failure only enqueue, so callers never wait on disk, and once 256 lines
 * are waiting the oldest is dropped. DisposeAsync closes the queue and waits for the pump to write
 * what remains and close the file. NullLog accepts the same calls and discards them.
 */
using System.Threading.Channels;

namespace MobileSpeaker.Core.Diagnostics;
public sealed class NullLog : IDiagnosticLog { public void Event(string name, string details = "") { } public void Failure(string operation, Exception exception) { } }
public sealed class DiagnosticLog : IDiagnosticLog, IAsyncDisposable
{
    public string Path { get; }
    private readonly Channel<string> lines = Channel.CreateBounded<string>(new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    private readonly Task pump;

    public DiagnosticLog(string? directory = null)
    {
        directory ??= global::System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MobileSpeaker", "Logs");
        Directory.CreateDirectory(directory);
        Path = global::System.IO.Path.Combine(directory, $"diagnostic-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
        // Runs before the new file exists, so the nine most recent earlier logs survive; files
        // that cannot be deleted are left in place.
        foreach (var old in new DirectoryInfo(directory).GetFiles("diagnostic-*.log").OrderByDescending(f => f.LastWriteTimeUtc).Skip(9))
        {
            try { old.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        pump = Task.Run(async () =>
        {
            try
            {
                await using var file = new StreamWriter(Path, append: false);
                // Flushing after every line puts each entry on disk without waiting for disposal.
                await foreach (var line in lines.Reader.ReadAllAsync()) { await file.WriteLineAsync(line).ConfigureAwait(false); await file.FlushAsync().ConfigureAwait(false); }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        });
    }

    public void Event(string name, string details = "") => lines.Writer.TryWrite($"{DateTime.UtcNow:O} {name} {details}");
    public void Failure(string operation, Exception e) => Event(operation, $"{e.GetType().Name} hr=0x{e.HResult:X8} {e.StackTrace}");
    /// <summary>
    /// Completing the writer lets ReadAllAsync drain queued lines and end, which finishes the pump.
    /// </summary>
    public async ValueTask DisposeAsync() { lines.Writer.TryComplete(); await pump.ConfigureAwait(false); }
}
