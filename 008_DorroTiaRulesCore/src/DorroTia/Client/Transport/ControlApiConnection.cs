/*
 * Opens TCP connections over IPv4 only, for use as a SocketsHttpHandler connect callback. The host
 * is parsed as a literal or resolved, the results are narrowed to distinct IPv4 addresses, and
 * each address is tried in order with a 3-second limit per attempt until one connects. Every
 * failure ends in a ControlIPv4Exception carrying a code, which FindCode can recover from any
 * wrapped exception. The owned variant binds the socket to the local address the OS would route
 * from and gets a registration from the owner callback, and that registration is released together
 * with the returned stream.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Net;
using System.Linq;

namespace DorroTia.Client.Transport;

static class ControlApiConnection
{
    internal static ValueTask<Stream> ConnectAsync(
        SocketsHttpConnectionContext context,
        CancellationToken token)
    {
        return ConnectAsync(context.DnsEndPoint.Host, context.DnsEndPoint.Port, token);
    }

    /// <summary>
    /// Passes the owner through so every attempt gets the bind-and-register path in
    /// ConnectSocketAsync.
    /// </summary>
    internal static ValueTask<Stream> ConnectOwnedAsync(
        SocketsHttpConnectionContext context,
        CancellationToken token,
        Func<Socket, IPEndPoint, IDisposable> owner)
    {
        return ConnectAsync(context.DnsEndPoint.Host, context.DnsEndPoint.Port, token,
            connect: (ip, port, ct) => ConnectSocketAsync(ip, port, ct, owner));
    }

    /// <summary>
    /// The resolve and connect parameters default to Dns.GetHostAddressesAsync and the plain socket
    /// connect. A literal IP host skips resolution entirely.
    /// </summary>
    internal static async ValueTask<Stream> ConnectAsync(
        string host,
        int port,
        CancellationToken token,
        Func<string, CancellationToken, Task<IPAddress[]>>? resolve = null,
        Func<IPAddress, int, CancellationToken, ValueTask<Stream>>? connect = null)
    {
        var addresses = IPAddress.TryParse(host, out var literal)
            ? new[] { literal }
            : await (resolve ?? ((name, ct) => Dns.GetHostAddressesAsync(name, ct)))(host, token).ConfigureAwait(false);
        var ipv4 = addresses
            .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork)
            .Distinct()
            .ToArray();
        if (ipv4.Length == 0)
        {
            throw new ControlIPv4Exception("CONTROL_IPV4_REQUIRED");
        }

        Exception? last = null;
        foreach (var ip in ipv4)
        {
            token.ThrowIfCancellationRequested();
            // The linked source ends an attempt after 3 seconds or as soon as the caller cancels.
            // The when filter lets only the timeout case move on to the next address, and caller
            // cancellation propagates.
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(token);
            attempt.CancelAfter(TimeSpan.FromSeconds(3));
            try
            {
                return await (connect ?? ConnectSocketAsync)(ip, port, attempt.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // This IPv4 endpoint did not connect within the per-attempt timeout.
                continue;
            }
            catch (SocketException error)
            {
                // Only socket errors are remembered, so if every attempt timed out the final
                // exception has no inner exception. Any other exception type leaves the loop at
                // once.
                last = error;
                continue;
            }
        }

        // Reports caller cancellation as cancellation rather than as CONTROL_IPV4_UNAVAILABLE.
        token.ThrowIfCancellationRequested();
        throw new ControlIPv4Exception("CONTROL_IPV4_UNAVAILABLE", last);
    }

    private static ValueTask<Stream> ConnectSocketAsync(
        IPAddress address,
        int port,
        CancellationToken token)
    {
        return ConnectSocketAsync(address, port, token, owner: null);
    }

    private static async ValueTask<Stream> ConnectSocketAsync(
        IPAddress address,
        int port,
        CancellationToken token,
        Func<Socket, IPEndPoint, IDisposable>? owner)
    {
        // NoDelay turns off Nagle batching for the small request writes.
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
        {
            NoDelay = true
        };
        IDisposable? registration = null;
        try
        {
            var endpoint = new IPEndPoint(address, port);
            if (owner is not null)
            {
                // Connecting a UDP socket sends nothing but makes the OS choose the routed local
                // address. Binding to that address with port 0 fixes the source address and leaves
                // the port to the OS.
                using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                probe.Connect(endpoint);
                var connected = (IPEndPoint)probe.LocalEndPoint!;
                socket.ExclusiveAddressUse = true;
                socket.Bind(new IPEndPoint(connected.Address, 0));
                // The owner runs before the TCP connect and sees the bound socket and the target.
                // The IDisposable it returns lives as long as the stream.
                registration = owner(socket, endpoint);
            }
            await socket.ConnectAsync(endpoint, token).ConfigureAwait(false);
            return new ControlStream(socket, registration);
        }
        catch
        {
            // Disposes the registration first and still disposes the socket if that throws, then
            // rethrows the original error.
            try { registration?.Dispose(); } finally { socket.Dispose(); }
            throw;
        }
    }

    private sealed class ControlStream : NetworkStream
    {
        private readonly IDisposable? registration;
        private int released;

        public ControlStream(Socket socket, IDisposable? registration) : base(socket, ownsSocket: true)
        {
            this.registration = registration;
        }

        protected override void Dispose(bool disposing)
        {
            // The exchange lets only the first Dispose or DisposeAsync call, even from concurrent
            // threads, release the registration and the socket.
            if (Interlocked.Exchange(ref released, 1) != 0)
            {
                return;
            }
            try { registration?.Dispose(); } finally { base.Dispose(disposing); }
        }

        public override async ValueTask DisposeAsync()
        {
            // Disposal has no asynchronous work, so the synchronous path is reused.
            Dispose(true);
            await ValueTask.CompletedTask;
        }
    }
}

sealed class ControlIPv4Exception(string code, Exception? inner = null) :
    HttpRequestException(code, inner)
{
    internal string Code { get; } = code;

    /// <summary>
    /// Walks the InnerException chain and returns the code of the first ControlIPv4Exception, or
    /// null if there is none.
    /// </summary>
    internal static string? FindCode(Exception error)
    {
        for (Exception? current = error; current is not null; current = current.InnerException)
        {
            if (current is ControlIPv4Exception exception)
            {
                return exception.Code;
            }
        }
        return null;
    }
}
