/*
 * Samples GPU use for a fixed set of process identities in one Windows session through a native
 * query from IGameGpuNativeFactory, then hands the intervals to GameGpuEvidenceAnalyzer. The
 * sequence is open, validate targets and inventory, warm up, then three measured intervals, with
 * deadline, target and inventory checks before and after each read. A 6-second deadline on the
 * injected TimeProvider bounds the probe, and cancellation, changes, incomplete data and the
 * listed exception types all return Unknown evidence with a described reason.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.GameAssistantDiagnostics;

[SupportedOSPlatform("windows")]
internal sealed class WindowsGameGpuProbe : IGameGpuProbe
{
    private readonly IGameGpuNativeFactory native;
    private readonly TimeProvider time;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;

    /// <summary>
    /// The default constructor builds the native factory with a null argument and uses system time.
    /// </summary>
    public WindowsGameGpuProbe()
        : this(new GameGpuNativeFactory(null)) {
    }

    internal WindowsGameGpuProbe(IGameGpuNativeFactory native, TimeProvider? time = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        this.native = native;
        this.time = time ?? TimeProvider.System;
        // The default delay uses the same TimeProvider as the deadline, so a fake provider drives
        // both together.
        this.delay = delay ?? ((d, t) => Task.Delay(d, this.time, t));
    }

    public async Task<GameGpuEvidence> ProbeAsync(IReadOnlyList<ProcessInstanceIdentity> targets,
        int windowsSessionId, CancellationToken token)
    {
        // An already-cancelled token returns before any native query is opened.
        if (token.IsCancellationRequested) {
            return GameGpuEvidence.Unknown(GameGpuEvidenceText.Describe("GpuProbeCancelled"));
        }
        // Rejects a negative session, empty or invalid targets, and duplicate process ids; two
        // identities with process id 100 but different creation times count as ambiguous.
        if (windowsSessionId < 0 || targets is null || targets.Count == 0 ||
            targets.Any(static t => t is null || !t.IsValid) ||
            targets.Select(static t => t.ProcessId).Distinct().Count() != targets.Count) {
            return GameGpuEvidence.Unknown(GameGpuEvidenceText.Describe("GpuTargetsInvalidOrAmbiguous"));
        }
        var selection = targets.ToArray();
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(6), time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, deadline.Token);
        var started = time.GetTimestamp();
        // Also compares elapsed time directly, so passing 6 seconds counts even before the
        // cancellation timer fires.
        var deadlineReached = () => linked.IsCancellationRequested ||
                                    time.GetElapsedTime(started) >= TimeSpan.FromSeconds(6);
        try {
            // The query is disposed on every exit path, including early returns and caught
            // exceptions.
            using var query = native.Open(selection, windowsSessionId);
            if (deadlineReached()) {
                return DeadlineEvidence();
            }
            if (!query.ValidateTargets() || !query.IsInventoryCurrent()) {
                return Inconclusive("GpuIdentityOrInventoryChanged");
            }
            if (!query.Inventory.Complete) {
                return Inconclusive(query.Inventory.Detail);
            }
            // The first interval has unknown duration/denominator, so it only warms performance objects.
            if (!query.WarmUp()) {
                return Inconclusive("GpuCounterWarmupUnavailable");
            }
            var samples = new List<GameGpuInterval>(3);
            for (var i = 0; i < 3; ++i) {
                // Shared queries that use recording supply intervals through ReadNextAsync, so the
                // fixed 1-second wait applies only to the other path.
                var shared = query is ISharedGameGpuQuery { UsesRecording: true };
                if (!shared) {
                    await delay(TimeSpan.FromSeconds(1), linked.Token).ConfigureAwait(false);
                }
                if (deadlineReached()) {
                    return DeadlineEvidence();
                }
                // Checked both before and after the read so a target or inventory change at any
                // point in the interval voids it.
                if (!query.ValidateTargets() || !query.IsInventoryCurrent()) {
                    return Inconclusive("GpuIdentityOrInventoryChanged");
                }
                // Never surface a cached interval if the native backend delivered a late callback.
                var sample = shared
                    ? await ((ISharedGameGpuQuery)query).ReadNextAsync(linked.Token).ConfigureAwait(false)
                    : query.ReadInterval();
                if (deadlineReached()) {
                    return DeadlineEvidence();
                }
                if (!query.ValidateTargets() || !query.IsInventoryCurrent()) {
                    return Inconclusive("GpuIdentityOrInventoryChanged");
                }
                // Any incomplete sample aborts the probe; a partial set of intervals is never
                // analyzed.
                if (!sample.Complete) {
                    return Inconclusive(sample.Detail);
                }
                samples.Add(sample);
            }
            var evidence = GameGpuEvidenceAnalyzer.Analyze(selection, query.Inventory, samples);
            // An analysis that finishes past the deadline is discarded.
            return deadlineReached() ? DeadlineEvidence() : evidence;
        } catch (OperationCanceledException) {
            // Cancellation of the caller's token reports GpuProbeCancelled; any other
            // cancellation, from the linked 6-second deadline, reports GpuProbeDeadlineExceeded.
            return Inconclusive(token.IsCancellationRequested ? "GpuProbeCancelled" :
                "GpuProbeDeadlineExceeded");
        } catch (Exception exception) when (exception is
                                               System.ComponentModel.Win32Exception or
                                               COMException or DllNotFoundException or
                                               EntryPointNotFoundException or InvalidOperationException or IOException or
                                               UnauthorizedAccessException or NotSupportedException or
                                               OverflowException) {
            return Inconclusive("GpuProbeUnavailable");
        }

        GameGpuEvidence DeadlineEvidence()
            => Inconclusive(token.IsCancellationRequested ? "GpuProbeCancelled" : "GpuProbeDeadlineExceeded");
    }

    /// <summary>
    /// Converts a reason through GameGpuEvidenceText.Describe; it is also given the native
    /// inventory and sample Detail strings.
    /// </summary>
    internal static GameGpuEvidence Inconclusive(string reason)
        => GameGpuEvidence.Unknown(GameGpuEvidenceText.Describe(reason));
}
