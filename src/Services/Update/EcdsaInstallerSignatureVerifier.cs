/*
 * Verifies installers against one ECDSA P-256 public key that is parsed once, in the constructor.
 * A key that is missing, malformed or rejected by the platform leaves `_key` null, and every
 * `IsValid` call then returns false.
 */
using System.IO;
using System.Security.Cryptography;

namespace GaltaNix.Client.Services.Update;

/// <summary>
/// Checks ECDSA P-256/SHA-256 over the whole file. Keys and signatures are the raw
/// concatenated 32-byte coordinates and r||s, base64, so neither endpoint invents a
/// DER or PEM dialect. An unreadable installer becomes false, never an exception.
/// </summary>
public sealed class EcdsaInstallerSignatureVerifier : IInstallerSignatureVerifier
{
    public const int SignatureBytes = 64;
    private const int PointBytes = 65;
    private const byte UncompressedPoint = 0x04;

    private readonly ECParameters? _key;

    public EcdsaInstallerSignatureVerifier(string? publicKey) =>
        _key = ParseKey(publicKey);

    public bool IsValid(string path, byte[] signature)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(signature);
        // A wrong signature length is rejected before any file access. In the P1363 layout a P-256
        // signature is exactly r and s, 32 bytes each.
        if (_key is not { } key || signature.Length != SignatureBytes)
            return false;
        using var ecdsa = ECDsa.Create(key);
        try
        {
            using var stream = File.OpenRead(path);
            // `VerifyData` hashes the stream with SHA-256 as it reads, so the installer is not
            // loaded into memory as a whole.
            return ecdsa.VerifyData(stream, signature,
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static ECParameters? ParseKey(string? publicKey)
    {
        // Example: base64 of 65 bytes, `0x04` followed by 32 bytes of X and 32 of Y, fills this
        // buffer exactly. A 33-byte compressed key fails the length or prefix check, and a longer
        // input makes `TryFromBase64String` return false.
        var point = new byte[PointBytes];
        if (publicKey is null || !Convert.TryFromBase64String(publicKey, point, out var written)
            || written != PointBytes || point[0] != UncompressedPoint)
            return null;
        var parameters = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = point[1..33], Y = point[33..] },
        };
        try
        {
            // A throwaway `ECDsa` lets the platform reject the parameters now. A bad key then
            // becomes null once, instead of an exception on every `IsValid` call.
            using var ecdsa = ECDsa.Create(parameters);
            return parameters;
        }
        catch (Exception e) when (e is CryptographicException or PlatformNotSupportedException)
        {
            return null;
        }
    }
}
