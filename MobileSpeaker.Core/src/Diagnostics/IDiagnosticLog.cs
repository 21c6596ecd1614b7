/*
 * Receives named diagnostic events and failures tied to an operation name.
 */
namespace MobileSpeaker.Core.Diagnostics;

public interface IDiagnosticLog
{
    void Event(string name, string details = "");
    void Failure(string operation, Exception exception);
}
