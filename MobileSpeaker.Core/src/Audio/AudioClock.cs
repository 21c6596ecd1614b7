using System.Diagnostics;

namespace MobileSpeaker.Core.Audio;

/// <summary>
/// 100 ns ticks on the performance counter, the clock WASAPI stamps capture packets with, so a
/// packet's qpc value and Now can be subtracted directly.
/// </summary>
public static class AudioClock
{
    public static long Now
    {
        get
        {
            // Split into whole seconds and remainder so a high counter frequency cannot overflow.
            long counter = Stopwatch.GetTimestamp(), frequency = Stopwatch.Frequency;
            return counter / frequency * TimeSpan.TicksPerSecond + counter % frequency * TimeSpan.TicksPerSecond / frequency;
        }
    }
    /// <summary>
    /// Rounds down, also for negative spans, so an instant maps to the 48 kHz frame that holds it.
    /// </summary>
    public static long TicksToFrames(long ticks) => (long)Math.Floor(ticks * 6 / 1250.0);
}
