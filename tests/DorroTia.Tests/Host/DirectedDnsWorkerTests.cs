/*
 * Tests the directed DNS worker end to end and its routing rules piece by piece. CapturedNetwork
 * stands in for the packet driver: the test pushes raw IPv4/UDP datagrams into it, Recv blocks
 * until one arrives, and every packet the worker reinjects lands in Sent. LineChannel carries JSON
 * DnsWorkerMessage lines between the test and the worker. The router tests cover name matching,
 * answer ID checks, EDNS sizes and the order of TCP answers.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using DorroTia.Client.Service.DirectedDns;
using DorroTia.Client.Service.Runtime;
using DorroTia.Client.Service.Traffic;

namespace DorroTia.Tests.Host;

/// <summary>WinDivert as the worker sees it: packets the test captures, packets the worker sends back.</summary>
sealed class CapturedNetwork : IWinDivertNative
{
    /// <summary>
    /// Queue of packets waiting for Recv. Shutdown completes it, so a blocked Recv can return.
    /// </summary>
    readonly Channel<byte[]> captured = Channel.CreateUnbounded<byte[]>();
    public Channel<(byte[] Packet, WinDivertAddress Address)> Sent { get; } = Channel.CreateUnbounded<(byte[], WinDivertAddress)>();

    public void Capture(byte[] packet) => captured.Writer.TryWrite(packet);

    public nint Open(string filter, WinDivertLayer layer, short priority, ulong flags, out int lastError)
    { lastError = 0; return 7; }
    public bool SetParam(nint handle, uint param, ulong value, out int lastError) { lastError = 0; return true; }
    /// <summary>
    /// Blocks synchronously until a packet is queued and reports it as outbound. Once the queue is
    /// completed and drained, it returns false with a nonzero error, which ends the worker's
    /// receive loop.
    /// </summary>
    public bool Recv(nint handle, byte[] packet, uint packetLen, ref uint readLen, ref WinDivertAddress address, out int lastError)
    {
        if (!captured.Reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult() || !captured.Reader.TryRead(out var next))
        { lastError = 232; return false; }
        next.CopyTo(packet, 0);
        readLen = (uint)next.Length;
        address = new WinDivertAddress { LayerEventFlags = WinDivertAddress.OutboundFlag };
        lastError = 0;
        return true;
    }
    /// <summary>
    /// Copies only the first packetLen bytes, since the buffer passed in may be longer than the
    /// packet.
    /// </summary>
    public bool Send(nint handle, byte[] packet, uint packetLen, nint sendLen, ref WinDivertAddress address, out int lastError)
    { Sent.Writer.TryWrite((packet.AsSpan(0, (int)packetLen).ToArray(), address)); lastError = 0; return true; }
    public bool Shutdown(nint handle, WinDivertShutdownMode how, out int lastError) { captured.Writer.TryComplete(); lastError = 0; return true; }
    public bool Close(nint handle, out int lastError) { lastError = 0; return true; }
    /// <summary>
    /// Checksums are not filled in; the assertions look only at addresses, ports and payloads.
    /// </summary>
    public void CalcChecksums(byte[] packet, ref WinDivertAddress address) { }
}

/// <summary>One end of the worker's JSON-line channel: lines written by one side are read by the other.</summary>
sealed class LineChannel : TextReader
{
    /// <summary>
    /// One queue serves both directions: Send and the writer put lines in, and ReceiveAsync and
    /// ReadLineAsync take them out.
    /// </summary>
    readonly Channel<string> lines = Channel.CreateUnbounded<string>();
    public void Send(DnsWorkerMessage message) => lines.Writer.TryWrite(JsonSerializer.Serialize(message));
    /// <summary>
    /// Skips messages of other kinds until one of the wanted kind arrives, and fails with
    /// cancellation after ten seconds.
    /// </summary>
    public async Task<DnsWorkerMessage> ReceiveAsync(string kind)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var message = JsonSerializer.Deserialize<DnsWorkerMessage>(await lines.Reader.ReadAsync(timeout.Token))!;
            if (message.Kind == kind) return message;
        }
    }
    /// <summary>
    /// Returns null only when the queue is completed and empty, which a reader treats as end of
    /// input.
    /// </summary>
    public override async ValueTask<string?> ReadLineAsync(CancellationToken cancellationToken) =>
        await lines.Reader.WaitToReadAsync(cancellationToken) && lines.Reader.TryRead(out var line) ? line : null;
    public TextWriter Writer() => new LineWriter(lines.Writer);

    /// <summary>
    /// Only WriteLineAsync(string) is overridden, so each line written becomes one queued message;
    /// a null line is queued as empty.
    /// </summary>
    sealed class LineWriter(ChannelWriter<string> lines) : TextWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
        public override Task WriteLineAsync(string? value) { lines.TryWrite(value ?? ""); return Task.CompletedTask; }
    }
}

public class DirectedDnsWorkerTests
{
    static readonly byte[] Client = [10, 0, 0, 2], Resolver = [10, 0, 0, 1];

    /// <summary>A one-question A query for the name, as the UDP datagram the client sends to port 53.</summary>
    internal static byte[] Query(string name, ushort id, ushort type = 1)
    {
        // The question name is written as length-prefixed labels, then a zero terminator, the
        // two-byte type and class 1.
        var question = new List<byte>();
        foreach (var label in name.Split('.')) { question.Add((byte)label.Length); question.AddRange(Encoding.ASCII.GetBytes(label)); }
        question.AddRange(new byte[] { 0, (byte)(type >> 8), (byte)type, 0, 1 });
        // A 12-byte DNS header comes first: the ID, the recursion-desired bit in byte 2 and a
        // question count of one in byte 5.
        var dns = new byte[12 + question.Count];
        BinaryPrimitives.WriteUInt16BigEndian(dns, id);
        dns[2] = 0x01;
        dns[5] = 1;
        question.CopyTo(dns, 12);
        // A 20-byte IPv4 header and an 8-byte UDP header put the DNS message at offset 28. The
        // IPv4 header holds version 4 with a 20-byte header, TTL 64 and protocol 17 for UDP, then
        // the total length and both addresses. The UDP header holds source port 50000, destination
        // port 53 and the UDP length. Checksums are left at zero.
        var packet = new byte[28 + dns.Length];
        packet[0] = 0x45; packet[8] = 64; packet[9] = 17;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
        Client.CopyTo(packet, 12); Resolver.CopyTo(packet, 16);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(20), 50000);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(22), 53);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(24), (ushort)(8 + dns.Length));
        dns.CopyTo(packet, 28);
        return packet;
    }

    /// <summary>The tunnel's answer: the query turned into a response carrying one A record.</summary>
    internal static byte[] Answer(byte[] query)
    {
        // Appends one answer record after the question, sets the response bit in byte 2 and sets
        // the answer count to one. The query's ID is kept, and the router checks it.
        var answer = query.Concat(new byte[] { 0xc0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 203, 0, 113, 7 }).ToArray();
        answer[2] |= 0x80;
        answer[7] = 1;
        return answer;
    }

    [Fact]
    public async Task AGameDomainQueryIsAnsweredThroughTheTunnelAndOthersPassOn()
    {
        var network = new CapturedNetwork();
        var commands = new LineChannel();
        var events = new LineChannel();
        // Only game.example and its subdomains are selected, and the worker is given corp.example
        // as the machine's own suffix.
        var config = new DirectedDnsConfiguration(1, "session-1", "198.51.100.53", [new DnsDomain("game.example", "SUFFIX")], 40);
        await using var worker = new DirectedDnsWorker(config, network, commands, events.Writer(), () => ["corp.example"]);
        var run = worker.RunToCompletionAsync();

        var game = Query("play.game.example", 0x1234);
        network.Capture(game);
        // The worker hands the selected query to the service as a query event. The event carries
        // the DNS payload without its IP and UDP headers, and the answer is fed back under the
        // same Id.
        var exchange = await events.ReceiveAsync("query");
        commands.Send(new DnsWorkerMessage("answer", exchange.Id, Answer(exchange.Packet!)));
        var answered = await network.Sent.Reader.ReadAsync();
        var other = Query("www.other.example", 0x4321);
        network.Capture(other);
        // An unselected name is not sent to the service; the captured packet goes back to the
        // network as it was.
        var passed = await network.Sent.Reader.ReadAsync();
        commands.Send(new DnsWorkerMessage("stop"));

        // The stop command ends the run with exit code 0.
        Assert.Equal(0, await run.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(game[28..], exchange.Packet);
        Assert.True(DnsPacket.Read(answered.Packet, out var reply));
        // The reply travels from the resolver's port 53 back to the client's port 50000 and is
        // injected inbound. The passed-on query keeps its outbound direction.
        Assert.Equal((0x0A000001u, 0x0A000002u, (ushort)53, (ushort)50000), (reply.Local, reply.Remote, reply.SourcePort, reply.DestinationPort));
        Assert.Equal(Answer(game[28..]), answered.Packet[reply.Payload..]);
        Assert.False(answered.Address.Outbound);
        Assert.Equal(other, passed.Packet);
        Assert.True(passed.Address.Outbound);
    }
}

public class DirectedDnsRoutingRulesTests
{
    /// <summary>
    /// Only the DNS message, without the 28 bytes of IPv4 and UDP headers.
    /// </summary>
    static byte[] Dns(string name, ushort id = 7, ushort type = 1) => DirectedDnsWorkerTests.Query(name, id, type)[28..];

    [Fact]
    public async Task OnlyPlainQueriesForSelectedNamesOutsideTheMachinesOwnSuffixesGoThroughTheTunnel()
    {
        byte[]? tunnelAnswer = null;
        // SUFFIX matches the name and its subdomains, but not a name that merely ends in the same
        // text. EXACT matches only the name itself. Names under the machine's own
        // corp.game.example suffix stay local even though a selected suffix covers them. A query
        // of type 252 is not selected either.
        var router = new DnsQueryRouter([new("game.example", "SUFFIX"), new("login.example", "EXACT")], null,
            (query, wait, token) => Task.FromResult(tunnelAnswer), () => ["corp.game.example"]);

        Assert.True(router.Selects(Dns("a.game.example")));
        Assert.True(router.Selects(Dns("game.example")));
        Assert.False(router.Selects(Dns("notgame.example")));
        Assert.True(router.Selects(Dns("login.example")));
        Assert.False(router.Selects(Dns("eu.login.example")));
        Assert.False(router.Selects(Dns("pc.corp.game.example")));
        Assert.False(router.Selects(Dns("a.game.example", type: 252)));

        // An answer whose ID (8) differs from the query's (7) is discarded and yields null; an
        // answer with the matching ID is returned as is.
        var query = Dns("a.game.example", 7);
        tunnelAnswer = DirectedDnsWorkerTests.Answer(Dns("a.game.example", 8));
        Assert.Null(await router.ResolveSelectedAsync(query, CancellationToken.None));
        tunnelAnswer = DirectedDnsWorkerTests.Answer(query);
        Assert.Equal(tunnelAnswer, await router.ResolveSelectedAsync(query, CancellationToken.None));
    }

    [Fact]
    public void AnUdpAnswerMayBeAsLargeAsTheAskerAdvertised()
    {
        // Without an OPT record the UDP limit is 512 bytes. The appended OPT record (root name,
        // type 41) advertises 1232 in its class field. Setting the additional count in byte 11
        // makes the record count.
        var plain = Dns("a.game.example");
        var edns = plain.Concat(new byte[] { 0, 0, 41, 0x04, 0xd0, 0, 0, 0, 0, 0, 0 }).ToArray();
        edns[11] = 1;

        Assert.Equal(512, DnsMessage.UdpLimit(plain));
        Assert.Equal(1232, DnsMessage.UdpLimit(edns));
    }

    [Fact]
    public async Task ProxiedTcpQueriesAreAnsweredInTheOrderTheyCameWhicheverWayTheyGo()
    {
        // The tunnel's answer is held back until the test releases it, so the second, unselected
        // query gets its answer first.
        var tunnel = new TaskCompletionSource<byte[]?>();
        var router = new DnsQueryRouter([new("game.example", "SUFFIX")], null, (query, wait, token) => tunnel.Task, () => []);
        var written = new List<byte[]>();
        using var queries = new DnsTcpQueries(router, (query, token) => Task.FromResult(DirectedDnsWorkerTests.Answer(query)),
            (answer, token) => { written.Add(answer); return Task.CompletedTask; });
        var game = Dns("a.game.example", 1);
        var other = Dns("www.other.example", 2);

        // Both queries are dispatched before the tunnel answers. Nothing may be written while the
        // first answer is pending, even though the second is already answered.
        var first = queries.DispatchAsync(game, CancellationToken.None);
        var second = queries.DispatchAsync(other, CancellationToken.None);
        await Task.Delay(50);
        Assert.Empty(written);
        // A null tunnel result releases the first query, and both answers then follow in dispatch
        // order.
        tunnel.SetResult(null);
        await Task.WhenAll(first, second);

        // The tunnel left the game query unanswered, so the original resolver answered it too.
        Assert.Equal([DirectedDnsWorkerTests.Answer(game), DirectedDnsWorkerTests.Answer(other)], written);
    }
}
