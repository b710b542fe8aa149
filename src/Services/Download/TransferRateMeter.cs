/*
 * Converts successive byte counts from one transfer into a speed and a remaining time. Each report
 * is timestamped through the injected TimeProvider and stored in a short sliding list of (time,
 * bytes) samples. The speed is the byte difference between the oldest and newest samples divided
 * by the time between them. The remaining time is the outstanding bytes divided by that speed, and
 * either value stays null while warming up or when out of range.
 */
namespace GaltaNix.Client.Services.Download;

/// <summary>
/// Turns the downloader's byte counts into an averaged speed and a remaining time. One
/// meter serves one transfer, so a measurement never leaks from one download into the next.
/// </summary>
public sealed class TransferRateMeter(TimeProvider time)
{
    /// <summary>
    /// How much history the speed comes from. Older samples are dropped, so the speed
    /// follows the recent transfer rather than the whole one.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Shorter than this between the oldest and the latest sample and there is no rate yet.
    /// </summary>
    public static readonly TimeSpan RateWarmUp = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// How long after the first report the remaining time is first estimated.
    /// </summary>
    public static readonly TimeSpan RemainingWarmUp = TimeSpan.FromSeconds(3);

    /// <summary>A remaining time above this is reported as no estimate.</summary>
    public static readonly TimeSpan MaxRemaining = TimeSpan.FromHours(100);

    private readonly TimeProvider _time = time ?? throw new ArgumentNullException(nameof(time));

    // Timestamp plus the total counted at that point.
    private readonly List<(long When, long Done)> _samples = [];
    /// <summary>
    /// Measure holds this lock, so concurrent reports cannot interleave updates to the sample list
    /// and the start time.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// The timestamp of the first report, set once and used only for the remaining-time warm-up.
    /// </summary>
    private long? _start;

    public TransferStatus Measure(ByteProgress progress)
    {
        lock (_lock)
        {
            var now = _time.GetTimestamp();
            _start ??= now;
            Record(now, progress.Done);

            var rate = Rate();
            return new TransferStatus(progress.Done, progress.Total, rate, Remaining(now, rate, progress));
        }
    }

    /// <summary>A count that goes backwards is ignored rather than turned into a negative rate.</summary>
    private void Record(long now, long done)
    {
        // An equal count is still recorded, so a stalled transfer lowers the rate toward zero.
        if (_samples.Count > 0 && done < _samples[^1].Done)
        {
            return;
        }
        _samples.Add((now, done));
        // Keep one sample older than the window, so the rate always spans the whole window
        // the moment one exists.
        while (_samples.Count > 2 && _time.GetElapsedTime(_samples[1].When, now) >= Window)
        {
            // With samples at 0 to 7 seconds and now at 7, the samples at 0 and 1 are dropped. The
            // oldest left is at 2, giving a span of exactly 5 seconds.
            _samples.RemoveAt(0);
        }
    }

    private double? Rate()
    {
        // The list is never empty here, because Record always adds the first sample.
        var (first, firstDone) = _samples[0];
        var (latest, latestDone) = _samples[^1];
        var span = _time.GetElapsedTime(first, latest);
        // With a single sample the span is zero, so the first report yields no rate
        // instead of an infinite one.
        if (span < RateWarmUp)
        {
            return null;
        }
        // For example, samples of 1,000,000 and 6,000,000 bytes taken 5 seconds apart give
        // 1,000,000 bytes per second.
        return (latestDone - firstDone) / span.TotalSeconds;
    }

    private TimeSpan? Remaining(long now, double? rate, ByteProgress progress)
    {
        // A null or zero rate gives no estimate, which also avoids dividing by zero.
        if (rate is not > 0)
        {
            return null;
        }
        if (_time.GetElapsedTime(_start!.Value, now) < RemainingWarmUp)
        {
            return null;
        }
        // Max keeps a count above the total from giving a negative time. For example, 300,000,000
        // bytes left at 1,000,000 bytes per second gives 300 seconds.
        var seconds = Math.Max(0, progress.Total - progress.Done) / rate.Value;
        // The cutoff is 360,000 seconds.
        return seconds <= MaxRemaining.TotalSeconds ? TimeSpan.FromSeconds(seconds) : null;
    }
}
