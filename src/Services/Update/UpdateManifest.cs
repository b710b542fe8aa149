/*
 * Holds one installer description. The constructor rejects a null version or signature, a blank
 * file name or digest, and a size of zero or less. The digest is checked here only for being
 * non-blank.
 */
namespace GaltaNix.Client.Services.Update;

/// <summary>One published launcher installer. <see cref="Signature"/> is empty when the manifest carried none.</summary>
public sealed class UpdateManifest
{
    readonly byte[] _signature;

    /// <exception cref="ArgumentException">Whitespace file name or hash.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Non-positive size.</exception>
    public UpdateManifest(Version version, string fileName, string sha256, long size, byte[] signature)
    {
        ArgumentNullException.ThrowIfNull(version);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentException.ThrowIfNullOrWhiteSpace(sha256);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(size);
        ArgumentNullException.ThrowIfNull(signature);

        Version = version;
        FileName = fileName;
        Sha256 = sha256;
        Size = size;
        // The signature is copied on the way in and again on every read of Signature. Neither the
        // caller's array nor a returned array can change the stored bytes, and each read allocates
        // a new copy.
        _signature = (byte[])signature.Clone();
    }

    /// <summary>The published launcher version.</summary>
    public Version Version { get; }

    /// <summary>The installer asset name.</summary>
    public string FileName { get; }

    /// <summary>The expected installer digest, lowercase hexadecimal.</summary>
    public string Sha256 { get; }

    /// <summary>The expected installer size in bytes.</summary>
    public long Size { get; }

    /// <summary>The detached signature, or empty when the manifest had none.</summary>
    public byte[] Signature => (byte[])_signature.Clone();
}
