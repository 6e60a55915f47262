/*
 * Checks which GPU a selected game or executable uses, builds the process selections needed to
 * start a session, and folds a refreshed local connection status into the controller's session
 * fields. The GPU check turns most failures into an Unknown result and only lets the caller's own
 * cancellation escape. Start selections come from the current game plus signed app entries. Each
 * one waits for rule bodies and a candidate before its mode and installations are set. After each
 * await the code awaits Resume, and FollowAsync also checks that the controller was not swapped
 * and the shell is not closed before it writes shared state.
 */
using DorroTia.Client.Contracts;
using DorroTia.Client.Product;
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Product.Services;
using DorroTia.Client.Product.Recognition;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DorroTia.Client.Core
{
    public sealed partial class ShellController : IUserSessionCredentialSource
    {
        async Task<GameGpuCheckResult?> GpuAtAcceptanceAsync(
            GameSessionQuery? selectedGame,
            string? selectedExecutablePath,
            CancellationToken token)
        {
            // With neither a game nor a path, the game of the current session is checked.
            if (selectedGame == null && string.IsNullOrWhiteSpace(selectedExecutablePath))
            {
                // Returns null only when nothing was selected and the current session has no
                // target game.
                if (GetGameSession().Target?.GameId is not { } playing) return null;
                // A game missing from installedProducts still gets checked, with an empty second
                // argument.
                selectedGame = installedProducts.GetValueOrDefault(playing) ?? new GameSessionQuery(playing, []);
            }
            DateTimeOffset requestedAt = env.Clock();
            GameSessionQuery query;
            try
            {
                // A selected game is copied with its launch, release, refresh, revision and
                // observation fields reset. A bare path is parsed into a new query instead, and a
                // path that can't be parsed gives an Unknown result with an empty recognition id.
                query = selectedGame == null
                    ? UserSpecifiedApplication.Create(selectedExecutablePath!).CreateSessionQuery()
                    : selectedGame with
                      {
                          Launch = null,
                          Release = false,
                          RefreshCatalogInstallations = false,
                          SeenRevision = 0,
                          ObservationId = Guid.Empty
                      };
            }
            catch (Exception error) when (error is ArgumentException or
                                          InvalidDataException)
            {
                return new GameGpuCheckResult(
                    "", null, requestedAt, GameGpuEvidence.Unknown("无法识别所选 EXE。"));
            }

            using CancellationTokenSource caller = CancellationTokenSource
                .CreateLinkedTokenSource(token);
            // The linked source ends the check after 9 seconds or when the caller cancels.
            // WaitAsync stops the await at that point even if the local call ignores its token.
            caller.CancelAfter(TimeSpan.FromSeconds(9));
            GameGpuCheckResult result;
            try
            {
                result = await env.Local.CheckGameGpuAsync(
                        new GameGpuCheckRequest(query), caller.Token)
                    .WaitAsync(caller.Token);
                // A result that arrives after the caller cancelled is still thrown away as a
                // cancellation.
                token.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            when (token.IsCancellationRequested)
            {
                // Only the caller's cancellation is rethrown. A cancellation caused only by the
                // 9-second limit doesn't match this clause.
                throw;
            }
            catch (Exception error)
            when (OptimizationFailure(error) ||
                  error is UnauthorizedAccessException)
            {
                return Unknown("GPU 检查没有完成。");
            }
            // An answer carrying another recognition id than the query's is treated as unknown
            // rather than returned.
            if (result == null || result.Evidence == null ||
                result.RecognitionId != query.RecognitionId)
            {
                return Unknown("暂时不知道游戏用的是哪张 GPU。");
            }
            return result;

            // Uses the query and requestedAt captured above, so results keep the request time and
            // not the reply time.
            GameGpuCheckResult Unknown(string message)
            {
                return new GameGpuCheckResult(
                    query.RecognitionId, null, requestedAt, GameGpuEvidence.Unknown(message));
            }
        }

        async Task<IReadOnlyList<ProcessGameSelection>>
            PrepareStartSelectionsAsync(
            SessionTarget? game,
            bool apps,
            CancellationToken token)
        {
            List<SessionTarget> targets = new();
            if (game != null && !game.IsApplicationGroup)
            {
                targets.Add(game);
            }
            // While applications are accelerating, the accepted selections are reused instead of
            // rebuilding app targets.
            IReadOnlyList<ProcessGameSelection>? preserved =
                apps && ApplicationsAccelerating ? acceptedApplications : null;
            if (apps && preserved == null)
            {
                // Only entries the presentation classifies as App become signed targets, each with
                // an empty string array.
                targets.AddRange(MyApplications
                    .Where(entry =>
                        presentation.KindOf(entry.ScopeId, entry.GameId) == CatalogKind.App)
                    .Select(entry => new SessionTarget(
                        TargetMode.Signed,
                        entry.ScopeId,
                        entry.GameId,
                        Array.Empty<string>())));
            }
            List<ProcessGameSelection> result = new();
            // DistinctBy keeps the first target per candidate, so the game wins over an app entry
            // with the same id.
            foreach (SessionTarget startTarget in
                targets.DistinctBy(entry => entry.CandidateId))
            {
                // Runs with the default token, so the caller's token can't stop the rule refresh.
                await EnsureCurrentRuleBodiesAsync(
                    startTarget.GameId, true, default);
                await Resume;
                // One unavailable candidate aborts the whole list with CANDIDATE_UNAVAILABLE.
                ProcessGameCandidate start = CurrentNetworkCandidate(
                    startTarget.CandidateId) ??
                    throw new ShellOperationException(
                        "CANDIDATE_UNAVAILABLE", null, null);
                // The target's own mode comes first, then the stored mode, then the candidate's
                // first mode. First throws when Modes is empty.
                string mode = startTarget.GameMode ??
                              GetGameMode(startTarget.CandidateId) ??
                              start.Modes.First();
                ProcessGameSelection active = new(start.ScopeId)
                {
                    Mode = mode,
                    RecognitionInstallations = mode == "PROCESS"
                        ? await PrepareStartInstallationsAsync(
                            start,
                            FindLibrary(start.ScopeId, start.GameId), token)
                        : null
                };
                result.Add(active);
                await Resume;
            }
            if (preserved != null)
            {
                // A preserved selection is appended only if no freshly built selection has its
                // ScopeId.
                result.AddRange(preserved.Where(selection =>
                    result.All(active =>
                        active.ScopeId != selection.ScopeId)));
            }
            return result;
        }

        async Task FollowAsync()
        {
            LocalConnectionController? current = controller;
            if (current != null)
            {
                await current.RefreshStatusAsync(default);
                await Resume;
                // The refresh may finish after the controller was replaced or the shell closed. In
                // that case nothing is updated.
                if (ReferenceEquals(current, controller) && !closed)
                {
                    ManagedTunnelStatus? observed =
                        current.ObservedLocalStatus;
                    if (observed != null)
                    {
                        lastTunnelStatus = observed;
                        UserSessionStatus? session = observed.UserSession;
                        // The route is adopted only when it was chosen automatically and has an
                        // id. Its name falls back to the previous name and then to the id.
                        if (session is { AutomaticRoute: true } &&
                            session.RouteId is { } routeId)
                        {
                            targetRouteId = routeId;
                            targetRouteName =
                                observed.UserSession?.RouteName ??
                                targetRouteName ?? routeId;
                        }
                    }
                    statusUnconfirmed = current.LocalStatusUnconfirmed;
                    // Connected with a last runtime state other than "Active", including no status
                    // at all, counts as interrupted.
                    interrupted = current.State ==
                                  LocalConnectionState.Connected &&
                                  lastTunnelStatus?.RuntimeState != "Active";
                    // Because activeSince is set here, this block runs once, on the first
                    // confirmed connection.
                    if (current.State is
                            LocalConnectionState.Connected &&
                        !statusUnconfirmed && activeSince == null)
                    {
                        activeSince = env.Clock();
                        sessionReachedActive = true;
                        SessionTarget? active = target;
                        if (active != null && targetRouteId is { } activeRouteId)
                        {
                            // Signed targets pass their library entry, or a new one stamped with
                            // the current time. Other modes pass null.
                            LibraryEntry? library = active.Mode ==
                                TargetMode.Signed
                                ? FindLibrary(active.CandidateId, active.GameId) ??
                                  new LibraryEntry
                                  {
                                      ScopeId = active.CandidateId,
                                      GameId = active.GameId,
                                      AddedAt = env.Clock()
                                  }
                                : null;
                            RememberStart(active, library, activeRouteId);
                        }
                    }
                    FollowSession();
                }
            }
        }
    }
}
