using GaltaNix.Client.Resources;

namespace GaltaNix.Client.Services.Update;

/// <summary>Diagnostics for applying a checked installer. Technical (file paths and processes), so localized here rather than at the UI edge.</summary>
public static class UpdateMessages
{
    /// <summary>The downloaded installer did not match its SHA-256 digest.</summary>
    public static string ChecksumMismatch => Strings.UpdateChecksumMismatch;

    /// <summary>The manifest signature did not match the trusted signing key.</summary>
    public static string SignatureInvalid => Strings.UpdateSignatureInvalid;

    /// <summary>The installer could not be started.</summary>
    public static string StartFailed => Strings.UpdateStartFailed;
}
