/*
 * Reads and writes length-prefixed frames: a 4-byte little-endian unsigned length followed by that
 * many payload bytes. ReadFrameAsync fills the header through ReadAtMostAsync and returns null
 * when the stream ends before any header byte. It throws FrameProtocolException for a short header
 * or payload, for a length of zero or above Array.MaxLength, and for a payload that is not valid
 * UTF-8. WriteFrameAsync enforces the same length range, writes the header and then the payload,
 * and flushes.
 */
using System.Buffers.Binary;
using System.Text;

namespace DorroTia.Client.Contracts;

public sealed class FrameProtocolException : Exception
{
    /// <summary>
    /// IsTruncated is true only in the two cases where the stream ended partway through a frame;
    /// length and UTF-8 failures leave it false.
    /// </summary>
    public FrameProtocolException(LocalIpcErrorCode errorCode, string message, bool isTruncated = false)
        : base(message)
    {
        ErrorCode = errorCode;
        IsTruncated = isTruncated;
    }

    public LocalIpcErrorCode ErrorCode { get; }

    public bool IsTruncated { get; }
}

public static class LocalIpcFraming
{
    // U+FFFD substitution is forbidden so malformed UTF-8 cannot be silently
    // transformed into authenticated domain input.
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    public static async Task<byte[]?> ReadFrameAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        var read = await ReadAtMostAsync(stream, header, cancellationToken).ConfigureAwait(false);
        // Zero bytes means the stream ended cleanly between frames, which is reported as null
        // rather than as an error.
        if (read == 0)
        {
            return null;
        }
        if (read != header.Length)
        {
            throw new FrameProtocolException(
                LocalIpcErrorCode.MalformedFrame,
                "The frame length header was truncated.",
                isTruncated: true);
        }

        var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        // Zero-length frames are also rejected here, under the FrameTooLarge code. For example,
        // header bytes 05 00 00 00 decode to length 5.
        if (length == 0 || length > (uint)Array.MaxLength)
        {
            throw new FrameProtocolException(
                LocalIpcErrorCode.FrameTooLarge,
                "The frame payload cannot be represented by the runtime.");
        }

        using var received = new MemoryStream();
        // The payload grows in a MemoryStream instead of a buffer sized to the declared length, so
        // memory follows the bytes actually received. Each chunk is at most 8 KiB.
        var chunk = new byte[Math.Min((int)length, 8 * 1024)];
        while (received.Length < length)
        {
            // Capping each read at the bytes still owed leaves the next frame's header in the
            // stream. For example, length 20000 reads 8192, 8192, then 3616 bytes.
            var remaining = (int)Math.Min(chunk.Length, length - received.Length);
            var numberRead = await stream.ReadAsync(chunk.AsMemory(0, remaining), cancellationToken).ConfigureAwait(false);
            if (numberRead == 0)
            {
                throw new FrameProtocolException(
                    LocalIpcErrorCode.MalformedFrame,
                    "The frame payload was truncated.",
                    isTruncated: true);
            }
            received.Write(chunk, 0, numberRead);
        }

        var payload = received.ToArray();
        try
        {
            // The count is discarded; the call only makes invalid UTF-8 throw, and the raw bytes
            // are returned unchanged.
            _ = StrictUtf8.GetCharCount(payload);
        }
        catch (DecoderFallbackException)
        {
            throw new FrameProtocolException(
                LocalIpcErrorCode.MalformedFrame,
                "The frame is not valid UTF-8.");
        }

        return payload;
    }

    public static async Task WriteFrameAsync(
        Stream stream,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken)
    {
        if (payload.Length == 0 || payload.Length > Array.MaxLength)
        {
            throw new FrameProtocolException(
                LocalIpcErrorCode.FrameTooLarge,
                "The frame payload cannot be represented by the runtime.");
        }

        var header = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(header, checked((uint)payload.Length));
        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<int> ReadAtMostAsync(
        Stream stream,
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer[total..], cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            total += read;
        }

        return total;
    }
}
