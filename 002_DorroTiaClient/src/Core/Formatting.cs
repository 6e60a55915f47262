/*
 * Turns catalog presentation data, report recordings and reminder choices into what the client
 * shows. CatalogPresentation picks display names, kinds, subtitles and artwork for a game from two
 * layers: entries published per scope at run time, checked first, then entries passed to the
 * constructor, keyed by game id. Its Revision counter goes up on every visible change, while
 * MetadataRevision counts only changes to published entries. GameReportPopupQueue queues finished
 * recordings for popups with a per-item retry delay, SessionCountReminderDismissals keeps
 * per-scope dismissals, and ClientCountryLookup fetches a two-letter country code over HTTP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using DorroTia.Client.Contracts;
using DorroTia.Rules.Core;

namespace DorroTia.Client.Core;

/// <summary>
/// JSON shape of one presentation entry with snake_case property names. When a property is absent,
/// Kind is "unverified", which ParseKind maps to CatalogKind.Unverified, and Aliases is an empty
/// list.
/// </summary>
public sealed record PresentationEntry
{
    [JsonPropertyName("game_id")]
    public required string GameId { get; init; }

    [JsonPropertyName("name")]
    public required string? Name { get; init; }

    [JsonPropertyName("aliases")]
    public IReadOnlyList<string>? Aliases { get; init; } = Array.Empty<string>();

    [JsonPropertyName("subtitle")]
    public string? Subtitle { get; init; }

    [JsonPropertyName("kind")]
    public string? Kind { get; init; } = "unverified";

    [JsonPropertyName("image_kind")]
    public string? ImageKind { get; init; }
}

public sealed class CatalogPresentation
{
    /// <summary>
    /// Entries from the constructor, keyed by GameId with ordinal comparison.
    /// </summary>
    readonly Dictionary<string, PresentationEntry> entries;
    /// <summary>
    /// Artwork store; null when no directory was given or while loading is deferred.
    /// </summary>
    CurrentGameImages? currentImages;
    string? deferredImagesDirectory;

    bool TryEntry(string id, out PresentationEntry entry)
        => entries.TryGetValue(id, out entry!);

    /// <summary>
    /// Entries published at run time, keyed by scope id rather than game id; these take priority
    /// over the constructor entries.
    /// </summary>
    Dictionary<string, PresentationEntry> published =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Kinds keyed by game id, so KindOf can answer for a game whose scope id the caller does not
    /// pass.
    /// </summary>
    Dictionary<string, CatalogKind> publishedKinds =
        new(StringComparer.Ordinal);

    public CatalogPresentation(
        IEnumerable<PresentationEntry>? entries = null,
        string? currentImagesDirectory = null,
        bool deferArtwork = false)
    {
        // With duplicate GameIds the first entry in input order wins, so ToDictionary never throws
        // on repeats.
        this.entries = (entries ?? Array.Empty<PresentationEntry>())
            .GroupBy(entry => entry.GameId, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.First(),
                StringComparer.Ordinal);
        // With deferArtwork the directory is only stored and currentImages stays null until
        // InitializeArtworkAsync runs.
        if (deferArtwork)
        {
            deferredImagesDirectory = currentImagesDirectory;
            return;
        }
        currentImages = CreateImages(currentImagesDirectory);
    }

    static CurrentGameImages? CreateImages(string? directory) =>
        directory is null ? null : new CurrentGameImages(directory);

    /// <summary>
    /// Builds the deferred image store on the thread pool, then clears the stored directory so
    /// later calls return at once, and bumps Revision so views redraw the artwork.
    /// </summary>
    internal async Task InitializeArtworkAsync()
    {
        var directory = deferredImagesDirectory;
        if (directory is null)
        {
            return;
        }
        currentImages = await Task.Run(() => CreateImages(directory));
        deferredImagesDirectory = null;
        RefreshArtwork();
    }

    /// <summary>
    /// Chains to the public constructor with no directory, then injects an existing image store
    /// directly.
    /// </summary>
    internal CatalogPresentation(
        CurrentGameImages? currentImages)
        : this(currentImagesDirectory: null) => this.currentImages = currentImages;

    public int Count => entries.Count;
    public long Revision { get; private set; }
    public long MetadataRevision { get; private set; }

    public void RefreshArtwork() => Revision++;

    /// <summary>
    /// MemberwiseClone is a shallow copy: the entries dictionary and the image store are the same
    /// objects in both copies. Only the two published maps are copied, so the copy's metadata can
    /// change without touching this instance.
    /// </summary>
    internal CatalogPresentation CopyMetadata()
    {
        var copy = (CatalogPresentation)MemberwiseClone();
        copy.published = new(
            published, StringComparer.Ordinal);
        copy.publishedKinds = new(
            publishedKinds, StringComparer.Ordinal);
        return copy;
    }

    /// <summary>
    /// Applies a copy's published maps and advances Revision by the copy's metadata delta only. For
    /// example, with Revision 9 and MetadataRevision 5, accepting a copy at MetadataRevision 7
    /// gives Revision 11 and MetadataRevision 7.
    /// </summary>
    internal void AcceptMetadata(CatalogPresentation prepared)
    {
        Revision += prepared.MetadataRevision - MetadataRevision;
        MetadataRevision = prepared.MetadataRevision;
        published = prepared.published;
        publishedKinds = prepared.publishedKinds;
    }
    internal bool CanSynchronizeImages => currentImages is not null;

    internal bool NeedsImageUpdate(ProcessGameInfo game)
        => currentImages?.NeedsUpdate(game) == true;

    /// <summary>
    /// Needs a non-null image store; callers check CanSynchronizeImages first.
    /// </summary>
    internal void ReplaceImage(
        ProcessGameInfo game,
        CurrentContentDownload download)
    {
        currentImages!.Replace(
            game.GameId, game.ImageAssetId, download.Content, download.UpdatedAt);
        RefreshArtwork();
    }
    /// <summary>
    /// Needs a non-null image store. Keeps published entries only for scopes found in the games or
    /// in scopeIds, then rebuilds publishedKinds from what remains, so kinds of dropped scopes go
    /// away. Each removal bumps MetadataRevision; Revision goes up once at the end.
    /// </summary>
    internal void RetainCurrentImages(
        ProcessGameInfo[] games,
        IEnumerable<string> gameIds,
        IEnumerable<string> scopeIds)
    {
        currentImages!.RetainCurrent(games, gameIds);
        var scopes = games.Select(game => game.ScopeId).Concat(scopeIds)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var scope in published.Keys.Where(scope => !scopes.Contains(scope))
            .ToArray())
        {
            published.Remove(scope);
            MetadataRevision++;
        }
        publishedKinds.Clear();
        foreach (var entry in published.Values)
        {
            publishedKinds[entry.GameId] = ParseKind(entry.Kind);
        }
        RefreshArtwork();
    }
    public bool HasPublishedPresentation(string gameId) =>
        gameId is not null && published.ContainsKey(gameId);
    public CatalogArtworkReference? ArtworkFor(string gameId) => ArtworkFor(gameId, true);
    internal CatalogArtworkReference? ArtworkReferenceFor(string gameId) => ArtworkFor(gameId, false);

    /// <summary>
    /// The public path calls Find and the internal path calls FindReference. The artwork is an Icon
    /// only when the constructor entry for the game has ImageKind "icon"; otherwise it is a Cover.
    /// </summary>
    CatalogArtworkReference? ArtworkFor(string gameId, bool validatePixels)
    {
        if (gameId is null)
        {
            return null;
        }
        var image = validatePixels
            ? currentImages?.Find(gameId)
            : currentImages?.FindReference(gameId);
        return image is null
            ? null
            : new(image.FileName, TryEntry(gameId, out var entry) && entry.ImageKind == "icon"
                ? CatalogArtworkKind.Icon
                : CatalogArtworkKind.Cover, image.Directory);
    }

    /// <summary>
    /// Publishes each indexed game under its scope id. AcceptPublished bumps revisions only for
    /// entries that actually changed.
    /// </summary>
    public void AcceptCurrentIndex(IEnumerable<ProcessGameInfo> games)
    {
        foreach (var game in games)
        {
            AcceptPublished(new ProcessGameCandidate(game.ScopeId, game.GameId)
            {
                Presentation = new(game.DisplayName, game.VariantName, game.ScopeName)
                {
                    DisplayKind = game.DisplayKind,
                    Aliases = game.Aliases,
                },
            });
        }
    }

    public CatalogItem Resolve(ProcessGameCandidate candidate)
    {
        AcceptPublished(candidate);
        return ResolveLocal(candidate);
    }

    /// <summary>
    /// Looks first for a published entry by scope id, then for a constructor entry by game id. With
    /// neither, it falls back to the game id as the name, no subtitle and Unverified, with
    /// HasLocalPresentation false.
    /// </summary>
    public CatalogItem ResolveLocal(ProcessGameCandidate candidate)
    {
        if (published.TryGetValue(candidate.ScopeId, out var selected)
            || TryEntry(candidate.GameId, out selected))
        {
            return new(
                candidate, selected.Name, DisplaySubtitle(selected),
                ParseKind(selected.Kind), true)
            { Aliases = selected.Aliases };
        }
        return new(
            candidate, candidate.GameId, null,
            CatalogKind.Unverified, HasLocalPresentation: false);
    }

    /// <summary>
    /// Fallback order: published name by candidate id, constructor name by game id, then the game
    /// id, the candidate id, and finally an empty string.
    /// </summary>
    public string DisplayName(string? candidateId, string? gameId)
    {
        if (candidateId is not null && published.TryGetValue(candidateId, out var selected))
        {
            return selected.Name!;
        }
        return gameId is not null && TryEntry(gameId, out var entry)
            ? entry.Name!
            : gameId ?? candidateId ?? "";
    }

    /// <summary>
    /// Three tiers: a published entry by candidate id, then the kind published for the game id,
    /// then the constructor entry, else Unverified.
    /// </summary>
    public CatalogKind KindOf(string? candidateId, string? gameId)
    {
        if (candidateId is not null && published.TryGetValue(candidateId, out var selected))
        {
            return ParseKind(selected.Kind);
        }
        if (gameId is not null && publishedKinds.TryGetValue(gameId, out var kind))
        {
            return kind;
        }
        return gameId is not null && TryEntry(gameId, out var entry)
            ? ParseKind(entry.Kind)
            : CatalogKind.Unverified;
    }

    /// <summary>
    /// Candidates without a presentation change nothing. The new entry keeps ImageKind from the
    /// constructor entry, so published metadata does not change the icon or cover choice.
    /// </summary>
    void AcceptPublished(ProcessGameCandidate candidate)
    {
        var presentation = candidate.Presentation;
        if (presentation is null)
        {
            return;
        }
        entries.TryGetValue(candidate.GameId, out var previous);
        var entry = new PresentationEntry
        {
            GameId = candidate.GameId,
            Name = presentation.Name,
            Aliases = presentation.Aliases,
            Subtitle = null,
            Kind = presentation.DisplayKind,
            ImageKind = previous?.ImageKind,
        };
        // The kind by game id is updated even when the scope's entry is unchanged.
        publishedKinds[candidate.GameId] = ParseKind(presentation.DisplayKind);
        // Record equality compares alias lists by reference, so the aliases are compared by
        // sequence here, and the record comparison then substitutes the existing list so that only
        // the other fields decide. Revisions move only on a real change.
        if (!published.TryGetValue(candidate.ScopeId, out var existing)
            || !existing.Aliases!.SequenceEqual(entry.Aliases!)
            || existing != entry with { Aliases = existing.Aliases })
        {
            published[candidate.ScopeId] = entry;
            MetadataRevision++;
            Revision++;
        }
    }

    static CatalogKind ParseKind(string? value) => value switch
    {
        "game" => CatalogKind.Game,
        "app" => CatalogKind.App,
        _ => CatalogKind.Unverified
    };

    /// <summary>
    /// A Game page also shows Unverified items, while an App page shows only App items.
    /// </summary>
    public static bool IsVisibleOn(CatalogKind item, CatalogKind page) =>
        item == page ||
        (page == CatalogKind.Game && item == CatalogKind.Unverified);

    /// <summary>
    /// Splits the subtitle on '·', trims the parts, drops empty parts and one fixed placeholder
    /// segment, and rejoins with " · ". For example, "a·  ·b" becomes "a · b"; a missing subtitle
    /// gives an empty string rather than null.
    /// </summary>
    static string? DisplaySubtitle(PresentationEntry entry) =>
        string.Join(" · ", (entry.Subtitle ?? "")
            .Split('·', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(part => part != "分类待核实"));

    public static CatalogPresentation CreateCurrent(
        string? currentImagesDirectory = null,
        bool deferArtwork = false) => new(currentImagesDirectory: currentImagesDirectory, deferArtwork: deferArtwork);
}

static class ClientCountryLookup
{
    /// <summary>
    /// Returns an uppercase two-letter code, or an empty string on a non-success status, an
    /// unexpected JSON shape, a network, IO or parse error, or a timeout. Cancellation requested
    /// through the token still throws. For example, " us " becomes "US".
    /// </summary>
    internal static async Task<string> LookupAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Redirects, proxy and cookies are turned off, and the client is created and disposed on
        // each call.
        using var http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
            UseCookies = false,
        })
        {
            Timeout = TimeSpan.FromSeconds(10),
        };
        try
        {
            using var response = await http
                .GetAsync("https://ipwho.is/?fields=country_code", cancellationToken)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return "";
            }
            using var document = JsonDocument.Parse(await response.Content
                .ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("country_code", out var element)
                || element.ValueKind != JsonValueKind.String)
            {
                return "";
            }
            var value = element.GetString()?.Trim().ToUpperInvariant();
            return value?.Length == 2 ? value : "";
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        {
            return "";
        }
        catch (Exception error)
            when (error is HttpRequestException or IOException or JsonException)
        {
            return "";
        }
    }
}

public sealed class GameReportPopupQueue
{
    /// <summary>
    /// Every recording id ever observed or acknowledged at construction; it decides which ids count
    /// as new.
    /// </summary>
    readonly HashSet<Guid> seen;
    readonly Queue<Guid> pending;
    /// <summary>
    /// Earliest time at which a deferred id may be returned by Peek again.
    /// </summary>
    readonly Dictionary<Guid, DateTimeOffset> retryAfter;
    bool initialized;

    public GameReportPopupQueue(IEnumerable<Guid>? acknowledged = null)
    {
        seen = new(acknowledged ?? Array.Empty<Guid>());
        pending = new();
        retryAfter = new();
    }

    public int Count => pending.Count;
    public IReadOnlyList<Guid> Acknowledged => seen.ToArray();

    /// <summary>
    /// Recordings that are not finalized, or that ended with GameExited, Disabled or
    /// SelectionChanged, are skipped. The first call only fills seen, so recordings already present
    /// at startup never pop up. Recordings seen while the user is opted out are marked seen, and
    /// the queue is cleared.
    /// </summary>
    public void Observe(
        GameMonitoringStatus status,
        bool optedIn,
        bool autoPopup)
    {
        foreach (var report in status.Reports)
        {
            var performance = report.Performance;
            if (!performance.Finalized || performance.EndReason is
                    "GameExited" or "Disabled" or "SelectionChanged")
            {
                continue;
            }
            if (seen.Add(performance.RecordingId) && initialized
                && optedIn && autoPopup)
            {
                pending.Enqueue(performance.RecordingId);
            }
        }
        foreach (var id in status.CompletedRecordings)
        {
            if (seen.Add(id) && initialized && optedIn && autoPopup)
            {
                pending.Enqueue(id);
            }
        }
        initialized = true;
        if (!optedIn || !autoPopup)
        {
            Clear();
        }
    }

    /// <summary>
    /// Rotates the queue at most Count times, leaving the first due id at the head, so a following
    /// Defer or Acknowledge acts on the id just returned. Returns null if every id is still
    /// waiting.
    /// </summary>
    public Guid? Peek(bool canShow)
    {
        if (!canShow)
        {
            return null;
        }
        var now = DateTimeOffset.UtcNow;
        for (var remaining = pending.Count; remaining > 0; remaining--)
        {
            var id = pending.Peek();
            if (!retryAfter.TryGetValue(id, out var after) || now >= after)
            {
                return id;
            }
            pending.Enqueue(pending.Dequeue());
        }
        return null;
    }

    /// <summary>
    /// Acts only when id is at the head, as left by Peek; it then waits 30 seconds and moves to the
    /// back.
    /// </summary>
    public void Defer(Guid id)
    {
        if (!pending.TryPeek(out var current) || current != id)
        {
            return;
        }
        retryAfter[id] = DateTimeOffset.UtcNow.AddSeconds(30);
        pending.Enqueue(pending.Dequeue());
    }

    /// <summary>
    /// Acts only when id is at the head. The id stays in seen, so it is never queued again.
    /// </summary>
    public void Acknowledge(Guid id)
    {
        if (!pending.TryPeek(out var current) || current != id)
        {
            return;
        }
        pending.Dequeue();
        retryAfter.Remove(id);
    }

    public void Clear()
    {
        pending.Clear();
        retryAfter.Clear();
    }
}

/// <summary>
/// Per recording scope, the set of reminder ids the user dismissed, capped at 64 scopes.
/// </summary>
public sealed class SessionCountReminderDismissals
{
    string scope = "";
    readonly Dictionary<string, HashSet<string>> ignored =
        new(StringComparer.Ordinal);

    public void SelectScope(string recordingScope)
    {
        scope = recordingScope;
        if (!ignored.ContainsKey(scope))
        {
            // At the cap, the scope removed is the first key that the dictionary enumerates.
            if (ignored.Count >= 64)
            {
                ignored.Remove(ignored.Keys.First());
            }
            ignored[scope] = new(StringComparer.Ordinal);
        }
    }

    public bool IsIgnored(string id) =>
        ignored.TryGetValue(scope, out var ids) && ids.Contains(id);

    /// <summary>
    /// Accepts only the two count reminder ids. Returns true only when the id is newly added for a
    /// scope set up through SelectScope.
    /// </summary>
    public bool Ignore(string id) =>
        id is "ApplicationCount" or "BackgroundCount" &&
        ignored.TryGetValue(scope, out var ids) && ids.Add(id);
}
