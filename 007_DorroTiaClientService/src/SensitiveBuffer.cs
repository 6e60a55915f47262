/*
 * Holds a caller's byte array and exposes it through Memory or Span until Dispose overwrites it
 * with zeros. A single lock orders reads against disposal, and any read after disposal throws
 * ObjectDisposedException.
 */
using System.Security.Cryptography;

namespace DorroTia.Client.Service;

internal sealed class SensitiveBuffer : IDisposable
{
    private byte[]? bytes;
    private bool disposed;
    private readonly object gate = new();
    internal SensitiveBuffer(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // The array is stored by reference, not copied, so the zeroing in Dispose also clears the
        // array the caller passed in.
        this.bytes = bytes;
    }
    internal ReadOnlyMemory<byte> Memory
    {
        get
        {
            lock (gate)
            {
                ThrowIfDisposed();
                return bytes;
            }
        }
    }
    internal ReadOnlySpan<byte> Span
    {
        get
        {
            lock (gate)
            {
                ThrowIfDisposed();
                return bytes;
            }
        }
    }
    public void Dispose()
    {
        lock (gate)
        {
            // Later Dispose calls return here, so the zeroing runs only once.
            if (disposed) return;
            disposed = true;
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
    private void ThrowIfDisposed()
    {
        if (disposed) throw new ObjectDisposedException(nameof(SensitiveBuffer));
    }
}
