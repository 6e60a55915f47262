/*
 * Talks JSON-RPC 2.0 over HTTP POST to a local MCP endpoint, then reads tool results from the
 * replies. InitializeAsync must run first: it sends initialize, adopts the protocol version the
 * server returns, then posts the initialized notification. Every later request carries that
 * version, plus the session id once a response has supplied one. RequestAsync accepts either a
 * plain JSON body or a server-sent event stream and returns the result whose id matches the
 * request. HTTP, envelope and tool failures all surface as ReplayReadException, and DisposeAsync
 * ends the session with a DELETE.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace DorroTia.Client.Product.GameAssistant;

internal sealed class ReplayMcpClient : IAsyncDisposable
{
    readonly HttpClient http;
    readonly Uri endpoint;
    /// <summary>
    /// Version offered in initialize; it is also the header value until the server answers with its
    /// own.
    /// </summary>
    internal const string Protocol = "2026-07-28";
    /// <summary>
    /// Incremented before each request, so the first id is 1; each reply must echo the current id.
    /// </summary>
    int requestId;
    string negotiatedProtocol;
    /// <summary>
    /// Null until a response carries Mcp-Session-Id; DisposeAsync sends its DELETE only while this
    /// is set.
    /// </summary>
    string? sessionId;

    public ReplayMcpClient(HttpClient http, Uri endpoint)
    {
        this.http = http;
        this.endpoint = endpoint;
        negotiatedProtocol = Protocol;
    }

    internal async Task InitializeAsync(CancellationToken token)
    {
        var parameters = new
        {
            protocolVersion = Protocol, capabilities = new { },
            clientInfo = new { name = "DorroTia replay inspection", version = "1.0" }
        };
        var result = await RequestAsync("initialize", parameters, token).ConfigureAwait(false);
        // The server's choice wins even if it differs from Protocol; a missing protocolVersion
        // makes GetProperty throw KeyNotFoundException, not ReplayReadException.
        negotiatedProtocol = result.GetProperty("protocolVersion").GetString()!;
        // Passing no id makes this a notification, so no JSON-RPC reply is expected; only the HTTP
        // status is checked and the body is never read.
        using var request = CreateRequest("notifications/initialized", null, null);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        ValidateHttp(response);
    }

    internal async Task<JsonElement> RequestAsync(
        string method, object? parameters, CancellationToken token)
    {
        int id = ++requestId;
        using var request = CreateRequest(method, parameters, id);
        using var response = await http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        ValidateHttp(response);
        // Only the first header value counts: the initialize reply may set the session, but on any
        // later call a different value, or one appearing when none was stored, is a protocol
        // failure.
        if (response.Headers.TryGetValues("Mcp-Session-Id", out var headers))
        {
            var values = headers.ToArray();
            if (method != "initialize" && values[0] != sessionId) throw ProtocolFailure();
            sessionId = values[0];
        }
        await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        // Events end at blank lines and their data: lines are joined; notifications are skipped,
        // and the first event that is not a notification is taken as the reply.
        if (response.Content.Headers.ContentType?.MediaType == "text/event-stream")
        {
            using var reader = new StreamReader(stream);
            var data = new StringBuilder();
            while (await reader.ReadLineAsync(token).ConfigureAwait(false) is { } line)
            {
                // line[5..] drops the prefix and TrimStart the optional space, so "data: {...}"
                // yields "{...}".
                if (line.StartsWith("data:", StringComparison.Ordinal)) data.AppendLine(line[5..].TrimStart(' '));
                if (line.Length == 0 && data.Length > 0)
                {
                    using var eventDocument = JsonDocument.Parse(data.ToString());
                    // A non-notification event with a different id throws inside GetResult rather
                    // than being skipped.
                    if (!IsNotification(eventDocument.RootElement)) return GetResult(eventDocument.RootElement, id);
                    data.Clear();
                }
            }
            // A last event with no trailing blank line is still parsed; a stream with no events,
            // or only notifications, is a protocol failure.
            if (data.Length > 0) return ParseResponse(data.ToString(), id);
            throw ProtocolFailure();
        }
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: token).ConfigureAwait(false);
        return GetResult(document.RootElement, id);
    }

    /// <summary>
    /// Checks in a fixed order: errorCode, then _meta.error_code, both mapped by ThrowCode; then
    /// isError true, status "error" or any error property, each of which gives Unknown. A
    /// non-object is a protocol failure.
    /// </summary>
    internal static void ThrowIfToolFailed(JsonElement result)
    {
        if (result.ValueKind != JsonValueKind.Object) throw ProtocolFailure();
        if (result.TryGetProperty("errorCode", out var code)) ThrowCode(code);
        if (result.TryGetProperty("_meta", out var meta) &&
            meta.ValueKind == JsonValueKind.Object && meta.TryGetProperty("error_code", out code)) ThrowCode(code);
        if ((result.TryGetProperty("isError", out var flag) && flag.ValueKind == JsonValueKind.True) ||
            (result.TryGetProperty("status", out var status) &&
                status.ValueKind == JsonValueKind.String && status.GetString() == "error") ||
            result.TryGetProperty("error", out _))
            throw new ReplayReadException(ReplayReadStatus.Unknown, "NVIDIA MCP 返回操作失败；未确认设置结果。");
    }

    /// <summary>
    /// Prefers structuredContent; otherwise parses the first text item of content as JSON. Each
    /// layer passes through ThrowIfToolFailed, so the payload must itself be an object.
    /// </summary>
    internal static JsonElement ToolData(JsonElement result)
    {
        ThrowIfToolFailed(result);
        if (result.TryGetProperty("structuredContent", out var data))
        {
            ThrowIfToolFailed(data);
            return data;
        }
        if (result.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in content.EnumerateArray())
            {
                // An item with no type is treated as text; only an explicit non-text type is
                // skipped.
                if (item.TryGetProperty("type", out var kind) && kind.GetString() != "text") continue;
                if (!item.TryGetProperty("text", out var text) || text.ValueKind != JsonValueKind.String) continue;
                using var document = JsonDocument.Parse(text.GetString()!);
                ThrowIfToolFailed(document.RootElement);
                // Cloned because the parsed document is disposed on return.
                return document.RootElement.Clone();
            }
        }
        throw ProtocolFailure();
    }

    /// <summary>
    /// A null id builds a notification, and params is left out when null.
    /// </summary>
    private HttpRequestMessage CreateRequest(string method, object? parameters, int? id)
    {
        var envelope = new Dictionary<string, object?> { ["jsonrpc"] = "2.0", ["method"] = method };
        if (id.HasValue) envelope["id"] = id.Value;
        if (parameters is not null) envelope["params"] = parameters;
        var request = new HttpRequestMessage(HttpMethod.Post, endpoint) {
            Content = new StringContent(JsonSerializer.Serialize(envelope), Encoding.UTF8, "application/json") };
        // Both media types are accepted because RequestAsync can read either.
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.Accept.ParseAdd("text/event-stream");
        // initialize goes without version or session headers, since neither is known yet.
        if (method != "initialize") AddSessionHeaders(request);
        return request;
    }

    private void AddSessionHeaders(HttpRequestMessage request)
    {
        request.Headers.Add("MCP-Protocol-Version", negotiatedProtocol);
        if (sessionId is not null) request.Headers.Add("Mcp-Session-Id", sessionId);
    }

    /// <summary>
    /// Clearing sessionId before sending makes a second call return at once; the request waits at
    /// most one second, ignores the response status and swallows network, timeout and I/O errors.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (sessionId is null) return;
        using var request = new HttpRequestMessage(HttpMethod.Delete, endpoint);
        AddSessionHeaders(request);
        // Cleared only after AddSessionHeaders, which reads it to build the DELETE.
        sessionId = null;
        try {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            using var response = await http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or IOException) { }
    }

    /// <summary>
    /// 401 and 403 map to AccessDenied; any other non-2xx status maps to Unavailable.
    /// </summary>
    private static void ValidateHttp(HttpResponseMessage response)
    {
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new ReplayReadException(
                ReplayReadStatus.AccessDenied, "NVIDIA MCP 访问未获许可；未读取凭据或调整访问级别。");
        if (!response.IsSuccessStatusCode)
            throw new ReplayReadException(
                ReplayReadStatus.Unavailable, "NVIDIA MCP 端点未正常响应；没有启动或启用任何组件。");
    }

    private static JsonElement ParseResponse(string text, int id)
    {
        using var document = JsonDocument.Parse(text);
        return GetResult(document.RootElement, id);
    }

    /// <summary>
    /// Requires jsonrpc "2.0" and an integer id equal to the request's; for example, a reply with
    /// id 2 to request 3 fails. error.data.errorCode goes through ThrowCode, any other error gives
    /// Unknown, and the result is cloned to outlive its document.
    /// </summary>
    private static JsonElement GetResult(JsonElement root, int id)
    {
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("jsonrpc", out var version) ||
            version.ValueKind != JsonValueKind.String || version.GetString() != "2.0" ||
            !root.TryGetProperty("id", out var value) ||
            !value.TryGetInt32(out var responseId) || responseId != id)
            throw ProtocolFailure();
        if (root.TryGetProperty("error", out var error))
        {
            if (error.ValueKind == JsonValueKind.Object &&
                error.TryGetProperty("data", out var data) &&
                data.ValueKind == JsonValueKind.Object &&
                data.TryGetProperty("errorCode", out var code)) ThrowCode(code);
            throw new ReplayReadException(ReplayReadStatus.Unknown, "NVIDIA MCP 请求失败；未确认回放状态。");
        }
        if (!root.TryGetProperty("result", out var result)) throw ProtocolFailure();
        return result.Clone();
    }

    /// <summary>
    /// A notification has jsonrpc "2.0", a string method and no id at all.
    /// </summary>
    private static bool IsNotification(JsonElement root)
        => root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("jsonrpc", out var version) &&
            version.ValueKind == JsonValueKind.String && version.GetString() == "2.0" &&
            !root.TryGetProperty("id", out _) &&
            root.TryGetProperty("method", out var method) && method.ValueKind == JsonValueKind.String;

    /// <summary>
    /// Never returns: three known string codes map to AccessDenied or Unavailable, and any other
    /// code, string or not, becomes Unknown.
    /// </summary>
    private static void ThrowCode(JsonElement code)
    {
        string? value = code.ValueKind == JsonValueKind.String ? code.GetString() : null;
        throw value switch {
            "access_level_restricted" => new ReplayReadException(
                ReplayReadStatus.AccessDenied, "NVIDIA MCP 访问级别不允许此操作。"),
            "overlay_not_available" => new ReplayReadException(
                ReplayReadStatus.Unavailable, "NVIDIA Overlay 未就绪；没有自动启用它。"),
            "overlay_timeout" => new ReplayReadException(
                ReplayReadStatus.Unavailable, "NVIDIA Overlay 响应超时；状态未确认。"),
            _ => new ReplayReadException(ReplayReadStatus.Unknown, "NVIDIA MCP 报告操作失败；状态未确认。")
        };
    }

    /// <summary>
    /// Returned rather than thrown, so call sites write throw ProtocolFailure() and the compiler
    /// sees the path end.
    /// </summary>
    internal static ReplayReadException ProtocolFailure()
        => new(
            ReplayReadStatus.Unknown,
            "NVIDIA MCP 响应不符合公开契约；未推断回放开关。");
}
