using System.Runtime.InteropServices;

namespace MobileSpeaker.Windows.Audio;

/// <summary>
/// Puts the calling thread in the MMCSS "Pro Audio" task for this object's lifetime. Best effort:
/// without the service the thread keeps its normal priority.
/// </summary>
internal sealed class AudioThreadPriority : IDisposable
{
    private nint handle;

    public AudioThreadPriority()
    {
        try { uint task = 0; handle = AvSetMmThreadCharacteristics("Pro Audio", ref task); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
    }

    public void Dispose()
    {
        if (handle != 0) AvRevertMmThreadCharacteristics(handle);
        handle = 0;
    }

    [DllImport("avrt.dll", CharSet = CharSet.Unicode)]
    private static extern nint AvSetMmThreadCharacteristics(string task, ref uint taskIndex);

    [DllImport("avrt.dll")]
    private static extern bool AvRevertMmThreadCharacteristics(nint handle);
}
