/*
 * Intercepts outbound IPv4 DNS traffic through the native packet-capture handle and answers
 * selected queries on the client's behalf. It talks to a parent process in JSON lines over the
 * command reader and the event writer. A single "configure" line builds the worker, and
 * RunToCompletionAsync then starts capture, reads "answer", "probe" and "stop" commands, and
 * drains when stopped, faulted or when the network changes. UDP queries the router selects are
 * resolved through "query"/"answer" RPCs, and the reply packet is injected back in place of the
 * query, while other packets are reinjected unchanged. TCP connections to port 53 are reflected
 * onto a local listener and relayed frame by frame, or as raw bytes once a frame is not an
 * independent query.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using DorroTia.Client.Service.Runtime;
using DorroTia.Client.Service.Traffic;

namespace DorroTia.Client.Service.DirectedDns;

internal sealed partial class DirectedDnsWorker : IAsyncDisposable
{ readonly DnsQueryRouter router;
 /// <summary>
 /// commands carries parent instructions, one JSON message per line; events carries this worker's
 /// JSON messages back, written only through SendAsync.
 /// </summary>
 readonly IWinDivertNative native; readonly TextReader commands; readonly TextWriter events;
 /// <summary>
 /// idle is cancelled as soon as draining begins, which stops TCP relays waiting for new frames;
 /// lifetime is cancelled only on a network change or disposal, and it aborts command reads, event
 /// writes and in-flight resolution.
 /// </summary>
 readonly CancellationTokenSource idle = new(); readonly CancellationTokenSource lifetime = new();
 /// <summary>
 /// Completed by BeginDrain so RunToCompletionAsync wakes on a "stop" command or a failed operation
 /// even while the loops keep running.
 /// </summary>
 readonly TaskCompletionSource stopping = new(TaskCreationOptions.RunContinuationsAsynchronously);
 /// <summary>
 /// output serializes event writes so concurrent senders never interleave lines; replies maps RPC
 /// ids to the waiter that a matching "answer" command completes.
 /// </summary>
 readonly SemaphoreSlim output = new(1, 1); readonly ConcurrentDictionary<long, TaskCompletionSource<byte[]>> replies = new();
 /// <summary>
 /// operations holds one task per tracked UDP query so draining can wait for them; probeSocket
 /// sends the loopback probes that ReceiveLoop recognizes.
 /// </summary>
 readonly ConcurrentDictionary<long, Task> operations = new(); readonly Socket probeSocket =
 new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true };
 /// <summary>
 /// Listening on port 0 lets the OS choose the proxy port, which Start then writes into the capture
 /// filter.
 /// </summary>
 readonly TcpListener listener = new(IPAddress.Any, 0); Task receive = Task.CompletedTask, accept = Task.CompletedTask;
 /// <summary>
 /// Keyed by client address, resolver address and client port; a flow either reflects packets
 /// through the proxy or, when Bypass, lets them through unchanged.
 /// </summary>
 readonly ConcurrentDictionary<TcpKey, TcpFlow> tcp = new();
 IntPtr handle; ushort proxyPort, probePort; volatile bool draining, networkChanged, faulted;
 /// <summary>
 /// One counter feeds UDP, RPC, handshake and TCP query ids, so no two messages to the parent share
 /// an id.
 /// </summary>
 long nextId;

 /// <summary>
 /// Missing collaborators default to the real native API and the process console streams; the
 /// router's remote exchanges come back through ExchangeRpcAsync.
 /// </summary>
 internal DirectedDnsWorker(DirectedDnsConfiguration config, IWinDivertNative? native = null,
  TextReader? commands = null, TextWriter? events = null,
  Func<IReadOnlyList<string>>? localSuffixes = null)
 { router = new(config.Domains, config.RouteRttMs, ExchangeRpcAsync, localSuffixes ?? LocalDnsNames.ReadSuffixes);
  this.native = native ?? DefaultWinDivertNative.Instance; this.commands = commands ?? Console.In;
  this.events = events ?? Console.Out; }

 /// <summary>
 /// Exit codes: 2 when the first line is missing or is not a "configure" message with a config, 1
 /// when an exception escapes, otherwise whatever RunToCompletionAsync returns.
 /// </summary>
 internal static async Task<int> RunAsync(IWinDivertNative? native = null)
 { try { var first = await Console.In.ReadLineAsync().ConfigureAwait(false);
   if (first is null || JsonSerializer.Deserialize<DnsWorkerMessage>(first) is not { Kind: "configure" } msg
    || msg.Config is null) return 2;
   await using var worker = new DirectedDnsWorker(msg.Config, native); return await worker.RunToCompletionAsync().ConfigureAwait(false); }
  catch (Exception ex) when (ex is not OutOfMemoryException)
  { Console.Error.WriteLine("DIRECTED_DNS_WORKER_FAILED " + ex.GetType().Name);
   return 1; } }
 internal async Task<int> RunToCompletionAsync()
 {
  Start(); var commandTask = CommandsAsync();
  // Wakes on whichever happens first: the command loop ends, the capture or accept loop ends, or a
  // drain is requested.
  var first = await Task.WhenAny([commandTask, receive, accept, stopping.Task]).ConfigureAwait(false);
  // A faulted loop rethrows here and skips the drain, so RunAsync reports exit code 1 and disposal
  // shuts capture down.
  if (first.IsFaulted) await first.ConfigureAwait(false);
  try { await DrainAsync().ConfigureAwait(false); }
  catch (OperationCanceledException) when (networkChanged) { }
  // Exit 3 tells the parent the network changed, 1 that a tracked operation failed, 0 a normal
  // stop.
  return networkChanged ? 3
   : faulted ? 1 : 0;
 }

 internal void Start()
 { listener.Server.ExclusiveAddressUse = true; listener.Start();
  proxyPort = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
  probeSocket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
  probePort = (ushort)((IPEndPoint)probeSocket.LocalEndPoint!).Port;
  // Captures outbound, unfragmented IPv4 only: non-loopback UDP to port 53, TCP to port 53 or sent
  // from the proxy port, plus the loopback probe from probePort to port 53; both ports must be
  // known before this string is built.
  var filter = $"outbound and ip and ip.FragOff == 0 and !ip.MF and ((!loopback and ((udp and udp.DstPort == 53) or (tcp and (tcp.DstPort == 53 or tcp.SrcPort == {proxyPort})))) or (loopback and udp and udp.SrcPort == {probePort} and udp.DstPort == 53))";
  handle = native.Open(filter, WinDivertLayer.Network, 100, 16, out var open);
  // A zero or -1 handle means the open failed; the handle is reset to zero so disposal will not
  // try to close it.
  if (handle is { } h ? h == IntPtr.Zero || h == new IntPtr(-1) : true)
  { handle = IntPtr.Zero; throw new Win32Exception(open); }
  NetworkChange.NetworkAddressChanged += NetworkChanged;
  // The receive loop blocks in native calls, so it runs on its own long-running thread.
  receive = Task.Factory.StartNew(ReceiveLoop, CancellationToken.None,
   TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
  accept = AcceptAsync(); }
 /// <summary>
 /// Sets networkChanged before draining so RunToCompletionAsync returns 3, then cancels lifetime to
 /// abort work bound to the old network.
 /// </summary>
 void NetworkChanged(object? sender, EventArgs args) { networkChanged = true; BeginDrain(); lifetime.Cancel(); }
 /// <summary>
 /// Can run several times; TrySetResult ignores later completions.
 /// </summary>
 void BeginDrain() { draining = true; idle.Cancel(); stopping.TrySetResult(); }
 async Task CommandsAsync()
 { while (await commands.ReadLineAsync(lifetime.Token).ConfigureAwait(false) is { } line)
  { var msg = JsonSerializer.Deserialize<DnsWorkerMessage>(line); if (msg is null) continue;
   // An answer for an unknown id, such as one arriving after its waiter gave up, is ignored.
   if (msg.Kind == "answer" && replies.TryGetValue(msg.Id, out var reply)) reply.TrySetResult(msg.Packet!);
   else if (msg.Kind == "stop") BeginDrain();
   else if (msg.Kind == "probe")
   { var bytes = new byte[sizeof(long)]; BinaryPrimitives.WriteInt64BigEndian(bytes, msg.Id);
    await probeSocket.SendToAsync(bytes, SocketFlags.None, new IPEndPoint(IPAddress.Loopback, 53), lifetime.Token).ConfigureAwait(false); }
  } BeginDrain(); }
 async Task ReceiveLoop()
 { var buffer = new byte[65535];
  while (true)
  { uint length = 0; var addr = default(WinDivertAddress);
    // Error 232 ends the loop without a fault, as after DrainAsync or DisposeAsync shut down
    // receiving; any other failure faults the loop.
    if (!native.Recv(handle, buffer, (uint)buffer.Length, ref length, ref addr, out var err)) { if (err == 232) return; throw new Win32Exception(err); }
    // Copied out because the shared buffer is reused by the next receive while handlers may still
    // run.
    var packet = buffer.AsSpan(0, checked((int)length)).ToArray();
    // Packets DnsPacket cannot parse are reinjected unchanged, so capture does not hold back
    // unrelated traffic.
    if (!DnsPacket.Read(packet, out var dns)) { Inject(packet, addr); continue; }
    // The probe is consumed here rather than reinjected, so it never reaches a resolver; the
    // payload must be exactly the 8-byte id.
    if (addr.Loopback && dns.Protocol == 17 && dns.SourcePort == probePort
     && dns.Local == 0x7F000001 && dns.Remote == 0x7F000001 && packet.Length == dns.Payload + sizeof(long))
    { await SendAsync(new("probe", BinaryPrimitives.ReadInt64BigEndian(packet.AsSpan(dns.Payload)), null, 0, null)).ConfigureAwait(false);
     RetireTcpMappings(); continue; }
    if (dns.Local == 0 || dns.Remote == 0 || dns.Remote >= 0xE0000000) { Inject(packet, addr); continue; }
    // TCP goes through the flow table even while draining, so established proxy flows keep
    // working.
    if (dns.Protocol == 6) { await ProcessTcpPacketAsync(packet, dns, addr).ConfigureAwait(false); continue; }
    // Once draining, new UDP queries go on to their original resolver instead of being answered
    // here.
    if (draining || !router.Selects(packet.AsSpan(dns.Payload))) { Inject(packet, addr); continue; }
    // Handled concurrently so a slow resolution does not stall the capture loop.
    var id = Interlocked.Increment(ref nextId); Track(id, () => HandleUdpAsync(id, packet, dns, addr)); } }
 void Track(long id, Func<Task> run)
 { var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
  // Registered before the work starts, so DrainAsync sees it even if the run finishes at once.
  operations[id] = completion.Task;
  _ = Handle(); async Task Handle()
  { try { await run().ConfigureAwait(false); }
   catch (Exception ex) when (ex is not OutOfMemoryException)
   { faulted = true; BeginDrain(); }
   finally { completion.TrySetResult(); operations.TryRemove(id, out _); } } }
 async Task HandleUdpAsync(long id, byte[] packet, DnsPacket dns, WinDivertAddress addr)
 { await SendAsync(new("start", id, null, MtuProbeSearch.InitialResponseWait.TotalMilliseconds * 2, null)).ConfigureAwait(false);
  try
  { var query = packet.AsSpan(dns.Payload).ToArray();
   var answer = await router.ResolveSelectedAsync(query, lifetime.Token).ConfigureAwait(false);
   // With no answer, a network change, or an answer longer than the query's UDP limit, the
   // original query is released so the client's own resolver answers it.
   if (answer is null
    || networkChanged
    || answer.Length > DnsMessage.UdpLimit(query)) { Inject(packet, addr); return; }
   var ret = DnsPacket.Answer(packet, dns, answer);
   // Only reflected packets have this flag bit cleared; pass-through reinjections keep the
   // captured address as it was.
   addr.LayerEventFlags &= ~0x20000UL;
   Inject(ret, addr);
  }
  finally { await SendAsync(new("done", id, null, 0, null)).ConfigureAwait(false); } }
 /// <summary>
 /// The parent performs the exchange; wait is only passed along as a millisecond value, and only
 /// token bounds the local wait.
 /// </summary>
 async Task<byte[]?> ExchangeRpcAsync(byte[] query, TimeSpan wait, CancellationToken token)
 { var id = Interlocked.Increment(ref nextId); var reply = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
  // Registered before sending so an answer that comes back at once still finds its waiter.
  replies[id] = reply;
  try { await SendAsync(new("query", id, query, wait.TotalMilliseconds, null)).ConfigureAwait(false); return await reply.Task.WaitAsync(token).ConfigureAwait(false); }
  finally { replies.TryRemove(id, out _); } }
 async Task SendAsync(DnsWorkerMessage msg)
 { await output.WaitAsync(lifetime.Token).ConfigureAwait(false);
  try { await events.WriteLineAsync(JsonSerializer.Serialize(msg)).ConfigureAwait(false); await events.FlushAsync(lifetime.Token).ConfigureAwait(false); }
  finally { output.Release(); } }
 void Inject(byte[] packet, WinDivertAddress addr)
 { native.CalcChecksums(packet, ref addr); if (!native.Send(handle, packet, (uint)packet.Length, IntPtr.Zero, ref addr, out var err)) throw new Win32Exception(err); }
 async Task DrainAsync()
 { BeginDrain(); await SendAsync(new("draining", 0, null, 0, null)).ConfigureAwait(false); listener.Stop();
  try { await accept.ConfigureAwait(false); }
  catch (Exception ex) when (ex is SocketException or OperationCanceledException) { }
  // Waits at most LineFailureTimeout for tracked queries; a longer wait throws, and the worker
  // exits as failed through RunAsync.
  await Task.WhenAll(operations.Values).WaitAsync(ManagedTunnelCoordinator.LineFailureTimeout).ConfigureAwait(false);
  if (handle != IntPtr.Zero)
  { if (!native.Shutdown(handle, WinDivertShutdownMode.Receive, out var err)) throw new Win32Exception(err); await receive.ConfigureAwait(false); } }
 public async ValueTask DisposeAsync()
 {
  // Cancels everything up front; each wait below swallows errors so the native handle still gets
  // closed.
  BeginDrain(); NetworkChange.NetworkAddressChanged -= NetworkChanged; listener.Stop(); lifetime.Cancel(); probeSocket.Dispose();
  try { await accept.ConfigureAwait(false); }
  catch (Exception ex) when (ex is not OutOfMemoryException) { }
  // Closes sockets still attached to flows, ending relays that are blocked on them.
  foreach (var flow in tcp.Values) flow.Socket?.Dispose();
  try { await Task.WhenAll(operations.Values).ConfigureAwait(false); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
  if (handle != IntPtr.Zero)
  { native.Shutdown(handle, WinDivertShutdownMode.Receive, out _);
   try { await receive.ConfigureAwait(false); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
   // Only a Close failure escapes disposal.
   if (!native.Close(handle, out var err)) throw new Win32Exception(err); handle = IntPtr.Zero; }
  lifetime.Dispose(); idle.Dispose(); output.Dispose(); }
 async Task ProcessTcpPacketAsync(byte[] packet, DnsPacket dns, WinDivertAddress addr)
 {
  // Packets from the proxy port are the proxy's replies, so the client port is their destination
  // port rather than their source.
  var fromProxy = dns.SourcePort == proxyPort;
  var key = fromProxy ? new TcpKey(dns.Local, dns.Remote, dns.DestinationPort) : new TcpKey(dns.Local, dns.Remote, dns.SourcePort);
  // Byte 13 of the TCP header holds the flags; SYN set with ACK clear marks a new client
  // connection.
  var flags = packet[dns.Header + 13];
  if (!fromProxy && (flags & 0b0001_0010) == 0b10 && !draining && !tcp.ContainsKey(key))
  { var flow = new TcpFlow(packet.Length != dns.Payload);
   // Bypass flows are stamped closed at once so RetireTcpMappings removes them after the
   // quarantine.
   if (flow.Bypass) flow.Closed = Stopwatch.GetTimestamp(); else flow.HandshakeId = Interlocked.Increment(ref nextId);
   // Only the inserter announces the handshake; a repeated SYN finds the existing flow.
   if (tcp.TryAdd(key, flow) && !flow.Bypass) await SendAsync(new("start", flow.HandshakeId, null, MtuProbeSearch.InitialResponseWait.TotalMilliseconds * 2, null)).ConfigureAwait(false); }
  // Unmapped tuples, and the relay's own upstream connections registered as bypass, go out
  // unchanged.
  if (!tcp.TryGetValue(key, out var current) || current.Bypass) { Inject(packet, addr); return; }
  // Rewrites the packet in place for the other side of the proxy; fromProxy selects the direction.
  DnsPacket.Reflect(packet, dns, fromProxy, proxyPort);
  addr.LayerEventFlags &= ~0x20000UL;
  // A reset from either side tears down the mapping at once and closes the handshake's "start"
  // with a "done".
  Inject(packet, addr); if ((flags & 4) != 0)
  { current.Socket?.Dispose(); tcp.TryRemove(key, out _);
   if (current.HandshakeId != 0) await SendAsync(new("done", current.HandshakeId, null, 0, null)).ConfigureAwait(false); } }
 void RetireTcpMappings()
 {
  // Runs on each probe and removes flows whose Closed stamp is at least FrozenQuarantineDuration
  // old; flows still open have Closed zero and stay.
  var timestamp = Stopwatch.GetTimestamp();
  foreach (var (key, flow) in tcp)
  { var closed = Volatile.Read(ref flow.Closed);
   // Removing by key and value skips the entry if a newer flow has replaced it under the same key.
   if (closed > 0 && Stopwatch.GetElapsedTime(closed, timestamp) >= TranslationTable.FrozenQuarantineDuration) tcp.TryRemove(new KeyValuePair<TcpKey, TcpFlow>(key, flow)); } }
 /// <summary>
 /// Proxies one accepted client connection: independent query frames are resolved through the
 /// router, several at a time, while the first opaque frame switches the connection to a raw relay
 /// to the resolver.
 /// </summary>
 async Task RelayTcpAsync(long id, TcpKey key, TcpFlow flow, Socket client, IPAddress local, IPAddress resolver)
 { using var downstream = new NetworkStream(client, ownsSocket: true);
  using var connection = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
  // reading stops on drain or connection failure, while queries already dispatched stop only on
  // connection failure.
  using var reading = CancellationTokenSource.CreateLinkedTokenSource(idle.Token, connection.Token);
  NetworkStream? upstream = null; Socket? upstreamSocket = null;
  var bypassKey = default(TcpKey);
  var pending = new List<Task>();
  using var queries = new DnsTcpQueries(router, Dispatch, Return);
  async Task Connect(CancellationToken token)
  {
   // The upstream connection is opened lazily, at most once per client connection.
   if (upstream is not null) return;
   upstreamSocket = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true, ExclusiveAddressUse = true };
   upstreamSocket.Bind(new IPEndPoint(local, 0));
   bypassKey = new(BinaryPrimitives.ReadUInt32BigEndian(local.GetAddressBytes()), BinaryPrimitives.ReadUInt32BigEndian(resolver.GetAddressBytes()), (ushort)((IPEndPoint)upstreamSocket.LocalEndPoint!).Port);
   // The bypass entry must exist before the SYN goes out, or the capture loop would redirect this
   // connection into the proxy itself.
   if (!tcp.TryAdd(bypassKey, new(true))) throw new IOException("TCP tuple already owned");
   await upstreamSocket.ConnectAsync(new IPEndPoint(resolver, 53), token).ConfigureAwait(false);
   upstream = new(upstreamSocket, ownsSocket: true);
  }
  async Task<byte[]> Dispatch(byte[] query, CancellationToken token)
  {
   await Connect(token).ConfigureAwait(false);
   // DNS over TCP prefixes each message with its 16-bit big-endian length; e.g. a 45-byte query is
   // sent as 00 2D and then the body.
   var prefix = new byte[2]; BinaryPrimitives.WriteUInt16BigEndian(prefix, (ushort)query.Length);
   await upstream!.WriteAsync(prefix, token).ConfigureAwait(false);
   await upstream.WriteAsync(query, token).ConfigureAwait(false); await upstream.ReadExactlyAsync(prefix, token).ConfigureAwait(false);
   var response = new byte[BinaryPrimitives.ReadUInt16BigEndian(prefix)]; await upstream.ReadExactlyAsync(response, token).ConfigureAwait(false); return response;
  }
  async Task Return(byte[] answer, CancellationToken token)
  { var p = new byte[2]; BinaryPrimitives.WriteUInt16BigEndian(p, (ushort)answer.Length);
   await downstream.WriteAsync(p, token).ConfigureAwait(false); await downstream.WriteAsync(answer, token).ConfigureAwait(false); }
  async Task ProcessOne(byte[] query)
  { var queryId = Interlocked.Increment(ref nextId);
   // Each pipelined query announces its own id, with a timeout covering its LineFailureTimeout
   // bound plus one initial response wait.
   await SendAsync(new("start", queryId, null, (ManagedTunnelCoordinator.LineFailureTimeout + MtuProbeSearch.InitialResponseWait).TotalMilliseconds, null)).ConfigureAwait(false);
   try
   { try { using var wait = CancellationTokenSource.CreateLinkedTokenSource(connection.Token); wait.CancelAfter(ManagedTunnelCoordinator.LineFailureTimeout); await queries.DispatchAsync(query, wait.Token).ConfigureAwait(false); }
    catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { connection.Cancel(); } }
   finally { await SendAsync(new("done", queryId, null, 0, null)).ConfigureAwait(false); } }
  try
  {
   client.NoDelay = true;
   while (!draining)
   {
    var frame = await ReadFrameAsync(downstream, reading.Token).ConfigureAwait(false);
    // Null means the client closed between frames; successfully finished queries are dropped so
    // pending does not grow with the connection.
    if (frame is null) break; pending.RemoveAll(task => task.IsCompletedSuccessfully);
    if (frame.Opaque)
    { await Task.WhenAll(pending).ConfigureAwait(false); await SendAsync(new("start", id, null,
      (ManagedTunnelCoordinator.LineFailureTimeout + MtuProbeSearch.InitialResponseWait).TotalMilliseconds, null)).ConfigureAwait(false);
     try { using (var wait = CancellationTokenSource.CreateLinkedTokenSource(connection.Token))
     { wait.CancelAfter(ManagedTunnelCoordinator.LineFailureTimeout); await Connect(wait.Token).ConfigureAwait(false); await upstream!.WriteAsync(frame.Bytes, wait.Token).ConfigureAwait(false); } }
     finally { await SendAsync(new("done", id, null, 0, null)).ConfigureAwait(false); }
     // From here the connection is a plain byte pipe in both directions until either side
     // finishes.
     await RelayOpaqueAsync(downstream, upstream!, client, upstreamSocket!, reading.Token).ConfigureAwait(false); break;
    }
    // Not awaited, so the next frame can be read while this query resolves; the 2-byte prefix is
    // stripped.
    pending.Add(ProcessOne(frame.Bytes[2..]));
   }
  }
  catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
  finally { try { await Task.WhenAll(pending).ConfigureAwait(false); } finally {
  // Half-closes toward the client after every answer has been written.
  try { client.Shutdown(SocketShutdown.Send); } catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
  upstream?.Dispose(); upstreamSocket?.Dispose();
  // Upstream's TIME_WAIT can outlive a quick downstream close. Leave both halves owned until then.
  if (bypassKey != default && tcp.TryGetValue(bypassKey, out var bypass)) Volatile.Write(ref bypass.Closed, Stopwatch.GetTimestamp());
  // Marks the client flow closed so RetireTcpMappings drops it after the quarantine.
  Volatile.Write(ref flow.Closed, Stopwatch.GetTimestamp()); } } }
 /// <summary>
 /// Returns null on a clean end before a frame, a query frame when a complete standard query
 /// arrives, or otherwise an opaque frame with the bytes read so far.
 /// </summary>
 internal static async Task<TcpFrame?> ReadFrameAsync(Stream stream, CancellationToken idleToken)
 { using var wait = CancellationTokenSource.CreateLinkedTokenSource(idleToken);
  // The first byte may wait as long as idleToken allows; the rest of the frame must arrive within
  // InitialResponseWait.
  var prefix = new byte[2]; if (await stream.ReadAsync(prefix.AsMemory(0, 1), idleToken).ConfigureAwait(false) == 0) return null;
  wait.CancelAfter(MtuProbeSearch.InitialResponseWait);
  var bytes = new List<byte> { prefix[0] };
  async Task<bool> Read(int count)
  {
   var buffer = new byte[count]; var at = 0;
   try { while (at < count) { var read = await stream.ReadAsync(buffer.AsMemory(at), wait.Token).ConfigureAwait(false); if (read == 0) return false; bytes.AddRange(buffer.AsSpan(at, read).ToArray()); at += read; } return true; }
   catch (OperationCanceledException) when (!idleToken.IsCancellationRequested) { return false; }
  }
  if (!await Read(1).ConfigureAwait(false)) return new([.. bytes], true);
  var size = (bytes[0] << 8) | bytes[1];
  // Offsets include the 2-byte prefix: offset 4 is the header flags, whose QR and opcode bits must
  // be zero, and offset 6 is the question count, which must be 1; prefix 00 1D gives size 29, so
  // 12 header bytes and then 17 more are read.
  if (size < DnsMessage.HeaderSize || !await Read(DnsMessage.HeaderSize).ConfigureAwait(false)
   || (DnsMessage.U16(bytes.ToArray(), 4) & 0xf800) != 0 || DnsMessage.U16(bytes.ToArray(), 6) != 1
   || !await Read(size - DnsMessage.HeaderSize).ConfigureAwait(false)) return new([.. bytes], true);
  var query = bytes.ToArray();
  // Complete frames that are not independent queries are still treated as opaque.
  return new(query, !DnsMessage.IsIndependentQuery(query.AsSpan(2), out _)); }
 static async Task RelayOpaqueAsync(Stream client, Stream original, Socket clientSocket, Socket originalSocket, CancellationToken token)
 { using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
  // Each direction half-closes its target when its source ends, and a failure in one cancels the
  // other.
  await Task.WhenAll(Pipe(client, original, originalSocket), Pipe(original, client, clientSocket)).ConfigureAwait(false);
  async Task Pipe(Stream source, Stream target, Socket targetSocket)
  { try { await source.CopyToAsync(target, stop.Token).ConfigureAwait(false); targetSocket.Shutdown(SocketShutdown.Send); } catch { stop.Cancel(); throw; } } }
 /// <summary>
 /// Bytes keeps the length prefix; Opaque means the bytes are forwarded untouched instead of being
 /// resolved.
 /// </summary>
 internal sealed record TcpFrame(byte[] Bytes, bool Opaque);
 readonly record struct TcpKey(uint Local, uint Resolver, ushort ClientPort);
 /// <summary>
 /// Bypass flows pass packets through unchanged; Closed is zero while open and otherwise the
 /// Stopwatch stamp that retirement measures from; HandshakeId stays zero for bypass flows.
 /// </summary>
 sealed class TcpFlow(bool bypass)
 { internal readonly bool Bypass = bypass;
  internal System.Net.Sockets.Socket? Socket;
  internal long Closed, HandshakeId; }
}
