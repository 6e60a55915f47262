/*
 * Runs game-assistant operations on the thread pool, each under a timeout linked to the assistant
 * lifetime, and awaits Resume before writing the results back into shell state. The assistantBusy
 * flag lets only one operation run at a time, and every path that sets it clears it in a finally
 * block and raises a change. ExecuteRequestedTargetAsync applies a requested session target and
 * treats application-group requests differently from game targets.
 */
using System.Net.NetworkInformation;
using System.Collections.Concurrent;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.GameAssistant;
using DorroTia.Client.Product.Services;
using DorroTia.Rules.Core;

namespace DorroTia.Client.Core;

public sealed partial class ShellController : IUserSessionCredentialSource
{
    /// <summary>
    /// Returns without doing anything while closing, closed or busy, or when no assistant actions
    /// exist. It clears the previous result and message before starting, so an action that fails
    /// leaves assistantResult null.
    /// </summary>
    private async Task RunAssistantActionAsync(
        Func<GameAssistantActions, CancellationToken, Task<AssistantActionResult>> action)
    {
        if (closing || closed || assistantBusy)
        {
            return;
        }

        GameAssistantActions? actions = AssistantActions;
        if (actions is null)
        {
            return;
        }

        assistantBusy = true;
        assistantResult = null;
        assistantMessage = null;
        RaiseChanged();
        try
        {
            Exception? failure = null;
            try
            {
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(assistantLifetime.Token);
                // The linked source cancels after 10 seconds or when assistantLifetime is
                // cancelled, whichever comes first.
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                AssistantActionResult result = await Task.Run(
                    () => action(actions, timeout.Token),
                    timeout.Token).ConfigureAwait(false);
                // The action ran under Task.Run with ConfigureAwait(false), so Resume is awaited
                // before closing and closed are read or any shell field is written.
                await Resume;
                if (closing || closed)
                {
                    // If the shell began closing during the action, any display preview the action
                    // left pending is reverted and the result is discarded.
                    if (result.PendingDisplayPreview is not null)
                    {
                        await RevertAssistantPreviewOnCloseAsync(result.PendingDisplayPreview.Id);
                    }

                    return;
                }

                assistantResult = result;
                // Outcomes accumulate across actions, while the result and the message are
                // replaced each time.
                assistantOutcomes.AddRange(assistantResult.Outcomes);
                assistantMessage = assistantResult.Summary;

                if (assistantCheckup is not null)
                {
                    // The checkup takes the recovery and preview state from the result, and every
                    // finding loses its Actions, so the same previews are not offered again.
                    assistantCheckup = assistantCheckup with
                    {
                        HasRecovery = assistantResult.HasRecovery,
                        PendingDisplayPreview = assistantResult.PendingDisplayPreview,
                        Findings = assistantCheckup.Findings
                            .Select(f => f with { Actions = Array.Empty<AssistantActionPreview>() })
                            .ToArray()
                    };
                }
            }
            catch (Exception exception) when (AssistantFailure(exception))
            {
                // Only exceptions that AssistantFailure accepts are caught here. Any other
                // exception propagates, but the finally block still runs.
                failure = exception;
            }
            if (failure is not null)
            {
                await Resume;
                assistantMessage = "操作结果未确认，请重新体检或在系统设置中核对。";
            }
        }
        finally
        {
            // This finally block also runs on the early return during close, so the busy flag is
            // always released.
            await Resume;
            assistantBusy = false;
            RaiseChanged();
        }
    }

    /// <summary>
    /// Follows the same guard and busy pattern with a 5-second timeout. It leaves the earlier
    /// result and message in place, and a failure only sets the message.
    /// </summary>
    public async Task DismissAssistantFindingAsync(string findingId)
    {
        if (closing || closed || assistantBusy)
        {
            return;
        }

        GameAssistantActions? actions = AssistantActions;
        if (actions is null)
        {
            return;
        }

        assistantBusy = true;
        RaiseChanged();
        try
        {
            Exception? failure = null;
            try
            {
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(assistantLifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                AssistantCheckup updated = await Task.Run(() => actions.DismissAsync(findingId, timeout.Token), timeout.Token)
                    .ConfigureAwait(false);
                await Resume;
                if (!closing && !closed)
                {
                    // The returned checkup replaces the current one only while the shell is still
                    // open.
                    assistantCheckup = updated;
                }
            }
            catch (Exception exception) when (AssistantFailure(exception))
            {
                failure = exception;
            }
            if (failure is not null)
            {
                await Resume;
                assistantMessage = "忽略选择未保存。";
            }
        }
        finally
        {
            await Resume;
            assistantBusy = false;
            RaiseChanged();
        }
    }

    /// <summary>
    /// Mirrors DismissAssistantFindingAsync but calls UndismissAsync, with its own failure message.
    /// </summary>
    public async Task UndismissAssistantFindingAsync(string findingId)
    {
        if (closing || closed || assistantBusy)
        {
            return;
        }

        GameAssistantActions? actions = AssistantActions;
        if (actions is null)
        {
            return;
        }

        assistantBusy = true;
        RaiseChanged();
        try
        {
            Exception? failure = null;
            try
            {
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(assistantLifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                AssistantCheckup updated = await Task.Run(() => actions.UndismissAsync(findingId, timeout.Token), timeout.Token)
                    .ConfigureAwait(false);
                await Resume;
                if (!closing && !closed)
                {
                    assistantCheckup = updated;
                }
            }
            catch (Exception exception) when (AssistantFailure(exception))
            {
                failure = exception;
            }
            if (failure is not null)
            {
                await Resume;
                assistantMessage = "重新显示提醒的选择未保存。";
            }
        }
        finally
        {
            await Resume;
            assistantBusy = false;
            RaiseChanged();
        }
    }
    private async Task<OpResult> ExecuteRequestedTargetAsync(SessionTarget requested)
    {
        // Applications stay enabled once enabled, and an application-group request turns them on.
        // For example, false plus a group request gives true.
        bool applicationsEnabled = this.applicationsEnabled || requested.IsApplicationGroup;
        // A group request keeps the current target only if it is a game target, otherwise null. A
        // game request uses the requested target itself.
        SessionTarget? requestedGameTarget = requested.IsApplicationGroup
            ? target is { IsApplicationGroup: false }
                ? target
                : null
            : requested;
        // Network selections are bound before any of the fields below are updated.
        await BindNetworkSelectionsAsync(requestedGameTarget, applicationsEnabled);
        this.applicationsEnabled = applicationsEnabled;
        if (requested.IsApplicationGroup)
        {
            acceptedApplicationGroup = requested;
        }

        if (requestedGameTarget is not null && !requested.IsApplicationGroup)
        {
            // The stored target gets its GameMode looked up by CandidateId, while selectedTarget
            // keeps the request as given.
            target = requestedGameTarget with { GameMode = GetGameMode(requestedGameTarget.CandidateId) };
            selectedTarget = requestedGameTarget;
            // A start is remembered only once a route id has been learned. It uses the existing
            // library entry or a new one stamped with env.Clock.
            if (targetRouteId is { } learnedRouteId)
            {
                RememberStart(
                    requestedGameTarget,
                    FindLibrary(requestedGameTarget.CandidateId) ?? new LibraryEntry
                    {
                        ScopeId = requestedGameTarget.CandidateId,
                        GameId = requestedGameTarget.GameId,
                        AddedAt = env.Clock()
                    },
                    learnedRouteId);
            }

            if (OptimizeWithAcceleration(requestedGameTarget.CandidateId))
            {
                // This is called without await, so this method returns before the optimization
                // finishes.
                EnableStartOptimizationAsync(requestedGameTarget.CandidateId);
            }
        }

        RaiseChanged();
        // Every path through this method returns Done.
        return OpResult.Done;
    }
}
