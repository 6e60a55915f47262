/*
 * HTTP client for the rules service that lists the game index and fetches per-game rules and
 * images under rules/v3. The default handler disables redirects and cookies and opens connections
 * through ControlApiConnection.ConnectAsync. The timeout is infinite, so only the token cancels a
 * request. Each call reads headers first, then ReadComplete checks the status and buffers the
 * whole body.
 */
namespace DorroTia.Rules.Core;

using DorroTia.Client.Transport;
using System.Net;
using System.Text.Json;

public sealed class GameRuleClient : IGameRuleClient, IDisposable
{
    readonly HttpClient http;

    static SocketsHttpHandler NewHandler() => new()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectCallback = ControlApiConnection.ConnectAsync,
    };

    /// <summary>
    /// A supplied handler replaces the default one, including its connect callback. Request paths
    /// are relative, so an origin whose path lacks a trailing slash loses its last segment when
    /// they are resolved.
    /// </summary>
    public GameRuleClient(Uri origin, HttpMessageHandler? handler = null) =>
        http = new HttpClient(handler ?? NewHandler())
        {
            BaseAddress = origin,
            Timeout = Timeout.InfiniteTimeSpan,
        };

    public async Task<GameRuleIndex> ListIndexAsync(CancellationToken token)
    {
        using var response = await http.GetAsync(
            "rules/v3/games", HttpCompletionOption.ResponseHeadersRead, token);
        return GameRuleParser.ReadIndex(await ReadComplete(response, token));
    }

    /// <summary>
    /// The index is flattened through NetworkViews into one array.
    /// </summary>
    public async Task<ProcessGameInfo[]> ListAsync(CancellationToken token) =>
        (await ListIndexAsync(token)).NetworkViews().ToArray();

    public async Task<CurrentContentDownload?> ReadAsync(
        string gameId, CancellationToken token)
    {
        using var response = await http.GetAsync($"rules/v3/games/{Uri.EscapeDataString(gameId)}/rules",
            HttpCompletionOption.ResponseHeadersRead, token);
        // A 410 Gone response returns null before ReadComplete, which would otherwise throw on
        // this status.
        if (response.StatusCode == HttpStatusCode.Gone) return null;
        var bytes = await ReadComplete(response, token);
        // The parsed document's GameId is replaced with the requested id.
        var document = GameRuleParser.Read(bytes) with { GameId = gameId };
        return new CurrentContentDownload(bytes, document);
    }

    public async Task<CurrentContentDownload> ReadImageAsync(
        string gameId, CancellationToken token)
    {
        using var response = await http.GetAsync(
            $"rules/v3/images/{Uri.EscapeDataString(gameId)}",
            HttpCompletionOption.ResponseHeadersRead, token);
        var bytes = await ReadComplete(response, token);
        // A missing header yields an empty updatedAt, and only the first value is used.
        var updatedAt = response.Headers.TryGetValues(
            "X-Image-Updated-At", out var values) ? values.FirstOrDefault() ?? "" : "";
        return new CurrentContentDownload(bytes, updatedAt);
    }

    static async Task<byte[]> ReadComplete(HttpResponseMessage response,
        CancellationToken token)
    {
        // Non-success statuses throw HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(token);
    }

    public void Dispose() => http.Dispose();
}
