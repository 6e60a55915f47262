/*
 * Turns the index's entries into one flat list of per-scope game views and sets each view's
 * network acceleration flag from its entry and, for an application with exactly one member, from
 * the product that member points to.
 */
namespace DorroTia.Rules.Core;
public sealed record GameRuleIndex
{
    public string Kind { get; init; }
    public int SchemaVersion { get; init; }
    public GameRuleIndexEntry[] Games { get; init; }
    public GameRuleIndex()
    {
        Kind = "game_rule_index";
        SchemaVersion = 1;
        Games = Array.Empty<GameRuleIndexEntry>();
    }
    public IEnumerable<ProcessGameInfo> NetworkViews()
    {
        var supportedProducts = Games.Where(g => g.EntryKind == "product" && g.SupportsNetworkAcceleration)
            .Select(g => g.GameId).ToHashSet(StringComparer.Ordinal);
        foreach (var entry in Games)
        {
            // For example, an application with MemberGameIds ["p1"] stays supported only if p1 is
            // a supported product entry. Applications with zero or several members skip that
            // check.
            var supported = entry.SupportsNetworkAcceleration
                && (entry.EntryKind != "application" || entry.MemberGameIds.Length != 1
                    || supportedProducts.Contains(entry.MemberGameIds[0]));
            foreach (var view in entry.NetworkViews())
                yield return view with { SupportsNetworkAcceleration = supported };
        }
    }
}
