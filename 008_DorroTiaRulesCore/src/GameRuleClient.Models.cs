/*
 * Data types for a game-rule client: per-game metadata deserialized from snake_case JSON, a
 * wrapper for the "games" list, downloaded content with its update stamp, a per-game read failure,
 * and the client contract. RulesTimestamp compares update stamps by meaning rather than by text,
 * so differently written offsets or trailing fraction zeros still count as the same instant.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DorroTia.Rules.Core;

public sealed record ProcessGameInfo
{
    /// <summary>
    /// Parameter order matches Deconstruct below, so adding or reordering a field means changing
    /// both.
    /// </summary>
    public ProcessGameInfo(
        string ScopeId,
        string GameId,
        string VariantId,
        string DisplayName,
        string VariantName,
        string ScopeName,
        string ImageAssetId,
        string? RulesUpdatedAt = null,
        string? ImageUpdatedAt = null,
        string[]? Modes = null)
    {
        this.ScopeId = ScopeId;
        this.GameId = GameId;
        this.VariantId = VariantId;
        this.DisplayName = DisplayName;
        this.VariantName = VariantName;
        this.ScopeName = ScopeName;
        this.ImageAssetId = ImageAssetId;
        this.RulesUpdatedAt = RulesUpdatedAt;
        this.ImageUpdatedAt = ImageUpdatedAt;
        this.Modes = Modes;
    }

    [System.Text.Json.Serialization.JsonPropertyName("scope_id")]
    public string ScopeId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("game_id")]
    public string GameId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("variant_id")]
    public string VariantId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("display_name")]
    public string DisplayName { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("variant_name")]
    public string VariantName { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("scope_name")]
    public string ScopeName { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("image_asset_id")]
    public string ImageAssetId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("rules_updated_at")]
    public string? RulesUpdatedAt { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("image_updated_at")]
    public string? ImageUpdatedAt { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("modes")]
    public string[]? Modes { get; init; }

    /// <summary>
    /// A null Modes falls back to the single mode "PROCESS". An empty array is kept as is and
    /// yields no modes.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<string> AvailableModes => this.Modes ?? ["PROCESS"];

    /// <summary>
    /// Excluded from JSON, so a deserialized instance always keeps the default true unless an
    /// initializer sets it.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool SupportsNetworkAcceleration { get; init; } = true;

    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayKind { get; init; } = "unverified";

    /// <summary>
    /// Defaults to an empty array, so a payload without "aliases" still gives a non-null value.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("aliases")]
    public string[] Aliases { get; init; } = [];

    public void Deconstruct(
        out string ScopeId,
        out string GameId,
        out string VariantId,
        out string DisplayName,
        out string VariantName,
        out string ScopeName,
        out string ImageAssetId,
        out string? RulesUpdatedAt,
        out string? ImageUpdatedAt,
        out string[]? Modes)
    {
        ScopeId = this.ScopeId;
        GameId = this.GameId;
        VariantId = this.VariantId;
        DisplayName = this.DisplayName;
        VariantName = this.VariantName;
        ScopeName = this.ScopeName;
        ImageAssetId = this.ImageAssetId;
        RulesUpdatedAt = this.RulesUpdatedAt;
        ImageUpdatedAt = this.ImageUpdatedAt;
        Modes = this.Modes;
    }
}

public sealed record ProcessGameList([property: System.Text.Json.Serialization.JsonPropertyName("games")] ProcessGameInfo[] Games);

internal static class RulesTimestamp
{
    /// <summary>
    /// Identical strings, including two nulls, match at once. A single null never matches, and two
    /// strings that differ and fail to parse are unequal. For example, "…T10:00:00.500Z" and
    /// "…T12:00:00.5+02:00" match: both name the same instant, and both fractions trim to "5".
    /// </summary>
    internal static bool Equal(string? left, string? right)
    {
        if (left == right)
        {
            return true;
        }

        if (left is null || right is null)
        {
            return false;
        }

        var leftValue = Parse(left);
        var rightValue = Parse(right);
        return leftValue is not null
            && rightValue is not null
            && leftValue.Value.Instant == rightValue.Value.Instant
            && leftValue.Value.Fraction == rightValue.Value.Fraction;
    }

    /// <summary>
    /// Accepts whole seconds, an optional run of fraction digits, and either Z or ±hh:mm. The
    /// fraction is kept as a string with trailing zeros removed rather than folded into the
    /// DateTimeOffset, so any number of digits compares exactly. A missing fraction gives "", which
    /// equals ".000". Returns null when the pattern or the date parse fails.
    /// </summary>
    internal static (DateTimeOffset Instant, string Fraction)? Parse(string value)
    {
        var match = Regex.Match(value, @"^(?<second>[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2})(?:\.(?<fraction>[0-9]+))?(?<zone>Z|[+-][0-9]{2}:[0-9]{2})$");
        return match.Success
            && DateTimeOffset.TryParse(
                match.Groups["second"].Value + match.Groups["zone"].Value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var instant)
            ? (instant, match.Groups["fraction"].Value.TrimEnd('0'))
            : null;
    }
}

public sealed class CurrentContentDownload
{
    internal byte[] OriginalContent { get; }
    internal GameRuleDocument? ParsedRule { get; }

    /// <summary>
    /// Without a parsed rule the stored array is returned as is. With one, each read returns a
    /// fresh copy, so changes by a caller never reach OriginalContent.
    /// </summary>
    public byte[] Content => this.ParsedRule is null
        ? this.OriginalContent
        : [.. this.OriginalContent];

    public string? UpdatedAt { get; }

    public CurrentContentDownload(byte[] content, string? updatedAt)
    {
        this.OriginalContent = content;
        this.UpdatedAt = updatedAt;
    }

    /// <summary>
    /// UpdatedAt is taken from the parsed document's RulesUpdatedAt instead of being passed in
    /// separately.
    /// </summary>
    internal CurrentContentDownload(byte[] original, GameRuleDocument parsed)
    {
        this.OriginalContent = original;
        this.ParsedRule = parsed;
        this.UpdatedAt = parsed.RulesUpdatedAt;
    }
}

public sealed record CurrentRuleReadFailure(string GameId, string Error);

/// <summary>
/// Implementations are disposable, so the owner must dispose the client after its last call.
/// </summary>
public interface IGameRuleClient : IDisposable
{
    Task<ProcessGameInfo[]> ListAsync(CancellationToken token);
    Task<CurrentContentDownload> ReadAsync(string gameId, CancellationToken token);
    Task<CurrentContentDownload> ReadImageAsync(string gameId, CancellationToken token);
    Task<GameRuleIndex> ListIndexAsync(CancellationToken token);
}
