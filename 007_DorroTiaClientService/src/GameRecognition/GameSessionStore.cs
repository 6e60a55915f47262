/*
 * Tracks game sessions and launch requests for each recognition id on behalf of several owners.
 * All owners of one id share a single Context, and all of it is guarded by one lock. Read
 * registers an owner's installation roots, builds or reuses an installation index and tracker,
 * records launch requests, and captures the tracker into a revisioned snapshot. That snapshot
 * keeps ended sessions until every owner has acknowledged them, and an exception rolls back that
 * owner's changes. UpdateCatalog swaps the definition map and rebuilds affected indexes. Release
 * queries, ReleaseOwner and Dispose drop owners, dispose trackers once no owner remains, and
 * report through observationDemand whether any context is left.
 */
using System.IO;
using System.Threading;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Product.Recognition;
using DorroTia.Client.Service.ProcessTree;
using DorroTia.Client.Service.Rules;

namespace DorroTia.Client.Service.GameRecognition;

internal sealed class GameSessionStore : IDisposable
{
    /// <summary>
    /// Guards every field below; ProcessObservationPending and ReadHistory run without taking it.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Replaced as a whole by UpdateCatalog; contexts for a user-specified application ignore it
    /// and keep their own definition.
    /// </summary>
    private IReadOnlyDictionary<string, GameIdentityDefinition> definitions;
    private readonly ProcessTreeManager tree;
    private readonly IProcessObservationVerifier? verifier;
    /// <summary>
    /// Set to true on every non-release Read, and to whether any context remains after a release or
    /// rollback. Set to false on Dispose. The default is a no-op.
    /// </summary>
    private readonly Action<bool> observationDemand;
    /// <summary>
    /// The clock behind launch staleness checks, the tracker and history timestamps; it defaults to
    /// UtcNow.
    /// </summary>
    private readonly Func<DateTime> now;
    private readonly GameSessionHistoryStore? history;
    /// <summary>
    /// Catalog-based recognition ids whose definition vanished from the latest catalog while a
    /// context for them existed. UpdateCatalog recomputes it, and the id is removed when its
    /// context goes away.
    /// </summary>
    private readonly HashSet<string> unavailableDefinitions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Context> contexts = new(StringComparer.Ordinal);
    private bool disposed;

    /// <summary>
    /// Read without the lock, straight from the process tree's current snapshot.
    /// </summary>
    internal bool ProcessObservationPending => tree.CurrentSnapshot.RebuildRequired;

    /// <summary>
    /// True only while the owner has installation roots registered in that id's context.
    /// </summary>
    internal bool HasObservation(string owner, string recognitionId)
    {
        lock (gate)
            return contexts.TryGetValue(recognitionId, out var c) && c.Roots.ContainsKey(owner);
    }

    internal GameSessionStore(ProcessTreeManager tree,
                              IndependentRecognitionCatalogResult catalog,
                              IProcessObservationVerifier? verifier = null,
                              Action<bool>? observationDemand = null,
                              Func<DateTime>? now = null,
                              string? historyDirectory = null)
    {
        this.tree = tree;
        this.verifier = verifier;
        this.observationDemand = observationDemand ?? (_ => { });
        this.now = now ?? (() => DateTime.UtcNow);
        // History is only archived when a directory is given; otherwise ReadHistory reports it
        // unavailable.
        history = historyDirectory is null ? null : new(historyDirectory);
        definitions = GameRuleCatalog.DefinitionsById(catalog);
    }

    private static GameInstallationIndex Index(
        GameIdentityDefinition definition, IEnumerable<string> roots)
        => BuildIndex(definition, roots).Index;

    /// <summary>
    /// A discovery report with no discovered entries, so an index built from it holds only the
    /// manual installations passed in.
    /// </summary>
    private static DiscoveryReport Empty => new([], false, false, [], 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Removes duplicate roots case-insensitively before turning each into a manual installation of
    /// this game. For example, "C:\G" and "c:\g" yield one installation.
    /// </summary>
    private static GameInstallationBuildResult BuildIndex(
        GameIdentityDefinition definition, IEnumerable<string> roots)
        => GameInstallationIndex.Build([definition], Empty,
            roots.Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(r => new ManualGameInstallation(definition.GameId, r)));
    internal void UpdateCatalog(IndependentRecognitionCatalogResult catalog,
                                CancellationToken token = default)
    {
        // The new definition map is computed outside the lock. Cancellation is checked again once
        // the lock is held.
        token.ThrowIfCancellationRequested();
        var next = GameRuleCatalog.DefinitionsById(catalog);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            token.ThrowIfCancellationRequested();
            _ = GameRuleCatalog.ChangedDefinitionIds(catalog, definitions);
            var p = new List<(Context C, GameIdentityDefinition X, GameInstallationBuildResult B)>();
            // First pass only computes new builds, so a cancellation at the check below leaves
            // every context unchanged. A context is rebuilt when its definition object changed by
            // reference, including removal, or when it was unavailable before. A removed
            // definition keeps the old object but gets the unavailable build.
            foreach (var (id, c) in contexts)
            {
                if (c.SpecifiedApplication is not null) continue;
                var definition = next.GetValueOrDefault(id);
                if (!ReferenceEquals(definition, c.Definition) || unavailableDefinitions.Contains(id))
                    p.Add((c, definition ?? c.Definition, definition is null
                        ? UnavailableBuild()
                        : BuildIndex(definition, c.Roots.Values.SelectMany(r => r))));
            }
            token.ThrowIfCancellationRequested();
            // Recomputed from scratch, so an id whose definition returned in this catalog is no
            // longer marked.
            unavailableDefinitions.Clear();
            foreach (var (id, c) in contexts.Where(p => p.Value.SpecifiedApplication is null
                && !next.ContainsKey(p.Key)))
                unavailableDefinitions.Add(id);
            definitions = next;
            // Applied only after all checks pass; each tracker receives the index that matches its
            // new build.
            foreach (var (c, d, b) in p)
            {
                c.Definition = d;
                c.InstallationBuild = b;
                c.Tracker.UpdateIndex(b.Index);
            }
        }
    }

    /// <summary>
    /// An id marked unavailable always gets the empty unavailable build, whatever roots are
    /// supplied.
    /// </summary>
    private GameInstallationBuildResult EffectiveBuild(GameIdentityDefinition definition, IEnumerable<string> roots)
        => unavailableDefinitions.Contains(definition.GameId)
            ? UnavailableBuild()
            : BuildIndex(definition, roots);
    /// <summary>
    /// An empty index carrying the CATALOG_PRODUCT_UNAVAILABLE diagnostic.
    /// </summary>
    private static GameInstallationBuildResult UnavailableBuild() => new(
        GameInstallationIndex.Build([], Empty, null, CancellationToken.None).Index,
        true, ["CATALOG_PRODUCT_UNAVAILABLE"]);
    internal GameSessionSnapshot Read(string owner, GameSessionQuery query,
                                      CancellationToken token = default)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            token.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(owner))
                throw new InvalidDataException("GAME_SESSION_QUERY_INVALID");
            // Also decides rollback later: if no context existed before this call, a failure
            // removes the context it created.
            var previousContext = contexts.GetValueOrDefault(query.RecognitionId);
            var specified = previousContext?.SpecifiedApplication;
            // An existing specified application is reused when the normalized path matches
            // case-insensitively; otherwise a new one is created from the path.
            if (query.SpecifiedApplicationPath is { } p)
            {
                if (specified is null ||
                    !DiscoveryPath.Normalize(p).Equals(specified.ExecutablePath,
                        StringComparison.OrdinalIgnoreCase))
                    specified = UserSpecifiedApplication.Create(p);
            }
            // Roots are normalized and deduplicated case-insensitively; normalization differs when
            // a specified application is in play.
            var roots = query.InstallationRoots
                .Select(r => DiscoveryPath.Normalize(r, specified is not null)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            GameIdentityDefinition definition;
            if (specified is not null)
            {
                // A specified application binds its own recognition id, and any supplied root must
                // equal its installation root.
                if (specified.RecognitionId != query.RecognitionId ||
                    roots.Any(r => !r.Equals(specified.InstallationRoot, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("SPECIFIED_APPLICATION_ASSOCIATION_MISMATCH");
                definition = specified.Definition;
                // A non-release query naming the path pins roots to the application's root, even
                // when none were supplied.
                if (!query.Release && query.SpecifiedApplicationPath is not null)
                    roots = [specified.InstallationRoot];
            }
            else if (!definitions.TryGetValue(query.RecognitionId, out definition!))
            {
                // Releasing a specified-app id that has no definition succeeds even when no
                // context exists, and returns the usual release snapshot.
                if (query.Release && query.RecognitionId
                    .StartsWith("specified-app:", StringComparison.Ordinal))
                    return new GameSessionSnapshot(query.RecognitionId, false, [], [],
                        ["OBSERVATION_RELEASED_NOT_GAME_EXIT"]) { IdentityKind = "UserSpecifiedApplication" };
                // An id missing from the catalog is still served from its existing context, which
                // keeps the last known definition.
                if (previousContext is null)
                    throw new InvalidDataException("GAME_SESSION_QUERY_INVALID");
                definition = previousContext.Definition;
            }
            var associationComplete = query.AssociationComplete &&
                !unavailableDefinitions.Contains(query.RecognitionId);
            // The launch must not be in the future and at most two minutes old. A request 90
            // seconds old passes; one 3 minutes old is stale.
            if (query.Launch is { } requestedLaunch &&
                (requestedLaunch.RequestedAtUtcTicks > now().Ticks ||
                 now().Ticks - requestedLaunch.RequestedAtUtcTicks > TimeSpan.FromMinutes(2).Ticks))
                throw new InvalidDataException("GAME_LAUNCH_OBSERVATION_STALE");
            // Exactly one root is required, because the launch correlation id below is the Single
            // installation built from these roots.
            if (query.Launch is not null && roots.Length != 1)
                throw new InvalidDataException("GAME_LAUNCH_INSTALLATION_AMBIGUOUS");
            var proposed = query.Launch;
            // Checked before any change, including on release. A request id reused by another
            // owner, or with a different observation, is rejected whether it is still pending or
            // already terminal.
            if (proposed is not null && contexts.TryGetValue(query.RecognitionId, out var existingContext))
            {
                if (existingContext.Requests.TryGetValue(proposed.RequestId, out var existingRequest) &&
                    (existingRequest.Item1 != owner || existingRequest.Item2 != proposed) ||
                    existingContext.TerminalLaunches.Any(t => t.Value.Item1.RequestId == proposed.RequestId &&
                        (t.Key.Item1 != owner || t.Value.Item1 != proposed)))
                    throw new InvalidDataException("GAME_LAUNCH_REQUEST_CONFLICT");
            }
            if (query.Release)
            {
                if (contexts.TryGetValue(query.RecognitionId, out var release))
                    RemoveOwner(query.RecognitionId, release, owner);
                return new GameSessionSnapshot(query.RecognitionId, false, [], [],
                    ["OBSERVATION_RELEASED_NOT_GAME_EXIT"]) { IdentityKind = definition.IdentityKind.ToString() };
            }
            // Contexts are created lazily. A query without roots creates none and reports the
            // installation as unconfirmed.
            if (!contexts.TryGetValue(query.RecognitionId, out var context))
            {
                if (roots.Length == 0)
                    return new GameSessionSnapshot(query.RecognitionId, false, [], [],
                        ["RECOGNITION_INSTALLATION_UNCONFIRMED"]) { IdentityKind = definition.IdentityKind.ToString() };
                var initialBuild = EffectiveBuild(definition, roots);
                context = new Context(definition, new(tree, initialBuild.Index, verifier, now),
                    specified, initialBuild);
                contexts.Add(query.RecognitionId, context);
            }
            // Pre-call state is captured so the catch block can restore this owner's roots,
            // acknowledgement and build.
            var previousRoots = context.Roots.GetValueOrDefault(owner);
            var previousBuild = context.InstallationBuild;
            var hadAcknowledged = context.Acknowledged.TryGetValue(owner, out var oldAcknowledged);
            // True when the request id is already pending; the catch block then leaves that
            // existing request in place.
            var newLaunch = query.Launch is { } candidate &&
                context.Requests.ContainsKey(candidate.RequestId);
            try
            {
                // An empty root list keeps the owner's earlier roots. An owner who never supplied
                // roots gets an unconfirmed snapshot.
                if (roots.Length != 0)
                    context.Roots[owner] = roots;
                else if (!context.Roots.ContainsKey(owner))
                    return new GameSessionSnapshot(query.RecognitionId, false, [], [],
                        ["RECOGNITION_INSTALLATION_UNCONFIRMED"])
                    { IdentityKind = definition.IdentityKind.ToString() };
                // Rebuilds only when an existing context sees a new or changed root list for this
                // owner. The index covers the union of all owners' roots.
                if (previousContext is not null && roots.Length != 0 && (previousRoots is null ||
                    !roots.AsSpan().SequenceEqual(previousRoots, StringComparer.OrdinalIgnoreCase)))
                {
                    context.InstallationBuild = EffectiveBuild(definition,
                        context.Roots.Values.SelectMany(r => r));
                    context.Tracker.UpdateIndex(context.InstallationBuild.Index);
                }
                var build = context.InstallationBuild;
                associationComplete &= !build.IsPartial;
                // A seen revision counts only for this context's observation id; otherwise it
                // becomes 0 and every retained ended session is replayed. A non-empty foreign id,
                // such as one from a context recreated after all owners left, flags a reset.
                var seen = query.ObservationId == context.ObservationId ? query.SeenRevision : 0;
                var observationReset = query.ObservationId != Guid.Empty &&
                    query.ObservationId != context.ObservationId;
                // Acknowledgements never move backward.
                context.Acknowledged[owner] = Math.Max(
                    context.Acknowledged.GetValueOrDefault(owner), seen);
                observationDemand(true);
                // The launch is registered unless this owner already holds an identical terminal
                // result for that request id.
                if (query.Launch is { } launch &&
                    (!context.TerminalLaunches.TryGetValue((owner, launch.RequestId), out var terminalLaunch) ||
                     terminalLaunch.Item1 != launch))
                {
                    if (context.Requests.TryGetValue(launch.RequestId, out var existing))
                    {
                        if (existing.Item1 != owner || existing.Item2 != launch)
                            throw new InvalidDataException("GAME_LAUNCH_REQUEST_CONFLICT");
                    }
                    else
                    {
                        var createdAt = new DateTime(launch.Launcher.CreationTimeUtcTicks,
                            DateTimeKind.Utc);
                        var key = ProcessInstanceKey.FromCreationTime(launch.Launcher.ProcessId,
                            createdAt);
                        // A live process with the same id and creation time supplies the tree's
                        // own instance key.
                        if (tree.CurrentSnapshot.TryGetLiveInstance(key.ProcessId,
                                out var live) && live.CreateTimeUtc == createdAt)
                            key = live.Key;
                        var correlationId = Index(definition, roots).Installations
                            .Single().InstallationId;
                        // The returned tracker id is the correlation id that later maps capture
                        // results back to this request.
                        var trackerId = context.Tracker.TrackLaunch(
                            correlationId, key, createdAt,
                            new DateTime(launch.RequestedAtUtcTicks, DateTimeKind.Utc),
                            TimeSpan.FromSeconds(30));
                        context.Requests.Add(launch.RequestId,
                            (owner, launch, trackerId));
                    }
                }
                var capture = context.Tracker.Capture(token);
                context.Revision++;
                // Unless association is complete, every non-ended state is reported as Unknown and
                // no session counts as fully observed.
                var sessions = capture.Sessions.Select(s => new GameSessionStateReport(
                    s.SessionId,
                    !associationComplete && s.State != GameSessionState.Ended ? "Unknown" : s.State.ToString(),
                    associationComplete && s.ObservationComplete,
                    s.Processes.Select(p => new GameSessionProcess(p.Key.ProcessId,
                        (p.CreationTimeUtc ?? (p.Key.CreateTimeUtc == default
                            ? null : p.Key.CreateTimeUtc))?.Ticks, p.ImagePath, p.State.ToString(),
                        // A process whose image and installation were verified is a full match.
                        p.Evidence == "VERIFIED_IMAGE_AND_INSTALLATION" ? "FullMatch" : null)).ToArray())).ToArray();
                var newlyEnded = new List<(string OwnerScope, GameSessionHistoryEntry Entry)>();
                // Each ended session is queued under the current revision, with one history entry
                // per distinct owner scope.
                foreach (var ended in sessions.Where(s => s.State == "Ended"))
                {
                    context.Ended.Enqueue((context.Revision, ended));
                    foreach (var ownerScope in context.Roots.Keys
                        .GroupBy(GameSessionHistoryStore.OwnerScope).Select(g => g.First()))
                        newlyEnded.Add((ownerScope, new("SessionEnded", ended.SessionId, ended.State)));
                }
                // The oldest ended entries are dropped once every owner has acknowledged their
                // revision.
                while (context.Ended.TryPeek(out var oldEnd) &&
                       context.Acknowledged.Values.All(a => a >= oldEnd.Revision))
                    _ = context.Ended.Dequeue();
                // At most 64 ended entries are kept, and DroppedThrough records the newest
                // revision evicted. With 65 queued, the oldest goes and its revision is stored.
                while (context.Ended.Count > 64)
                    context.DroppedThrough = context.Ended.Dequeue().Revision;
                // The caller may have missed evicted ended sessions if it last saw a revision
                // below the eviction mark.
                var overflow = seen < context.DroppedThrough;
                // Live sessions, plus retained ended ones newer than the caller's seen revision;
                // this capture's ended sessions arrive through the queue.
                var returned = sessions.Where(s => s.State != "Ended")
                    .Concat(context.Ended.Where(e => e.Revision > seen).Select(e => e.Report))
                    .ToArray();
                var launches = new List<GameLaunchStateReport>();
                // Pending launches are shown only to their owner. A finished launch moves into
                // TerminalLaunches with a completion sequence, gets a history entry and leaves
                // Requests.
                foreach (var launchResult in capture.Launches)
                {
                    var request = context.Requests.Single(r =>
                        r.Value.CorrelationId == launchResult.RequestId);
                    var report = new GameLaunchStateReport(request.Key,
                        launchResult.State.ToString(), launchResult.Evidence);
                    if (launchResult.State == GameLaunchState.Pending)
                    {
                        if (request.Value.Owner == owner)
                            launches.Add(report);
                    }
                    else
                    {
                        context.TerminalLaunches[(request.Value.Owner, request.Key)] =
                            (request.Value.Observation, report, ++context.LaunchCompletionSequence);
                        newlyEnded.Add((request.Value.Owner,
                            new("LaunchCompleted", request.Key, report.State, report.Evidence)));
                        context.Requests.Remove(request.Key);
                        // Each owner keeps at most 64 terminal launches, and the one with the
                        // lowest completion sequence is evicted first.
                        while (context.TerminalLaunches.Count(t =>
                            t.Key.Owner == request.Value.Owner) > 64)
                            context.TerminalLaunches.Remove(context.TerminalLaunches
                                .Where(t => t.Key.Owner == request.Value.Owner)
                                .MinBy(t => t.Value.Acknowledgement).Key);
                    }
                }
                // Terminal results are returned on every read until the owner is released or they
                // are evicted.
                launches.AddRange(context.TerminalLaunches
                    .Where(t => t.Key.Owner == owner).Select(t => t.Value.Report));
                // A failed append sets a flag that stays set, so every later read of this context
                // reports the archive gap.
                if (history is not null && !history.Append(query.RecognitionId,
                        context.ObservationId, context.Revision, now(), newlyEnded))
                    context.HistoryWriteGap = true;
                // Complete only when association, capture, ended-session retention and observation
                // identity all hold.
                return new GameSessionSnapshot(query.RecognitionId,
                    associationComplete && capture.ObservationComplete && !overflow && !observationReset,
                    returned, launches,
                    [.. capture.Diagnostics,
                        .. (associationComplete ? [] : new[] { "INSTALLATION_ASSOCIATION_INCOMPLETE" }),
                        .. build.Diagnostics,
                        .. (unavailableDefinitions.Contains(query.RecognitionId)
                            ? new[] { "CATALOG_PRODUCT_UNAVAILABLE" } : []),
                        .. (overflow ? new[] { "GAME_SESSION_HISTORY_GAP" } : []),
                        .. (context.HistoryWriteGap ? new[] { "GAME_SESSION_ARCHIVE_GAP" } : []),
                        .. (observationReset ? new[] { "GAME_SESSION_OBSERVATION_RESET" } : [])])
                    { Revision = context.Revision, ObservationId = context.ObservationId,
                      IdentityKind = definition.IdentityKind.ToString() };
            }
            catch
            {
                // Removes the launch request only if this call added it, and tells the tracker to
                // forget it.
                if (!newLaunch)
                    if (query.Launch is GameLaunchObservation failed &&
                        context.Requests.Remove(failed.RequestId, out var requested))
                        context.Tracker.ForgetLaunch(requested.CorrelationId);
                if (previousRoots is null)
                    _ = context.Roots.Remove(owner);
                else
                    context.Roots[owner] = previousRoots;
                if (hadAcknowledged)
                    context.Acknowledged[owner] = oldAcknowledged;
                else
                    _ = context.Acknowledged.Remove(owner);
                // A context created by this call is disposed and removed; an existing one gets its
                // previous build and index back.
                if (previousContext is null)
                {
                    context.Tracker.Dispose();
                    _ = contexts.Remove(query.RecognitionId);
                }
                else if (!ReferenceEquals(context.InstallationBuild, previousBuild))
                {
                    context.InstallationBuild = previousBuild;
                    context.Tracker.UpdateIndex(previousBuild.Index);
                }
                observationDemand(contexts.Count > 0);
                throw;
            }
        }
    }

    internal GameSessionSnapshot ReadHistory(string owner, GameSessionQuery query,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // Served by the history store without the lock.
        return history?.Read(owner, query, now(), token)
            ?? new GameSessionSnapshot(query.RecognitionId, false, [], [],
                ["GAME_SESSION_HISTORY_UNAVAILABLE"]);
    }

    /// <summary>
    /// Removes every trace of the owner: its roots, acknowledgement, terminal launches, and pending
    /// requests with their tracker launches.
    /// </summary>
    private void RemoveOwner(string id, Context context, string owner)
    {
        _ = context.Roots.Remove(owner);
        _ = context.Acknowledged.Remove(owner);
        foreach (var key in context.TerminalLaunches.Keys.Where(k => k.Owner == owner).ToArray())
            _ = context.TerminalLaunches.Remove(key);
        foreach (var request in context.Requests
            .Where(r => r.Value.Owner == owner).ToArray())
        {
            context.Tracker.ForgetLaunch(request.Value.CorrelationId);
            _ = context.Requests.Remove(request.Key);
        }
        // The last owner leaving disposes the context and clears its unavailable mark.
        if (context.Roots.Count == 0)
        {
            context.Tracker.Dispose();
            _ = contexts.Remove(id);
            _ = unavailableDefinitions.Remove(id);
        }
        else
        {
            // Remaining owners get a build over their combined roots, and the tracker releases
            // installations no longer covered.
            var installationRoots = context.Roots.Values.SelectMany(r => r)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            context.InstallationBuild = EffectiveBuild(context.Definition, installationRoots);
            context.Tracker.ReleaseUnobservedInstallations(
                context.InstallationBuild.Index, installationRoots);
        }
        observationDemand(contexts.Count > 0);
    }

    internal void ReleaseOwner(string owner)
    {
        lock (gate)
            foreach (var (id, context) in contexts
                .Where(c => c.Value.Roots.ContainsKey(owner)).ToArray())
                RemoveOwner(id, context, owner);
    }

    public void Dispose()
    {
        lock (gate)
        {
            // A second call does nothing.
            if (disposed) return;
            disposed = true;
            foreach (var context in contexts.Values) context.Tracker.Dispose();
            contexts.Clear();
            observationDemand(false);
        }
    }

    /// <summary>
    /// Per-recognition-id state shared by all owners; only touched under the store's lock.
    /// </summary>
    private sealed class Context
    {
        internal GameIdentityDefinition Definition;
        internal readonly UserSpecifiedApplication? SpecifiedApplication;
        internal readonly GameRecognitionTracker Tracker;
        internal GameInstallationBuildResult InstallationBuild;
        internal readonly Dictionary<string, string[]> Roots = new(StringComparer.Ordinal);
        /// <summary>
        /// Pending launch requests by request id, with the tracker correlation id used to forget or
        /// match them.
        /// </summary>
        internal readonly Dictionary<Guid, (string Owner,
            GameLaunchObservation Observation, Guid CorrelationId)> Requests = [];
        /// <summary>
        /// Finished launches per owner. Acknowledgement holds the completion sequence number used
        /// to evict the oldest.
        /// </summary>
        internal readonly Dictionary<(string Owner, Guid RequestId),
            (GameLaunchObservation Observation, GameLaunchStateReport Report, long Acknowledgement)>
            TerminalLaunches = [];
        internal long Revision;
        /// <summary>
        /// Highest revision evicted from Ended; readers behind it get a history gap.
        /// </summary>
        internal long DroppedThrough;
        internal long LaunchCompletionSequence;
        internal bool HistoryWriteGap;
        /// <summary>
        /// New for each context instance, so callers can detect a context recreated after release.
        /// </summary>
        internal readonly Guid ObservationId = Guid.NewGuid();
        internal readonly Dictionary<string, long> Acknowledged = new(StringComparer.Ordinal);
        internal readonly Queue<(long Revision, GameSessionStateReport Report)> Ended = [];
        public Context(GameIdentityDefinition definition, GameRecognitionTracker tracker,
            UserSpecifiedApplication? specifiedApplication,
            GameInstallationBuildResult installationBuild)
        {
            Definition = definition;
            SpecifiedApplication = specifiedApplication;
            Tracker = tracker; InstallationBuild = installationBuild;
        }
    }
}
