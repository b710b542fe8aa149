/*
 * Forwards a progress report only when its fraction, truncated to whole permille, differs from the
 * last value forwarded.
 */
namespace GaltaNix.Client.Services.Download;

/// <summary>
/// Passes the reports on, but only when the visible progress bar would actually move, in
/// steps of one permille. A download is far too long to pay a callback for every 80 KiB.
/// </summary>
public sealed class PermilleProgress(IProgress<ByteProgress> inner) : IProgress<ByteProgress>
{
    private readonly IProgress<ByteProgress> _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    /// <summary>
    /// Starting at -1 lets the very first report through, even one at zero.
    /// </summary>
    private long _reportedPermille = -1;

    public void Report(ByteProgress value)
    {
        // The cast truncates, so a fraction of 0.4567 becomes 456.
        var permille = (long)(value.Fraction * 1000d);
        if (permille == _reportedPermille)
        {
            return;
        }
        _reportedPermille = permille;
        _inner.Report(value);
    }
}
