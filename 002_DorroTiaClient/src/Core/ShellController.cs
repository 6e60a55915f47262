using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product;
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Product.GameAssistant;
using DorroTia.Client.Product.Services;
using DorroTia.Client.Product.Recognition;
using DorroTia.Rules.Core;
using System.Text.Json;

namespace DorroTia.Client.Core;

public sealed partial class ShellController : IUserSessionCredentialSource
{
    bool applicationsEnabled;
    SessionTarget acceptedApplicationGroup;
    GameAssistantActions assistantActions;
    AssistantCheckup assistantCheckup;
    AssistantActionResult assistantResult;
    GameGpuCheckResult assistantGpuCheck;
    bool assistantBusy;
    string assistantMessage;
    string expiredPreviewHandled;
    AutomaticGamePower automaticPower;
    bool startupPowerRecovery;
    long powerPolicyRevision;
    readonly IShellEnvironment env;
    readonly SynchronizationContext ui;
    readonly CatalogPresentation presentation;
    readonly DiscoveryRefreshController discovery;
    UserAccountWorkflow workflow;
    IAccountAuthority authority;
    LocalConnectionController controller;
    bool busy;
    bool probing;
    bool closing;
    bool closed;
    bool initialized;
    bool preparing;
    bool statusUnconfirmed;
    bool interrupted;
    bool sessionReachedActive;
    long noticeSequence;
    long catalogGeneration;
    int unreadNotices;
    int consecutiveDenials;
    int ticks;
    RememberedSignIn remembered;
    LocalRecords records;
    string catalogCursor;
    bool catalogLoaded;
    bool catalogLoading;
    DateTimeOffset nextRuleSynchronization;
    bool ruleSynchronizationPending;
    bool ruleSynchronizationPolling;
    bool ruleSynchronizationFailed;
    CancellationTokenSource imageCancellation;
    bool imageRefreshRequested;
    bool recordsAvailable;
    GameRuleIndex imageRefreshIndex;
    ProcessGameInfo[] imageCatalog;
    Dictionary<string, ProcessGameInfo> imageByGame;
    string downloadingImageId;
    string catalogErrorCode;
    bool routeAccessDenied;
    string selectedRouteId;
    SessionTarget target;
    SessionTarget selectedTarget;
    string targetRouteId;
    string targetRouteName;
    (string Reason, string Stage, string Detail)? startFailure;
    ManagedTunnelStatus lastTunnelStatus;
    DateTimeOffset? activeSince;
    SessionPhase lastPublishedPhase;
    string lineFailureKey;
    string lineFailureCode;
    long lineFailureNoticeId;
    (string, string)? sessionAccountNotice;
    string focusedCandidateId;
    bool identifying;
    bool installationIdentificationPending;
    Task<int> installationIdentification;
    DorroTiaRecognitionAdapter recognition;
    CancellationTokenSource accountReadCancellation;
    bool startupLoginAttempted;
    Task<LocalConnectionOperationResult> cancelStop;
    CancellationTokenSource startPreparationCancellation;
    LocalConnectionState? dismissedFault;
    public const int MaxIdentified = 64;
    bool monitoringBusy;
    bool monitoringPolling;
    bool monitoringSyncPending;
    string monitoringMessage;
    GameReportPopupQueue reportPopups;
    bool optimizationBusy;
    bool optimizationPolling;
    bool optimizationSyncPending;
    long optimizationDisableRevision;
    string optimizationMessage;
    DateTimeOffset lastInstallationRefresh;
    Task installationRefresh;
    bool installationRefreshPending;
    FullCatalogResolution fullRecognitionResolution;
    long recognitionCatalogGeneration;
    int sessionPollCursor;
    long launchSequence;
    bool currentIndexAvailable;
    IReadOnlyList<string> publishedPackageFamilies;
    bool currentRuleIndexAvailable;
    bool installationFactsReady;
    bool installationFactsComplete;
    bool startupStatusReading;
    UserLoginSession nicknameLogin;
    string nicknameAccountId;
    string nicknameAccountKey;
    string nicknameDraft;
    UserNicknameView nicknameView;
    CancellationTokenSource nicknameCancellation;
    long nicknameGeneration;
    bool nicknameBusy;
    string accelerationOptimizationScope;
    object accelerationOptimizationRequest;
    OptimizationSelection accelerationOptimization;
    long routeNetworkRevision;
    string routeCandidateScope;
    string defaultRouteStrategy;
    RouteCandidateIdentity selectedCandidate;
    long routeSelectionGeneration;
    CancellationTokenSource pickerRecommendation;
    bool routeSelectionForStart;
    bool routeSelectionCancelled;
    GameRuleIndex visibleContentIndex;
    CancellationTokenSource visibleRulesCancellation;
    bool visibleRulesPending;
    string downloadingVisibleRule;

    void RememberApplicationBinding(IReadOnlyList<ProcessGameSelection> selections)
    {
        acceptedApplications = selections;
        acceptedApplicationScopes = selections.Select(s => s.ScopeId).ToHashSet(StringComparer.Ordinal);
    }

    public bool AppIsAccelerating(string scope) => ApplicationsAccelerating && acceptedApplicationScopes.Contains(scope);

    public bool ApplicationsAccelerating => applicationsEnabled && SessionPhases.HoldsSession(GetSession().Phase);

    public IReadOnlyList<LibraryEntry> MyApplications =>
        [.. Library.Where(e => Presentation.KindOf(e.ScopeId, e.GameId) == CatalogKind.App)];

    public bool SupportsNetworkAcceleration(string scope) =>
        FindCatalogItem(scope ?? "")?.Candidate is { } candidate &&
        candidate.SupportsNetworkAcceleration &&
        candidate.Modes.Any(mode => mode is "PROCESS" or "ROUTE");

    public bool IsPerformanceOnly(string scope) => FindCatalogItem(scope ?? "") is not null && !SupportsNetworkAcceleration(scope);

    /// <summary>
    /// An active application-group session is reported to game views as idle with no target, so the
    /// shared application network never shows as a running game. Every other phase, including
    /// pending or stopping group sessions, passes through unchanged.
    /// </summary>
    public SessionSnapshot GetGameSession()
    {
        SessionSnapshot value = GetSession();
        return value.Target?.IsApplicationGroup is true && value.Phase == SessionPhase.Active
            ? value with { Phase = SessionPhase.Idle, Target = null }
            : value;
    }

    public async Task<OpResult> ToggleApplicationsAsync()
    {
        await Resume;
        if (ApplicationsAccelerating)
        {
            return await Enter(() => RunAsync("session", async () =>
            {
                if (target?.IsApplicationGroup is true)
                {
                    return await StopCoreAsync();
                }
                await BindNetworkSelectionsAsync(target, apps: false);
                applicationsEnabled = false;
                RaiseChanged();
                return OpResult.Done;
            }, nameof(ToggleApplicationsAsync)));
        }
        LibraryEntry app = MyApplications.FirstOrDefault(e => SupportsNetworkAcceleration(e.ScopeId));
        if (app is null)
        {
            return new OpResult(OpStatus.Ignored, "APPLICATION_LIST_EMPTY");
        }
        return await StartAsync(new SessionTarget(TargetMode.Signed, app.ScopeId, app.GameId, [])
        {
            IsApplicationGroup = true,
        });
    }

    async Task<OpResult> StopGameCoreAsync()
    {
        await StopAccelerationOptimizationAsync();
        if (ApplicationsAccelerating)
        {
            // A single game over an application group is a deliberate override,
            // not a request to stop the whole shared limited network.
            SessionTarget current = target;
            if (current is not null && !current.IsApplicationGroup)
            {
                SessionTarget originalGroup = acceptedApplicationGroup;
                if (originalGroup is null)
                {
                    return OpResult.Ignored;
                }
                await BindNetworkSelectionsAsync(null, apps: true);
                target = originalGroup;
                RaiseChanged();
                return OpResult.Done;
            }
        }
        return await StopCoreAsync();
    }

#if ABSENT_API
    async Task<IReadOnlyList<ProcessGameSelection>> NetworkSelectionsAsync(
        SessionTarget game, bool apps, CancellationToken token = default)
    {
        IReadOnlyList<LibraryEntry> owned = MyApplications;
        SessionSnapshot current = env.Local.GetSnapshot();
        var selections = new List<ProcessGameSelection>(owned.Count);
        foreach (LibraryEntry app in owned)
        {
            if (!apps || !SupportsNetworkAcceleration(app.ScopeId))
            {
                continue;
            }
            SessionTarget candidate = app.CreateTarget();
            // A still-running candidate is the only evidence the executor has.
            // Use the exact running executable, never the remembered file's
            // current content: that would certify a replacement as running.
            if (apps && current.Target?.CandidateId == candidate.CandidateId &&
                SessionPhases.IsPendingOrTerminating(current.Phase) &&
                game is not null &&
                !string.Equals(game.CandidateId, candidate.CandidateId, StringComparison.Ordinal))
            {
                selections.Add(new ProcessGameSelection(candidate.CandidateId)
                {
                    ExactProcessPath = env.Local.Health().ObservedProcessPath,
                });
                continue;
            }
            string fingerprint = await env.SessionFlow.FingerprintAsync(candidate, token);
            selections.Add(new(candidate.CandidateId) { ExecutableSha256 = fingerprint });
        }
        if (game is not null)
        {
            string fingerprint = await env.SessionFlow.FingerprintAsync(game, token);
            selections.Add(new(game.CandidateId) { ExecutableSha256 = fingerprint });
        }
        return selections;
    }
#endif

    async Task BindNetworkSelectionsAsync(SessionTarget game, bool apps)
    {
        IReadOnlyList<ProcessGameSelection> selections = await PrepareStartSelectionsAsync(game, apps, default);
        // The binding is keyed by the current target field, not by the game argument, so callers
        // that switch targets decide whether the bind happens before or after the switch.
        await env.Local.BindProcessGameAsync(new(target.CandidateId) { Selections = selections });
        // Back on the UI context before touching controller fields, since the bind may complete
        // elsewhere.
        await Resume;
        // The game's own selection is left out of the remembered set so AppIsAccelerating never
        // reports the game itself as an application. With a null game nothing is excluded.
        RememberApplicationBinding(apps ? [.. selections.Where(s => s.ScopeId != game?.CandidateId)] : []);
        if (!apps)
        {
            acceptedApplicationGroup = null;
        }
    }

#if ABSENT_API
    async Task<OpResult> AddNetworkSelectionAsync(SessionTarget requested)
    {
        if (target is null)
        {
            return new OpResult(OpStatus.Ignored, "SESSION_UNAVAILABLE");
        }
        SessionTarget current = target;
        // Decided once, before anything changes. Without application acceleration the request
        // replaces the session outright; otherwise the current target is rebound with
        // applications.
        bool exclusive = !ApplicationsAccelerating;
        string originalCandidate = current.CandidateId;
        // Snapshot of the shared state, used to roll back if the bind fails.
        IReadOnlyList<ProcessGameSelection> originalSelections = acceptedApplications ?? [];
        bool original = applicationsEnabled;
        bool exclusiveTakeover = false;
        try
        {
            SessionTarget game = exclusive ? requested : current;
            if (exclusive)
            {
                exclusiveTakeover = true;
                // The old session must reach a terminal state before the target is replaced, or
                // the new binding could attach to the stopping session.
                await env.Local.StopAsync();
                await env.SessionFlow.ObserveTerminalAsync(origin: "StopExisting");
                target = requested;
                currentIndexAvailable = false;
                SignalRule(true);
            }
            applicationsEnabled = true;
            AssignTarget(game, clear: false);
            RaiseChanged();
            await BindNetworkSelectionsAsync(game, apps: true);
        }
        catch (Exception e) when (e is OperationCanceledException or InvalidOperationException)
        {
            if (!exclusive)
            {
                RestoreApplicationReservation(current, originalCandidate, original, originalSelections);
            }
            else if (exclusiveTakeover)
            {
                // The network was shared until the exclusive takeover began. A
                // focused failure must not leave it dead merely because the
                // user declined a replacement game.
                sessionReachedActive = false;
                // The old session is already stopped at this point, so the published phase must
                // not still claim it is active while the shared target is reserved again.
                lastPublishedPhase = SessionPhase.Stopped;
                await Resume;
                bool restored = await ReserveSharedTargetAsync(current, originalCandidate, originalSelections);
                // Application flags come back only if the shared reservation succeeded. Otherwise
                // the controller stays stopped rather than claiming acceleration that is not
                // bound.
                if (restored)
                {
                    applicationsEnabled = original;
                    sessionReachedActive = original;
                    RaiseChanged();
                }
            }
            return new OpResult(OpStatus.Failed, MapFault(e));
        }
        catch
        {
            // Faults other than cancellation or invalid operation still roll back a shared
            // reservation, then propagate. An exclusive takeover is not rolled back on this path.
            if (!exclusive)
            {
                RestoreApplicationReservation(current, originalCandidate, original, originalSelections);
            }
            throw;
        }
        return OpResult.Done;
    }
#endif

    public AssistantCheckup AssistantCheckup => assistantCheckup;

    public AssistantActionResult AssistantResult => assistantResult;

    public GameGpuCheckResult AssistantGpuCheck => assistantGpuCheck;

    public bool AssistantBusy => assistantBusy;

    public string AssistantMessage => assistantMessage;

    public AssistantDisplayPreview AssistantPendingPreview =>
        AssistantResult is null ? AssistantCheckup?.PendingDisplayPreview : AssistantResult.PendingDisplayPreview;

    public string AssistantActionTitle(string id) => assistantActionTitles.GetValueOrDefault(id) ?? "设置操作";

    public IReadOnlyList<AssistantActionOutcome> AssistantOutcomes => assistantOutcomes;

    GameAssistantActions AssistantActions => assistantActions ??= new(AssistantRecoveryPath);

    public Task InspectAssistantAsync(string selectedExecutablePath = null, GameSessionQuery selectedGame = null) => Enter(async () =>
    {
        if (closing || closed || assistantBusy)
        {
            return;
        }
        assistantBusy = true;
        assistantCheckup = null;
        assistantResult = null;
        assistantGpuCheck = null;
        assistantOutcomes.Clear();
        RaiseChanged();
        try
        {
            GameAssistantActions actions = AssistantActions;
            if (actions is null)
            {
                assistantMessage = "当前环境不支持体检。";
                return;
            }
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(assistantLifetime.Token);
            // One 15 second budget covers both the GPU check and the inspection, and closing the
            // assistant lifetime cancels both.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            GameGpuCheckResult gpu = await GpuAtAcceptanceAsync(selectedGame, selectedExecutablePath, timeout.Token);
            await Resume;
            if (closing || closed)
            {
                return;
            }
            // If the GPU check used up the budget, this fails as incomplete instead of starting an
            // inspection with no time left.
            timeout.Token.ThrowIfCancellationRequested();
            assistantGpuCheck = gpu;
            // An explicit path wins. Otherwise the GPU result's executable is used only when that
            // result is bound to a session id.
            string executablePath = selectedExecutablePath ?? (gpu?.SessionId is { } ? gpu.GameExecutablePath : null);
            AssistantCheckup checkup = await Task.Run(
                () => actions.InspectAsync(executablePath, timeout.Token, gpu), timeout.Token)
                .ConfigureAwait(false);
            await Resume;
            if (closing || closed)
            {
                return;
            }
            assistantCheckup = checkup;
            // Titles are cached by action id so outcomes can still be labelled after the checkup
            // is replaced by an action result.
            foreach (AssistantActionPreview action in AssistantCheckup.Findings.SelectMany(x => x.Actions))
            {
                assistantActionTitles[action.Id] = action.Title;
            }
            assistantResult = null;
            assistantMessage = null;
        }
        catch (Exception e) when (AssistantFailure(e))
        {
            await Resume;
            if (!closing && !closed)
            {
                assistantMessage = "体检没有完成。";
            }
        }
        finally
        {
            // The finally block may run on a pool thread after ConfigureAwait(false), so it
            // resumes before clearing the busy flag.
            await Resume;
            assistantBusy = false;
            RaiseChanged();
        }
    });

    /// <summary>
    /// Reads the field rather than the lazy property, so closing never creates the assistant just
    /// to restore it.
    /// </summary>
    async Task RestoreAssistantPowerOnCloseAsync()
    {
        GameAssistantActions actions = assistantActions;
        if (actions is null)
        {
            return;
        }
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(8));
            AssistantActionResult result = await Task.Run(() => actions.RestorePowerOnCloseAsync(timeout.Token), timeout.Token).ConfigureAwait(false);
            await Resume;
            // A result with no outcomes leaves the previous result and message in place.
            if (result.Outcomes.Count > 0)
            {
                assistantResult = result;
                assistantMessage = result.Summary;
            }
        }
        catch (Exception e) when (AssistantFailure(e))
        {
            await Resume;
            assistantMessage = "电源恢复未确认。";
        }
        finally
        {
            try
            {
                // The recovery host is always stopped, even after a failed or timed-out restore.
                // CancellationToken.None keeps the close path from skipping this step.
                await actions.StopPowerRecoveryHostAsync(CancellationToken.None);
            }
            catch (Exception e) when (AssistantFailure(e))
            {
                await Resume;
                assistantMessage = "电源恢复结果未确认。";
            }
        }
    }

#if ABSENT_API
    /// <summary>
    /// Returns null when the feature gate ignores the request. Every other path returns a result
    /// whose basis records whether it is tied to an exact session.
    /// </summary>
    async Task<GameGpuCheckResult> CheckAssistantGpuAsync(
        string selectedExecutablePath,
        GameSessionQuery selectedGame,
        CancellationToken token)
    {
        SessionSnapshot snapshot = env.Local.GetSnapshot();   // advisory, no route I/O
        if (DorroTiaFeatureGates.BeginAssistantGpuCheck(new(
            snapshot.Phase,
            snapshot.Available,
            snapshot.SupportsRouteCoexistence,
            string.Equals(snapshot.RunningRouteId, RouteIds.Network, StringComparison.OrdinalIgnoreCase))).Status is OpStatus.Ignored)
        {
            return null;
        }
        GameSessionQuery session;
        Process process = null;
        try
        {
            if (selectedGame is not null)
            {
                string resolved = string.IsNullOrWhiteSpace(selectedGame.ExecutablePath)
                    ? ""
                    : Path.GetFullPath(selectedGame.ExecutablePath);
                // An explicit game is accepted only when its path resolves to the current game
                // path of the session, compared case-insensitively.
                string expected = snapshot.CurrentGamePath;
                SessionSnapshot wireSnapshot = snapshot with { Operational = snapshot.Phase == SessionPhase.Active };
                if (string.IsNullOrWhiteSpace(resolved) ||
                    !string.Equals(resolved, expected, StringComparison.OrdinalIgnoreCase))
                {
                    // An explicit context cannot borrow whichever session just
                    // ended. Only the remembered exact game can be attempted.
                    return Basis(null, SessionPhases.RelayBasis(wireSnapshot));
                }
                session = new GameSessionQuery(snapshot.SessionId, resolved);
            }
            else
            {
                string basis = GpuSessionScope.NoExactSessionBasis;
                GpuSessionPreflight preflight = GpuSessionScope.Preflight(
                    selectedGame,
                    snapshot,
                    selectedExecutablePath,
                    ref process);
                session = preflight.Session;
                if (preflight.Status != OpStatus.Accepted)
                {
                    return Basis(session, basis);
                }
            }

            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // A 4 second sub-budget inside the caller's token, so a slow GPU query leaves time for
            // the inspection that follows.
            timeout.CancelAfter(TimeSpan.FromSeconds(4));
            GameGpuCheckResult result = await env.Local.GetGameGpuCheckAsync(session, timeout.Token);
            // When preflight opened a process, the result is tied to that process instead of being
            // trusted as-is.
            return process is null
                ? result
                : GpuSessionScope.BindToCurrentProcess(result, session, selectedExecutablePath, process);
        }
        catch (Exception e) when (AssistantFailure(e))
        {
            // Absence means "not checked", never "configured correctly".
            string pathText;
            try
            {
                pathText = Path.GetFullPath(selectedGame?.ExecutablePath ?? selectedExecutablePath ?? "");
            }
            catch (ArgumentException)
            {
                pathText = null;
            }
            // A session is attributed only when the path matches the current game path exactly,
            // ordinal, and the session id has 16 characters. A 15-character id falls back to the
            // no-exact-session basis.
            string basis = (string.Equals(pathText, snapshot.CurrentGamePath, StringComparison.Ordinal)
                    ? snapshot.SessionId
                    : null) is { Length: 16 } boundSession
                ? GpuSessionScope.ExactSessionBasis(boundSession)
                : GpuSessionScope.NoExactSessionBasis;
            return Basis(null, basis);
        }
        finally
        {
            process?.Dispose();
        }

        // Zero value with an explanatory basis. If the result constructor rejects the arguments,
        // this yields null.
        static GameGpuCheckResult Basis(GameSessionQuery session, string basis)
        {
            try
            {
                return new GameGpuCheckResult(session, 0, basis);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
#endif

    public Task ApplyAssistantActionsAsync(IReadOnlyList<string> confirmedActionIds) => Enter(async () =>
    {
        if (closing || closed || assistantBusy)
        {
            return;
        }
        await RunAssistantActionAsync((a, token) => a.ApplyAsync(confirmedActionIds, token));
    });

    /// <summary>
    /// Order matters: game resources first, then confirmed actions, then the display preview. Each
    /// step stops the chain if it fails, so a preview never starts after a failed action. With no
    /// action ids the preview runs without any result check.
    /// </summary>
    public Task ApplyAssistantPlanAsync(
        IReadOnlyList<string> confirmedActionIds,
        string confirmedDisplayPreviewId,
        bool includeGameResources = false) => Enter(async () =>
    {
        if (closing || closed || assistantBusy)
        {
            return;
        }
        if (includeGameResources &&
            !await SetGameOptimizationAsync(enabled: true, records.Preferences.GameCpuPriority, records.Preferences.GameExecutionQos))
        {
            return;
        }
        if (confirmedActionIds.Count > 0)
        {
            await ApplyAssistantActionsAsync(confirmedActionIds);
            if (AssistantResult?.Success is not true)
            {
                return;
            }
        }
        if (confirmedDisplayPreviewId is not null && !closing && !closed)
        {
            await BeginAssistantDisplayPreviewAsync(confirmedDisplayPreviewId);
        }
    });

    public Task RestoreAssistantAsync()
    {
        // A bounded checkup can outlive the automatic cycle. Once the user
        // restores manually, no later completion may re-apply the display
        // change.
        automaticPower?.SuspendCurrentCycle();
        return RunAssistantActionAsync((a, token) => a.RestoreAsync(token));
    }

    public Task RestoreAssistantSettingsAsync() => Enter(async () =>
    {
        if (closing || closed || assistantBusy)
        {
            return;
        }
        assistantResult = null;
        assistantMessage = null;
        // Turning automatic power off must also retire the current cycle and
        // its persisted restore points. Otherwise closing the app could
        // resurrect the host that the user just disabled.
        bool powerPreferenceSaved = SaveRecords(records with
        {
            Preferences = records.Preferences with { GamePowerOptimizationEnabled = false },
        });
        if (powerPreferenceSaved)
        {
            // Bumped only when the preference was actually written.
            powerPolicyRevision++;
        }
        automaticPower?.SuspendCurrentCycle();
        // Resources are restored before the assistant actions. Both run even when the save failed,
        // so temporary changes are undone regardless.
        bool resourcesRestored = await SetGameOptimizationAsync(
            enabled: false,
            records.Preferences.GameCpuPriority,
            records.Preferences.GameExecutionQos);
        await RestoreAssistantAsync();
        if (closing || closed)
        {
            return;
        }
        // Success text only when all three steps succeeded. For example, resources restored but
        // the save failed gives "游戏优先已关闭；本机设置：" plus the summary, then " 电源设置没有保存。".
        string text = resourcesRestored && powerPreferenceSaved && AssistantResult is { Success: true }
            ? (AssistantResult.Outcomes.Count > 0 ? "已恢复临时调整。" : AssistantResult.Summary)
            : (resourcesRestored ? "游戏优先已关闭；" : "游戏优先恢复未确认；") +
              "本机设置：" + (AssistantResult?.Summary ?? AssistantMessage ?? "恢复状态未确认。");
        if (!powerPreferenceSaved)
        {
            text += " 电源设置没有保存。";
        }
        if (AssistantResult is not null)
        {
            // The stored result is marked successful only if the preference save and the resource
            // restore also succeeded.
            assistantResult = AssistantResult with { Success = resourcesRestored && powerPreferenceSaved && AssistantResult.Success, Summary = text };
        }
        AutomaticPowerMessage = powerPreferenceSaved ? "已关闭" : "设置没有保存。";
        assistantMessage = text;
        RaiseChanged();
    });

    public Task BeginAssistantDisplayPreviewAsync(string actionId) => RunAssistantActionAsync(
        (a, token) => a.BeginDisplayPreviewAsync(actionId, token));

    public Task ConfirmAssistantDisplayPreviewAsync(string previewId) => RunAssistantActionAsync(
        (a, token) => a.ConfirmDisplayPreviewAsync(previewId, token));

    public Task RevertAssistantDisplayPreviewAsync(string previewId) => RunAssistantActionAsync(
        (a, token) => a.RevertDisplayPreviewAsync(previewId, token));

#if ABSENT_API
    /// <summary>
    /// Shared runner for assistant actions. Only one action runs at a time, and the busy flag
    /// rejects overlapping calls. Each action has a 15 second budget, and a result that arrives
    /// after close is dropped.
    /// </summary>
    Task RunAssistantActionAsync(Func<GameAssistantActions, CancellationToken, Task<AssistantActionResult>> action) => Enter(async () =>
    {
        if (closing || closed || assistantBusy)
        {
            return;
        }
        assistantBusy = true;
        // Cleared up front so a failed action cannot leave the previous result on screen.
        assistantResult = null;
        assistantMessage = null;
        RaiseChanged();
        try
        {
            GameAssistantActions actions = AssistantActions;
            if (actions is null)
            {
                assistantMessage = "当前环境不支持设置操作。";
                return;
            }
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(assistantLifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            AssistantActionResult result = await Task.Run(
                () => action(actions, timeout.Token), timeout.Token)
                .ConfigureAwait(false);
            await Resume;
            if (!closing && !closed)
            {
                assistantResult = result;
                assistantMessage = result.Summary;
            }
        }
        catch (Exception e) when (AssistantFailure(e))
        {
            await Resume;
            if (!closing && !closed)
            {
                assistantMessage = "操作没有完成。";
            }
        }
        finally
        {
            await Resume;
            assistantBusy = false;
            RaiseChanged();
        }
    });

    public Task DismissAssistantFindingAsync(string findingId) => Enter(async () =>
    {
        // Dismissing requires a checkup on screen, because a pending preview is looked up from it.
        if (closing || closed || AssistantBusy || AssistantCheckup is null)
        {
            return;
        }
        if (!SaveRecords(records with { DismissedAssistantFindingIds = DismissedAssistantFindings.Normalize([.. records.DismissedAssistantFindingIds, findingId]) }))
        {
            assistantMessage = "没有保存本机判断。";
        }
        else if (AssistantCheckup.PendingDisplayPreview is { } pending)
        {
            AutomaticPowerMessage = "没有应用状态没有改变。";
            await RevertAssistantPreviewOnCloseAsync(pending.Id);
        }
        // Evidence is refreshed even when saving failed, so the view reflects what is actually
        // stored.
        await RefreshAssistantEvidenceAsync();
        RaiseChanged();
    });

    public Task UndismissAssistantFindingAsync(string findingId) => Enter(async () =>
    {
        if (closing || closed || AssistantBusy)
        {
            return;
        }
        if (!SaveRecords(records with { DismissedAssistantFindingIds = DismissedAssistantFindings.Normalize(records.DismissedAssistantFindingIds.Where(id => !string.Equals(id, findingId, StringComparison.Ordinal))) }))
        {
            assistantMessage = "没有保存本机判断。";
        }
        await RefreshAssistantEvidenceAsync();
        RaiseChanged();
    });
#endif

    /// <summary>
    /// Bypasses the busy guard and the assistant lifetime, with its own 5 second limit. Failures
    /// are swallowed and leave the current result untouched.
    /// </summary>
    async Task RevertAssistantPreviewOnCloseAsync(string previewId)
    {
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5));
            GameAssistantActions actions = assistantActions;
            AssistantActionResult result = await Task.Run(
                () => actions.RevertDisplayPreviewAsync(previewId, timeout.Token), timeout.Token)
                .ConfigureAwait(false);
            await Resume;
            assistantResult = result;
        }
        catch (Exception e) when (AssistantFailure(e))
        {
            await Resume;
        }
    }

    async Task ObserveAssistantPreviewDeadlineAsync()
    {
        if (closing || closed || assistantBusy)
        {
            return;
        }
        AssistantDisplayPreview pending = AssistantPendingPreview;
        // A preview expires once ExpiresAt is not later than the clock, so an equal time counts as
        // expired.
        if (pending is null || pending.ExpiresAt > env.Clock() || expiredPreviewHandled == pending.Id)
        {
            return;
        }
        // Marked before reverting, so each preview id is reverted at most once, even if that
        // revert fails. A busy or closing check above returns before marking, so the deadline is
        // seen again on a later call.
        expiredPreviewHandled = pending.Id;
        await RevertAssistantDisplayPreviewAsync(pending.Id);
    }

    /// <summary>
    /// Exceptions treated as an expected incomplete outcome. Anything else propagates to the
    /// caller.
    /// </summary>
    static bool AssistantFailure(Exception e) =>
        e is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException or
            OperationCanceledException or Win32Exception or JsonException;

    internal static string AssistantRecoveryPath =>
        Path.Combine(AccessProfile.UserDirectory, "game-assistant-recovery.json");

    public Task<bool> SetGamePowerOptimizationAsync(bool enabled, bool windowsPerformance, bool oemPerformance) => Enter(async () =>
    {
        if (closing || closed || assistantBusy)
        {
            return false;
        }
        // Enabling needs at least one selected game and at least one power adjustment. Disabling
        // is accepted with none.
        if (enabled && (OptimizationSelections.Count == 0 || !windowsPerformance && !oemPerformance))
        {
            AutomaticPowerMessage = "请先选择游戏和至少一项电源调整。";
            RaiseChanged();
            return false;
        }
        if (!SaveRecords(records with
        {
            Preferences = records.Preferences with
            {
                GamePowerOptimizationEnabled = enabled,
                GameWindowsPerformance = windowsPerformance,
                GameOemPerformance = oemPerformance,
            },
        }))
        {
            AutomaticPowerMessage = "电源设置没有保存。";
            RaiseChanged();
            return false;
        }
        // The revision bump and the refresh happen only after the preference was saved.
        powerPolicyRevision++;
        await RefreshAutomaticGamePowerAsync();
        return true;
    });
}
