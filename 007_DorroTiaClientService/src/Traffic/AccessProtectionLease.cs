/*
 * Keeps one time-limited access grant for the "replication" mode, with every read and write under
 * a single lock. A refresh is accepted only if the admission is valid, admitted and for the
 * requested mode. The lease's lifetime is counted from the lease's own creation time. State and
 * IsCurrent work out expiry from elapsed time on each read, so no timer is needed. Stop closes the
 * lease for good.
 */
using DorroTia.Client.Contracts;
namespace DorroTia.Client.Service.Traffic;
internal sealed class AccessProtectionLease
{
    private readonly object gate = new();

    internal int ContractVersion { get; }

    private readonly TimeProvider clock;
    private readonly long receivedAt;
    private AccessProtectionAdmission? admission;
    private readonly string requestedMode;
    private TimeSpan lifetime;
    private string state = "CONFIGURED_WAITING_AUTHENTICATED_RETURN";
    private bool closed;
    internal AccessProtectionGrant Grant => CurrentGrant ?? throw new InvalidOperationException("ACCESS_ADMISSION_UNAVAILABLE");
    internal AccessProtectionGrant? CurrentGrant { get { lock (gate) return admission?.Grant; } }
    internal string Mode => requestedMode;
    internal AccessProtectionLease(string requestedMode, TimeProvider? clock = null, int contractVersion = 4)
    {
        if (requestedMode is not "replication") throw new ArgumentException("ACCESS_MODE_INVALID");
        this.ContractVersion = contractVersion;
        this.requestedMode = requestedMode;
        this.clock = clock ?? TimeProvider.System;
        receivedAt = this.clock.GetTimestamp();
        state = "PENDING_GRANT";
    }
    /// <summary>
    /// If refreshing with the given admission fails but it is valid and has a grant, it is stored
    /// anyway. Lifetime then stays zero, so State reads GRANT_EXPIRED and IsCurrent is false.
    /// </summary>
    internal AccessProtectionLease(AccessProtectionAdmission admission, TimeProvider? clock = null) : this(admission.Grant?.Mode ?? "replication", clock, admission.Grant?.Version ?? 4)
    { if (!RefreshCore(admission) && admission.IsValid() && admission.Grant is not null) this.admission = admission; }
    internal bool IsCurrent { get { lock (gate) return !closed && admission is not null && clock.GetElapsedTime(receivedAt) < lifetime; } }
    private string ReadStateLocked()
    {
        // The checks run in a fixed order: a stopped lease comes first, then a missing admission,
        // then expiry, and only then the stored state text.
        if (closed) return "STOPPED"; return admission is null ? "PENDING_GRANT" : clock.GetElapsedTime(receivedAt) >= lifetime ? "GRANT_EXPIRED" : state;
    }
    internal string State { get { lock (gate) return ReadStateLocked(); } }
    internal string? TryReadState()
    {
        // Returns null instead of blocking when another thread holds the lock.
        if (!Monitor.TryEnter(gate)) return null;
        try { return ReadStateLocked(); }
        finally { Monitor.Exit(gate); }
    }
    internal void RuntimeUnavailable() { lock (gate) state = "REPLICATION_UNAVAILABLE"; }
    internal bool Refresh(AccessProtectionAdmission next) => RefreshCore(next);
    internal bool RefreshAuthenticatedObservation(AccessProtectionAdmission next) => RefreshCore(next);
    private bool RefreshCore(AccessProtectionAdmission next)
    {
        lock (gate)
        {
            if (closed || !next.IsValid() || next.Status != "ADMITTED" || next.Grant?.Mode != requestedMode) return false;
            if (!next.RemainingMilliseconds.HasValue) return false;
            // Lifetime is an offset from creation. For example, a refresh 30 s after creation with
            // 60 s remaining gives a lifetime of 90 s.
            TimeSpan age = clock.GetElapsedTime(receivedAt), expires = age + next.Remaining(clock);
            // Once an admission exists, each later one must keep its session ID and runtime
            // policy.
            if (admission is not null && (next.SessionId != admission.SessionId || !Grant.HasSameRuntimePolicy(next.Grant))) return false;
            lifetime = expires; admission = next;
            // The admission and lifetime are stored before this check. So an already-expired
            // admission still replaces the old one, and the call returns false.
            if (expires <= age) return false; if (state == "PENDING_GRANT") state = "CONFIGURED_WAITING_AUTHENTICATED_RETURN";
            return true;
        }
    }
    internal void Stop() { lock (gate) { closed = true; state = "STOPPED"; } }
}
