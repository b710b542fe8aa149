/*
 * Calls the supplied delegate directly on the reporting thread for each Report, so values arrive
 * in the order they were reported, and the delegate has to marshal to the UI thread itself when it
 * needs to.
 */
namespace GaltaNix.Client.Services;

/// <summary>
/// Progress dispatcher that, unlike <see cref="Progress{T}"/>, runs synchronously.
/// </summary>
/// <remarks>
/// <see cref="Progress{T}"/> posts every report onto the synchronization context it was
/// created on, which can reorder reports that must arrive in the order they were made.
/// </remarks>
public sealed class CallbackProgress<T> : IProgress<T>
{
    private readonly Action<T> _report;

    public CallbackProgress(Action<T> report)
    {
        ArgumentNullException.ThrowIfNull(report);

        _report = report;
    }

    public void Report(T value)
    {
        // An exception from the delegate reaches the caller of Report.
        _report(value);
    }
}
