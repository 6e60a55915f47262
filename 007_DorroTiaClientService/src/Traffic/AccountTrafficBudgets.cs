/*
 * Enforces per-account byte budgets with token buckets shared by budget identity. Each bucket's
 * rate is in bytes per second, its capacity is one second of that rate, and a new bucket starts
 * empty. A lease from Open binds a fixed policy. A lease from OpenCurrent calls its reader on
 * every charge and binds a bucket only once an enforced policy appears. Generations order the
 * leases: a newer lease on an identity makes older leases' charges fail. Closing a bucket's last
 * lease retires its generation, so later opens must use a higher one.
 */
using DorroTia.Client.Contracts;
using System;
using System.Collections.Generic;
namespace DorroTia.Client.Service.Traffic;
internal sealed class AccountTrafficBudgets(TimeProvider? clock = null)
{
    private readonly TimeProvider clock = clock ?? TimeProvider.System;
    internal Lease Open(AccountTrafficAdmission policy, long generation)
    {
        // The generation must be positive and newer than every retired generation.
        if (!policy.IsValid() || generation <= 0) throw new InvalidOperationException("RESOURCE_UNAVAILABLE");
        lock (sync)
        {
            if (generation <= retiredGeneration) throw new InvalidOperationException("RESOURCE_UNAVAILABLE");
            return new(this, policy.BudgetIdentity, AcquireBucket(policy, generation), generation, policy.SessionId);
        }
    }
    internal Lease OpenCurrent(long generation, Func<(string Disposition, AccountTrafficAdmission? Policy)> read, string sessionId)
    {
        ArgumentNullException.ThrowIfNull(read);
        if (generation <= 0) throw new InvalidOperationException("RESOURCE_UNAVAILABLE");
        lock (sync)
        {
            if (generation <= retiredGeneration) throw new InvalidOperationException("RESOURCE_UNAVAILABLE");
            return new(this, generation, sessionId, read);
        }
    }
    /// <summary>
    /// Reuses the existing bucket for an identity and keeps its tokens, but needs a strictly newer
    /// generation. The new rate then caps the tokens at the new capacity.
    /// </summary>
    private Bucket AcquireBucket(AccountTrafficAdmission policy, long generation)
    {
        long now = clock.GetTimestamp();
        if (!buckets.TryGetValue(policy.BudgetIdentity, out Bucket? bucket))
        { bucket = new(ByteRate(policy.BitsPerSecond), now); buckets.Add(policy.BudgetIdentity, bucket); }
        else
        {
            if (generation <= bucket.Generation) throw new InvalidOperationException("RESOURCE_UNAVAILABLE");
            // A zero-rate bucket earns nothing; only its timestamp moves forward, so time spent
            // unlimited never turns into tokens later.
            if (bucket.Rate == 0) bucket.Last = Math.Max(bucket.Last, now);
            else Refill(bucket, now);
            bucket.Rate = ByteRate(policy.BitsPerSecond);
            if (bucket.Tokens >= bucket.Rate) { bucket.Tokens = bucket.Rate; bucket.Remainder = 0; }
        }
        bucket.Generation = generation; bucket.Leases++;
        return bucket;
    }
    private void Refill(Bucket bucket, long now)
    {
        if (now <= bucket.Last) return; long frequency = clock.TimestampFrequency;
        if (frequency <= 0) throw new InvalidOperationException("RESOURCE_UNAVAILABLE");
        // Whole bytes are elapsed ticks times rate, plus the carried remainder, divided by tick
        // frequency. For example, at 1000 B/s and 10,000,000 ticks/s, 15,000 ticks gives
        // 15,000,000, which adds 1 byte and carries 5,000,000. UInt128 holds the product.
        UInt128 elapsed = (UInt128)((Int128)now - (Int128)bucket.Last), product = elapsed * bucket.Rate + bucket.Remainder, whole = product / (ulong)frequency;
        ulong rate = bucket.Rate;
        // Tokens are capped at the rate, which is one second of traffic, and the remainder is
        // dropped once the bucket is full.
        if (whole >= rate || whole >= rate - bucket.Tokens) { bucket.Tokens = rate; bucket.Remainder = 0; }
        else { bucket.Tokens += (ulong)whole; bucket.Remainder = (ulong)(product % (ulong)frequency); }
        bucket.Last = now;
    }
    private bool Charge(Lease lease, int bytes)
    {
        lock (sync)
        {
            // A closed lease or a non-positive size is refused without touching the bucket.
            if (lease.Closed || bytes <= 0) return false;
            Func<(string, AccountTrafficAdmission?)>? current = lease.Current;
            if (current is not null) return ChargeCurrent(lease, current(), bytes);
            Bucket bucket = lease.Bucket!;
            // A newer lease on the same identity has moved the bucket's generation past this
            // lease's, so this lease can no longer charge.
            if (lease.Generation != bucket.Generation) return false;
            long now = clock.GetTimestamp();
            // A timestamp earlier than the last refill is refused.
            if (now < bucket.Last) return false;
            Refill(bucket, now);
            // Charging is all or nothing: a packet larger than the available tokens is refused and
            // nothing is deducted.
            if (bytes > (long)bucket.Tokens) return false;
            bucket.Tokens -= (ulong)bytes;
            return true;
        }
    }
    private bool ChargeCurrent(Lease lease, (string Disposition, AccountTrafficAdmission? Policy) current, int bytes)
    {
        Bucket? bucket = lease.Bucket;
        if (bucket is not null && lease.Generation != bucket.Generation) return false;
        long now = clock.GetTimestamp();
        if (bucket is not null && now < bucket.Last) return false;
        // Without an ENFORCED disposition, the lease charges the bucket it last had. If it has
        // none, or that bucket's rate is zero, the charge passes.
        if (current.Disposition != "ENFORCED") return ChargeLastKnown(bucket, now, bytes);
        AccountTrafficAdmission? policy = current.Policy;
        // An enforced policy that is invalid, for another session, or for an identity other than
        // the one already bound is refused. The bucket's timestamp is still advanced.
        if (policy is not null && (!policy.IsValid() || policy.SessionId != lease.SessionId || (policy.BudgetIdentity != lease.Identity && lease.Identity is not null)))
        {
            if (bucket is not null) bucket.Last = now; return false;
        }
        lease.RequiresCurrentProof = true;
        // ENFORCED with no policy means unlimited: the bucket's rate becomes zero and the charge
        // passes.
        if (policy is null) { if (bucket is not null) { bucket.Last = now; bucket.Rate = 0; } return true; }
        policy = current.Policy!;
        if (bucket is null)
        {
            // Binding fails when another lease already holds this identity at the same or a newer
            // generation.
            try { bucket = AcquireBucket(policy, lease.Generation); }
            catch (InvalidOperationException) { return false; }
            lease.Bind(policy.BudgetIdentity, bucket);
        }
        else
        {
            // Re-rates the bucket on every enforced charge, so a changed policy takes effect at
            // once.
            if (bucket.Rate == 0) bucket.Last = now; else Refill(bucket, now);
            bucket.Rate = ByteRate(policy.BitsPerSecond);
            ulong rate = bucket.Rate;
            if (bucket.Tokens >= rate) { bucket.Tokens = rate; bucket.Remainder = 0; }
        }
        if (bytes > (long)bucket.Tokens) return false;
        bucket.Tokens -= (ulong)bytes; return true;
    }
    private bool ChargeLastKnown(Bucket? bucket, long now, int bytes)
    {
        if (bucket is null || bucket.Rate == 0) { if (bucket is not null) bucket.Last = now; return true; }
        Refill(bucket, now);
        if (bytes > (long)bucket.Tokens) return false;
        bucket.Tokens -= (ulong)bytes; return true;
    }
    private void Close(Lease lease)
    {
        lock (sync)
        {
            // MarkClosed succeeds only the first time, so repeated Close calls do nothing.
            if (!lease.MarkClosed()) return;
            lease.RetireCurrent();
            Bucket? bucket = lease.Bucket; lease.ReleaseBucket();
            // A current-policy lease that never bound a bucket still retires its own generation.
            if (bucket is null) { retiredGeneration = Math.Max(retiredGeneration, lease.Generation); return; }
            if (--bucket.Leases != 0) return;
            retiredGeneration = Math.Max(retiredGeneration, bucket.Generation);
            // The entry is removed only if it still maps to this same bucket instance.
            if (buckets.TryGetValue(lease.Identity!, out Bucket? current) && current == bucket) buckets.Remove(lease.Identity!);
            if (buckets.Count == 0) buckets = new(StringComparer.Ordinal);
        }
    }
    /// <summary>
    /// Rounds bits up to whole bytes: 12 bits give 2 bytes, and 16 bits give 2.
    /// </summary>
    private static ulong ByteRate(ulong bits) => bits / 8 + (bits % 8 == 0 ? 0UL : 1UL);
    /// <summary>
    /// Remainder is the leftover numerator, in tick units, from the last refill. Last is that
    /// refill's timestamp, and Leases counts the open leases sharing the bucket.
    /// </summary>
    internal sealed class Bucket(ulong rate, long stamp)
    { internal ulong Rate = rate; internal ulong Tokens; internal ulong Remainder; internal long Last = stamp; internal long Generation; internal int Leases; }
    private Dictionary<string, Bucket> buckets = new(StringComparer.Ordinal);
    /// <summary>
    /// This is the highest generation retired by Close; Open and OpenCurrent reject any generation
    /// at or below it.
    /// </summary>
    private long retiredGeneration;
    private readonly object sync = new();
    internal sealed class Lease
    {
        private readonly AccountTrafficBudgets owner;
        private int closed;
        internal string? Identity { get; private set; }
        internal Bucket? Bucket { get; private set; }
        internal long Generation { get; }
        internal string SessionId { get; }
        /// <summary>
        /// Set only on leases from OpenCurrent and cleared when the lease closes.
        /// </summary>
        internal Func<(string Disposition, AccountTrafficAdmission? Policy)>? Current { get; private set; }
        internal bool RequiresCurrentProof { get; set; }
        internal Lease(AccountTrafficBudgets owner, string identity, Bucket bucket, long generation, string sessionId)
        { this.owner = owner; Identity = identity; Bucket = bucket; Generation = generation; SessionId = sessionId; }
        internal Lease(AccountTrafficBudgets owner, long generation, string sessionId, Func<(string, AccountTrafficAdmission?)> current)
        { this.owner = owner; Generation = generation; SessionId = sessionId; Current = current; }
        internal void Bind(string identity, Bucket bucket) { Identity = identity; Bucket = bucket; }
        internal void ReleaseBucket() { Bucket = null; }
        internal void RetireCurrent() { Current = null; RequiresCurrentProof = false; }
        internal bool Closed => Volatile.Read(ref closed) != 0;
        internal bool TryCharge(int bytes) => owner.Charge(this, bytes);
        internal bool MarkClosed() => Interlocked.Exchange(ref closed, 1) == 0;
        internal void Close() => owner.Close(this);
        /// <summary>
        /// Returns fixed text, so formatting a lease shows no identity, session or generation.
        /// </summary>
        public override string ToString() => "[internal admission]";
    }
}
