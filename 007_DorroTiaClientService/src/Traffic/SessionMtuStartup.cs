/*
 * Runs the one-time startup sequence that measures path MTU for a session and seals the result as
 * the packet budget. PrepareAsync takes the probe and finalize callback out of their fields and
 * bounds the whole run by the initial-admission deadline, linked with the caller's token. It then
 * starts the actor, polls until the entry connection is confirmed, measures, passes the
 * measurement to finalize, and seals the returned budget on the binding and the host's path MTU.
 * Failures are recorded through the optional diagnostic attempt and kept in PreparationFailure
 * before rethrow. Three int flags expose progress to other threads.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.Traffic;

internal sealed class SessionMtuStartup
{
    /// <summary>
    /// Swapped to null by PrepareAsync, so only the first run ever uses them.
    /// </summary>
    private SessionAccessMtuProbe? probe;
    private Func<MtuMeasurement, CancellationToken, Task<FrozenPacketBudget>>? finalize;
    private readonly System.TimeProvider clock;
    private readonly DateTimeOffset initialDeadline;
    private readonly MtuCache.Lease? cache;
    private readonly ServiceRuntimeLog.Attempt? diagnostic;
    /// <summary>
    /// Set to 1 once a run starts and never reset, even after failure.
    /// </summary>
    private int begun;
    private int authenticated;
    private int complete;
    internal SessionMtuStartup(SessionAccessMtuProbe probe,
        Func<MtuMeasurement, CancellationToken, Task<FrozenPacketBudget>> finalize, System.TimeProvider clock,
        DateTimeOffset initialDeadline, MtuCache.Lease? cache = null, ServiceRuntimeLog.Attempt? diagnostic = null)
    { this.diagnostic = diagnostic; this.cache = cache; this.probe = probe; this.finalize = finalize; this.clock = clock; this.initialDeadline = initialDeadline; }
    /// <summary>
    /// Becomes true after the entry connection is confirmed, before measurement starts.
    /// </summary>
    internal bool EntryConnectionConfirmed => Volatile.Read(ref authenticated) != 0;
    internal Exception? PreparationFailure { get; private set; }
    internal bool IsComplete => Volatile.Read(ref complete) != 0;

    /// <summary>
    /// Goes negative once the deadline has passed.
    /// </summary>
    internal TimeSpan RemainingInitialAdmission => initialDeadline - clock.GetUtcNow();
    internal System.TimeProvider Clock => clock;

    /// <summary>Completes only after MTU is measured and sealed as the first sockets and TUN budget.</summary>
    internal async Task PrepareAsync(OuterUdpActor actor, ManagedTunnelBinding binding, CancellationToken token)
    {
        if (Interlocked.Exchange(ref begun, 1) != 0) throw new InvalidOperationException("MTU_START_ALREADY_BEGUN");
        var originalProbe = Interlocked.Exchange(ref probe, null);
        var originalFinalize = Interlocked.Exchange(ref finalize, null);
        var remaining = initialDeadline - clock.GetUtcNow();
        // An expired deadline throws before the actor is started.
        if (remaining <= TimeSpan.Zero) throw new InvalidOperationException("INITIAL_ADMISSION_EXPIRED");
        // The timeout runs on the injected TimeProvider, and the linked token cancels on either
        // the deadline or the caller's token.
        using var deadline = new CancellationTokenSource(remaining, clock);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, deadline.Token);
        token = linked.Token;
        actor.Start();
        // Polls each FrozenTickCadence and gives up early if the actor stops or its host turns
        // unhealthy.
        while (!actor.Host.EntryConnectionConfirmed)
        {
            token.ThrowIfCancellationRequested();
            if (actor.IsStopped || !actor.Host.IsHealthy)
                throw new InvalidOperationException("MTU_ENTRY_UNAVAILABLE");
            await Task.Delay(BoringTunHost.FrozenTickCadence, clock, token).ConfigureAwait(false);
        }
        Volatile.Write(ref authenticated, 1);
        diagnostic?.Record(ServiceRuntimeLog.Stage.MtuMeasure, ServiceRuntimeLog.Result.Begun, null);
        MtuMeasurement measurement;
        try
        {
            measurement = await actor.MeasureMtuAsync(originalProbe, clock, token, cache, diagnostic).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            diagnostic?.Record(ServiceRuntimeLog.Stage.MtuMeasure,
                ex is OperationCanceledException ? ServiceRuntimeLog.Result.Cancelled : ServiceRuntimeLog.Result.Failed,
                "MTU_MEASUREMENT_INCOMPLETE");
            // Stores a fixed message instead of the caught exception, while the caught exception
            // itself is rethrown.
            PreparationFailure = new InvalidOperationException("MTU_MEASUREMENT_INCOMPLETE");
            throw;
        }
        // A measurement can report a startup failure without throwing; it is turned into an
        // exception here.
        var failure = measurement.StartupFailure;
        if (failure is not null)
        {
            diagnostic?.Record(ServiceRuntimeLog.Stage.MtuMeasure, ServiceRuntimeLog.Result.Failed, failure, measurement.UplinkOuterIpv4, measurement.DownlinkOuterIpv4);
            PreparationFailure = new InvalidOperationException(failure);
            throw PreparationFailure;
        }
        diagnostic?.Record(ServiceRuntimeLog.Stage.MtuMeasure, ServiceRuntimeLog.Result.Confirmed, null, measurement.UplinkOuterIpv4, measurement.DownlinkOuterIpv4);
        diagnostic?.Record(ServiceRuntimeLog.Stage.MtuSubmit, ServiceRuntimeLog.Result.Begun, null);
        FrozenPacketBudget completion;
        try
        {
            completion = await originalFinalize!(measurement, token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            diagnostic?.Record(ServiceRuntimeLog.Stage.MtuSubmit,
                ex is OperationCanceledException ? ServiceRuntimeLog.Result.Cancelled : ServiceRuntimeLog.Result.Failed, null);
            // Unlike the measurement step, the finalize exception itself becomes
            // PreparationFailure.
            PreparationFailure = ex;
            throw;
        }
        diagnostic?.Record(ServiceRuntimeLog.Stage.MtuSubmit, ServiceRuntimeLog.Result.Confirmed, null);
        // A cancellation that arrives during finalize still prevents sealing.
        token.ThrowIfCancellationRequested();
        binding.SealPacketBudget(completion);
        actor.Host.PathMtu.Seal(completion);
        // Marked complete only after both the binding and the path MTU are sealed.
        Volatile.Write(ref complete, 1);
    }

}
