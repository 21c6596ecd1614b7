/*
 * Asynchronous operations a controller can call: list outputs, read status, start with settings,
 * and stop.
 */
namespace MobileSpeaker.Core.Automation;

public interface IHeliosControlTarget
{
    Task<object> OutputsAsync(CancellationToken cancellationToken);
    Task<HeliosStatus> StatusAsync(CancellationToken cancellationToken);
    Task StartAsync(HeliosStart settings, CancellationToken cancellationToken);
    Task StopAsync();
}
