namespace GaltaNix.Client.Services;

/// <summary>
/// A transfer under way: the bytes on this file, the total size, the speed and the
/// time left — the last two null until there is a sample to read them from, because
/// "0 MB/s" would be a figure, and a made-up one.
/// </summary>
public readonly record struct TransferStatus(
    long Done,
    long Total,
    double? BytesPerSecond,
    TimeSpan? Remaining);
