/*
 * Computes the same FrameStatistics exactly from every recorded interval, and relays GPU counter
 * samples from one producer per session to waiting subscribers. FrameStatisticsCalculator feeds
 * frames into IntervalSamples, which validates and stores intervals, then sorts them and hands the
 * sorted list to CalculateSorted. GpuCounterFeed shares one lock object across the feed, its
 * producers and their subscriptions. Each subscription holds a one-shot completion source that
 * Publish fills and ReadNextAsync replaces after consuming it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.GamePerformance;

internal readonly record struct RecordedFrame(double TimestampMs, double IntervalMs, bool? Dropped);

internal static class FrameStatisticsCalculator
{
    internal static FrameStatistics Calculate(IEnumerable<RecordedFrame> frames)
    {
        var samples = new IntervalSamples();
        foreach (var frame in frames) samples.Add(frame);
        return samples.Calculate();
    }

    /// <summary>
    /// Expects ascending order: quantiles index into the list directly, sorted[^1] is the longest
    /// interval for minimum FPS, and the final items form the slow tail.
    /// </summary>
    internal static FrameStatistics CalculateSorted(IReadOnlyList<double> sorted, int dropped, bool unknownDrops)
    {
        double duration = sorted.Sum();
        double? p99 = sorted.Count < 100 ? null : Quantile(sorted, .99);
        double? p999 = sorted.Count < 1000 ? null : Quantile(sorted, .999);
        return new(sorted.Count, duration, sorted.Count == 0 ? null : 1000D * sorted.Count / duration, sorted.Count == 0 ? null : duration / sorted.Count, p99, p999,
            Reciprocal(p99), Reciprocal(p999), sorted.Count < 100 ? null : SlowTail(sorted, .01), sorted.Count < 1000 ? null : SlowTail(sorted, .001),
            sorted.Count == 0 || unknownDrops ? null : dropped)
        { MinimumFps = sorted.Count == 0 ? null : 1000D / sorted[^1], MaximumFps = sorted.Count == 0 ? null : 1000D / sorted[0] };
    }

    private static double? Reciprocal(double? ms) => ms is > 0 ? 1000 / ms : null;

    /// <summary>
    /// Interpolates between the values at the floor and ceiling of (Count-1)*q. For example, 100
    /// values at q = .99 give position 98.01, so the result is sorted[98] plus 0.01 of the gap to
    /// sorted[99].
    /// </summary>
    private static double Quantile(IReadOnlyList<double> sorted, double q)
    {
        double position = (sorted.Count - 1) * q;
        int lower = (int)Math.Floor(position), upper = (int)Math.Ceiling(position);
        return sorted[lower] + (sorted[upper] - sorted[lower]) * (position - lower);
    }

    /// <summary>
    /// The slowest intervals are the last ones of the ascending list. For example, 250 values at
    /// .01 round up to the 3 longest, whose mean duration is turned into FPS.
    /// </summary>
    private static double SlowTail(IReadOnlyList<double> sorted, double fraction)
    {
        int count = (int)Math.Ceiling(sorted.Count * fraction);
        return 1000D * count / sorted.TakeLast(count).Sum();
    }
}

internal sealed class IntervalSamples
{
    private List<double> intervals = new();
    internal int Count => intervals.Count;
    internal int Dropped { get; private set; }
    internal bool UnknownDrops { get; private set; }

    /// <summary>
    /// Rejects NaN, infinite, zero and negative intervals so the sums and reciprocals computed
    /// later stay finite and positive.
    /// </summary>
    internal void Add(RecordedFrame frame)
    {
        if (!double.IsFinite(frame.IntervalMs) || frame.IntervalMs <= 0D) throw new InvalidDataException("INVALID_RECORDED_INTERVAL");
        intervals.Add(frame.IntervalMs);
        if (frame.Dropped == null) UnknownDrops = true;
        else if (frame.Dropped == true) Dropped++;
    }
    /// <summary>
    /// Sorts the stored list in place, so insertion order is lost after this call.
    /// </summary>
    internal FrameStatistics Calculate()
    {
        intervals.Sort();
        return FrameStatisticsCalculator.CalculateSorted(intervals, Dropped, UnknownDrops);
    }
    internal void Release() => intervals = new();
    /// <summary>
    /// target needs room for Count values starting at offset; the list is replaced afterwards, so
    /// Count then reads zero.
    /// </summary>
    internal void CopyAndRelease(double[] target, int offset)
    {
        intervals.CopyTo(target, offset);
        intervals = new();
    }
}

internal sealed class GpuCounterFeed
{
    internal sealed class Producer : IDisposable
    {
        private readonly GpuCounterFeed feed;
        private readonly int session;
        internal readonly HashSet<Subscription> subscribers = new();
        public Producer(GpuCounterFeed feed, int session) { this.feed = feed; this.session = session; }
        /// <summary>
        /// A subscriber that has not yet read its previous sample keeps that one, since
        /// TrySetResult leaves an already completed source unchanged.
        /// </summary>
        internal void Publish(IReadOnlyList<MonitoringCounterValue> sample)
        {
            lock (feed.gate)
                foreach (var subscriber in subscribers) subscriber.next.TrySetResult(sample);
        }
        /// <summary>
        /// Unregisters only if the feed still maps the session to this producer, so disposing a
        /// replaced producer leaves its replacement registered. Every subscriber is marked closed
        /// and woken with null.
        /// </summary>
        public void Dispose()
        {
            lock (feed.gate)
            {
                if (feed.producers.GetValueOrDefault(session) == this) feed.producers.Remove(session);
                foreach (var subscriber in subscribers)
                {
                    subscriber.closed = true;
                    subscriber.next.TrySetResult(null);
                }
                subscribers.Clear();
            }
        }
        internal object Gate => feed.gate;
    }
    internal sealed class Subscription : IDisposable
    {
        private readonly Producer producer;
        internal System.Threading.Tasks.TaskCompletionSource<IReadOnlyList<MonitoringCounterValue>?> next;
        internal bool closed;
        public Subscription(Producer producer)
        {
            this.producer = producer;
            next = NewSample();
        }
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting readers from running on the publishing
        /// thread while that thread holds the gate.
        /// </summary>
        private static System.Threading.Tasks.TaskCompletionSource<IReadOnlyList<MonitoringCounterValue>?> NewSample() => new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Takes the pending source under the lock but waits outside it, so Publish and Dispose can
        /// still complete it. Afterwards a fresh source replaces it only if no other reader already
        /// did. Returns null once closed, including when closing wakes the wait.
        /// </summary>
        internal async System.Threading.Tasks.Task<IReadOnlyList<MonitoringCounterValue>?> ReadNextAsync(System.Threading.CancellationToken token)
        {
            System.Threading.Tasks.TaskCompletionSource<IReadOnlyList<MonitoringCounterValue>?> pending;
            lock (producer.Gate)
            {
                if (closed) return null;
                pending = next;
            }
            var sample = await pending.Task.WaitAsync(token).ConfigureAwait(false);
            lock (producer.Gate)
                if (ReferenceEquals(next, pending)) next = NewSample();
            return sample;
        }
        public void Dispose()
        {
            lock (producer.Gate)
            {
                closed = true;
                producer.subscribers.Remove(this);
                next.TrySetResult(null);
            }
        }
    }
    private readonly object gate = new();
    private readonly Dictionary<int, Producer> producers = [];
    internal Producer Start(int session)
    {
        lock (gate)
        {
            // Starting a session again disposes the previous producer, closing its subscriptions.
            // Monitor locks are reentrant, so that Dispose can take the gate already held here.
            if (producers.Remove(session, out var old)) old.Dispose();
            return producers[session] = new(this, session);
        }
    }
    internal Subscription? Subscribe(int session)
    {
        lock (gate)
        {
            // Returns null when the session has no running producer.
            if (!producers.TryGetValue(session, out var producer)) return null;
            var subscription = new Subscription(producer);
            producer.subscribers.Add(subscription);
            return subscription;
        }
    }
}
