/*
 * The texts of download, verification, extraction and install failures and of their progress,
 * read from Strings on each access so that a language change reaches them.
 */
using System.Globalization;
using GaltaNix.Client.Resources;

namespace GaltaNix.Client.Services.Download;

public static class DownloadMessages
{
    public static string NotConfigured => Strings.DownloadNotConfigured;

    public static string SignInRequired => Strings.DownloadSignInRequired;

    public static string Forbidden => Strings.DownloadForbidden;

    public static string TierTooLow => Strings.DownloadTierTooLow;

    public static string RightsUnavailable => Strings.DownloadRightsUnavailable;

    public static string UnknownGame => Strings.DownloadUnknownGame;

    public static string TooManyRequests => Strings.DownloadTooManyRequests;

    public static string ServerUnavailable => Strings.DownloadServerUnavailable;

    public static string InvalidResponse => Strings.DownloadInvalidResponse;

    public static string ConnectionLost => Strings.DownloadConnectionLost;

    public static string DiskFailed => Strings.DownloadDiskFailed;

    public static string TooLarge => Strings.DownloadTooLarge;

    public static string ChecksumMismatch => Strings.DownloadChecksumMismatch;

    public static string InvalidArchive => Strings.DownloadInvalidArchive;

    public static string Verifying => Strings.DownloadVerifying;

    public static string Replacing => Strings.DownloadReplacing;

    public static string Downloading(int percent) =>
        string.Format(CultureInfo.CurrentCulture, Strings.DownloadDownloading, percent);

    public static string Extracting(int percent) =>
        string.Format(CultureInfo.CurrentCulture, Strings.DownloadExtracting, percent);

    /// <summary>Megabytes done and in all, the rate and the time left; a part not yet known shows as a dash.</summary>
    public static string TransferDetails(TransferStatus transfer) => string.Format(
        CultureInfo.CurrentCulture,
        Strings.DownloadTransferDetails,
        Megabytes(transfer.Done),
        Megabytes(transfer.Total),
        transfer.BytesPerSecond is { } rate ? Megabytes(rate) : "–",
        transfer.Remaining is { } remaining ? remaining.ToString(remaining.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss", CultureInfo.CurrentCulture) : "–");

    private static string Megabytes(double bytes) =>
        (bytes / (1024 * 1024)).ToString("0.0", CultureInfo.CurrentCulture);
}
