namespace DorroTia.Client.Service.Runtime;

internal sealed record TrafficRouterReadinessResult(bool Ready, string Message)
{
    internal static TrafficRouterReadinessResult Success() => new(true, "Ready.");
    internal static TrafficRouterReadinessResult Failure(string message) => new(false, message);
}

internal sealed record TrafficRouterCleanupResult(bool Safe, string Message)
{
    internal static TrafficRouterCleanupResult Success() => new(true, "Stopped.");
    internal static TrafficRouterCleanupResult Failure(string message) => new(false, message);
}

/// <summary>
/// Admits an authority generation once every component has reported ready. A failure before
/// admission fails the generation; one after admission is a fault the owner must handle. Seal
/// ends it for good. All state is guarded by the owner's gate, so the owner may call in while
/// holding it.
/// </summary>
internal sealed class TrafficRouterReadinessBarrier
{
    private readonly HashSet<TrafficRouterReadinessComponent> _pending;
    private readonly object _gate;
    private readonly TaskCompletionSource<TrafficRouterReadinessResult> _outcome =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _sealed;

    internal TrafficRouterReadinessBarrier(TrafficRouterReadinessComponent[] components, object gate)
    {
        ArgumentNullException.ThrowIfNull(components);
        if (components.Length == 0) throw new ArgumentException("A readiness component is required.", nameof(components));
        _pending = [.. components];
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
    }

    internal ReadinessState State { get; private set; } = ReadinessState.Pending;

    internal void MarkReady(TrafficRouterReadinessComponent component)
    {
        lock (_gate)
        {
            if (_sealed || State != ReadinessState.Pending || !_pending.Remove(component) || _pending.Count != 0) return;
            State = ReadinessState.Admitted;
            _outcome.TrySetResult(TrafficRouterReadinessResult.Success());
        }
    }

    internal ReadinessFailureOutcome MarkFailed(TrafficRouterReadinessComponent component, string reason)
    {
        lock (_gate)
        {
            if (_sealed) return ReadinessFailureOutcome.Ignored;
            switch (State)
            {
                case ReadinessState.Pending:
                    State = ReadinessState.PreReadyFailed;
                    _outcome.TrySetResult(TrafficRouterReadinessResult.Failure($"{component}: {reason}"));
                    return ReadinessFailureOutcome.PreAdmissionFailure;
                case ReadinessState.Admitted:
                    State = ReadinessState.PostAdmissionFault;
                    return ReadinessFailureOutcome.PostAdmissionFault;
                default:
                    return ReadinessFailureOutcome.Ignored;
            }
        }
    }

    /// <summary>Waiters not yet answered fail with the reason; later reports are ignored.</summary>
    internal void Seal(string reason)
    {
        lock (_gate)
        {
            _sealed = true;
            _outcome.TrySetResult(TrafficRouterReadinessResult.Failure(reason));
        }
    }

    /// <summary>
    /// Waits for admission or failure. An admitted barrier still answers failure once current
    /// reports that the generation is no longer the live one.
    /// </summary>
    internal async Task<TrafficRouterReadinessResult> WaitAsync(TimeSpan timeout, Func<bool> current,
        CancellationToken cancellationToken)
    {
        TrafficRouterReadinessResult result;
        try { result = await _outcome.Task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false); }
        catch (TimeoutException) { return TrafficRouterReadinessResult.Failure("Authority readiness timed out."); }
        if (result.Ready && !current()) return TrafficRouterReadinessResult.Failure("Authority generation is no longer current.");
        return result;
    }
}
