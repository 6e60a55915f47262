/*
 * Keeps a directory of JSON game rule files: one index file lists the games and their scopes, and
 * one body file per game holds its rules. Refresh or the constructor reads the index into an
 * immutable CatalogSnapshot used for lookups and paging, while bodies are parsed on demand and
 * kept in a 32-entry least-recently-used cache. Every public member takes the single gate lock,
 * and writes go through a temporary file that is moved over the target. Each path is checked to
 * lie below the directory, both as given and after symbolic links are resolved.
 */
using System.Text.Json;

namespace DorroTia.Rules.Core;

public sealed class GameRuleStore : IGameRuleStore, IDisposable
{
    /// <summary>
    /// Guards every mutable field below, including snapshot and indexError; parsed and bodyRecency
    /// must always change together.
    /// </summary>
    private readonly object gate = new();
    private readonly string directory;
    /// <summary>
    /// Parsed bodies keyed by game id; its keys are exactly the entries of bodyRecency.
    /// </summary>
    private readonly Dictionary<string, GameRuleDocument> parsed = new(StringComparer.Ordinal);
    /// <summary>
    /// Least recently used id first, so eviction takes from the front.
    /// </summary>
    private readonly LinkedList<string> bodyRecency = new();
    /// <summary>
    /// Ids of body files found on disk or written since the last Refresh, not just those currently
    /// parsed.
    /// </summary>
    private readonly HashSet<string> cachedIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Last read error per id; a successful read, write or removal of that id clears it.
    /// </summary>
    private readonly Dictionary<string, CurrentRuleReadFailure> failures = new(StringComparer.Ordinal);
    private sealed class CatalogSnapshot
    {
        internal GameRuleIndex Index { get; }
        internal IReadOnlyList<ProcessGameInfo> Games { get; }
        internal HashSet<string> GameIds { get; }
        internal Dictionary<string, GameRuleIndexEntry> ById { get; } = new(StringComparer.Ordinal);
        internal Dictionary<string, ProcessGameInfo> ByScope { get; } = new(StringComparer.Ordinal);
        internal CatalogSnapshot(GameRuleIndex index)
        {
            Index = index;
            // Sorted by ScopeId with ordinal order because PageAfter binary-searches this list
            // with the same comparer.
            Games = Array.AsReadOnly(index.NetworkViews().OrderBy(g => g.ScopeId, StringComparer.Ordinal).ToArray());
            GameIds = index.Games.Select(g => g.GameId).ToHashSet(StringComparer.Ordinal);
            foreach (var game in index.Games)
            {
                // Game ids and scope ids share one map, so FindGame accepts either; TryAdd keeps
                // the first entry when ids repeat.
                ById.TryAdd(game.GameId, game);
                foreach (var scope in game.Scopes) ById.TryAdd(scope.ScopeId, game);
            }
            foreach (var game in Games) ByScope.TryAdd(game.ScopeId, game);
        }
    }
    /// <summary>
    /// Null whenever the last index read failed; CurrentSnapshot then throws with indexError as the
    /// inner exception.
    /// </summary>
    private CatalogSnapshot? snapshot;
    private Exception? indexError;
    private const int RecentBodyCount = 32;

    private void RetainBody(string id, GameRuleDocument document)
    {
        // Moves the id to the newest end. With 32 ids cached, adding a 33rd removes the least
        // recently touched id from both collections.
        parsed[id] = document;
        bodyRecency.Remove(id);
        bodyRecency.AddLast(id);
        while (bodyRecency.Count > RecentBodyCount)
        {
            var old = bodyRecency.First!.Value;
            bodyRecency.RemoveFirst();
            parsed.Remove(old);
        }
    }

    public GameRuleStore(string directory)
    {
        this.directory = Path.GetFullPath(directory);
        Refresh();
    }

    public string DirectoryPath => directory;
    public bool GameListAvailable { get { lock (gate) return snapshot != null; } }
    public GameRuleIndex Index { get { lock (gate) return CurrentSnapshot.Index; } }
    public IReadOnlyList<ProcessGameInfo> Games { get { lock (gate) return CurrentSnapshot.Games; } }
    private CatalogSnapshot CurrentSnapshot =>
        snapshot ?? throw new InvalidDataException("GAME_RULE_INDEX_UNAVAILABLE", indexError);

    private void PublishIndex(GameRuleIndex value)
    {
        snapshot = new CatalogSnapshot(value);
        indexError = null;
    }
    /// <summary>
    /// Returns up to count entries whose ScopeId sorts strictly after the cursor. For scope ids a,
    /// b, c and after "b", the search ends with left at 2, so the page holds only c; a null cursor
    /// starts at index 0.
    /// </summary>
    public IReadOnlyList<ProcessGameInfo> PageAfter(string? after, int count)
    {
        lock (gate)
        {
            var games = CurrentSnapshot.Games;
            var left = 0;
            var right = games.Count;
            if (after != null)
                while (left < right)
                {
                    var middle = left + (right - left) / 2;
                    // Using <= skips entries equal to the cursor, so the last id of one page is
                    // not repeated on the next.
                    if (StringComparer.Ordinal.Compare(games[middle].ScopeId, after) <= 0)
                        left = middle + 1;
                    else
                        right = middle;
                }
            var page = new ProcessGameInfo[Math.Min(count, games.Count - left)];
            for (var i = 0; i < page.Length; i++) page[i] = games[left + i];
            return page;
        }
    }

    public IReadOnlyList<GameRuleDocument> LoadedDocuments
    {
        // Only cached bodies whose game is still in the current index; this throws when no index
        // is loaded.
        get { lock (gate) return parsed.Values.Where(d => CurrentSnapshot.GameIds.Contains(d.GameId)).ToArray(); }
    }
    public IReadOnlyList<CurrentRuleReadFailure> ReadFailures
    {
        get { lock (gate) return failures.Values.ToArray(); }
    }
    public bool HasReadFailures
    {
        // A failed index read counts as a read failure even when no body failed.
        get { lock (gate) return indexError != null || failures.Count > 0; }
    }
    private void RecordReadFailure(string id, string error)
    {
        lock (gate) failures[id] = new(id, error);
    }

    /// <summary>
    /// Drops every cached body and recorded failure, then rescans the directory and rereads the
    /// index.
    /// </summary>
    public void Refresh()
    {
        lock (gate)
        {
            parsed.Clear();
            bodyRecency.Clear();
            cachedIds.Clear();
            failures.Clear();
            try
            {
                cachedIds.UnionWith(CachedFileIds());
                // A missing directory or index file is treated as an empty catalog rather than an
                // error.
                try { PublishIndex(GameRuleParser.ReadIndex(File.ReadAllBytes(PathFor("index")))); }
                catch (DirectoryNotFoundException) { PublishIndex(new()); }
                catch (FileNotFoundException) { PublishIndex(new()); }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
            {
                // Any other read or parse failure, including one while listing the directory,
                // leaves the store with no catalog until a later Refresh or SetIndex succeeds.
                snapshot = null;
                indexError = ex;
            }
        }
    }

    /// <summary>
    /// The index and games files are excluded so that only per-game body files count as cached ids.
    /// </summary>
    private string[] CachedFileIds() => !Directory.Exists(directory)
        ? []
        : Directory.EnumerateFiles(directory, "*.json")
            .Select(Path.GetFileNameWithoutExtension)
            .Where(id => id is not null && id is not "index" and not "games")
            .Select(id => id!)
            .ToArray();

    private string PathFor(string id) => OwnedPath(Path.Combine(directory, id + ".json"));
    private string OwnedPath(string path)
    {
        path = Path.GetFullPath(path);
        // The first check uses the lexical full path; the second repeats it after resolving links,
        // so a link inside the directory that points outside is rejected.
        RequireBelow(directory, path);
        RequireBelow(ResolveLinks(directory), ResolveLinks(path));
        return path;
    }
    private static void RequireBelow(string root, string path)
    {
        var comparison = OperatingSystem.IsWindows() ?
            StringComparison.OrdinalIgnoreCase :
            StringComparison.Ordinal;
        // The trailing separator stops a sibling such as rules2 from matching the root rules; the
        // root path itself never passes.
        var prefix = Path.EndsInDirectorySeparator(root) ?
            root :
            root + Path.DirectorySeparatorChar;
        if (!path.StartsWith(prefix, comparison))
            throw new InvalidDataException("GAME_RULE_PATH_OUTSIDE_DIRECTORY");
    }
    /// <summary>
    /// Walks the path one component at a time. At the first component that is a link, the path is
    /// rebuilt from the link's final target plus the remaining components, and the walk restarts. A
    /// path seen twice means a cycle.
    /// </summary>
    private static string ResolveLinks(string path)
    {
        var comparer = OperatingSystem.IsWindows() ?
            StringComparer.OrdinalIgnoreCase :
            StringComparer.Ordinal;
        var visited = new HashSet<string>(comparer);
        while (visited.Add(path))
        {
            string current = Path.GetPathRoot(path)!;
            var parts = path[current.Length..].Split(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            var changed = false;
            for (var i = 0; i < parts.Length; i++)
            {
                current = Path.Combine(current, parts[i]);
                var info = new FileInfo(current);
                if (info.LinkTarget is null) continue;
                var target = info.ResolveLinkTarget(true)!.FullName;
                path = Path.GetFullPath(Path.Combine([target, .. parts.Skip(i + 1)]));
                changed = true;
                break;
            }
            if (!changed) return path;
        }
        throw new IOException("Rule file path contains a symbolic-link cycle.");
    }

    private void WriteOwned(string path, byte[] bytes)
    {
        // Only the temporary path is checked here; the target itself was checked by PathFor in
        // each caller.
        OwnedPath(path + ".tmp");
        Write(path, bytes);
    }

    public GameRuleDocument? ReadDocument(string gameId)
    {
        lock (gate)
        {
            // A cache hit also refreshes the id's recency so that it is evicted last.
            if (parsed.TryGetValue(gameId, out var cached))
            {
                bodyRecency.Remove(gameId); bodyRecency.AddLast(gameId);
                return cached;
            }
            try
            {
                var document = ReadUncached(gameId);
                // A missing body returns null without caching it, and still clears any earlier
                // failure for that id.
                if (document is not null) RetainBody(gameId, document);
                failures.Remove(gameId);
                return document;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
            {
                RecordReadFailure(gameId, ex.Message);
                // The failure is recorded and then rethrown, so callers still see the exception.
                throw;
            }
        }
    }

    private GameRuleDocument? ReadUncached(string gameId)
    {
        // The GameId is overwritten with the requested id, so the cache key and the body always
        // agree.
        try { return GameRuleParser.Read(File.ReadAllBytes(PathFor(gameId))) with { GameId = gameId }; }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    public bool IsCurrent(string gameId, string updatedAt) =>
        RulesTimestamp.Equal(ReadCurrentTimestamp(gameId), updatedAt);

    /// <summary>
    /// The bodies of every game in the current index; a body that is missing or fails to read is
    /// left out, and the failure stays in ReadFailures.
    /// </summary>
    public IReadOnlyList<GameRuleDocument> Documents
    {
        get
        {
            GameRuleIndexEntry[] games;
            // Only the game list is taken under the lock; each ReadDocument call relocks, so a
            // concurrent Refresh can change the cache between reads.
            lock (gate) games = CurrentSnapshot.Index.Games;
            var documents = new List<GameRuleDocument>();
            foreach (var game in games)
                try { if (ReadDocument(game.GameId) is { } document) documents.Add(document); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException) { }
            return documents;
        }
    }

    private string? ReadCurrentTimestamp(string gameId)
    {
        lock (gate)
        {
            // Reads from disk without caching the result or touching recency; errors here
            // propagate without being recorded in failures.
            var document = parsed.GetValueOrDefault(gameId) ?? ReadUncached(gameId);
            return document?.RulesUpdatedAt;
        }
    }

    public ProcessGameInfo? Find(string scopeId)
    {
        lock (gate) return CurrentSnapshot.ByScope.GetValueOrDefault(scopeId);
    }

    public GameRuleIndexEntry? FindGame(string id)
    {
        lock (gate) return CurrentSnapshot.ById.GetValueOrDefault(id);
    }

    public GameRuleScope? ReadScope(string scopeId)
    {
        // FindGame maps a scope id to its game, and the matching scope is then taken from that
        // game's body. Null results when the id is unknown, the body is missing, or the body has
        // no scope with that id.
        var entry = FindGame(scopeId);
        if (entry is null) return null;
        var document = ReadDocument(entry.GameId);
        if (document is null) return null;
        return document.Scopes.FirstOrDefault(scope => scope.ScopeId == scopeId);
    }

    public JsonElement? Read(string scopeId)
    {
        return ReadScope(scopeId)?.Process;
    }

    public bool Contains(string gameId) => ReadDocument(gameId) != null;

    public string? UpdatedAt(string gameId) => ReadDocument(gameId)?.RulesUpdatedAt;

    public IEnumerable<string> LocalScopeIds
    {
        get
        {
            // Only body files whose game is in the current index; empty while no index is loaded.
            lock (gate)
                return snapshot is null
                    ? []
                    : cachedIds.Where(snapshot.GameIds.Contains).Distinct(StringComparer.Ordinal).ToArray();
        }
    }

    public string BodyId(GameRuleIndexEntry entry) => entry.GameId;

    public bool CanSelectNetwork(string scopeId)
    {
        // Both the index view and the game's own body must report support; either one false or
        // missing gives false.
        if (Find(scopeId)?.SupportsNetworkAcceleration != true) return false;
        var entry = FindGame(scopeId);
        return entry != null && ReadDocument(entry.GameId)?.SupportsNetworkAcceleration == true;
    }

    public void Replace(string gameId, byte[] bytes, string? updatedAt = null) =>
        ReplaceParsed(gameId, bytes, GameRuleParser.Read(bytes), updatedAt, retain: true);
    public void ReplaceForSynchronization(string gameId, byte[] bytes, string? updatedAt = null) =>
        ReplaceParsed(gameId, bytes, GameRuleParser.Read(bytes), updatedAt, retain: false);
    public void Replace(string gameId, CurrentContentDownload download) =>
        ReplaceParsed(gameId, download.OriginalContent,
            download.ParsedRule ?? GameRuleParser.Read(download.OriginalContent), download.UpdatedAt, retain: true);
    public void ReplaceForSynchronization(string gameId, CurrentContentDownload download) =>
        ReplaceParsed(gameId, download.OriginalContent,
            download.ParsedRule ?? GameRuleParser.Read(download.OriginalContent), download.UpdatedAt, retain: false);
    /// <summary>
    /// The file is written before the cache is updated, so a failed write leaves the cache and
    /// cachedIds unchanged.
    /// </summary>
    private void ReplaceParsed(string gameId, byte[] bytes, GameRuleDocument doc,
        string? updatedAt, bool retain)
    {
        if (doc.GameId != gameId) doc = doc with { GameId = gameId };
        lock (gate)
        {
            Directory.CreateDirectory(directory);
            WriteOwned(PathFor(gameId), bytes);
            // Synchronization writes update only a body that is already cached, so bulk downloads
            // do not fill the cache or evict other entries.
            if (retain || parsed.ContainsKey(gameId)) RetainBody(gameId, doc);
            cachedIds.Add(gameId);
            failures.Remove(gameId);
        }
    }

    /// <summary>
    /// Comparison depends on order: the same games in a different order count as a different index
    /// and cause a rewrite.
    /// </summary>
    private static bool SameIndex(GameRuleIndex a, GameRuleIndex b) =>
        a.Kind == b.Kind && a.SchemaVersion == b.SchemaVersion &&
        a.Games.Length == b.Games.Length &&
        a.Games.Zip(b.Games).All(pair => SameEntry(pair.First, pair.Second));
    private static bool SameEntry(GameRuleIndexEntry a, GameRuleIndexEntry b) =>
        a.GameId == b.GameId && a.DisplayName == b.DisplayName &&
        a.EntryKind == b.EntryKind && a.DisplayKind == b.DisplayKind &&
        a.Aliases.AsSpan().SequenceEqual(b.Aliases) &&
        a.MemberGameIds.AsSpan().SequenceEqual(b.MemberGameIds) &&
        a.InstallHints.Length == b.InstallHints.Length &&
        a.InstallHints.Zip(b.InstallHints).All(pair =>
            pair.First.Expression == pair.Second.Expression &&
            pair.First.Conditions.AsSpan().SequenceEqual(pair.Second.Conditions)) &&
        a.Stores.AsSpan().SequenceEqual(b.Stores) &&
        a.SupportsNetworkAcceleration == b.SupportsNetworkAcceleration &&
        RulesTimestamp.Equal(a.RulesUpdatedAt, b.RulesUpdatedAt) &&
        a.ImageAssetId == b.ImageAssetId &&
        RulesTimestamp.Equal(a.ImageUpdatedAt, b.ImageUpdatedAt) &&
        a.Scopes.Length == b.Scopes.Length &&
        a.Scopes.Zip(b.Scopes).All(pair => SameScope(pair.First, pair.Second));
    private static bool SameScope(GameRuleScopeIndex a, GameRuleScopeIndex b) =>
        a.ScopeId == b.ScopeId && a.VariantId == b.VariantId &&
        a.VariantName == b.VariantName && a.ScopeName == b.ScopeName &&
        a.Modes.AsSpan().SequenceEqual(b.Modes) && a.State == b.State &&
        RulesTimestamp.Equal(a.ProcessUpdatedAt, b.ProcessUpdatedAt) &&
        RulesTimestamp.Equal(a.RouteUpdatedAt, b.RouteUpdatedAt);
    /// <summary>
    /// Every array is copied with ToArray, so later changes by the caller to its arrays cannot
    /// alter the published snapshot.
    /// </summary>
    private static GameRuleIndex CopyIndex(GameRuleIndex value) =>
        value with
        {
            Games = value.Games.Select(g => g with
            {
                Aliases = g.Aliases.ToArray(),
                MemberGameIds = g.MemberGameIds.ToArray(),
                Stores = g.Stores.ToArray(),
                InstallHints = g.InstallHints.Select(h => h with
                {
                    Conditions = h.Conditions.ToArray()
                }).ToArray(),
                Scopes = g.Scopes.Select(scope => scope with
                {
                    Modes = scope.Modes.ToArray()
                }).ToArray()
            }).ToArray()
        };

    public void SetIndex(GameRuleIndex value)
    {
        value = CopyIndex(value);
        lock (gate)
        {
            var previousFailed = indexError != null;
            // An equal index skips the write entirely, leaving the file and the caches untouched.
            if (snapshot is not null && SameIndex(snapshot.Index, value)) return;
            var path = PathFor("index");
            Directory.CreateDirectory(directory);
            WriteOwned(path, GameRuleParser.Serialize(value));
            // After a failed index read, cached bodies may belong to a catalog that was never
            // published, so they are dropped.
            if (previousFailed)
            {
                parsed.Clear();
                bodyRecency.Clear();
            }
            PublishIndex(value);
            failures.Remove("");
        }
    }

    public void Remove(string gameId)
    {
        lock (gate)
        {
            // The file goes first; if deletion throws, the cache and failure records stay as they
            // were.
            File.Delete(PathFor(gameId));
            parsed.Remove(gameId);
            bodyRecency.Remove(gameId);
            cachedIds.Remove(gameId);
            failures.Remove(gameId);
        }
    }

    public void RemoveGame(string scopeId)
    {
        // Accepts a game or scope id and publishes a new index without that game; its body file is
        // left on disk.
        var entry = FindGame(scopeId);
        if (entry is null) return;
        SetIndex(Index with { Games = Index.Games.Where(g => g.GameId != entry.GameId).ToArray() });
    }

    public static void Write(string path, byte[] bytes)
    {
        var temporary = path + ".tmp";
        var ownsTemporary = false;
        // Clears a leftover temporary from an earlier interrupted write before claiming the name.
        File.Delete(temporary);
        try
        {
            // CreateNew fails if another writer recreated the temporary after the delete above.
            // ownsTemporary is set only once this call owns the file, so the cleanup below never
            // deletes a temporary it did not create.
            using (FileStream file = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                ownsTemporary = true;
                file.Write(bytes);
                // Flush(true) pushes the bytes to disk before the move, so the target is replaced
                // only by complete content.
                file.Flush(true);
            }
            // Overwrites the target in one move, so readers see either the old file or the new
            // one.
            File.Move(temporary, path, true);
        }
        finally
        {
            if (ownsTemporary && File.Exists(temporary))
                // Remove only the claimed temporary on both success and failure.
                File.Delete(temporary);
        }
    }

    /// <summary>
    /// Returns false without copying when the directory already exists. Otherwise the seed JSON
    /// files are copied into a uniquely named sibling directory, which is moved into place in one
    /// step.
    /// </summary>
    public static bool SeedIfMissing(string directory, string seed)
    {
        if (Directory.Exists(directory)) return false;
        var staging = directory + ".initializing-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(staging);
        try
        {
            foreach (var file in Directory.EnumerateFiles(seed, "*.json"))
                File.Copy(file, Path.Combine(staging, Path.GetFileName(file)));
            Directory.Move(staging, directory);
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
        return true;
    }

    /// <summary>
    /// Only empties the body cache; the catalog stays loaded, and later reads parse bodies from
    /// disk again.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            parsed.Clear();
            bodyRecency.Clear();
        }
    }
}
