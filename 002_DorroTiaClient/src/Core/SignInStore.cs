/*
 * Persists a remembered email sign-in, either in process memory or in a file encrypted with
 * Windows DPAPI for the current user. The protected store ties both the file name, a SHA-256 hex
 * of the canonical origin, and the DPAPI entropy to the server origin, so a file written for one
 * server does not load for another. Oversized, undecryptable, malformed or mismatched files load
 * as null instead of throwing, and auto-login is kept only when a password is present.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DorroTia.Client.Core;

public interface ISignInStore
{
    SavedSignIn? Load();
    void Save(SavedSignIn value);
    void Clear();
}

/// <summary>Holds the password only in this process.</summary>
public sealed class MemorySignInStore : ISignInStore
{
    private SavedSignIn? current;

    public MemorySignInStore(SavedSignIn? seed = null) => this.current = seed;

    public SavedSignIn? Load() => this.current;

    public void Save(SavedSignIn value) => this.current = value;

    public void Clear() => this.current = null;
}

/// <summary>Scopes the Windows secret to the server and current Windows user.</summary>
public sealed class ProtectedSignInStore : ISignInStore
{
    /// <summary>
    /// Files larger than 16 KiB are refused before any decryption is tried.
    /// </summary>
    private const int MaxBytes = 16 * 1024;
    private sealed record Stored(
        string Origin,
        string Email,
        string? Password,
        bool AutoLogin);

    private readonly string directory;
    private readonly string origin;

    public ProtectedSignInStore(string directory, string origin)
    {
        this.directory = directory;
        this.origin = origin;
    }

    /// <summary>
    /// Passed to DPAPI as optional entropy, so decryption needs the same canonical origin that was
    /// used to encrypt.
    /// </summary>
    private byte[] Purpose => Encoding.UTF8.GetBytes(
        $"DorroTia.EmailSignIn:{CanonicalOrigin}");

    private string CanonicalOrigin => new Uri(origin)
        .GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped)
        .ToLowerInvariant();

    private string FilePath
    {
        get
        {
            var digest = SHA256.HashData(Encoding.UTF8.GetBytes(CanonicalOrigin));
            return Path.Combine(
                directory,
                $"email-sign-in-{Convert.ToHexString(digest).ToLowerInvariant()}.dpapi");
        }
    }

    public SavedSignIn? Load()
    {
        // A missing or oversized file counts as nothing remembered.
        if (!File.Exists(FilePath) || new FileInfo(FilePath).Length > MaxBytes)
        {
            return null;
        }

        byte[] plain;
        try
        {
            plain = ProtectedData.Unprotect(
                File.ReadAllBytes(FilePath),
                Purpose,
                DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            return null;
        }

        try
        {
            var stored = JsonSerializer.Deserialize<Stored>(plain);
            // The origin inside the payload is checked again, so a file renamed to another
            // server's name is still rejected.
            return stored is null || stored.Origin != CanonicalOrigin
                ? null
                : new SavedSignIn(
                    stored.Email,
                    stored.Password,
                    stored.AutoLogin && stored.Password is not null);
        }
        catch (JsonException)
        {
            return null;
        }
        finally
        {
            // Decrypted bytes are wiped whether parsing succeeds or throws.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public void Save(SavedSignIn value)
    {
        Directory.CreateDirectory(directory);
        // The email is trimmed and lowercased before saving, and AutoLogin is stored as false when
        // there is no password.
        var json = JsonSerializer.SerializeToUtf8Bytes(new Stored(
            CanonicalOrigin, value.Email.Trim().ToLowerInvariant(), value.Password,
            value.AutoLogin && value.Password is not null));
        try
        {
            var encrypted = ProtectedData.Protect(json, Purpose, DataProtectionScope.CurrentUser);
            // The file is written to a temporary path and then moved over the target, so the old
            // file is replaced only after a complete write.
            var temporary = FilePath + ".tmp";
            File.WriteAllBytes(temporary, encrypted);
            File.Move(temporary, FilePath, overwrite: true);
        }
        finally
        {
            // The plaintext JSON is wiped even if encryption or writing fails.
            CryptographicOperations.ZeroMemory(json);
        }
    }

    public void Clear()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}
