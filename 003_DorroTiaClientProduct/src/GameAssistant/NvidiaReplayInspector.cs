/*
 * Reads, and optionally sets, an app's instant-replay switch over an MCP HTTP endpoint found by an
 * injected discovery. ObserveCoreAsync opens a session, lists the offered tools, calls the status
 * tool and returns evidence together with the still-open client. ObserveAsync closes that client
 * and turns failures into evidence with an unknown switch, which InspectAsync and ReadSettingAsync
 * consume. WriteSettingAsync keeps the session open, so its compare-and-write reads and writes
 * over one connection. Deadlines come from linked cancellation tokens; the caller's own
 * cancellation is rethrown, while other timeouts become unavailable results.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace DorroTia.Client.Product.GameAssistant;

/// <summary>Inspector for a user-enabled, currently reachable NVIDIA MCP endpoint.</summary>
public sealed partial class NvidiaReplayInspector : IReplayInspector, IReplaySettings
{
    public const string Source = "https://github.com/NVIDIA/nvidia-app-skills/blob/ac865f6542e7d9bc6959b37163ca569962ec59ad/skills/nvidia-app/references/mcp-tool-contract.md";
    private const string StatusTool = "nvapp_overlay_get_status";
    private const string CaptureTool = "nvapp_overlay_capture";
    private readonly IReplayEndpointDiscovery discovery;
    private readonly HttpClient http;
    /// <summary>
    /// One shared client for the parameterless constructor, with no proxy and no redirects. Its
    /// timeout is infinite because each call sets its own deadline through a cancelled token.
    /// </summary>
    private static readonly Lazy<HttpClient> SharedHttp = new(() => new(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false })
    {
        Timeout = Timeout.InfiniteTimeSpan
    });

    public NvidiaReplayInspector() : this(new ReplayNvidiaEndpointDiscovery(), SharedHttp.Value) { }

    public NvidiaReplayInspector(IReplayEndpointDiscovery discovery, HttpClient http)
    {
        this.discovery = discovery ?? throw new ArgumentNullException(nameof(discovery));
        this.http = http ?? throw new ArgumentNullException(nameof(http));
    }

    public async Task<ReplayInspection> InspectAsync(CancellationToken token = default)
    {
        // The 2-second limit sits on top of ObserveAsync's 10 seconds. ObserveAsync only absorbs
        // cancellation that its own token didn't request, so this timeout escapes it and is turned
        // into Unavailable evidence here.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(2));
        try
        {
            var observed = await ObserveAsync(timeout.Token).ConfigureAwait(false);
            return new([observed.Evidence]);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return new([Unknown(ReplayReadStatus.Unavailable, "NVIDIA MCP 检查超时；未确认回放状态。").Evidence]);
        }
    }

    public async Task<AssistantValue> ReadSettingAsync(CancellationToken token = default)
    {
        var snapshot = await ObserveAsync(token).ConfigureAwait(false);
        // Any result other than a read boolean surfaces as InvalidOperationException carrying the
        // evidence's detail text.
        return snapshot.Evidence.ConfigurationEnabled is { } enabled ? SettingValue(enabled) : throw new InvalidOperationException(snapshot.Evidence.Detail);
    }

    /// <summary>
    /// Compare-and-write of the switch: the live value is read through the same MCP session and
    /// must equal expected before the capture tool is called. Nothing is sent when the tool is not
    /// offered or the value already matches.
    /// </summary>
    public async Task WriteSettingAsync(AssistantValue expected, AssistantValue next, CancellationToken token = default)
    {
        // Both values are parsed first, so a malformed value throws NotSupportedException before
        // any connection is made.
        bool before = ParseSetting(expected), after = ParseSetting(next);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        // Transport failures and the deadline become read failures, which callers report as an
        // unconfirmed result; the caller's own cancellation still propagates.
        try
        {
            await using var snapshot = await ObserveCoreAsync(deadline.Token).ConfigureAwait(false);
            // A null client means ObserveCoreAsync returned unknown evidence, for example no
            // endpoint or no status tool. A switch that differs from expected means it changed
            // after it was read.
            if (snapshot.Client is null || snapshot.Evidence.ConfigurationEnabled != before)
                throw new AssistantWriteNotStartedException("NVIDIA 即时回放开关已变化或无法确认；未写入。");
            if (!snapshot.Evidence.CanSetInstantReplay)
                throw new AssistantWriteNotStartedException("当前 NVIDIA 接口未提供设置能力；未写入。");
            // When expected equals next and the live value has been confirmed, no call is needed.
            if (before == after) return;
            var response = await snapshot.Client.RequestAsync("tools/call",
                new { name = CaptureTool, arguments = new { instantReplay = after } }, deadline.Token).ConfigureAwait(false);
            ReplayMcpClient.ThrowIfToolFailed(response);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        { throw new ReplayReadException(ReplayReadStatus.Unavailable, "NVIDIA MCP 响应超时；设置结果未确认。"); }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException)
        { throw new ReplayReadException(ReplayReadStatus.Unavailable, "NVIDIA MCP 连接失败；设置结果未确认。"); }
    }

    /// <summary>
    /// Returns evidence only: the client is removed from the returned copy and the session is
    /// closed. Each failure becomes unknown evidence with a status: Unavailable for transport,
    /// timeout or endpoint-file errors, AccessDenied for permission errors, and Unknown for
    /// unparsable data.
    /// </summary>
    private async Task<Snapshot> ObserveAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            var snapshot = await ObserveCoreAsync(deadline.Token).ConfigureAwait(false);
            // The copy is built before finally disposes the original, so the returned record never
            // holds a disposed client.
            try { return snapshot with { Client = null }; }
            finally { if (snapshot != null) await snapshot.DisposeAsync().ConfigureAwait(false); }
        }
        catch (ReplayReadException ex) { return Unknown(ex.Status, ex.Message); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return Unknown(ReplayReadStatus.Unavailable, "NVIDIA MCP 检查超时；未确认回放状态。"); }
        catch (UnauthorizedAccessException) { return Unknown(ReplayReadStatus.AccessDenied, "无法读取当前用户的 NVIDIA MCP 端点信息。"); }
        catch (HttpRequestException) { return Unknown(ReplayReadStatus.Unavailable, "NVIDIA MCP 连接失败；没有启动或启用任何组件。"); }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            return Unknown(ReplayReadStatus.Unavailable, "NVIDIA MCP 端点信息不可用；没有扫描其他位置或端口。");
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return Unknown(ReplayReadStatus.Unknown, "NVIDIA MCP 数据格式不受支持；未推断回放开关。");
        }
    }

    private async Task<Snapshot> ObserveCoreAsync(CancellationToken token)
    {
        var endpoint = await discovery.FindEndpointAsync(token).ConfigureAwait(false);
        if (endpoint == null) return Unknown(ReplayReadStatus.Unavailable, "未发现已启用的 NVIDIA MCP HTTP 端点；没有启动服务或辅助程序。");
        // An endpoint the discovery rejects counts as a protocol failure, not as absence.
        if (!ReplayNvidiaEndpointDiscovery.IsSupportedEndpoint(endpoint)) throw ReplayMcpClient.ProtocolFailure();
        var client = new ReplayMcpClient(http, endpoint);
        // Ownership flag: finally disposes the client on every exit except a successful return,
        // where the Snapshot takes it over and its receiver must dispose it.
        var handedOff = false;
        try
        {
            await client.InitializeAsync(token).ConfigureAwait(false);
            var tools = new HashSet<string>(StringComparer.Ordinal);
            string? cursor = null;
            var seenCursors = new HashSet<string>(StringComparer.Ordinal);
            // Pages through tools/list until no nonempty nextCursor comes back. The first request
            // sends empty params and later ones send the cursor; a cursor seen before throws
            // instead of looping forever.
            do
            {
                var listed = await client.RequestAsync("tools/list", cursor is null ? new { } : new { cursor }, token).ConfigureAwait(false);
                if (!listed.TryGetProperty("tools", out var toolList) || toolList.ValueKind != JsonValueKind.Array) throw ReplayMcpClient.ProtocolFailure();
                foreach (var tool in toolList.EnumerateArray()) tools.Add(tool.GetProperty("name").GetString()!);
                if (listed.TryGetProperty("nextCursor", out var next) && next.ValueKind == JsonValueKind.String && next.GetString() is { Length: > 0 } nextCursor)
                { cursor = nextCursor; if (!seenCursors.Add(cursor)) throw new ReplayReadException(ReplayReadStatus.Unavailable, "NVIDIA MCP 工具分页重复；接口列表未能确认。"); }
                else cursor = null;
            } while (cursor != null);
            // Without the status tool no call is made, and the switch stays unknown.
            if (!tools.Contains(StatusTool)) return Unknown(ReplayReadStatus.Unsupported, "当前 NVIDIA MCP 未声明支持只读回放状态接口。");

            var response = await client.RequestAsync("tools/call", new { name = StatusTool, arguments = new { } }, token)
                .ConfigureAwait(false);
            var data = ReplayMcpClient.ToolData(response);
            // Only a JSON true or false counts; a missing or otherwise typed value gives unknown
            // evidence, never a switched-off reading.
            if (!data.TryGetProperty("instantReplayEnabled", out var enabled) || enabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return Unknown(ReplayReadStatus.Unknown, "NVIDIA 接口没有返回有效的即时回放开关；未按关闭处理。");
            // Whether the capture tool is offered decides CanSetInstantReplay and the detail text.
            var snapshot = new Snapshot(new(
                    "NVIDIA",
                    enabled.GetBoolean(),
                    ReplayReadStatus.Read,
                    "已读取 NVIDIA 即时回放配置；所选游戏的实际后台捕获仍未确认。" +
                    (tools.Contains(CaptureTool) ? "可选择修改开关；关闭可能丢失未保存的回放，恢复只能恢复开关。" : "当前接口未提供可用的目标设置能力。"),
                    Source)
                { CanSetInstantReplay = tools.Contains(CaptureTool) }, client);
            handedOff = true;
            return snapshot;
        }
        finally { if (!handedOff) await client.DisposeAsync().ConfigureAwait(false); }
    }

    /// <summary>
    /// Accepts only the exact lowercase strings produced by SettingValue.
    /// </summary>
    private static bool ParseSetting(AssistantValue value) => value.RawValue switch
    {
        "true" => true,
        "false" => false,
        _ => throw new NotSupportedException("NVIDIA 即时回放值必须为 true 或 false；日志值版本不受支持。")
    };

    private static AssistantValue SettingValue(bool enabled) => new(enabled ? "true" : "false", enabled ? "开启" : "关闭");

    private static Snapshot Unknown(ReplayReadStatus status, string detail) => new(new("NVIDIA", null, status, detail, Source), null);

    /// <summary>
    /// Disposing closes the MCP client when one is held; for evidence-only snapshots it does
    /// nothing.
    /// </summary>
    private sealed record Snapshot(ReplayProviderEvidence Evidence, ReplayMcpClient? Client) : IAsyncDisposable
    {
        public ValueTask DisposeAsync() => Client?.DisposeAsync() ?? ValueTask.CompletedTask;
    }
}
