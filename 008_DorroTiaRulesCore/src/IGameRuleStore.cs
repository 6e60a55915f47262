/*
 * Declares the store that holds the rule index, the rule documents and the flattened game views,
 * with default lookups and paging built on Index and Games. Implementations supply reading,
 * replacement and removal. The default CurrentContentDownload overloads and the synchronization
 * variants forward to Replace with the content and timestamp.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace DorroTia.Rules.Core;
public interface IGameRuleStore : IDisposable
{
    bool GameListAvailable { get; }
    IReadOnlyList<ProcessGameInfo> Games { get; }
    bool HasReadFailures { get; }
    /// <summary>
    /// Matches either a game id or any of the game's scope ids and returns the first entry in index
    /// order, or null if nothing matches.
    /// </summary>
    GameRuleIndexEntry? FindGame(string id) => Index.Games.FirstOrDefault(g =>
        g.GameId == id || g.Scopes.Any(s => s.ScopeId == id));
    /// <summary>
    /// This is keyset paging: pass the previous page's last ScopeId, or null to start at the
    /// beginning. For example, scopes a, b, c, d with after "b" and count 2 give c and d.
    /// </summary>
    IReadOnlyList<ProcessGameInfo> PageAfter(string? after, int count) =>
        Games.Where(g => after is null || string.CompareOrdinal(g.ScopeId, after) > 0)
            .OrderBy(g => g.ScopeId, StringComparer.Ordinal).Take(count).ToArray();
    ProcessGameInfo Find(string scopeId);
    JsonElement? Read(string scopeId);
    GameRuleScope ReadScope(string scopeId);
    bool IsCurrent(string gameId, string updatedAt);
    IEnumerable<string> LocalScopeIds { get; }
    void Remove(string id);
    void RemoveGame(string scopeId);
    void Replace(string gameId, byte[] bytes, string? updatedAt = null);
    void Replace(string gameId, CurrentContentDownload download)
        => Replace(gameId, download.Content, download.UpdatedAt);
    GameRuleIndex Index { get; }
    IReadOnlyList<GameRuleDocument> Documents { get; }
    IReadOnlyList<GameRuleDocument> LoadedDocuments => Documents;
    GameRuleDocument ReadDocument(string gameId);
    void SetIndex(GameRuleIndex index);
    void ReplaceForSynchronization(string gameId, byte[] bytes, string? updatedAt = null)
        => Replace(gameId, bytes, updatedAt);
    void ReplaceForSynchronization(string gameId, CurrentContentDownload download)
        => ReplaceForSynchronization(gameId, download.Content, download.UpdatedAt);
    string BodyId(GameRuleIndexEntry entry);
    bool CanSelectNetwork(string scopeId);
}
