/*
 * Records that carry a process-game candidate, its presentation text, executable discovery hints
 * and a process instance identity for JSON exchange. A candidate defaults to the single mode
 * "PROCESS" with network acceleration on, and null hints or presentation are left out when
 * written. The hand-written Deconstruct methods yield only the positional values. IsValid accepts
 * an identity only when the process id is nonzero and the creation time lies strictly between the
 * Unix epoch and DateTime.MaxValue.
 */
using System.Text.Json.Serialization;

namespace DorroTia.Client.Contracts;

// Every property is init-only: once synchronization accepts a candidate, the
// complete shape is an immutable plan input and cannot be widened locally.
public sealed record ProcessGameCandidate(
    string ScopeId,
    string GameId)
{
    public IReadOnlyList<string> Modes { get; init; } = ["PROCESS"];

    public bool SupportsNetworkAcceleration { get; init; } = true;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProcessDiscoveryHints? DiscoveryHints { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProcessGamePresentation? Presentation { get; init; }

    public void Deconstruct(out string ScopeId, out string GameId)
    {
        ScopeId = this.ScopeId;
        GameId = this.GameId;
    }
}

public sealed record ProcessGamePresentation(
    string Name,
    string VariantName,
    string ScopeName)
{
    public string DisplayKind { get; init; } = "unverified";

    public IReadOnlyList<string> Aliases { get; init; } = Array.Empty<string>();

    public void Deconstruct(out string Name, out string VariantName, out string ScopeName)
    {
        Name = this.Name;
        VariantName = this.VariantName;
        ScopeName = this.ScopeName;
    }
}

public sealed record ProcessDiscoveryHints(
    IReadOnlyList<string> RelativeExecutables);

public sealed record ProcessInstanceIdentity(
    uint ProcessId,
    long CreationTimeUtcTicks)
{
    /// <summary>
    /// Both bounds are exclusive, so a creation time of exactly the Unix epoch fails.
    /// </summary>
    public bool IsValid =>
        ProcessId != 0 &&
        CreationTimeUtcTicks > DateTime.UnixEpoch.Ticks &&
        CreationTimeUtcTicks < DateTime.MaxValue.Ticks;
}
