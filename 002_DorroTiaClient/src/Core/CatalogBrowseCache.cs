/*
 * Filters and orders catalog items for a browse view and returns the previous list instance when
 * no input has changed. Select records each input and the source count, both revisions, the kind,
 * the query and the mine flag. On any difference it merges each candidate with its local
 * presentation and filters by kind and query. It then sorts candidates into six priority lanes,
 * whose concatenation keeps the input order within each lane.
 */
namespace DorroTia.Client.Core;

/// <summary>
/// Identity-stable view cache for catalog lists. The selection is
/// recomputed only after one of its source/filter/installation inputs has
/// actually changed, allowing UI code to preserve its derived state without
/// additional duplicate comparisons.
/// </summary>
public sealed class CatalogBrowseCache
{
    public IReadOnlyList<CatalogItem> Select(IReadOnlyList<CatalogItem> source, IReadOnlyList<LibraryEntry> library,
        CatalogPresentation presentation, CatalogKind kind, string query, bool mine,
        Func<string, bool>? installed = null, long installationRevision = 0)
    {
        // Lists are compared by reference, so in-place edits that keep the count are only seen
        // through the metadata or installation revisions.
        if (ReferenceEquals(this.source, source) && sourceCount == source.Count && ReferenceEquals(this.library, library)
            && ReferenceEquals(this.presentation, presentation) && metadataRevision == presentation.MetadataRevision
            && this.installationRevision == installationRevision && this.kind == kind && this.query == query
            && this.mine == mine)
        {
            return result;
        }

        this.source = source;
        sourceCount = source.Count;
        this.library = library;
        this.presentation = presentation;
        this.installationRevision = installationRevision;
        metadataRevision = presentation.MetadataRevision;
        this.kind = kind;
        this.query = query;
        this.mine = mine;
        // Library scope ids must be unique, because ToDictionary throws on duplicate keys.
        Dictionary<string, LibraryEntry> localByScope = library.ToDictionary(e => e.ScopeId, StringComparer.Ordinal);
        List<CatalogItem>[] priority = Enumerable.Range(0, 6).Select(_ => new List<CatalogItem>()).ToArray();
        // In mine mode the order follows the library, and entries missing from the source are
        // resolved from local presentation.
        Dictionary<string, CatalogItem>? byScope = mine
            ? source.ToDictionary(x => x.CandidateId, StringComparer.Ordinal) : null;
        IEnumerable<CatalogItem> candidates = mine
            ? library.Select(e => byScope!.GetValueOrDefault(e.ScopeId)
                ?? presentation.ResolveLocal(new DorroTia.Client.Contracts.ProcessGameCandidate(e.ScopeId, e.GameId)))
            : source;

        foreach (CatalogItem candidate in candidates)
        {
            ExaminedItems++;
            // A local presentation replaces the candidate but keeps the candidate's HasArtwork
            // flag.
            CatalogItem merged = presentation.ResolveLocal(candidate.Candidate) is { HasLocalPresentation: true } local
                ? local with { HasArtwork = candidate.HasArtwork } : candidate;
            if (!CatalogPresentation.IsVisibleOn(merged.Kind, kind)) continue;
            // An empty query passes everything; otherwise a case-insensitive match on the name,
            // any alias, the game id or the subtitle is required.
            if (query.Length > 0 && !merged.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)
                && !merged.Aliases.Any(alias => alias.Contains(query, StringComparison.OrdinalIgnoreCase))
                && !merged.GameId.Contains(query, StringComparison.OrdinalIgnoreCase)
                && merged.Subtitle?.Contains(query, StringComparison.OrdinalIgnoreCase) != true) continue;
            localByScope.TryGetValue(merged.CandidateId, out LibraryEntry? libraryEntry);
            bool hasArtwork = merged.HasArtwork;
            // Lanes are: 0 pinned, 1 installed, 2 or 3 network-accelerated with or without
            // artwork, and 4 or 5 the rest with or without artwork. An unpinned, uninstalled item
            // with acceleration and no artwork goes to lane 3.
            int lane = libraryEntry is { Pinned: true } ? 0
                : ((installed is null ? libraryEntry?.HasLaunchDirectory == true : installed(merged.CandidateId)) ? 1
                    : merged.Candidate.SupportsNetworkAcceleration ? (hasArtwork ? 2 : 3) : (hasArtwork ? 4 : 5));
            priority[lane].Add(merged);
        }
        // Storing the result lets the next call with identical inputs return this same instance.
        return result = Array.AsReadOnly(priority.SelectMany(group => group).ToArray());
    }

    /// <summary>Total number of sequence elements inspected by all materializations (test diagnostics).</summary>
    internal long ExaminedItems { get; private set; }
    /// <summary>
    /// Starts null, so the first call with any list always computes a result.
    /// </summary>
    private IReadOnlyList<CatalogItem>? source;
    private int sourceCount;
    private IReadOnlyList<LibraryEntry>? library;
    private CatalogPresentation? presentation;
    private long metadataRevision;
    private long installationRevision;
    private CatalogKind kind;
    private string query = "";
    private bool mine;
    private IReadOnlyList<CatalogItem> result = Array.Empty<CatalogItem>();
}
