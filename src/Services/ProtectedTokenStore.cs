/*
 * Persists one `StoredSignIn` as JSON encrypted with DPAPI in the current user's scope plus a
 * fixed entropy, at the path given to the constructor or at `DefaultPath`. `Load` reverses `Save`
 * with the same entropy and scope, and `Clear` removes the file. A change to the entropy on either
 * side makes every existing file fail to decrypt, and it then reads as signed out.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace GaltaNix.Client.Services;

/// <summary>
/// Keeps the sign-in on disk, protected to the Windows account: every read decrypts
/// with DPAPI for the current user, so another user on the same machine cannot
/// recover it and the file moved to another user is unreadable. The entropy stops
/// other programs of the same user from decrypting it without knowing what it is.
///
/// Any problem reading the file — truncated, from another user, written by an older
/// version — means signed out, never a failed start: the user signs in again.
/// </summary>
public sealed class ProtectedTokenStore : ITokenStore
{
    /// <summary>
    /// Passed to both `Protect` and `Unprotect`. A different value at read time makes `Unprotect`
    /// throw `CryptographicException`, which `Load` turns into null.
    /// </summary>
    private static readonly byte[] Entropy =
        "GaltaNix.SignIn.v1"u8.ToArray();

    private readonly string _path;

    public ProtectedTokenStore(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        _path = path;
    }

    /// <summary>Where the sign-in lives: inside the per-user roaming app data folder.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "GaltaNix", "signin.dat");

    public StoredSignIn? Load()
    {
        try
        {
            if (!File.Exists(_path))
                return null;
            var bytes = ProtectedData.Unprotect(
                File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            var saved = JsonSerializer.Deserialize<StoredSignIn>(bytes);
            // A file that decrypts and parses but fails `IsComplete` (bad token characters, an
            // unusable name or an unknown provider) is treated like no file at all. It stays on
            // disk until the next `Save` or `Clear`.
            return saved is not null && saved.IsComplete ? saved : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or CryptographicException or JsonException)
        {
            return null;
        }
    }

    public void Save(StoredSignIn signIn)
    {
        ArgumentNullException.ThrowIfNull(signIn);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var payload = ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(signIn), Entropy, DataProtectionScope.CurrentUser);
        // The temporary file sits beside the target, so the move stays within one folder. A
        // failure before the move leaves only the `.tmp` file behind, and the next `Save`
        // overwrites it.
        var temporary = _path + ".tmp";
        File.WriteAllBytes(temporary, payload);
        // Never a half-written file where the last sign-in used to be.
        File.Move(temporary, _path, overwrite: true);
    }

    public void Clear()
    {
        try
        {
            File.Delete(_path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Already gone, or unreadable: either way there is nothing signed in.
        }
    }
}
