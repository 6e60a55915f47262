using System.Buffers.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service;

/// <summary>A WireGuard (X25519) key pair; the private key is zeroed on Dispose.</summary>
internal sealed class WireGuardKeyPair : IDisposable
{
    internal const int KeyBytes = 32;

    internal WireGuardKeyPair(byte[] privateKey, byte[] publicKey)
    {
        if (privateKey is not { Length: KeyBytes } || publicKey is not { Length: KeyBytes })
            throw new ArgumentException("WireGuard keys are 32 bytes.");
        PrivateKey = new SensitiveBuffer(privateKey);
        PublicKey = publicKey.ToArray();
    }

    internal SensitiveBuffer PrivateKey { get; }
    internal byte[] PublicKey { get; }
    internal string PublicKeyBase64 => Convert.ToBase64String(PublicKey);

    public void Dispose() => PrivateKey.Dispose();
}

/// <summary>
/// The service's one connection identity, kept in memory only. Its local id is fixed for the
/// life of the service, so a client holding an id from an earlier run is told it no longer
/// matches; the key pair is made on the first prepare and lives until Destroy.
/// </summary>
public sealed class EphemeralConnectionIdentityStore
{
    private readonly object _gate = new();
    private readonly IWireGuardKeyPairGenerator _generator;
    private readonly string _localIdentityId = Guid.NewGuid().ToString("N");
    private WireGuardKeyPair? _keys;

    internal EphemeralConnectionIdentityStore(IWireGuardKeyPairGenerator generator)
    {
        _generator = generator ?? throw new ArgumentNullException(nameof(generator));
    }

    /// <summary>Returns the prepared identity, generating its key pair the first time.</summary>
    internal ConnectionIdentityPreparation Prepare()
    {
        lock (_gate)
        {
            var reused = _keys is not null;
            _keys ??= _generator.Generate();
            return new ConnectionIdentityPreparation
            {
                LocalIdentityId = _localIdentityId,
                PublicKey = _keys.PublicKeyBase64,
                ReusedExisting = reused
            };
        }
    }

    /// <summary>Null when the id is not this store's.</summary>
    internal ConnectionIdentityPreparation? Prepare(string localIdentityId) =>
        string.Equals(localIdentityId, _localIdentityId, StringComparison.Ordinal) ? Prepare() : null;

    internal ConnectionIdentityStatus GetStatus()
    {
        lock (_gate)
            return new ConnectionIdentityStatus
            {
                HasPreparedIdentity = _keys is not null,
                LocalIdentityId = _localIdentityId,
                PublicKey = _keys?.PublicKeyBase64
            };
    }

    internal IdentityDestroyResult Destroy(string localIdentityId)
    {
        ArgumentNullException.ThrowIfNull(localIdentityId);
        lock (_gate)
        {
            if (!string.Equals(localIdentityId, _localIdentityId, StringComparison.Ordinal))
                return IdentityDestroyResult.IdentityMismatch;
            if (_keys is null) return IdentityDestroyResult.AlreadyAbsent;
            _keys.Dispose();
            _keys = null;
            return IdentityDestroyResult.Destroyed;
        }
    }

    /// <summary>
    /// Hands the prepared private key to use as NUL-terminated base64 text, the form BoringTun
    /// takes, and zeroes that buffer afterwards.
    /// </summary>
    internal T UsePrivateKey<T>(string localIdentityId, Func<byte[], T> use)
    {
        ArgumentNullException.ThrowIfNull(use);
        lock (_gate)
        {
            if (_keys is null || !string.Equals(localIdentityId, _localIdentityId, StringComparison.Ordinal))
                throw new InvalidOperationException("IDENTITY_NOT_PREPARED");
            var text = new byte[Base64.GetMaxEncodedToUtf8Length(WireGuardKeyPair.KeyBytes) + 1];
            try
            {
                Base64.EncodeToUtf8(_keys.PrivateKey.Span, text, out _, out _);
                return use(text);
            }
            finally { CryptographicOperations.ZeroMemory(text); }
        }
    }
}

/// <summary>X25519 key pairs from Windows CNG (BCrypt ECDH on curve25519).</summary>
internal sealed class WindowsCngWireGuardKeyPairGenerator : IWireGuardKeyPairGenerator
{
    public WireGuardKeyPair Generate()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("WireGuard keys are generated with Windows CNG.");
        Check(BCryptOpenAlgorithmProvider(out var algorithm, "ECDH", null, 0), "BCryptOpenAlgorithmProvider");
        nint key = 0;
        byte[]? blob = null;
        try
        {
            var curve = Encoding.Unicode.GetBytes("curve25519\0");
            Check(BCryptSetProperty(algorithm, "ECCCurveName", curve, curve.Length, 0), "BCryptSetProperty");
            Check(BCryptGenerateKeyPair(algorithm, out key, 255, 0), "BCryptGenerateKeyPair");
            Check(BCryptFinalizeKeyPair(key, 0), "BCryptFinalizeKeyPair");
            Check(BCryptExportKey(key, 0, "ECCPRIVATEBLOB", null, 0, out var size, 0), "BCryptExportKey");
            blob = new byte[size];
            Check(BCryptExportKey(key, 0, "ECCPRIVATEBLOB", blob, blob.Length, out size, 0), "BCryptExportKey");
            // BCRYPT_ECCKEY_BLOB: magic, key length, then X, Y and d. CNG gives X and d as
            // big-endian numbers; WireGuard keys are their RFC 7748 little-endian encodings.
            var length = BitConverter.ToInt32(blob, 4);
            if (length != WireGuardKeyPair.KeyBytes || size < 8 + 3 * length)
                throw new CryptographicException("Unexpected curve25519 key blob.");
            var publicKey = blob.AsSpan(8, length).ToArray();
            var privateKey = blob.AsSpan(8 + 2 * length, length).ToArray();
            publicKey.AsSpan().Reverse();
            privateKey.AsSpan().Reverse();
            return new WireGuardKeyPair(privateKey, publicKey);
        }
        finally
        {
            if (blob is not null) CryptographicOperations.ZeroMemory(blob);
            if (key != 0) BCryptDestroyKey(key);
            BCryptCloseAlgorithmProvider(algorithm, 0);
        }
    }

    private static void Check(int status, string call)
    {
        if (status != 0) throw new CryptographicException($"{call} failed: 0x{status:X8}");
    }

    [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int BCryptOpenAlgorithmProvider(out nint algorithm, string algorithmId, string? implementation, uint flags);
    [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int BCryptSetProperty(nint handle, string property, byte[] input, int inputLength, uint flags);
    [DllImport("bcrypt.dll")]
    private static extern int BCryptGenerateKeyPair(nint algorithm, out nint key, uint length, uint flags);
    [DllImport("bcrypt.dll")]
    private static extern int BCryptFinalizeKeyPair(nint key, uint flags);
    [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int BCryptExportKey(nint key, nint exportKey, string blobType, byte[]? output, int outputLength, out int resultLength, uint flags);
    [DllImport("bcrypt.dll")]
    private static extern int BCryptDestroyKey(nint key);
    [DllImport("bcrypt.dll")]
    private static extern int BCryptCloseAlgorithmProvider(nint algorithm, uint flags);
}
