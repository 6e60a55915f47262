/*
 * Recognizes running games by matching live process-tree entries against an installation index,
 * grouping verified gameplay processes into per-game sessions and checking launch requests against
 * processes born inside their time windows. One lock guards the sessions, pending launches, index
 * and disposed flag. Capture is the main cycle: it re-reads the lifetime watches of processes
 * already tracked, scans the snapshot for new candidates, commits the changes, closes finished
 * sessions and evaluates launches. Each tracked process and each launch owns a lifetime watch from
 * the process tree manager, and that watch is disposed whenever the process or launch is dropped.
 */
using System.Collections.Concurrent;
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Product.Recognition;
using DorroTia.Client.Service.ProcessTree;
using DorroTia.Client.Service.Rules;

namespace DorroTia.Client.Service.GameRecognition;

internal sealed class GameRecognitionTracker : IDisposable
{
    private readonly object gate = new();
    private readonly ProcessTreeManager manager;
    /// <summary>
    /// Keyed by game id with ordinal comparison, so a game has at most one open session at a time.
    /// </summary>
    private readonly Dictionary<string, Session> sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Launch requests still being evaluated; an entry leaves this list once its state is no longer
    /// Pending, when it is forgotten, or on dispose.
    /// </summary>
    private readonly List<Launch> launches = [];
    private readonly IProcessObservationVerifier verifier;
    /// <summary>
    /// Injectable clock; Capture rejects any value whose Kind is not Utc.
    /// </summary>
    private readonly Func<DateTime> utcNow;
    private GameInstallationIndex index;
    private bool disposed;

    internal GameRecognitionTracker(
        ProcessTreeManager manager,
        GameInstallationIndex index,
        IProcessObservationVerifier? verifier = null,
        Func<DateTime>? utcNow = null)
    {
        this.manager = manager;
        this.index = index;
        this.verifier = verifier ?? new WindowsProcessObservationVerifier();
        this.utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Swaps the index without touching tracked processes; the next Capture re-verifies each of
    /// them against the new index and marks any that no longer match as Unknown.
    /// </summary>
    internal void UpdateIndex(GameInstallationIndex next)
    {
        lock (this.gate)
        {
            ObjectDisposedException.ThrowIf(this.disposed, this);
            this.index = next;
        }
    }

    /// <summary>
    /// With no retainedRoots, a tracked process is kept only if its installation id is still in the
    /// new index; otherwise it is kept only if its installation root is in retainedRoots. Sessions
    /// left empty are dropped silently and are not reported as ended.
    /// </summary>
    internal void ReleaseUnobservedInstallations(
        GameInstallationIndex next,
        IReadOnlySet<string>? retainedRoots = null)
    {
        lock (this.gate)
        {
            ObjectDisposedException.ThrowIf(this.disposed, this);
            this.index = next;
            var retained = next.Installations.Select(i => i.InstallationId).ToHashSet(StringComparer.Ordinal);
            // Both loops iterate over copies so that processes and sessions can be removed while
            // looping.
            foreach (var session in this.sessions.Values.ToArray())
            {
                foreach (var process in session.Processes.Where(p => retainedRoots is null
                             ? !retained.Contains(p.Match.Installation.InstallationId)
                             : !retainedRoots.Contains(p.Match.Installation.Root)).ToArray())
                {
                    process.Watch.Dispose();
                    session.Processes.Remove(process);
                }
                if (session.Processes.Count == 0) this.sessions.Remove(session.GameId);
            }
        }
    }

    /// <summary>
    /// Registers a launch request and returns its id; a request at time T with a 30 s window gets
    /// deadline T+30 s, and only gameplay processes born in that inclusive range can confirm it.
    /// </summary>
    internal Guid TrackLaunch(
        string installationId,
        ProcessInstanceKey launcher,
        DateTime? launcherBirth,
        DateTime requestedAtUtc,
        TimeSpan confirmationWindow)
    {
        lock (this.gate)
        {
            ObjectDisposedException.ThrowIf(this.disposed, this);
            if (!this.index.Installations.Any(i => i.InstallationId == installationId))
                throw new ArgumentException("INSTALLATION_UNKNOWN");
            // The request time must be a non-default UTC value and the window must be strictly
            // positive.
            if (requestedAtUtc.Kind != DateTimeKind.Utc || requestedAtUtc == default || confirmationWindow <= TimeSpan.Zero)
                throw new ArgumentException("LAUNCH_WINDOW_INVALID");
            var deadline = requestedAtUtc.Add(confirmationWindow);
            var id = Guid.NewGuid();
            // The launcher watch is used later to recognize either the launcher instance itself or
            // any of its descendants as the launched game.
            this.launches.Add(new Launch(
                id,
                installationId,
                requestedAtUtc,
                deadline,
                this.manager.WatchInstance(launcher, launcherBirth)));
            return id;
        }
    }

    /// <summary>
    /// Unknown ids are a no-op; a matching launch has its watch disposed before removal.
    /// </summary>
    internal void ForgetLaunch(Guid requestId)
    {
        lock (this.gate)
        {
            foreach (var launch in this.launches.Where(l => l.Id == requestId).ToArray())
            {
                launch.Root.Dispose();
                this.launches.Remove(launch);
            }
        }
    }

    internal GameRecognitionResult Capture(CancellationToken cancellationToken = default)
    {
        lock (this.gate)
        {
            ObjectDisposedException.ThrowIf(this.disposed, this);
            cancellationToken.ThrowIfCancellationRequested();
            var now = this.utcNow();
            if (now.Kind != DateTimeKind.Utc) throw new InvalidOperationException("UTC_CLOCK_REQUIRED");
            // Taken at the start and compared by generation with a second snapshot after scanning,
            // to detect that the observer was replaced mid-cycle.
            var snapshot = this.manager.CurrentSnapshot;
            var diagnostics = new HashSet<string>(StringComparer.Ordinal);
            var uncertainGames = new HashSet<string>(StringComparer.Ordinal);
            var previous = this.sessions.Values.SelectMany(s => s.Processes).ToArray();
            // Tracked process fields are only written when these updates are committed after both
            // scans, so cancellation or an exception during scanning leaves existing tracked state
            // unchanged.
            var observerUpdates = new List<Update>();
            var candidates = new List<Tracked>();
            // Candidates moved into sessions; the finally block disposes the watches of every
            // other candidate.
            var selected = new HashSet<Tracked>();

            // When an image cannot be verified, every game that might use that image name is
            // marked uncertain, which makes its sessions and the overall result incomplete.
            void RelateInstallationName(string name)
            {
                foreach (var gameId in this.index.PossibleGameplayIds(name)) uncertainGames.Add(gameId);
                diagnostics.Add("CANDIDATE_IMAGE_UNAVAILABLE");
            }

            // Succeeds only if the verifier reads the image, its path normalizes, both the path's
            // file name and the reported name equal the snapshot image name ignoring case, and the
            // index yields exactly one match. Zero matches fails quietly because the process is
            // simply not a game; two or more also records an ambiguity diagnostic.
            bool TryMatchImage(ProcessSnapshotEntry entry, out GameImageMatch match, out string path)
            {
                // Placeholders for the failure paths; callers use match and path only when the
                // method returns true.
                match = null!;
                path = string.Empty;
                if (!this.verifier.TryRead(entry, out var image))
                {
                    RelateInstallationName(entry.ImageName);
                    return false;
                }
                try
                {
                    path = DiscoveryPath.Normalize(image.Path);
                }
                catch (InvalidDataException)
                {
                    RelateInstallationName(entry.ImageName);
                    return false;
                }
                if (!string.Equals(DiscoveryPath.Name(path), entry.ImageName, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(image.Name, entry.ImageName, StringComparison.OrdinalIgnoreCase))
                {
                    RelateInstallationName(entry.ImageName);
                    return false;
                }
                var matches = this.index.MatchImage(path);
                if (matches.Count != 1)
                {
                    if (matches.Count > 1)
                    {
                        RelateInstallationName(entry.ImageName);
                        diagnostics.Add("INSTALLATION_IMAGE_AMBIGUOUS");
                    }
                    return false;
                }
                match = matches[0];
                return true;
            }

            try
            {
                // First pass: re-check each process tracked before this cycle through its own
                // lifetime watch.
                foreach (var process in previous)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var evidence = process.Watch.Read();
                    if (evidence.State == ProcessLifetimeState.Exited)
                    {
                        // A null entry in the update keeps the process's last known entry.
                        observerUpdates.Add(new Update(process, null, ProcessLifetimeState.Exited,
                            "EXACT_INSTANCE_EXIT_CONFIRMED"));
                        continue;
                    }
                    if (evidence.State != ProcessLifetimeState.Alive
                        || evidence.Entry is not { } current)
                    {
                        observerUpdates.Add(new Update(process, null, ProcessLifetimeState.Unknown,
                            "OBSERVATION_UNKNOWN"));
                        continue;
                    }
                    // Still alive, but it must re-match the same installation and rule under the
                    // current index; otherwise it becomes Unknown while its entry is still
                    // refreshed.
                    if (!TryMatchImage(current, out var currentMatch, out _)
                        || currentMatch.Installation.InstallationId != process.Match.Installation.InstallationId
                        || currentMatch.Rule != process.Match.Rule)
                    {
                        observerUpdates.Add(new Update(process, current, ProcessLifetimeState.Unknown,
                            "IMAGE_UNVERIFIED"));
                        continue;
                    }
                    observerUpdates.Add(new Update(process, current, ProcessLifetimeState.Alive,
                        "VERIFIED_IMAGE_AND_INSTALLATION"));
                }

                // Second pass: new live, current, validly keyed entries whose image name the index
                // treats as a candidate.
                foreach (var entry in snapshot.Entries.Values.Where(e =>
                             e.IsAlive && e.IsCurrent && e.Key.IsValid && this.index.IsCandidateName(e.ImageName)))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!snapshot.TryGetLiveInstance(entry.ProcessId, out var liveReread)) continue;
                    // Skips the entry if the process id now resolves to a different instance, or
                    // if an already tracked watch covers this exact instance.
                    if (liveReread.Key != entry.Key || previous.Any(p => p.Watch.Matches(entry.Key, entry.CreateTimeUtc)))
                        continue;
                    var watch = this.manager.WatchInstance(entry.Key, entry.CreateTimeUtc);
                    // Set only when the candidate is kept; a continue inside the try still runs
                    // the finally block, so every rejected watch is disposed.
                    var retained = false;
                    try
                    {
                        var evidence = watch.Read();
                        if (evidence.State != ProcessLifetimeState.Alive || evidence.Entry is not { } identified)
                        {
                            RelateInstallationName(entry.ImageName);
                            continue;
                        }
                        if (!TryMatchImage(identified, out var match, out var path))
                            continue;
                        // Processes matched by an Excluded rule are dropped without any
                        // diagnostic.
                        if (match.Rule.Role == GameProcessRole.Excluded) continue;
                        candidates.Add(new Tracked(match, watch, identified, path));
                        retained = true;
                    }
                    finally
                    {
                        if (!retained) watch.Dispose();
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();
                // If the generation changed during scanning, no new candidates are accepted, the
                // result is marked incomplete and launches are evaluated as unhealthy.
                var finalSnapshot = this.manager.CurrentSnapshot;
                var sameObserver = snapshot.Generation == finalSnapshot.Generation;
                if (!sameObserver) diagnostics.Add("OBSERVATION_REPLACED");
                // Updates for existing processes are committed even when the observer was
                // replaced.
                foreach (var update in observerUpdates)
                {
                    update.Process.State = update.State;
                    update.Process.Evidence = update.Evidence;
                    if (update.Entry is not null) update.Process.Entry = update.Entry;
                }
                // Ancestry roots can be processes that were already tracked or new candidates from
                // this same cycle.
                var validCandidates = sameObserver
                    ? candidates.Where(c => AncestorQualified(c, snapshot, previous.Concat(candidates))).ToArray()
                    : [];
                foreach (var invalidGameplay in candidates.Where(c => sameObserver
                             && c.Match.Rule.Role == GameProcessRole.Gameplay
                             && !validCandidates.Contains(c)))
                {
                    uncertainGames.Add(invalidGameplay.Match.Installation.GameId);
                    diagnostics.Add("GAMEPLAY_ANCESTRY_UNKNOWN");
                }

                var sessions = new List<RecognizedGameSession>();
                // A session whose processes all exited and whose game is not uncertain is reported
                // Ended and complete once, then its watches are disposed and it is removed, so the
                // next loop does not report it again.
                foreach (var session in this.sessions.Values.ToArray())
                {
                    if (!uncertainGames.Contains(session.GameId)
                        && session.Processes.All(p => p.State == ProcessLifetimeState.Exited))
                    {
                        sessions.Add(new RecognizedGameSession(
                            session.Id,
                            session.GameId,
                            GameSessionState.Ended,
                            true,
                            Array.AsReadOnly(session.Processes.Select(p => p.Result()).ToArray()))
                        {
                            IdentityKind = session.IdentityKind
                        });
                        foreach (var process in session.Processes) process.Watch.Dispose();
                        this.sessions.Remove(session.GameId);
                    }
                }
                // Valid gameplay candidates join their game's session or open a new one, which
                // gets a fresh Guid.
                foreach (var player in validCandidates.Where(c => c.Match.Rule.Role == GameProcessRole.Gameplay))
                {
                    if (!this.sessions.TryGetValue(player.Match.Installation.GameId, out var session))
                        this.sessions[player.Match.Installation.GameId] = session = new Session(
                            player.Match.Installation.GameId,
                            player.Match.Installation.IdentityKind);
                    session.Processes.Add(player);
                    selected.Add(player);
                }
                // Remaining sessions are added in ordinal game id order after any ended ones. A
                // session is Running if any process is alive and Ended otherwise, for example a
                // mix of exited and unknown processes. It is complete only when its game is not
                // uncertain and no process is Unknown.
                foreach (var session in this.sessions.Values.OrderBy(s => s.GameId, StringComparer.Ordinal))
                {
                    var complete = !uncertainGames.Contains(session.GameId)
                        && session.Processes.All(p => p.State != ProcessLifetimeState.Unknown);
                    sessions.Add(new RecognizedGameSession(
                        session.Id,
                        session.GameId,
                        session.Processes.Any(p => p.State == ProcessLifetimeState.Alive)
                            ? GameSessionState.Running : GameSessionState.Ended,
                        complete,
                        Array.AsReadOnly(session.Processes.Select(p => p.Result()).ToArray()))
                    {
                        IdentityKind = session.IdentityKind
                    });
                }
                // Runs after new gameplay processes have joined sessions, so a game born in this
                // cycle can confirm its launch in the same cycle.
                var launchesResult = EvaluateLaunches(snapshot, sameObserver, now);
                // Valid non-gameplay candidates are reported but never selected, so their watches
                // are disposed in the finally block and they are rediscovered on every cycle.
                var auxiliary = validCandidates
                    .Where(c => c.Match.Rule.Role != GameProcessRole.Gameplay)
                    .Select(c => c.Result()).ToArray();
                // Exited processes in sessions that still have live or unknown members are pruned
                // only after they have been reported once.
                foreach (var session in this.sessions.Values)
                {
                    if (session.Processes.Any(p => p.State != ProcessLifetimeState.Exited))
                        foreach (var exited in session.Processes.Where(p => p.State == ProcessLifetimeState.Exited)
                                     .ToArray())
                        {
                            exited.Watch.Dispose();
                            session.Processes.Remove(exited);
                        }
                }
                // The overall result is complete only when the observer stayed the same, no game
                // is uncertain and no tracked process update was Unknown.
                return new GameRecognitionResult(
                    snapshot.Generation,
                    snapshot.Version,
                    sameObserver && uncertainGames.Count == 0
                    && observerUpdates.All(u => u.State != ProcessLifetimeState.Unknown),
                    Array.AsReadOnly(sessions.ToArray()),
                    Array.AsReadOnly(auxiliary),
                    Array.AsReadOnly(launchesResult),
                    Array.AsReadOnly(diagnostics.Order(StringComparer.Ordinal).ToArray()));
            }
            finally
            {
                foreach (var candidate in candidates.Where(c => !selected.Contains(c))) candidate.Watch.Dispose();
            }
        }
    }

    /// <summary>
    /// A rule that does not require an ancestor always qualifies. Otherwise one of the process's
    /// snapshot ancestors must be the exact instance of a gameplay process from the same
    /// installation whose own rule needs no ancestor. A child whose parent is such a process
    /// qualifies; a child whose only gameplay relative belongs to another installation does not.
    /// </summary>
    private static bool AncestorQualified(
        Tracked process,
        ProcessTreeSnapshot snapshot,
        IEnumerable<Tracked> known)
    {
        if (!process.Match.Rule.RequiresGameplayAncestor) return true;
        var roots = known.Where(p =>
                !ReferenceEquals(p, process)
                && p.Match.Rule.Role == GameProcessRole.Gameplay
                && !p.Match.Rule.RequiresGameplayAncestor
                && p.Match.Installation.InstallationId == process.Match.Installation.InstallationId)
            .ToArray();
        return snapshot.GetAncestors(process.Entry.Key).Any(a => roots.Any(r => r.Watch.Matches(a.Key, a.CreateTimeUtc)));
    }

    private GameLaunchResult[] EvaluateLaunches(
        ProcessTreeSnapshot snapshot,
        bool healthy,
        DateTime now)
    {
        // Only alive session processes count, including ones that joined in this cycle; processes
        // with no creation time can never confirm a launch.
        var active = this.sessions.Values.SelectMany(s => s.Processes)
            .Where(p => p.State == ProcessLifetimeState.Alive).ToArray();
        // When unhealthy, every launch gets an empty match set, so it can only stay Pending or
        // become Unconfirmed.
        var candidates = this.launches.ToDictionary(l => l.Id, l => healthy
            ? active.Where(p => p.Match.Installation.InstallationId == l.InstallationId
                && p.Entry.CreateTimeUtc is { } born
                && born >= l.RequestedAtUtc
                && born <= l.DeadlineUtc
                && (l.Root.Matches(p.Entry.Key, p.Entry.CreateTimeUtc)
                    || snapshot.GetAncestors(p.Entry.Key).Any(a => l.Root.Matches(a.Key, a.CreateTimeUtc))))
                .ToArray()
            : []);
        var results = new List<GameLaunchResult>();
        foreach (var launch in this.launches.ToArray())
        {
            launch.Root.Read();
            var matches = candidates[launch.Id];
            // A launch is ambiguous if any of its matched processes also matches another pending
            // launch.
            var overlapped = matches.Any(p => candidates.Any(other =>
                other.Key != launch.Id && other.Value.Contains(p)));
            // Order of precedence is Ambiguous, Confirmed, Unconfirmed, Pending. With deadline
            // T+30 s and no matches, a capture at T+30 s stays Pending because the comparison is
            // strict, while one at T+31 s becomes Unconfirmed.
            var state = overlapped ? GameLaunchState.Ambiguous
                : matches.Length != 0 ? GameLaunchState.Confirmed
                : now > launch.DeadlineUtc ? GameLaunchState.Unconfirmed
                : GameLaunchState.Pending;
            // A Confirmed diagnostic tells whether the launcher instance itself matched or only
            // its descendants did; when unhealthy, the non-confirmed outcomes report
            // OBSERVATION_UNKNOWN.
            var diagnostic = state == GameLaunchState.Confirmed
                ? matches.Any(p => launch.Root.Matches(p.Entry.Key, p.Entry.CreateTimeUtc))
                    ? "INSTALLATION_BIRTH_AND_LAUNCH_INSTANCE"
                    : "INSTALLATION_BIRTH_AND_EXACT_ANCESTRY"
                : state == GameLaunchState.Ambiguous ? "OVERLAPPING_LAUNCH_REQUESTS"
                : state == GameLaunchState.Unconfirmed
                    ? healthy ? "CONFIRMATION_WINDOW_ELAPSED" : "OBSERVATION_UNKNOWN"
                    : healthy ? "AWAITING_GAMEPLAY_INSTANCE" : "OBSERVATION_UNKNOWN";
            results.Add(new GameLaunchResult(
                launch.Id,
                launch.InstallationId,
                state,
                diagnostic,
                Array.AsReadOnly(matches.Select(p => p.Entry.Key).ToArray())));
            // Every outcome other than Pending is final: it is reported once, then its watch is
            // disposed and the launch is removed.
            if (state != GameLaunchState.Pending)
            {
                launch.Root.Dispose();
                this.launches.Remove(launch);
            }
        }
        return [.. results];
    }

    /// <summary>
    /// Idempotent; afterwards UpdateIndex, ReleaseUnobservedInstallations, TrackLaunch and Capture
    /// throw ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        lock (this.gate)
        {
            if (this.disposed) return;
            this.disposed = true;
            foreach (var process in this.sessions.Values.SelectMany(s => s.Processes)) process.Watch.Dispose();
            foreach (var launch in this.launches) launch.Root.Dispose();
            this.sessions.Clear();
            this.launches.Clear();
        }
    }

    /// <summary>
    /// One verified process instance and the watch it owns; Capture refreshes Entry, State and
    /// Evidence through committed updates, while Match stays fixed for the tracked instance.
    /// </summary>
    private sealed class Tracked(
        GameImageMatch match,
        ProcessTreeManager.ProcessLifetimeWatch watch,
        ProcessSnapshotEntry entry,
        string path)
    {
        internal readonly GameImageMatch Match = match;
        internal readonly ProcessTreeManager.ProcessLifetimeWatch Watch = watch;
        internal ProcessSnapshotEntry Entry = entry;
        internal string Path = path;
        internal ProcessLifetimeState State;
        internal string Evidence = "VERIFIED_IMAGE_AND_INSTALLATION";

        /// <summary>
        /// Builds a report record from the current field values, so each capture reports the latest
        /// committed state.
        /// </summary>
        internal RecognizedGameProcess Result() => new(
            Match.Installation.InstallationId,
            Match.Installation.GameId,
            Entry.Key,
            Entry.CreateTimeUtc,
            Path,
            Match.Rule.Role,
            State,
            Evidence);
    }

    /// <summary>
    /// Id is generated per session object, so a game that ends and is later seen again gets a new
    /// session id.
    /// </summary>
    private sealed class Session(string gameId, GameIdentityKind identityKind)
    {
        internal readonly string GameId = gameId;
        internal readonly GameIdentityKind IdentityKind = identityKind;
        internal readonly Guid Id = Guid.NewGuid();
        internal readonly List<Tracked> Processes = [];
    }

    /// <summary>
    /// Root is the watch on the launcher instance and is disposed whenever the launch is removed.
    /// </summary>
    private sealed record Launch(
        Guid Id,
        string InstallationId,
        DateTime RequestedAtUtc,
        DateTime DeadlineUtc,
        ProcessTreeManager.ProcessLifetimeWatch Root);

    /// <summary>
    /// A pending change to one tracked process; a null Entry keeps its previous entry.
    /// </summary>
    private sealed record Update(
        Tracked Process,
        ProcessSnapshotEntry? Entry,
        ProcessLifetimeState State,
        string Evidence);

}
