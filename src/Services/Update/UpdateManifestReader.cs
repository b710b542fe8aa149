/*
 * Turns raw version-file bytes into an UpdateManifest. It caps the length, strips a UTF-8 byte
 * order mark and deserializes with camel-case names. It then checks the version, digest, size,
 * file name and signature before building the manifest. Each failure is thrown, so a caller gets
 * either a complete manifest or an exception.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using GaltaNix.Client.Services.Catalog;

namespace GaltaNix.Client.Services.Update;

/// <summary>Reads the launcher version file: the published version, its installer file name, its SHA-256 digest, its size, and an optional Base64 signature. The whole file is read first and is capped at <see cref="MaxBytes"/>.</summary>
public static class UpdateManifestReader
{
    /// <summary>The largest file the reader accepts.</summary>
    public const int MaxBytes = 4 * 1024;

    /// <summary>The largest installer the manifest may describe.</summary>
    public const long MaxInstallerBytes = 512L * 1024 * 1024;

    /// <summary>
    /// MaxDepth 4 makes the deserializer reject deeply nested input instead of walking it.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        MaxDepth = 4,
    };

    /// <exception cref="IOException">The file is malformed or one of its fields is unusable.</exception>
    public static UpdateManifest Read(ReadOnlySpan<byte> json)
    {
        // The cap is checked before the byte order mark is stripped, so the three mark bytes count
        // toward MaxBytes.
        if (json.Length > MaxBytes)
            throw new InvalidDataException($"Version file is larger than {MaxBytes} bytes.");

        if (json.StartsWith("\uFEFF"u8))
            json = json[3..];

        LauncherVersionFile? document;
        try
        {
            document = JsonSerializer.Deserialize<LauncherVersionFile>(json, Options);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"Version file is not valid JSON ({ex.Path}).", ex);
        }

        if (document is null)
            throw new InvalidDataException("Version file is empty.");

        var version = ManifestRules.RequireVersion(document.Version, "version");
        var sha256 = ManifestRules.OptionalSha256(document.Sha256, "sha256")
                     ?? throw ManifestRules.Invalid("sha256", "is missing");
        // A missing size also fails this pattern, because null matches neither bound. The upper
        // bound is 536,870,912 bytes.
        if (document.Size is not (> 0 and <= MaxInstallerBytes))
            throw ManifestRules.Invalid("size", $"must be between 1 and {MaxInstallerBytes} bytes");

        return new UpdateManifest(version, RequireFileName(document.File, document.Version), sha256, document.Size.Value,
            OptionalSignature(document.Signature));
    }

    static byte[] OptionalSignature(string? value)
    {
        if (value is null)
            return [];

        // The 64-byte buffer admits exactly 64 decoded bytes. Longer input fails the decode for
        // lack of room, and shorter input fails the written check, so an 88-character padded
        // string is the expected form.
        var decoded = new byte[EcdsaInstallerSignatureVerifier.SignatureBytes];
        if (Convert.TryFromBase64String(value, decoded, out var written) && written == decoded.Length)
            return decoded;

        throw ManifestRules.Invalid("signature", $"must be Base64 of {decoded.Length} bytes");
    }

    static string RequireFileName(string? value, string version)
    {
        // The expected name is built from the raw version text and compared ordinally. For version
        // 1.2.0 the file must be exactly GaltaNix-Setup-1.2.0.exe, with matching case.
        var expected = $"GaltaNix-Setup-{version}.exe";
        if (!string.Equals(value, expected, StringComparison.Ordinal))
            throw ManifestRules.Invalid("file", "must be GaltaNix-Setup-<version>.exe");
        return expected;
    }
}
