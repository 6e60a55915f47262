/*
 * Loads and keeps the route candidates for one scope, and resolves which route a start uses,
 * either from the user's manual pick or by automatic selection over measured entry addresses. A
 * generation counter and per-operation cancellation sources let a newer load or reset replace an
 * older one. After each await the code awaits Resume and then checks the authority, closing state,
 * generation and scope again before it writes any shared field. A single reconciliation loop
 * starts and retires the local probe workers for the entries the picker currently shows. Those
 * workers record finished entries in a set that is shared with automatic measurement. The same
 * partial also handles Windows startup registration, the tray status text, and syncing rule bodies
 * and artwork for the visible catalog.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Services;

namespace DorroTia.Client.Core;

/// <summary>可注入测试的客户端状态机。WPF 通过调度器投影状态，远端动作由序列化操作打开。</summary>
public sealed partial class ShellController : IUserSessionCredentialSource
{
    /// <summary>
    /// Resets the route state to automatic with no scope. The generation is incremented first, so
    /// any load or picker recommendation still in flight sees a mismatch after its next resume and
    /// discards its result.
    /// </summary>
    private void ClearRouteCandidates()
    {
        routeSelectionGeneration++;
        routeSelectionCancellation?.Cancel();
        pickerRecommendation?.Cancel();
        StopVisibleRouteProbes();
        routeCandidates = Array.Empty<MeasuredRouteCandidate>();
        routeEntryAddresses.Clear();
        RouteRegions = Array.Empty<RouteRegion>();
        routeEntryHistory = new Dictionary<IPAddress, CompletedProbeWindow>();
        routeEntryMeasurements = new HashSet<IPAddress>();
        routeCandidateScope = null;
        AutomaticExitRegion = null;
        defaultRouteStrategy = null;
        selectedCandidate = null;
        automaticRoute = true;
    }

    /// <summary>
    /// A manual choice counts only for the scope it was made in. For example, after a pick in scope
    /// "A", asking about scope "B" returns true even though automaticRoute is false.
    /// </summary>
    public bool IsAutomaticRoute(string scopeId) => automaticRoute || scopeId != routeCandidateScope;

    /// <summary>
    /// Uses the region's display name when RouteRegions contains that region, and otherwise the raw
    /// region id. When no automatic exit region is set, the label is just the suffix.
    /// </summary>
    public string AutomaticRouteLabel => AutomaticExitRegion is { } region
        ? (RouteRegions.FirstOrDefault(item => item.RegionId == region)?.DisplayName ?? region) + " · 智能匹配"
        : "智能匹配";

    /// <summary>
    /// Captures the authority and the local network revision before awaiting. If either has changed
    /// by the time the lookup returns, or the controller is closing, it throws
    /// OperationCanceledException so the stale answer is never used.
    /// </summary>
    private async Task<string> LookupClientCountryAsync(CancellationToken cancellationToken)
    {
        var issuer = authority ?? throw new ShellOperationException("ACCOUNT_NOT_READY");
        long networkRevision = env.LocalNetworkRevision;
        string continentCode = await env.LookupClientCountryAsync(cancellationToken);
        await Resume;
        ObserveRouteNetwork();
        cancellationToken.ThrowIfCancellationRequested();
        if (!ReferenceEquals(issuer, authority) || networkRevision != env.LocalNetworkRevision
            || closing || closed)
        {
            throw new OperationCanceledException();
        }
        return continentCode;
    }

    /// <summary>
    /// Runs as a "session" operation. It is ignored while the session phase holds a session, and
    /// cancellations and CANCELLED product errors are reported as Ignored instead of as failures.
    /// </summary>
    public Task<OpResult> RefreshRouteCandidatesAsync(string scopeId) => Enter(() => RunAsync("session", async () =>
    {
        if (SessionPhases.HoldsSession(GetSession().Phase)) return OpResult.Ignored;
        try
        {
            await LoadRouteCandidatesAsync(scopeId, forAutomatic: false);
        }
        catch (OperationCanceledException)
        {
            return OpResult.Ignored;
        }
        catch (ProductSessionException exception)
            when (exception.Error?.Code == "CANCELLED")
        {
            return OpResult.Ignored;
        }
        return OpResult.Done;
    }, nameof(RefreshRouteCandidatesAsync)));

    /// <summary>
    /// Fetches candidates for scopeId and publishes them to the shared fields. When forAutomatic is
    /// true it first looks up the client country and measures the entry addresses. Otherwise it
    /// attaches the existing probe history without measuring.
    /// </summary>
    private async Task LoadRouteCandidatesAsync(string scopeId, bool forAutomatic = false)
    {
        ObserveRouteNetwork();
        if (authority is null || workflow?.CanUseAccount != true)
            throw new ShellOperationException("ACCOUNT_NOT_READY");
        var issuer = authority;
        // The captured value is compared with routeSelectionGeneration after the awaits. Any later
        // load or clear makes this round throw OperationCanceledException.
        long selection = ++routeSelectionGeneration;
        routeSelectionCancellation?.Cancel();
        pickerRecommendation?.Cancel();
        StopVisibleRouteProbes();
        using var cancellation = new CancellationTokenSource();
        routeSelectionCancellation = cancellation;
        // A previous manual selection carries over only when the scope is unchanged.
        var previous = string.Equals(routeCandidateScope, scopeId, StringComparison.Ordinal)
            ? selectedCandidate : null;
        // This is evaluated before routeCandidateScope is overwritten, so switching to a new scope
        // always starts in automatic mode.
        bool automatic = IsAutomaticRoute(scopeId);
        if (!string.Equals(routeCandidateScope, scopeId, StringComparison.Ordinal))
        {
            routeEntryHistory = new Dictionary<IPAddress, CompletedProbeWindow>();
            AutomaticExitRegion = null;
        }
        // 切换入口范围后，旧范围已经结束的连续端口不应继续占用本轮局部预算。
        if (!forAutomatic || !string.Equals(routeCandidateScope, scopeId, StringComparison.Ordinal))
            routeEntryMeasurements = new HashSet<IPAddress>();
        // Local copies keep measurement writing into this round's collections even if the fields
        // are replaced while it awaits.
        var completedEntries = routeEntryMeasurements;
        var entryHistory = routeEntryHistory;
        if (!string.Equals(routeCandidateScope, scopeId, StringComparison.Ordinal))
        {
            routeCandidates = Array.Empty<MeasuredRouteCandidate>();
            routeEntryAddresses.Clear();
            selectedCandidate = null;
        }
        routeCandidateScope = scopeId;
        automaticRoute = automatic;
        // Raised before the first await so the view already shows the new scope and any cleared
        // list.
        RaiseChanged();
        try
        {
            // Only automatic resolution needs the country. A manual refresh sends an empty string.
            string continentCode = forAutomatic ? await LookupClientCountryAsync(cancellation.Token)
                : "";
            // Waits for the probe reconciliation that StopVisibleRouteProbes triggered, so stopped
            // visible probes have finished before new measurement begins.
            await visibleRouteReconciliation;
            await Resume;
            ObserveRouteNetwork();
            cancellation.Token.ThrowIfCancellationRequested();
            IReadOnlyList<MeasuredRouteCandidate>? measuredRoutes = null;
            var candidateResponse = await issuer.GetRouteCandidatesAsync(
                scopeId, cancellation.Token, forAutomatic, continentCode,
                forAutomatic ? AutomaticExitRegion : null);
            if (forAutomatic)
            {
                measuredRoutes = await RouteCandidateSelection.MeasureAsync(
                    candidateResponse, entryHistory, cancellation.Token,
                    env.RouteEntryMeasurement, completedEntries,
                    explicitRegion: AutomaticExitRegion is not null);
            }
            await Resume;
            ObserveRouteNetwork();
        // Stale results are dropped in any of these cases: cancellation, a newer generation, a
        // replaced authority, or closing.
        if (cancellation.IsCancellationRequested || selection != routeSelectionGeneration
            || !ReferenceEquals(issuer, authority) || closing || closed)
            throw new OperationCanceledException();
            measuredRoutes ??= RouteCandidateSelection.AttachHistory(
                candidateResponse, entryHistory);
            routeCandidates = measuredRoutes;
            routeEntryAddresses = (candidateResponse.EntryAddresses ?? Array.Empty<string>())
                .ToHashSet(StringComparer.Ordinal);
            RouteRegions = candidateResponse.Regions;
            defaultRouteStrategy = candidateResponse.DefaultRouteStrategy;
            selectedCandidate = previous;
            // The previous identity stays selected even when it is missing from the new list. The
            // user is asked to pick a route unless the response carries a read error for that
            // route id, which is reported below instead.
            if (previous is not null && measuredRoutes.All(route => route.Candidate.Identity != previous))
            {
                if (candidateResponse.ReadErrors?.ContainsKey(previous.RouteId) != true)
                    Publish("session", "ROUTE_REQUIRED", Messages.Session("ROUTE_REQUIRED"));
            }
            // A manual refresh that is not part of a start also asks for a geo-based
            // recommendation. This runs fire-and-forget and only replaces the entry addresses.
            if (!forAutomatic && !routeSelectionForStart)
                _ = SupplementPickerRecommendationAsync(scopeId, selection, issuer);
            if (candidateResponse.ReadErrors?.Count > 0)
                Publish("session", "ROUTES_READ_FAILED", Messages.Session(
                    "ROUTES_READ_FAILED", detail: Messages.RouteReadErrors(candidateResponse.ReadErrors)));
            RaiseChanged();
        }
        finally
        {
            // Clears the field only if it still holds this round's source. A newer load may have
            // already installed its own.
            await Resume;
            if (ReferenceEquals(routeSelectionCancellation, cancellation))
                routeSelectionCancellation = null;
            RaiseChanged();
        }
    }

    /// <summary>普通菜单等线路到达后补首个 Geo 判断；只能刷新推荐键，永不选择线路。</summary>
    private async Task SupplementPickerRecommendationAsync(string scopeId, long selection,
        IAccountAuthority issuer)
    {
        // Registering the source lets a new load, ClearRouteCandidates or
        // EndRouteCandidateInteraction cancel this recommendation.
        using var stop = new CancellationTokenSource();
        pickerRecommendation = stop;
        try
        {
            string country = await LookupClientCountryAsync(stop.Token);
            await Resume;
            // An empty country, or any change of authority, generation or scope since the menu
            // load, ends the recommendation with nothing changed.
            if (country.Length == 0 || !ReferenceEquals(issuer, authority) || closing || closed
                || selection != routeSelectionGeneration
                || !string.Equals(routeCandidateScope, scopeId, StringComparison.Ordinal))
                return;
            // This is an automatic-style request, but only its EntryAddresses are used.
            // Candidates, regions and the selection stay as the menu load left them.
            var geo = await issuer.GetRouteCandidatesAsync(scopeId, stop.Token, true, country);
            await Resume;
            if (!ReferenceEquals(issuer, authority) || closing || closed || selection != routeSelectionGeneration
                || !string.Equals(routeCandidateScope, scopeId, StringComparison.Ordinal))
                return;
            routeEntryAddresses = (geo.EntryAddresses ?? Array.Empty<string>()).ToHashSet(StringComparer.Ordinal);
            RaiseChanged();
        }
        catch (Exception exception) when (exception is OperationCanceledException
            or ProductSessionException or NotSupportedException)
        {
            // 补充推荐失败或被更新线路范围取代都不改变交互线路。
        }
        finally
        {
            await Resume;
            if (ReferenceEquals(pickerRecommendation, stop)) pickerRecommendation = null;
        }
    }

    /// <summary>按当前菜单可见端口排队一次本机探测；不会启动或验证服务器。</summary>
    public void SetVisibleRouteCandidates(string scopeId,
        IReadOnlyList<RouteSelectionCandidate> visible)
    {
        RequireOwner();
        ObserveRouteNetwork();
        // Calls for a scope other than the loaded one are ignored, so the current probes stay as
        // they are.
        if (!string.Equals(scopeId, routeCandidateScope, StringComparison.Ordinal)) return;
        var next = new Dictionary<IPAddress, MeasuredRouteCandidate>();
        // While busy, closing, or holding a session, next stays empty, and every existing worker
        // is retired below.
        if (!busy && !closing && !closed && !SessionPhases.HoldsSession(GetSession().Phase))
        {
            foreach (var candidate in visible)
            {
                // Visible candidates are matched by reference to the loaded list. TryAdd keeps the
                // first candidate for each entry address, so two routes that share an entry get a
                // single probe.
                var measured = routeCandidates.FirstOrDefault(item => ReferenceEquals(item.Candidate, candidate));
                var entry = measured is null ? null : RouteCandidateSelection.EntryAddress(candidate);
                if (entry is not null) next.TryAdd(entry, measured!);
            }
        }
        visibleRouteEntries = next;
        // Workers for entries that left view are cancelled at once. The running loop removes them.
        foreach (var (entry, worker) in visibleRouteWorkers)
            if (!next.ContainsKey(entry)) worker.Cancellation.Cancel();
        // A loop is started only when none is running. A running loop rereads visibleRouteEntries
        // on its next pass.
        if (visibleRouteReconciliation.IsCompleted)
            visibleRouteReconciliation = Enter(ReconcileVisibleRouteProbesAsync);
    }

    /// <summary>
    /// Emptying the visible set and cancelling every worker makes the reconciliation retire all
    /// probes.
    /// </summary>
    private void StopVisibleRouteProbes()
    {
        visibleRouteEntries = new Dictionary<IPAddress, MeasuredRouteCandidate>();
        foreach (var worker in visibleRouteWorkers.Values) worker.Cancellation.Cancel();
        if (visibleRouteReconciliation.IsCompleted)
            visibleRouteReconciliation = Enter(ReconcileVisibleRouteProbesAsync);
    }

    /// <summary>调度器唯一连续对账循环：只为仍可见的端口保留探测任务。</summary>
    private async Task ReconcileVisibleRouteProbesAsync()
    {
        // Yields first, so the task is returned and stored in visibleRouteReconciliation before
        // the loop body reads or changes any worker.
        await Task.Yield();
        do
        {
            // A worker is retired when it has been cancelled or when its entry is no longer in the
            // visible set.
            var retired = visibleRouteWorkers.Where(item =>
                item.Value.Cancellation.IsCancellationRequested
                || !visibleRouteEntries.ContainsKey(item.Key)).ToArray();
            if (retired.Length > 0)
            {
                // fence 必须先同步排队；每个 wrapper 在重检调度器后才清理自己。
                foreach (var item in retired) item.Value.Cancellation.Cancel();
                // Waits for the retired tasks before removing them, so an entry can never have an
                // old and a new worker at the same time.
                await Task.WhenAll(retired.Select(item => item.Value.Task));
                await Resume;
                foreach (var item in retired)
                {
                    visibleRouteWorkers.Remove(item.Key);
                    item.Value.Cancellation.Dispose();
                }
            }
            // Starts one worker for each visible entry that lacks one, but not while closing.
            if (!closing && !closed)
            {
                foreach (var (entry, measured) in visibleRouteEntries)
                {
                    if (visibleRouteWorkers.ContainsKey(entry)) continue;
                    var cancellation = new CancellationTokenSource();
                    visibleRouteWorkers[entry] = (cancellation,
                        MeasureVisibleEntryAsync(measured, cancellation.Token));
                }
            }
        }
        // Loops again if visibility changed during the awaits above and left another worker to
        // retire.
        while (visibleRouteWorkers.Any(item => item.Value.Cancellation.IsCancellationRequested
            || !visibleRouteEntries.ContainsKey(item.Key)));
    }

    /// <summary>这是该入口的唯一调度器 gate；没有进入窗口时不产生任何 UDP。</summary>
    private async Task MeasureVisibleEntryAsync(MeasuredRouteCandidate measured,
        CancellationToken cancellationToken)
    {
        // The set is captured at the start. The finally block records a result only if this set is
        // still the current field, so a reset during the probe discards the result.
        var completedEntries = routeEntryMeasurements;
        var observations = measured.EntryWindow;
        var address = RouteCandidateSelection.EntryAddress(measured.Candidate);
        long before;
        // The attempt count before probing is read under the window's lock. The finally block
        // compares against it.
        lock (observations) before = observations.CompletedAttempts;
        // Task.Run 可能内联执行；先让出，调度器才能立即重查仍有视图持有的 fence。
        await Task.Yield();
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Entries that were already measured in this interaction are skipped without sending
            // anything.
            if (address is not null && !completedEntries.Contains(address))
                await env.RouteEntryMeasurement(address, observations, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // 对账已终止；放弃本轮测量，不显示旧范围的错误。
        }
        catch (Exception exception) when (exception is not OutOfMemoryException
            and not StackOverflowException)
        {
            await Resume;
            // Errors are shown without a dialog, and only while the probe is still current and its
            // candidate is still loaded.
            if (!cancellationToken.IsCancellationRequested
                && routeCandidates.Contains(measured))
                Explain("session", exception, showDialog: false);
        }
        finally
        {
            await Resume;
            ObserveRouteNetwork();
            if (address is not null
                && ReferenceEquals(completedEntries, routeEntryMeasurements))
            {
                lock (observations)
                {
                    // An entry is marked done only if at least one attempt completed. A probe
                    // cancelled before any attempt leaves the entry eligible for another try.
                    if (observations.CompletedAttempts != before)
                        completedEntries.Add(address);
                }
            }
            if (!cancellationToken.IsCancellationRequested && routeCandidates.Contains(measured))
                RaiseChanged();
        }
    }

    /// <summary>交互范式的唯一结束点：不能依赖平台菜单是否已经实际关闭。</summary>
    internal void EndRouteCandidateInteraction()
    {
        // Cancels the pending recommendation and forgets the measured entries, so the next
        // interaction measures from scratch.
        RequireOwner();
        pickerRecommendation?.Cancel();
        routeEntryMeasurements = new HashSet<IPAddress>();
    }

    /// <summary>
    /// Ignored when busy, closing or holding a session, or when the candidate is not one of the
    /// loaded objects. Otherwise it stores the identity rather than the object, so the same route
    /// can be matched again after a reload.
    /// </summary>
    public void SelectRouteCandidate(RouteSelectionCandidate candidate)
    {
        RequireOwner();
        if (busy || closing || closed || SessionPhases.HoldsSession(GetSession().Phase)
            || routeCandidates.All(item => !ReferenceEquals(item.Candidate, candidate))) return;
        selectedCandidate = candidate.Identity;
        automaticRoute = false;
        RaiseChanged();
    }

    /// <summary>自动路线只在启动决策内按具体入口重判；结束时关闭本次选线交互。</summary>
    private async Task<RouteSelectionCandidate> ResolveRouteCandidateAsync(string scopeId)
    {
        try
        {
            ObserveRouteNetwork();
            // Automatic mode reloads and measures on every resolve and selects from the fresh
            // results.
            if (IsAutomaticRoute(scopeId))
            {
                await LoadRouteCandidatesAsync(scopeId, forAutomatic: true);
                string? region = AutomaticExitRegion;
                // When an automatic exit region is set, only candidates exiting in that region are
                // considered, and the selection is then limited to the current entry addresses.
                IReadOnlyList<MeasuredRouteCandidate> scoped = region is null ? routeCandidates
                    : routeCandidates.Where(item => item.Candidate.ExitRegionId == region).ToArray();
                var measured = RouteCandidateSelection.SelectAutomatic(
                    RouteCandidateSelection.InEntryScope(scoped, routeEntryAddresses),
                    defaultRouteStrategy, AutomaticExitRegion is not null);
                return measured?.Candidate ?? throw new ShellOperationException(
                    "AUTOMATIC_ROUTE_NO_CANDIDATE");
            }
            // A manual selection with an empty list (for example, after a load failed) gets one
            // non-automatic reload before the lookup.
            if (selectedCandidate is not null && routeCandidates.Count == 0)
                await LoadRouteCandidatesAsync(scopeId, forAutomatic: false);
            return GetSelectedRoute(TargetMode.Signed, scopeId)?.Candidate
                ?? throw new ShellOperationException("ROUTE_REQUIRED");
        }
        finally
        {
            // The interaction ends whether resolving succeeds or throws.
            await Resume;
            EndRouteCandidateInteraction();
        }
    }

    /// <summary>
    /// Parses with the invariant culture. A PathVersion that is not numeric throws from
    /// ulong.Parse.
    /// </summary>
    private static ulong PathVersion(RouteSelectionCandidate candidate)
        => ulong.Parse(candidate.PathVersion, CultureInfo.InvariantCulture);

    public bool? StartClientWithWindows { get; private set; }
    public string? ClientStartupMessage { get; private set; }
    public bool CanConfigureClientStartup => env.ClientStartup is not null;

    /// <summary>
    /// Without a startup registration the state becomes null and a message explains it. An expected
    /// read failure also leaves the state null, with the error text.
    /// </summary>
    public void ReadClientStartup()
    {
        RequireOwner();
        try
        {
            StartClientWithWindows = env.ClientStartup?.Read();
            ClientStartupMessage = env.ClientStartup is null ? "当前环境不更改 Windows 自启。" : null;
        }
        catch (Exception exception) when (StartupRegistrationFailure(exception))
        {
            StartClientWithWindows = null;
            ClientStartupMessage = "未能读取开机自启：" + exception.Message;
        }
        RaiseChanged();
    }

    /// <summary>
    /// When no registration exists the method returns without raising a change. The state is
    /// updated only after Set succeeds, and a failed Set makes it unknown (null).
    /// </summary>
    public void SetClientStartup(bool enabled)
    {
        RequireOwner();
        try
        {
            var registration = env.ClientStartup;
            if (registration is null) return;
            registration.Set(enabled);
            StartClientWithWindows = enabled;
            ClientStartupMessage = null;
        }
        catch (Exception exception) when (StartupRegistrationFailure(exception))
        {
            StartClientWithWindows = null;
            ClientStartupMessage = "开机自启未修改：" + exception.Message;
        }
        RaiseChanged();
    }

    /// <summary>只把预期的启动项故障留在恢复行；编程异常和调度异常仍遵循统一失败通道。</summary>
    private static bool StartupRegistrationFailure(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or InvalidOperationException
            or ArgumentException or COMException or NotSupportedException
            or Win32Exception or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException;

    public TrayState GetTrayState()
    {
        var session = GetSession();
        // The first matching pattern wins. An unconfirmed status outranks an interruption, and
        // both outrank the phase.
        var usage = session switch
        {
            { StatusUnconfirmed: true } => ("加速状态未确认", NoticeTone.Attention),
            { Interrupted: true } => ("加速已中断", NoticeTone.Attention),
            { Phase: SessionPhase.Active } => ("加速中", NoticeTone.Success),
            { Phase: SessionPhase.Preparing or SessionPhase.AwaitingSession or SessionPhase.StartingTunnel } => ("正在连接", NoticeTone.Info),
            { Phase: SessionPhase.Stopping } => ("正在停止", NoticeTone.Info),
            _ => ("未加速", NoticeTone.Info)
        };
        // Checks run in order. For example, an enabled optimization with two running sessions but
        // no "Applied" action reaches the last branch and shows "未生效" with Attention.
        var optimization = !initialized ? ("性能优化状态读取中", NoticeTone.Info)
            : optimizationBusy ? ("性能优化设置中", NoticeTone.Info)
            : optimizationMessage is not null || optimizationStatus.Error is not null
                || optimizationSyncPending || optimizationStatus.PendingRecovery > 0
                ? ("性能优化状态未确认", NoticeTone.Attention)
            : !optimizationStatus.Enabled ? ("性能优化未启用", NoticeTone.Info)
            : optimizationStatus.RunningSessions == 0 ? ("性能优化待命", NoticeTone.Info)
            : optimizationStatus.Actions.Any(action => action.State == "Applied") ? ("性能优化中", NoticeTone.Success)
            : ("性能优化未生效", NoticeTone.Attention);
        return new(usage.Item1, usage.Item2, optimization.Item1, optimization.Item2);
    }

    /// <summary>远端 profile 删除或替换会使旧页名称和封面不可归属。必须赢得竞态，不能等后台调用先失败。</summary>
    public void SetVisibleCatalogItems(IEnumerable<string> gameIds)
    {
        RequireOwner();
        if (closed || closing) return;
        var visible = gameIds.ToHashSet(StringComparer.Ordinal);
        // Returns early when the visible ids and the rule index are both unchanged.
        if (visibleContentIds.SetEquals(visible) && ReferenceEquals(visibleContentIndex, currentRuleIndex)) return;
        visibleContentIds.Clear();
        visibleContentIds.UnionWith(visible);
        visibleContentIndex = currentRuleIndex;
        // A rule download for a game that left view is cancelled.
        if (downloadingVisibleRule is { } downloadingRule && !visible.Contains(downloadingRule))
            visibleRulesCancellation?.Cancel();
        // Artwork is kept for visible games and for detected library games even when those are not
        // visible. The pending image sets are trimmed to that union.
        var artworkIds = visible.Concat(records.Library.Where(e => e.Detected).Select(e => e.GameId))
            .ToHashSet(StringComparer.Ordinal);
        if (downloadingImageId is { } imageId && !artworkIds.Contains(imageId)) imageCancellation?.Cancel();
        requestedImageIds.IntersectWith(artworkIds);
        searchImageIds.IntersectWith(artworkIds);
        pendingImageIds.IntersectWith(artworkIds);
        RequestArtwork(artworkIds, search: false);
        // The flag is set before the check, so a loop that is already running repeats for this
        // change instead of starting a second loop.
        visibleRulesPending = true;
        if (visibleRules.IsCompleted) visibleRules = SynchronizeVisibleRulesAsync();
    }

    private async Task SynchronizeVisibleRulesAsync()
    {
        await Task.Yield();
        // Each pass clears the flag first. A call to SetVisibleCatalogItems during the pass sets
        // it again and causes another pass.
        while (visibleRulesPending && !closed && !closing)
        {
            visibleRulesPending = false;
            // Linked to ruleContentCancellation, so cancelling rule content also stops this round.
            using var round = CancellationTokenSource
                .CreateLinkedTokenSource(ruleContentCancellation.Token);
            visibleRulesCancellation = round;
            // Iterates a snapshot because the visible set can change across awaits. Each id is
            // checked again before use.
            foreach (var id in visibleContentIds.ToArray())
            {
                if (round.IsCancellationRequested || closed || closing) break;
                if (!visibleContentIds.Contains(id) || RecognitionProjection.IsBodyCurrent(id)
                    || !currentRuleEntries.TryGetValue(id, out var entry)) continue;
                try
                {
                    downloadingVisibleRule = id;
                    // Inspects the first scope of the entry, or the game id if the entry has no
                    // scopes.
                    await env.Local.InspectProcessGameAsync(
                        entry.Scopes.FirstOrDefault()?.ScopeId ?? id, round.Token);
                    await Resume;
                    // The continue still runs the finally block, so downloadingVisibleRule is
                    // cleared even for an id that left view.
                    if (!visibleContentIds.Contains(id) || round.IsCancellationRequested) continue;
                    await RefreshRuleBodiesAsync(id);
                }
                // 单条 Core IPC 或协议失败只让这条可见规则保持当前态。
                catch (Exception exception) when (exception is
                    ClientServiceUnavailableException
                    or LocalIpcProtocolException
                    or LocalIpcRequestFailedException
                    or IOException or System.Text.Json.JsonException or OperationCanceledException)
                {
                    // Any of these failures affects only this id. The loop resumes and moves on to
                    // the next id.
                    await Resume;
                }
                finally { downloadingVisibleRule = null; }
            }
            visibleRulesCancellation = null;
        }
    }
}
