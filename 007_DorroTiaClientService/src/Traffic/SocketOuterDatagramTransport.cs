/*
 * Sends and receives outer UDP datagrams over one IPv4 socket that is locked to a single exit
 * address and port, both given in network byte order. The constructor checks that target,
 * configures the socket and binds it, disposing the socket if either step fails. SendAsync is the
 * awaited path and throws on a wrong target. EnableNonBlockingCopies switches the same socket to
 * non-blocking mode and must succeed before TrySubmitCopy can send. TrySubmitCopy reports every
 * outcome as a CopySubmission instead of throwing. ReceiveAsync accepts datagrams from any sender
 * and reports the source. The _disposed flag is checked by every operation.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace DorroTia.Client.Service.Traffic;

internal sealed class SocketOuterDatagramTransport : IOuterDatagramTransport, INonRetainingCopyTransport
{
    private readonly Socket _socket;
    private readonly uint _expectedExitAddressNbo;
    private readonly ushort _expectedExitPort;
    /// <summary>
    /// 0 while live and 1 after DisposeAsync. It is an int so that Interlocked.Exchange can set it
    /// exactly once.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Null until EnableNonBlockingCopies succeeds. While it is null, TrySubmitCopy reports
    /// Unavailable.
    /// </summary>
    private IPEndPoint? _duplicateTarget;

    public SocketOuterDatagramTransport(uint expectedExitAddressNbo, ushort expectedExitPort, int localPort = 0)
    {
        if (expectedExitAddressNbo == 0)
            throw new ArgumentException("Expected exit address must be non-zero.", nameof(expectedExitAddressNbo));
        if (expectedExitPort == 0)
            throw new ArgumentException("Expected exit port must be non-zero.", nameof(expectedExitPort));
        if (localPort is < 0 or > 65_535)
            throw new ArgumentOutOfRangeException(nameof(localPort), "Local port must be between 0 and 65535.");
        _expectedExitAddressNbo = expectedExitAddressNbo;
        _expectedExitPort = expectedExitPort;
        // A configuration failure is rethrown wrapped and a bind failure as it is; in both cases
        // the socket is disposed first.
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            OuterUdpSocketConfiguration.Configure(_socket);
        }
        catch (Exception exception)
        {
            _socket.Dispose();
            throw new OuterUdpTransportConfigurationException(exception);
        }

        try
        {
            _socket.Bind(new IPEndPoint(IPAddress.Any, localPort));
        }
        catch
        {
            _socket.Dispose();
            throw;
        }
    }

    public async ValueTask SendAsync(
        ReadOnlyMemory<byte> datagram,
        uint destinationAddressNbo,
        ushort destinationPort,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);

        // Only the exit endpoint given at construction is a valid target, and a mismatch is
        // rejected before anything is sent.
        if (destinationAddressNbo != _expectedExitAddressNbo || destinationPort != _expectedExitPort)
            throw new InvalidOperationException(
                $"Outbound send target mismatch: expected ({_expectedExitAddressNbo}:{_expectedExitPort}), got ({destinationAddressNbo}:{destinationPort})");

        // Example: 0x0A000001 is written as the bytes 0A 00 00 01, which becomes 10.0.0.1.
        Span<byte> addressBytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(addressBytes, destinationAddressNbo);
        var destination = new IPEndPoint(new IPAddress(addressBytes), destinationPort);
        var bytesSent = await _socket.SendToAsync(
            datagram,
            SocketFlags.None,
            destination,
            cancellationToken).ConfigureAwait(false);
        // A send that reports fewer bytes than the datagram length is surfaced as
        // SocketError.Fault.
        if (bytesSent != datagram.Length)
            throw new SocketException((int)SocketError.Fault);
    }

    public bool EnableNonBlockingCopies()
    {
        if (Volatile.Read(in _disposed) != 0)
            return false;

        try
        {
            Span<byte> addressBytes = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(addressBytes, _expectedExitAddressNbo);
            _duplicateTarget = new IPEndPoint(new IPAddress(addressBytes), _expectedExitPort);
            // Non-blocking mode makes the synchronous SendTo in TrySubmitCopy fail with WouldBlock
            // instead of waiting for buffer space.
            _socket.Blocking = false;
            return true;
        }
        catch
        {
            // Clearing the target keeps TrySubmitCopy reporting Unavailable after a failed switch.
            _duplicateTarget = null;
            return false;
        }
    }

    public CopySubmission TrySubmitCopy(
        ReadOnlyMemory<byte> datagram,
        uint destinationAddressNbo,
        ushort destinationPort)
    {
        // These early exits send nothing, so Attempted is false. Unlike SendAsync, a target
        // mismatch here is reported as OwnerChanged rather than thrown.
        if (_duplicateTarget is null || Volatile.Read(in _disposed) != 0)
            return new CopySubmission(SubmissionEvidence.KnownNotSubmitted, CopyFailure.Unavailable,
                Attempted: false);

        if (destinationAddressNbo != _expectedExitAddressNbo || destinationPort != _expectedExitPort)
            return new CopySubmission(SubmissionEvidence.KnownNotSubmitted, CopyFailure.OwnerChanged,
                Attempted: false);

        try
        {
            // A returned byte count other than the datagram length is reported as Unknown with
            // Unexpected.
            var bytesSent = _socket.SendTo(datagram.Span, SocketFlags.None, _duplicateTarget);
            return bytesSent == datagram.Length
                ? new CopySubmission(SubmissionEvidence.KnownAccepted, CopyFailure.None,
                    Attempted: true)
                : new CopySubmission(SubmissionEvidence.Unknown, CopyFailure.Unexpected,
                    Attempted: true);
        }
        catch (SocketException exception) when (exception.SocketErrorCode is SocketError.WouldBlock
            or SocketError.NoBufferSpaceAvailable)
        {
            // Full send buffers mean the datagram was not queued, so the result is
            // KnownNotSubmitted.
            return new CopySubmission(SubmissionEvidence.KnownNotSubmitted, CopyFailure.WouldBlock,
                Attempted: true);
        }
        catch (SocketException exception) when (exception.SocketErrorCode == SocketError.MessageSize)
        {
            return new CopySubmission(SubmissionEvidence.KnownNotSubmitted, CopyFailure.MessageSize,
                Attempted: true);
        }
        catch (ObjectDisposedException)
        {
            // A disposal that races the send is reported the same way as the up-front disposed
            // check.
            return new CopySubmission(SubmissionEvidence.KnownNotSubmitted, CopyFailure.Unavailable,
                Attempted: false);
        }
        catch
        {
            return new CopySubmission(SubmissionEvidence.Unknown, CopyFailure.Unexpected,
                Attempted: true);
        }
    }

    public async ValueTask<ReceivedOuterDatagram> ReceiveAsync(
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);

        // This endpoint only fixes the address family, and the real sender comes back in
        // result.RemoteEndPoint.
        EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
        var result = await _socket.ReceiveFromAsync(
            buffer,
            SocketFlags.None,
            remoteEndPoint,
            cancellationToken).ConfigureAwait(false);

        if (result.RemoteEndPoint is IPEndPoint ipEndPoint &&
            ipEndPoint.AddressFamily == AddressFamily.InterNetwork)
        {
            var sourceAddressNbo = BinaryPrimitives.ReadUInt32BigEndian(
                ipEndPoint.Address.GetAddressBytes());
            return new ReceivedOuterDatagram(
                sourceAddressNbo,
                (ushort)ipEndPoint.Port,
                result.ReceivedBytes);
        }

        // A non-IPv4 sender is reported as address 0 and port 0 with the byte count kept, which
        // the constructor never accepts as the exit endpoint.
        return new ReceivedOuterDatagram(0, 0, result.ReceivedBytes);
    }

    public ValueTask DisposeAsync()
    {
        // Only the first call disposes the socket, even when callers run concurrently.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
            _socket.Dispose();

        return ValueTask.CompletedTask;
    }
}
