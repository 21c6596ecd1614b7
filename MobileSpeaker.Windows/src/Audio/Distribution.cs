using System.Globalization;

namespace MobileSpeaker.Windows.Audio;

/// <summary>
/// Running count, minimum, mean and maximum of a timing in milliseconds, for the capture log lines.
/// </summary>
internal sealed class Distribution
{
    private long count;
    private double sum, minimum = double.MaxValue, maximum = double.MinValue;

    public void Add(double milliseconds)
    {
        count++;
        sum += milliseconds;
        minimum = Math.Min(minimum, milliseconds);
        maximum = Math.Max(maximum, milliseconds);
    }

    public string Summary() => count == 0 ? "count=0" : string.Create(CultureInfo.InvariantCulture,
        $"count={count} min={minimum:F3} mean={sum / count:F3} max={maximum:F3}");
}
