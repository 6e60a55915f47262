using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using DorroTia.Client.Contracts;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DorroTia.Client.Product;
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Product.Recognition;
using DorroTia.Client.Product.Services;

namespace DorroTia.Client.Core;

public sealed partial class ShellController : IUserSessionCredentialSource
{
    /// <summary>
    /// Cancels any read or save in flight and bumps the generation so their late results are
    /// dropped. The status is SIGNED_OUT without a login, otherwise UNREAD.
    /// </summary>
    private void ResetNickname(UserLoginSession? login = null, UserAccountView? account = null)
    {
        nicknameCancellation?.Cancel();
        nicknameCancellation = null;
        nicknameBusy = false;
        nicknameGeneration++;
        nicknameLogin = login;
        nicknameAccountId = account?.ID;
        nicknameAccountKey = AccountEmails.Key(account?.Email);
        nicknameView = null;
        nicknameDraft = null;
        NicknameStatus = login is null ? "SIGNED_OUT" : "UNREAD";
    }

    /// <summary>
    /// A nickname result counts only while the login is the same object instance that was recorded
    /// and is still the workflow's login. A new sign-in with identical values therefore still
    /// invalidates older reads and saves, as does any generation bump.
    /// </summary>
    private bool IsCurrentNickname(UserLoginSession login, long generation) => !closed
        && generation == nicknameGeneration && ReferenceEquals(login, nicknameLogin)
        && ReferenceEquals(login, workflow?.Login) && nicknameAccountId == workflow?.Account?.ID
        && workflow?.CanUseAccount == true;

    /// <summary>
    /// Returns null unless the email's key matches the recorded account, the recorded state is
    /// still current and the nickname is non-empty.
    /// </summary>
    public string NicknameOf(string email) =>
        nicknameLogin is { } login && IsCurrentNickname(login, nicknameGeneration) && AccountEmails.Key(email) == nicknameAccountKey
            && nicknameView?.Nickname is { Length: > 0 } nickname
            ? nickname : null;

    /// <summary>
    /// A pending draft wins over the saved nickname, and the result is "" when neither exists.
    /// </summary>
    public string NicknameDraft => nicknameDraft ?? nicknameView?.Nickname ?? "";

    public Task<OpResult> ReloadNicknameAsync() => Enter(() => RunNicknameAsync(async () =>
        await ReadNicknameCoreAsync() ? OpResult.Done : new OpResult(OpStatus.Failed, NicknameStatus)));

    /// <summary>
    /// Only one operation runs at a time. A call made while busy, closing or without a usable
    /// account returns Ignored. The same conditions are rechecked after entering the resource
    /// group, because closing may begin while waiting for it.
    /// </summary>
    private async Task<OpResult> RunNicknameAsync(Func<Task<OpResult>> action)
    {
        if (busy || closing || workflow?.CanUseAccount != true)
        {
            return OpResult.Ignored;
        }

        busy = true;
        RaiseChanged();
        try
        {
            if (closing || workflow?.CanUseAccount != true)
            {
                return OpResult.Ignored;
            }
            return await action().ConfigureAwait(false);
        }
        finally
        {
            busy = false;
            RaiseChanged();
        }
    }

    private async Task<bool> ReadNicknameCoreAsync()
    {
        if (workflow is not { } snapshot)
        {
            return false;
        }
        var login = snapshot.Login;
        var account = snapshot.Account;
        // The generation is bumped before the old token is cancelled. A superseded read that
        // completes late then fails IsCurrentNickname and leaves the view alone.
        var generation = ++nicknameGeneration;
        nicknameCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        nicknameCancellation = cancellation;
        nicknameLogin = login;
        nicknameAccountId = account.ID;
        nicknameAccountKey = AccountEmails.Key(account.Email);
        nicknameView = null;
        nicknameDraft = null;
        NicknameStatus = "READING";
        RaiseChanged();
        try
        {
            var view = await env.AccountApi!.NicknameAsync(login, cancellation.Token).ConfigureAwait(false);
            // Stale or oversized replies are dropped: a nickname over 32 characters is not shown.
            if (!IsCurrentNickname(login, generation) || view.Nickname.Length > 32)
            {
                return false;
            }
            // Controller state may have changed while resuming, so currency is checked again
            // before writing the view.
            await Resume;
            if (!IsCurrentNickname(login, generation))
            {
                return false;
            }
            nicknameView = view;
            NicknameStatus = "READY";
            RaiseChanged();
            return true;
        }
        catch (Exception error) when (error is ProductSessionException or InvalidDataException or JsonException
            or NotSupportedException or OperationCanceledException or HttpRequestException)
        {
            await Resume;
            if (IsCurrentNickname(login, generation))
            {
                NicknameStatus = error is ProductSessionException { Error.Code: "UNAUTHENTICATED" or "FORBIDDEN" }
                    ? "NICKNAME_AUTH_REQUIRED" : "NICKNAME_UNAVAILABLE";
                nicknameView = null;
                RaiseChanged();
            }
            return false;
        }
        finally
        {
            // A newer read or save may already have replaced the token, so the field is cleared
            // only when it still holds this call's source.
            if (ReferenceEquals(nicknameCancellation, cancellation))
            {
                nicknameCancellation = null;
            }
        }
    }

    /// <summary>
    /// The draft is recorded before saving so the status text can show it as unsaved. Failures
    /// still return Done and are reported through NicknameStatus and a published notice. Ignored
    /// means only no login or a superseded call.
    /// </summary>
    public Task<OpResult> SetNicknameAsync(string? requested) =>
        Enter(() => RunNicknameAsync(async () =>
        {
            if (workflow?.Login is not { } login || workflow.Account is not { } account)
            {
                return OpResult.Ignored;
            }
            var generation = ++nicknameGeneration;
            nicknameCancellation?.Cancel();
            var cancellation = new CancellationTokenSource();
            nicknameCancellation = cancellation;
            nicknameLogin = login;
            nicknameAccountId = account.ID;
            nicknameAccountKey = AccountEmails.Key(account.Email);
            nicknameDraft = requested;
            NicknameStatus = "SAVING";
            RaiseChanged();
            try
            {
                // The save names the revision last read, so a change made elsewhere is a conflict.
                var nickname = UserNicknameInput.Normalize(requested!);
                var saved = await env.AccountApi!.SetNicknameAsync(login, nickname,
                    nicknameView?.Revision ?? 0, cancellation.Token).ConfigureAwait(false);
                await Resume;
                if (!IsCurrentNickname(login, generation))
                {
                    return OpResult.Ignored;
                }
                // A save counts only when the server echoes the requested nickname.
                if (saved.Nickname == nickname)
                {
                    nicknameView = saved;
                    NicknameStatus = "READY";
                    PublishNickname("NICKNAME_SAVED");
                    return OpResult.Done;
                }
#if ABSENT_API
                if (save is { Status: AccountNicknameSaveStatus.Saved, Account: null }
                    and { RefreshStatus: AccountNicknameRefreshStatus.SignedOut or AccountNicknameRefreshStatus.Rejected })
                {
                    // The reset bumps the generation and clears the recorded login, so this call
                    // stops counting as current. Only the read started on the next line is left to
                    // fill the view.
                    ResetNickname();
                    PublishNickname("NICKNAME_SAVED");
                    _ = ReadNicknameAsync();
                    return OpResult.Done;
                }
                NicknameStatus = save.Status switch
                {
                    AccountNicknameSaveStatus.NotFound => "NICKNAME_UNSUPPORTED",
                    AccountNicknameSaveStatus.ActiveConflict => "NICKNAME_CONFLICT",
                    AccountNicknameSaveStatus.SignedOut => "NICKNAME_AUTH_REQUIRED",
                    AccountNicknameSaveStatus.Invalid => "INVALID_NICKNAME",
                    _ => "NICKNAME_UNCONFIRMED"
                };
#else
                NicknameStatus = "NICKNAME_UNCONFIRMED";
#endif
                nicknameView = null;
                PublishNickname(NicknameStatus);
                return OpResult.Done;
            }
            catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
            {
                if (IsCurrentNickname(login, generation))
                {
                    NicknameStatus = NicknameFailure(error);
                    nicknameView = null;
                    PublishNickname(NicknameStatus);
                }
                return OpResult.Done;
            }
            finally
            {
                // Every call that is still current schedules a fresh read here, whether it saved,
                // was refused or threw. A call that reset state through ResetNickname no longer
                // matches nicknameLogin, so it skips this and does not start a second read.
                if (IsCurrentNickname(login, generation)
                    && !string.Equals(NicknameStatus, "NICKNAME_SAVED", StringComparison.Ordinal))
                {
                    _ = ReadNicknameCoreAsync();
                }
                if (ReferenceEquals(nicknameCancellation, cancellation))
                {
                    nicknameCancellation = null;
                }
            }
        }));

    /// <summary>
    /// The first matching arm wins, so order matters. ArgumentNullException counts as
    /// ArgumentException and maps to INVALID_NICKNAME. A session error coded NOT_FOUND maps to
    /// UNSUPPORTED even when its Outcome is "UNKNOWN". Any cancellation maps to unconfirmed rather
    /// than invalid.
    /// </summary>
    private static string NicknameFailure(Exception error) => error switch
    {
        NotSupportedException => "NICKNAME_UNSUPPORTED",
        OperationCanceledException => "NICKNAME_UNCONFIRMED",
        ArgumentException => "INVALID_NICKNAME",
        ProductSessionException { Error: { Code: "NOT_FOUND" } } => "NICKNAME_UNSUPPORTED",
        ProductSessionException { Error: { Code: "CONFLICT" } } => "NICKNAME_CONFLICT",
        ProductSessionException { Error: { Code: "UNAUTHENTICATED" or "FORBIDDEN" } } => "NICKNAME_AUTH_REQUIRED",
        ProductSessionException { Error.Outcome: "UNKNOWN" } => "NICKNAME_UNCONFIRMED",
        ProductSessionException { Error.Code: "INVALID_REQUEST" or "INVALID_ARGUMENT" or "INVALID_NICKNAME" or "VALIDATION_FAILED" }
            => "INVALID_NICKNAME",
        _ => "NICKNAME_UNAVAILABLE"
    };

    /// <summary>
    /// READY shows "unsaved" only while a draft differs from the saved nickname. Codes not listed
    /// fall to "not confirmed".
    /// </summary>
    public string NicknameStatusText => NicknameStatus switch
    {
        "READING" => "正在读取昵称",
        "SAVING" => "正在保存昵称",
        "READY" => nicknameDraft is not null && nicknameDraft != nicknameView?.Nickname ? "昵称未保存" : "",
        "NICKNAME_UNSUPPORTED" => "服务器暂不支持昵称",
        "NICKNAME_CONFLICT" => "昵称已在别处修改",
        "NICKNAME_UNCONFIRMED" => "保存结果未确认",
        "NICKNAME_AUTH_REQUIRED" => "请重新登录",
        "INVALID_NICKNAME" => "昵称最多 32 个字符",
        "SIGNED_OUT" => "",
        _ => "昵称未确认"
    };

    /// <summary>
    /// Only NICKNAME_SAVED gives a success notice. Any other code shows the current status text as
    /// detail.
    /// </summary>
    private void PublishNickname(string code)
    {
        Publish("account", code, code == "NICKNAME_SAVED"
            ? new MessageText(NoticeTone.Success, "昵称已保存", "", false)
            : new MessageText(NoticeTone.Attention, "昵称没有保存", NicknameStatusText, false));
    }

    /// <summary>
    /// A new object serves as the request token. Both a later enable and
    /// StopAccelerationOptimizationAsync replace it, which makes the recheck after each await
    /// return early. The game id falls back from catalog to library to the scope string itself.
    /// </summary>
    private async Task EnableStartOptimizationAsync(string scope)
    {
        if (accelerationOptimizationScope != scope)
        {
            await StopAccelerationOptimizationAsync();
        }
        accelerationOptimizationScope = scope;
        var request = new object();
        accelerationOptimizationRequest = request;
        accelerationOptimization = null;
        var registryId = FindCatalogItem(scope)?.GameId ?? FindLibrary(scope)?.GameId ?? scope;
        var id = CanonicalRecognitionId(registryId);
        var intent = OptimizationIntent(id, true);
        try
        {
            if (!installedProducts.TryGetValue(id, out var current) || current.InstallationRoots.Count == 0)
            {
                await ObserveGameSessionsAsync(id, null);
            }
            await Resume;
            // The intent captured before the await must be unchanged, and the per-game
            // optimize-with-acceleration choice still on, before anything is sent.
            if (closing || closed || accelerationOptimizationRequest != request
                || target?.CandidateId != scope || OptimizationIntent(id, true) != intent
                || !OptimizeWithAcceleration(scope))
            {
                return;
            }
            if (!installedProducts.TryGetValue(id, out current) || current.InstallationRoots.Count == 0)
            {
                optimizationMessage = "未找到游戏安装位置，随加速性能优化未开启。";
                RaiseChanged();
                return;
            }
            accelerationOptimization = new OptimizationSelection(id, SelectionQuery(current));
            // The revision bump and pending flag are set before sending. A failure in
            // SendOptimizationAsync therefore still leaves the sync marked pending, which
            // SetPerformanceOptimizationAsync reports as waiting rather than failed.
            powerPolicyRevision++;
            optimizationSyncPending = true;
            await SendOptimizationAsync();
            LocalDiagnostics.Info("optimization.acceleration.start", $"game={id}; enabled={optimizationStatus.Enabled}");
        }
        catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
        {
            await Resume;
            LocalDiagnostics.Error("optimization.acceleration.start", "Could not optimize accelerated game " + id, error);
            optimizationMessage = "性能优化没有开启，请在性能优化页查看。";
            RaiseChanged();
        }
    }

    /// <summary>
    /// Scope and token are cleared before the early return, so an enable still in flight sees a
    /// mismatch and stops even when nothing was held yet.
    /// </summary>
    private async Task StopAccelerationOptimizationAsync()
    {
        accelerationOptimizationScope = null;
        accelerationOptimizationRequest = null;
        if (accelerationOptimization is null)
        {
            return;
        }
        accelerationOptimization = null;
        powerPolicyRevision++;
        optimizationSyncPending = true;
        await SendOptimizationAsync();
        if (automaticPower is not null)
        {
            await RefreshAutomaticGamePowerAsync();
        }
        LocalDiagnostics.Info("optimization.acceleration.stop", "Released the acceleration-owned optimization selection");
        RaiseChanged();
    }

    /// <summary>
    /// Games with no stored choice, and scopes found in neither catalog nor library, default to
    /// true.
    /// </summary>
    public bool OptimizeWithAcceleration(string scope)
    {
        var id = FindCatalogItem(scope)?.GameId ?? FindLibrary(scope)?.GameId;
        return id is null || records.Preferences.OptimizeWithAcceleration.GetValueOrDefault(id, true);
    }

    /// <summary>
    /// Only false is stored. Enabling removes the entry so the default of true applies again. A new
    /// ordinal dictionary is built instead of editing the stored one, and only the current target's
    /// optimization is started or stopped.
    /// </summary>
    public void SetOptimizeWithAcceleration(string scope, bool enabled)
    {
        RequireOwner();
        if (FindCatalogItem(scope) is not { } item)
        {
            return;
        }
        var choices = new Dictionary<string, bool>(records.Preferences.OptimizeWithAcceleration, StringComparer.Ordinal);
        if (enabled)
        {
            choices.Remove(item.GameId);
        }
        else
        {
            choices[item.GameId] = false;
        }
        UpdatePreferences(p => p with { OptimizeWithAcceleration = choices });
        if (target?.CandidateId == scope)
        {
            if (!enabled)
            {
                _ = StopAccelerationOptimizationAsync();
            }
            else if (GetSession().Phase == SessionPhase.Active)
            {
                _ = EnableStartOptimizationAsync(scope);
            }
        }
    }

    /// <summary>
    /// True when the acceleration-owned selection is for this game, or when global optimization is
    /// on and a stored selection matches. A null stored list counts as empty.
    /// </summary>
    public bool IsPerformanceOptimizationEnabled(string scope)
    {
        var id = OptimizationRecognitionId(scope);
        return id is not null && (accelerationOptimization?.Query.RecognitionId == id || records.Preferences.GameOptimizationEnabled && (records.OptimizationSelections ?? Array.Empty<OptimizationSelection>()).Any(s => s.Query.RecognitionId == id));
    }

    /// <summary>The recognition id a title's optimization selection is saved under; null for an unknown scope.</summary>
    public string? OptimizationRecognitionId(string scope)
        => (FindCatalogItem(scope)?.GameId ?? FindLibrary(scope)?.GameId) is { } id ? CanonicalRecognitionId(id) : null;

#if ABSENT_API
    public Task<bool> SetPerformanceOptimizationAsync(string scope, bool enabled) => Enter(async () =>
    {
        if (FindCatalogItem(scope) is not { } item)
        {
            return false;
        }
        var id = CanonicalRecognitionId(item.GameId);
        var request = NewProductRequest("GAME", id);
        var intent = OptimizationIntent(id, enabled);
        var change = enabled ? "optimization.enable" : "optimization.disable";
        LocalDiagnostics.Info(change + ".request", $"game={id}; request={request}");
        try
        {
            var generation = sessionGeneration;
            if (!enabled)
            {
                await StopAccelerationOptimizationAsync().ConfigureAwait(false);
                await Resume;
                if (closing || closed || sessionGeneration != generation
                    || OptimizationIntent(id, enabled) != intent)
                {
                    LocalDiagnostics.Info(change + ".ignored", $"game={id}; request={request}; reason=superseded");
                    return false;
                }
                // The incremental disable runs only when the inventory is synced and no sync is
                // pending, globally or for this game. Otherwise, or when no query can be found,
                // control falls through to the per-installation path below.
                var canDisable = optimizationInventorySynced && !optimizationSyncPending
                    && !optimizationSyncPendingByGame.ContainsKey(id);
                var query = optimizationInventory.FirstOrDefault(s => s.Query.RecognitionId == id)?.Query;
                var installations = installedProducts.TryGetValue(id, out var product) ? product.InstallationRoots : Array.Empty<string>();
                var disableState = sessionTransitions.Snapshot(id);
                if (canDisable && disableState.CanStartProductRequest(true))
                {
                    // An existing selection's query is preferred. Only without one is a native
                    // attribution derived from the installation roots, and with no roots the query
                    // stays null.
                    var disableQuery = optimizationSelections.FirstOrDefault(s => s.Query.RecognitionId == id)?.Query
                        ?? (installations.Count == 0 ? null : await NativeAttributionAsync(id, installations).ConfigureAwait(false));
                    if (disableQuery is not null)
                    {
                        var storedDisable = records.OptimizationSelections?.Count(s => s.Query.RecognitionId == disableQuery.RecognitionId) ?? 0;
                        var rawDisable = optimizationSelections.Count(s => s.Query.RecognitionId == disableQuery.RecognitionId);
                        LocalDiagnostics.Info(change + ".send", $"game={id}; request={request}; mode=incremental; unset=True; rawSelections={rawDisable}; storedSelections={storedDisable}");
                        optimizationMessage = "";
                        var serverDisable = await env.MarginAccelerator.Client.UpsertOptimizationSelectionAsync(new OptimizationSelectionUpsertRequest(disableQuery, false), disableState, null)
                            .GetAwaiter().GetResult().ConfigureAwait(false);
                        await Resume;
                        if (closing || closed || sessionGeneration != generation
                            || OptimizationIntent(id, enabled) != intent)
                        {
                            LocalDiagnostics.Info(change + ".ignored", $"game={id}; request={request}; reason=superseded");
                            return false;
                        }
                        if (ApplyOptimizationSelectionMutation(serverDisable, disableQuery, false))
                        {
                            hasAcknowledgedOptimizationState = true;
                            optimizationSyncPending = false;
                            LocalDiagnostics.Info(change + ".acknowledged", $"game={id}; request={request}; appliedRevision={optimizationAppliedRevision}");
                            if (!hasOptimizationServerAppliedRevision || optimizationAppliedRevision >= serverDisable.AppliedRevision)
                            {
                                hasOptimizationServerAppliedRevision = true;
                                optimizationServerAppliedRevision = serverDisable.AppliedRevision;
                                optimizationStatus = serverDisable;
                            }
                            optimizationMessage = "";
                            RaiseChanged();
                            return true;
                        }
                        optimizationMessage = RestoreOptimizationVisibilityAfterReset() ? "游戏优化设置已由其他登录会话更改。" : "性能优化没有确认关闭，请稍后重试。";
                        LocalDiagnostics.Info(change + ".reverted", $"game={id}; request={request}; appliedRevision={optimizationAppliedRevision}");
                        RaiseChanged();
                        return false;
                    }
                }
            }
            // Enabling while a sync is still pending sends the whole inventory as one batch.
            // Sorting by recognition id with ordinal comparison keeps the batch order independent
            // of the current inventory order.
            if (enabled && optimizationInventorySynced && (optimizationSyncPending || optimizationSyncPendingByGame.ContainsKey(id)))
            {
                if (hasAcknowledgedOptimizationState) { RecordOptimizationSelection(NativeQuery(id), true); }
                var sortedPending = optimizationInventory.OrderBy(s => s.Query.RecognitionId, StringComparer.Ordinal).ToArray();
                var pendingState = sessionTransitions.Snapshot(id);
                LocalDiagnostics.Info(change + ".send", $"game={id}; request={request}; mode=batch-sync; unset=False; versions={sortedPending.Length}; cancellationToken={pendingState.CancellationToken.IsCancellationRequested}");
                optimizationMessage = "";
                var serverPending = await env.MarginAccelerator.Client.SyncOptimizationSelectionsAsync(new OptimizationSelectionSyncRequest(false, sortedPending), pendingState, null)
                    .GetAwaiter().GetResult().ConfigureAwait(false);
                await Resume;
                if (closing || closed || sessionGeneration != generation || OptimizationIntent(id, enabled) != intent)
                {
                    LocalDiagnostics.Info(change + ".ignored", $"game={id}; request={request}; reason=superseded");
                    return false;
                }
                if (NormalizeOptimizationStatus(serverPending) is not { } pendingStatus)
                {
                    optimizationMessage = RestoreOptimizationVisibilityAfterReset() ? "游戏优化设置已由其他登录会话更改。" : "性能优化没有确认，请稍后重试。";
                    LocalDiagnostics.Info(change + ".reverted", $"game={id}; request={request}; appliedRevision={optimizationAppliedRevision}");
                    RaiseChanged();
                    return false;
                }
                // && binds tighter than ||, so the baseline address test applies only when a
                // baseline exists for this game. Without one, the confirmation must still be
                // exactly one selection for this id with the native platform and architecture.
                // Anything else throws, and the catch below reports it as unconfirmed.
                if (pendingStatus.Selections.Length != 1 || pendingStatus.Selections[0] is not { } confirmedSelection
                    || confirmedSelection.Query.RecognitionId != id || confirmedSelection.Query.Platform != NativePlatformLabel
                    || !string.Equals(confirmedSelection.Query.Architecture, NativeArchitectureValue(), StringComparison.Ordinal)
                    || queryBaselines.TryGetValue(optimizationPreparationKey(id), out var pendingBase)
                    && pendingBase.Address != WindowsBackendScopeAddress) { throw new InvalidDataException("优化确认只能保护当前原生游戏请求。"); }
                hasAcknowledgedOptimizationState = true;
                optimizationSyncPending = false;
                RemovePendingOptimizationSync(id, optimizationRequestSequence);
                optimizationAppliedRevision = pendingStatus.AppliedRevision;
                hasOptimizationServerAppliedRevision = true;
                optimizationServerAppliedRevision = pendingStatus.AppliedRevision;
                optimizationStatus = pendingStatus;
                LocalDiagnostics.Info(change + ".acknowledged", $"game={id}; request={request}; appliedRevision={optimizationAppliedRevision}");
                optimizationMessage = "";
                RaiseChanged();
                return true;
            }
            if (!installedProducts.TryGetValue(id, out var game) || game.InstallationRoots.Count == 0)
            {
                await ObserveGameSessionsAsync(id, null).ConfigureAwait(false);
                await Resume;
                if (closing || closed || sessionGeneration != generation) { LocalDiagnostics.Info(change + ".ignored", $"game={id}; request={request}; reason=superseded"); return false; }
                if (!installedProducts.TryGetValue(id, out game) || game.InstallationRoots.Count == 0)
                {
                    // A failed enable zeroes the applied revision. The status is kept only while
                    // global game optimization is on.
                    if (enabled) { optimizationAppliedRevision = 0; optimizationStatus = records.Preferences.GameOptimizationEnabled ? optimizationStatus : null; }
                    optimizationMessage = "未找到游戏安装位置，性能优化没有确认。";
                    LocalDiagnostics.Info(change + ".reverted", $"game={id}; request={request}; reason=missing-installation");
                    RaiseChanged();
                    return false;
                }
            }
            // The binding lookup is keyed by game id, not by root, so every root of a game takes
            // the same branch. Bound roots record a baseline keyed by id and root. Unbound roots
            // must already have a baseline equal to the expected native scope, or the request
            // throws.
            var versions = new List<OptimizationSelection>();
            for (var index = 0; index < game.InstallationRoots.Count; index++)
            {
                if (installedProductBindings.TryGetValue(id, out var binding))
                {
                    var root = game.InstallationRoots[index];
                    var scopeAddress = binding.Item1;
                    var baseId = scopeAddress!;
                    var productId = binding.Item2;
                    queryBaselines[optimizationPreparationKey(id, root)] = new ProductScope(id, productId, baseId, binding.Item3);
                    versions.Add(new OptimizationSelection(new OptimizationSelectionQuery(new TargetDescriptor(DeviceId(), EnvironmentAddress(), ZoneAddress(), baseId, productId)), enabled));
                    LocalDiagnostics.Info(change + ".prepare", $"game={id}; request={request}; index={index + 1}; total={game.InstallationRoots.Count}; product={New(9, productId)}");
                }
                else
                {
                    var native = NativeInstallationAddress(game.InstallationRoots[index]);
                    if (native is null)
                    {
                        throw new InvalidDataException("当前设备不能创建原生游戏标识。");
                    }
                    var expected = new ProductScope(id, game.InstallationRoots[index], native, ProductContext.Default());
                    if (!queryBaselines.TryGetValue(optimizationPreparationKey(id, expected.Product), out var hidden) || hidden != expected)
                    {
                        throw new InvalidDataException("性能优化查询与安装位置不一致。");
                    }
                    // An unbound root reuses the existing native selection, else adds a disabled
                    // one. For an enable, the usable check below must therefore find an enabled
                    // selection elsewhere.
                    versions.Add(optimizationSelections.FirstOrDefault(s => s.Query == NativeQuery(id)) ?? new OptimizationSelection(NativeQuery(id), false));
                    LocalDiagnostics.Info(change + ".prepare", $"game={id}; request={request}; index={index + 1}; total={game.InstallationRoots.Count}; reuse=installation-root");
                }
            }
            // Entered baselines for this game at the Windows backend address with a product other
            // than "0-00" are added as enabled selections. A baseline is added only if its root
            // lies within a current installation root and the same query is not already present.
            // An enable with nothing usable throws.
            if (enabled)
            {
                var usable = versions.Any(v => v.Enabled && v.Query.Product is not null);
                foreach (var specific in queryBaselines.Where(pair => pair.Value.GameId == id && pair.Value.Product != "0-00" && pair.Value.Address == WindowsBackendScopeAddress))
                {
                    var enteredRoot = specific.Value.Target.Application is { } applicationAddress && productIds.TryGetValue(applicationAddress, out var storedRoot) ? storedRoot : specific.Value.Product;
                    if (ResolveInstallationRoot(enteredRoot, game.InstallationRoots) is null) { continue; }
                    var entered = new OptimizationSelectionQuery(new TargetDescriptor(DeviceId(), EnvironmentAddress(), ZoneAddress(), specific.Value.Target.Application!, specific.Value.Target.Tenant, specific.Value.Target.Account, specific.Value.Target.Group, specific.Value.Target.Agent));
                    if (versions.All(version => version.Query != entered))
                    {
                        versions.Add(new OptimizationSelection(entered, true));
                        usable = true;
                    }
                }
                if (!usable) { throw new InvalidDataException("未找到可优化的安装位置，请重新检测游戏。"); }
            }
            // The logged count is the stored selections for this game plus prepared versions for
            // other ids, not versions.Count.
            var selections = (records.OptimizationSelections?.Count(s => s.Query.RecognitionId == id) ?? 0) + versions.Count(s => s.Query.RecognitionId != id);
            LocalDiagnostics.Info(change + ".send", $"game={id}; request={request}; mode={(!enabled && installedProducts.Count > 1 ? "aggregated-disable" : "incremental")}; unset={(!enabled && installedProducts.Count > 1)}; versions={selections}");
            var state = sessionTransitions.Snapshot(id);
            optimizationMessage = "";
                // With more than one installed product, a disable upserts every version as
                // disabled in parallel, and each failed call yields null. Otherwise one sync call
                // carries all versions, and its failure yields a single null. Either way the
                // result is an array the same code can normalize.
                var send = installedProducts.Count > 1 && !enabled
                    ? Task.WhenAll(versions.Select(v => env.MarginAccelerator.Client.UpsertOptimizationSelectionAsync(new OptimizationSelectionUpsertRequest(v.Query, false), state, null)
                        .GetAwaiter().GetResult().ContinueWith<OptimizationSelectionStatus?>(task => task.IsFaulted ? null : task.Result)))
                    : env.MarginAccelerator.Client.SyncOptimizationSelectionsAsync(new OptimizationSelectionSyncRequest(false, versions), state, null)
                        .GetAwaiter().GetResult().ContinueWith<OptimizationSelectionStatus?[]>(task => task.IsFaulted ? new OptimizationSelectionStatus?[] { null } : new OptimizationSelectionStatus?[] { task.Result });
                var normalized = (await send.ConfigureAwait(false)).Select(NormalizeOptimizationStatus).ToArray();
            await Resume;
            if (closing || closed || sessionGeneration != generation || OptimizationIntent(id, enabled) != intent)
            {
                LocalDiagnostics.Info(change + ".ignored", $"game={id}; request={request}; reason=superseded");
                return false;
            }
            // A failed call (null) is never acknowledged. For an enable, the leading "enabled ||"
            // means no returned status is rejected at this step. For a disable, each status must
            // return as many selections as were sent, all disabled and native. Each selection's
            // product must also lie within a current installation root or equal the stored
            // baseline product.
            if (normalized.Any(status => status is null || !(enabled || status.Selections.Count == versions.Count && versions.All(v => !v.Enabled) && status.Selections.All(selection => selection.Query.Platform == NativeQuery(id).Platform && selection.Query.Architecture == NativeQuery(id).Architecture && !selection.Enabled && (ResolveInstallationRoot(selection.Query.ResolutionProduct, game.InstallationRoots) is not null || queryBaselines.TryGetValue(optimizationPreparationKey(id), out var selected) && selection.Query.ResolutionProduct == selected.Product)))))
            {
                    optimizationAppliedRevision = 0;
                    hasOptimizationServerAppliedRevision = false;
                    optimizationStatus = records.Preferences.GameOptimizationEnabled ? optimizationStatus : null;
                optimizationMessage = enabled ? "性能优化没有确认，请稍后重试。" : "性能优化没有确认关闭，请稍后重试。";
                LocalDiagnostics.Info(change + ".reverted", $"game={id}; request={request}; appliedRevision={optimizationAppliedRevision}");
                RaiseChanged();
                return false;
            }
            hasAcknowledgedOptimizationState = true;
            // The last status in versions order becomes the applied revision and the current
            // status.
            optimizationAppliedRevision = normalized[^1]!.AppliedRevision;
            optimizationServerAppliedRevision = normalized[^1]!.AppliedRevision;
            hasOptimizationServerAppliedRevision = true;
            optimizationStatus = normalized[^1];
            // This game's inventory entries are replaced by the versions just sent, each carrying
            // the requested flag, then re-sorted by ordinal recognition id.
            optimizationInventory = optimizationInventory.Where(s => s.Query.RecognitionId != id)
                .Concat(versions.Select(v => new OptimizationSelection(v.Query, enabled)))
                .OrderBy(s => s.Query.RecognitionId, StringComparer.Ordinal).ToArray();
            LocalDiagnostics.Info(change + ".acknowledged", $"game={id}; request={request}; appliedRevision={optimizationAppliedRevision}");
            optimizationMessage = enabled ? "" : "今后启动游戏时将不再随加速应用优化。";
            // An enable outside an active session is only saved, and the handoff warning is
            // checked only while a session is active.
            if (enabled && GetSession().Phase != SessionPhase.Active)
            {
                RaiseChanged();
                return true;
            }
            if (enabled && OptimizationHandoffWarning(id)?.Length > 0)
            {
                optimizationMessage = "性能优化已保存；当前原生状态存在交接或兼容警告。";
            }
            RaiseChanged();
            return true;
        }
        catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
        {
            await Resume;
            if (!closing && !closed)
            {
                // A sync marked pending means the failure is not final. The applied revision and
                // status are left as they are, and only a waiting message is shown.
                if (optimizationSyncPending)
                {
                    optimizationMessage = "性能优化正在等待当前加速会话同步；请稍后查看。";
                    LocalDiagnostics.Error(change + ".pending", "Optimization confirmation is not terminal", error);
                    RaiseChanged();
                    return false;
                }
                if (enabled) { optimizationAppliedRevision = 0; optimizationStatus = records.Preferences.GameOptimizationEnabled ? optimizationStatus : null; }
                optimizationMessage = "性能优化没有确认，请稍后重试。";
                LocalDiagnostics.Error(change + ".reverted", $"game={id}; request={request}; appliedRevision={optimizationAppliedRevision}", error);
                RaiseChanged();
            }
            return false;
        }
    });
#endif

    /// <summary>
    /// Turning popups off also drops any already queued.
    /// </summary>
    public void SetGameReportAutoPopup(bool enabled)
    {
        RequireOwner();
        UpdatePreferences(p => p with { GameReportAutoPopup = enabled });
        if (!records.Preferences.GameReportAutoPopup)
        {
            ReportPopups.Clear();
        }
    }

    private async Task RefreshSelectedNetworkInstallationsAsync(DiscoveryReport report)
    {
        // Only a process-mode acceleration target that holds a session and has complete
        // installation discovery for its game refreshes installations.
        if (closing || closed || this.target is not { Mode: TargetMode.Signed, GameMode: "PROCESS" } target
            || target.CandidateId is not { } candidateId
            || !SessionPhases.HoldsSession(GetSession().Phase)
            || CurrentNetworkCandidate(candidateId) is not { } candidate
            || !recognition.InstallationDiscoveryComplete(candidate.GameId, report))
        {
            return;
        }
        await env.Local.BindProcessGameAsync(ProcessGameSelection.SelectedGame(candidateId) with
        {
            RefreshInstallationsOnly = true,
            RecognitionInstallations = SelectedRecognitionInstallations(candidate, FindLibrary(candidateId, candidate.GameId))
        });
        await Resume;
    }

    /// <summary>
    /// Returns null when recognition rejects the input and an empty list when nothing matches.
    /// Results are limited to the candidate's install choices, compared case-insensitively. A
    /// manual launch directory is passed only for entries that were not detected.
    /// </summary>
    private IReadOnlyList<ProcessRecognitionInstallation>? SelectedRecognitionInstallations(
        ProcessGameCandidate candidate, LibraryEntry? selectedEntry)
    {
        var report = discovery.Cached ?? new DiscoveryReport(Array.Empty<InstalledGameHint>(), true, false, new[] { "DISCOVERY_NOT_REQUESTED" }, 0, 0, 0, TimeSpan.Zero);
        try
        {
            var roots = InstallChoices(candidate.ScopeId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var launch = selectedEntry is not null && !selectedEntry.Detected && selectedEntry.HasLaunchDirectory
                ? selectedEntry.LaunchDirectory : null;
            return recognition.NetworkInstallations(candidate.GameId, report, launch)
                .Where(i => roots.Contains(i.Root)).ToArray();
        }
        catch (Exception error) when (error is InvalidDataException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// A manual root is attributed only when the game has exactly one explicit product id. Zero or
    /// several ids give none.
    /// </summary>
    private IReadOnlyList<string> ExplicitProductsForRoot(string gameId, string root, DiscoveryReport report)
    {
        var explicitIds = recognition.ProductIds(gameId);
        return explicitIds.Count == 1 ? explicitIds : Array.Empty<string>();
    }

    public RuntimeRecognitionReport? RuntimeRecognition(string scope)
        => runtimeRecognition.GetValueOrDefault(scope);

    /// <summary>
    /// The running session's mode wins for its own candidate. A stored preference is used only if
    /// the catalog offers it or the item is unknown. Otherwise the order is PROCESS, then ROUTE,
    /// with null for a known item offering neither.
    /// </summary>
    public string? GetGameMode(string scope)
    {
        if (SessionPhases.HoldsSession(GetSession().Phase) && GetSession().Target is { GameMode: { } active } selected && selected.CandidateId == scope)
        {
            return active;
        }
        if (scope is null)
        {
            return null;
        }
        var available = FindCatalogItem(scope)?.Candidate.Modes;
        if (gameModes.TryGetValue(scope, out var preferred) && (available is null || available.Contains(preferred)))
        {
            return preferred;
        }
        return available?.Contains("PROCESS") == true ? "PROCESS"
            : available?.Contains("ROUTE") == true ? "ROUTE"
            : available is null ? "PROCESS" : null;
    }

    /// <summary>
    /// Ignored while busy or while a session is held. The mode must be PROCESS or ROUTE and offered
    /// by the candidate.
    /// </summary>
    public void SelectGameMode(string scope, string mode)
    {
        if (busy || (mode is not ("PROCESS" or "ROUTE")) || SessionPhases.HoldsSession(GetSession().Phase))
        {
            return;
        }
        if (FindCatalogItem(scope)?.Candidate is not { } candidate || !candidate.Modes.Contains(mode))
        {
            return;
        }
        gameModes[scope] = mode;
        RaiseChanged();
    }

    /// <summary>
    /// Generations are captured before any await, and those starting values, not the current ones,
    /// are handed to each session refresh. The old recognition report is removed first so it is not
    /// shown for this inspection.
    /// </summary>
    public Task<IReadOnlyList<ProcessGameInstance>> GetRuntimeInstancesAsync(string candidateId) => Enter(async () =>
    {
        var generationsAtStart = sessionGenerations.ToDictionary(
            p => p.Key, p => p.Value, StringComparer.Ordinal);
        IReadOnlyList<ProcessGameInstance> instances = Array.Empty<ProcessGameInstance>();
        runtimeRecognition.Remove(candidateId);
        await RunAsync("library", async () =>
        {
            var candidate = await env.Local.InspectProcessGameAsync(candidateId);
            await Resume;
            if (!recognition.HasDefinition(candidate.GameId))
            {
                instances = await env.Local.GetProcessGameInstancesAsync(candidateId);
                await Resume;
                runtimeRecognition[candidateId] = new RuntimeRecognitionReport(instances, false,
                    new[] { "LEGACY_CANDIDATES_RETAINED" });
                return OpResult.Done;
            }
            var report = await RefreshDiscoveryAsync();
            await Resume;
            await RefreshFullRecognitionCatalogAsync(report);
            var observed = await env.Local.GetProcessGameInstancesAsync(candidateId);
            await Resume;
            var entry = FindLibrary(candidateId);
            var manualRoot = entry is { Detected: false, HasLaunchDirectory: true } ? entry.LaunchDirectory : null;
            var match = recognition.MatchRuntime(candidate.GameId, observed, report, manualRoot);
            runtimeRecognition[candidateId] = match;
            instances = match.Instances;
            foreach (var definition in recognition.DefinitionsForLegacy(candidate.GameId))
            {
                await ReadGameSessionsAsync(definition.GameId, report,
                    generationsAtStart.GetValueOrDefault(definition.GameId));
            }
            return OpResult.Done;
        });
        // Stays empty if RunAsync does not reach an assignment.
        return instances;
    });

    public async Task<IReadOnlyList<string>> GetLaunchChoicesAsync(string candidateId, bool chooseAgain = false)
        => (await ReadLaunchChoicesAsync(candidateId, chooseAgain)).Choices;

#if ABSENT_API
    public Task<(IReadOnlyList<string> Choices, bool Global)> ReadLaunchChoicesAsync(string candidateId, bool chooseAgain = false) => Enter(async () =>
    {
        if (closing || closed)
        {
            return (Array.Empty<string>(), false);
        }
        // chooseAgain bypasses the global launch directories. The returned flag reports whether
        // they were used.
        var useGlobal = !chooseAgain && httpRoutes.UsesGlobalLaunchDirectories;
        var selected = useGlobal ? httpRoutes.GlobalDirectory : null;
        var globals = await Task.Run(() => SelectedLaunchDirectories(selected, true)).ConfigureAwait(false);
        await Resume;
        var roots = await Task.Run(() => env.GameRegistry.AttributeRoots(
            httpRoutes.GlobalDirectory, useGlobal, FindLibrary(candidateId)?.LaunchDirectory))
            .ConfigureAwait(false);
        await Resume;
        var activeChoices = InstallChoices(candidateId);
        var owned = activeChoices.Count > 0;
        // The candidate's own install choices take precedence, and attributed roots are used only
        // when there are none.
        return ((owned ? activeChoices : roots), useGlobal);
    });
#endif

    public Task<OpResult> LaunchGameAsync(string candidateId, string executablePath) => Enter(() =>
        RunAsync("library", async () =>
        {
            if (closing || closed)
            {
                return OpResult.Ignored;
            }
            var launchPath = DiscoveryPath.Normalize(executablePath);
            // The request time is taken before launching, so the queued launch covers processes
            // that start at once.
            var requestedAt = env.Clock().UtcDateTime;
            var launched = await env.GameLauncher.LaunchObservedAsync(launchPath);
            await (Resume);
            if (!closing && !closed && UpdateEntry(candidateId, entry => entry with { LaunchExecutablePath = launchPath }))
            {
                Publish("library", "GAME_LAUNCHED", new MessageText(NoticeTone.Info, "已请求启动游戏", "", false));
            }
            else if (!closing && !closed)
            {
                Publish("library", "GAME_LAUNCHED", new MessageText(NoticeTone.Attention, "已请求启动游戏",
                    "未能保存此次启动入口。", false));
            }
            // Recognition after launch is best effort; any failure is swallowed and the launch
            // still returns Done.
            try
            {
                var raw = FindCatalogItem(candidateId)?.Candidate;
                var entry = FindLibrary(candidateId);
                if (raw is not null)
                {
                    var definitions = recognition.DefinitionsForLegacy(raw.GameId);
                    var report = discovery.Cached ?? new DiscoveryReport(Array.Empty<InstalledGameHint>(), true, false, new[] { "DISCOVERY_NOT_REQUESTED" }, 0, 0, 0, TimeSpan.Zero);
                    var manual = entry is { Detected: false, HasLaunchDirectory: true } ? entry.LaunchDirectory : null;
                    var runtimeIndex = GameInstallationIndex.Build(definitions, report, manual is null ? null
                        : ExplicitProductsForRoot(raw.GameId, manual, report).Select(id => new ManualGameInstallation(id, manual)));
                    var roots = definitions.Count == 1
                        ? runtimeIndex.Index.Installations.Where(i => DiscoveryPath.Within(i.Root, launchPath))
                            .Select(i => i.Root).ToArray()
                        : Array.Empty<string>();
                    // With one definition, the queued roots are those containing the launch path.
                    // With several, the image must match a main or auxiliary rule in exactly one
                    // installation, or nothing is queued.
                    if (definitions.Count == 1)
                    {
                        QueueGameLaunch(definitions[0].GameId, roots,
                            manual is not null || !runtimeIndex.IsPartial, launched, requestedAt.Ticks);
                    }
                    else
                    {
                        var owned = runtimeIndex.Index.MatchImage(launchPath).Where(m =>
                            m.Rule.Role is GameProcessRole.Gameplay or GameProcessRole.Auxiliary)
                            .DistinctBy(m => m.Installation.InstallationId).ToArray();
                        if (owned.Length == 1)
                        {
                            QueueGameLaunch(owned[0].Installation.GameId,
                                new[] { owned[0].Installation.Root }, manual is not null || !runtimeIndex.IsPartial, launched, requestedAt.Ticks);
                        }
                    }
                }
            }
            catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
            {
                await Resume;
            }
            return OpResult.Done;
        }));

    public string? AutomaticExitRegion { get; private set; }

    /// <summary>
    /// Refused while a session is held. Choosing a region switches to automatic routing and drops
    /// any chosen candidate.
    /// </summary>
    public void SelectAutomaticRegion(string region)
    {
        RequireOwner();
        if (busy || closing || closed || SessionPhases.HoldsSession(GetSession().Phase))
        {
            return;
        }
        AutomaticExitRegion = region;
        automaticRoute = true;
        selectedCandidate = null;
        RaiseChanged();
    }

    public RouteSelectionCandidate? RecommendRoute(
        IReadOnlyList<RouteSelectionCandidate> visible, bool explicitRegion)
    {
        var identities = visible.Select(item => item.Identity).ToHashSet();
        return RouteCandidateSelection.SelectAutomatic(RouteCandidateSelection.InEntryScope(
            routeCandidates.Where(item => identities.Contains(item.Candidate.Identity)).ToArray(),
            routeEntryAddresses), defaultRouteStrategy, explicitRegion)?.Candidate;
    }

    /// <summary>
    /// Runs only when the local network revision changed. The generation is bumped and pending
    /// selection work cancelled before the maps are replaced, not cleared, so work still running
    /// keeps its old maps.
    /// </summary>
    private void ObserveRouteNetwork()
    {
        var revision = env.LocalNetworkRevision;
        if (revision == routeNetworkRevision || closing || closed)
        {
            return;
        }
        routeNetworkRevision = revision;
        routeSelectionGeneration++;
        routeSelectionCancellation?.Cancel();
        pickerRecommendation?.Cancel();
        routeEntryAddresses.Clear();
        StopVisibleRouteProbes();
        routeEntryHistory = new Dictionary<IPAddress, CompletedProbeWindow>();
        routeEntryMeasurements = new HashSet<IPAddress>();
        // Candidates sharing an entry address share one new probe window, so two candidates
        // entering at the same address rank from the same history. A candidate without an entry
        // address gets a window of its own.
        foreach (var candidate in routeCandidates)
        {
            var window = new CompletedProbeWindow();
            var entry = RouteCandidateSelection.EntryAddress(candidate.Candidate);
            if (entry is not null)
            {
                if (routeEntryHistory.TryGetValue(entry, out var existing))
                {
                    window = existing;
                }
                else
                {
                    routeEntryHistory[entry] = window;
                }
            }
            candidate.ReplaceEntryWindow(window);
        }
        RaiseChanged();
    }
}
