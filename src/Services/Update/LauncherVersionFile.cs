/*
 * The data shape of the published version file. Every member is nullable, so a field missing from
 * the file deserializes as null, and any required-field checks are left to the code that reads it.
 */
namespace GaltaNix.Client.Services.Update;

/// <summary>
/// The published launcher version file as the reader deserializes it: the launcher's
/// half of the contract with that endpoint.
/// </summary>
public sealed class LauncherVersionFile
{
    /// <summary>The published launcher version.</summary>
    public string? Version { get; init; }

    /// <summary>Installer file name.</summary>
    public string? File { get; init; }

    /// <summary>The published installer's SHA-256, as hex.</summary>
    public string? Sha256 { get; init; }

    public long? Size { get; init; }

    /// <summary>Base64 of the raw 64-byte r||s ECDSA P-256/SHA-256 signature.</summary>
    public string? Signature { get; init; }
}
