using DorroTia.Client.Service.Runtime;

namespace DorroTia.Client.Service.Traffic;

/// <summary>
/// Stores original WinDivert interface inside adjacent managed/no-reference state independent of rewrite.
/// Generation-specific exact-key CAS remains in <c>RuleRuntime</c>. Receive rewrites may be
/// transient until their raw frame is submitted here.
/// </summary>
internal sealed class WinDivertInjectionContextTable
{
    private readonly object _lock = new();
    private readonly Dictionary<OriginalPacketTuple, (ConnectionIdentity Identity, WinDivertAddress Address, int PendingCommits)> _contexts = new();
    /// <summary>
    /// _revision rises on every change that can affect pruning. PruneStale(TranslationTable)
    /// compares it to skip repeat scans.
    /// </summary>
    private long _revision;
    private long _prunedContextRevision = -1L;
    private long _prunedTranslationRevision = -1L;
    private TranslationTable? _prunedTranslationTable;

    internal int PruneStale(TranslationTable translations)
    {
        var revision = translations.ActiveRevision;
        lock (_lock)
        {
            // The scan is skipped only when the table instance, the context revision and the
            // translation revision all match the last prune.
            if (ReferenceEquals(_prunedTranslationTable, translations) &&
                _prunedContextRevision == _revision &&
                _prunedTranslationRevision == revision)
            {
                return 0;
            }

            var removed = PruneChangedTranslations(translations);
            _prunedTranslationTable = translations;
            _prunedContextRevision = _revision;
            _prunedTranslationRevision = revision;
            return removed;
        }
    }

    /// <summary>
    /// A context stays only while its tuple still forward-maps to an entry with the same identity.
    /// </summary>
    private int PruneChangedTranslations(TranslationTable translations) =>
        PruneStale((tuple, identity) =>
            translations.TryLookupForward(tuple, out var entry) && entry?.Identity == identity);

    /// <summary>Attached contexts plus reservations hidden behind an uncommitted pending snapshot.</summary>
    public int Count
    {
        get { lock (_lock) return _contexts.Count; }
    }

    /// <summary>
    /// Removes only detached contexts. "Exactly active" means the tuple currently maps to the same
    /// <c>ConnectionIdentity</c>; attached continuing packets intentionally retain their context, while
    /// detached context must not survive into another live generation. Callers that retire translations
    /// prune immediately with that same exact predicate.
    /// </summary>
    public int PruneStale(Func<OriginalPacketTuple, ConnectionIdentity, bool> isStillExactActive)
    {
        if (isStillExactActive is null)
        {
            throw new ArgumentNullException(nameof(isStillExactActive));
        }

        lock (_lock)
        {
            List<OriginalPacketTuple>? removable = null;
            foreach (var pair in _contexts)
            {
                // A non-zero count is the OS-owned raw-object escrow while a pending projection may
                // be rejected or a Created rewrite may be released back to its old owning snapshot.
                if (pair.Value.PendingCommits == 0 && !isStillExactActive(pair.Key, pair.Value.Identity))
                {
                    removable ??= new List<OriginalPacketTuple>();
                    removable.Add(pair.Key);
                }
            }

            if (removable is not null)
            {
                foreach (var tuple in removable)
                {
                    _contexts.Remove(tuple);
                }

                // The revision moves only when something was actually removed.
                _revision++;
                return removable.Count;
            }

            return 0;
        }
    }

    /// <summary>
    /// Records direction-specific WinDivert addresses before a post-rewrite projection or creation
    /// commit. A pending hold protects its exact transient object from detached-context pruning
    /// even when an accepted projection's committed translations do not include that exact tuple.
    /// Returns false rather than overwriting a different already-live identity for the same tuple.
    /// </summary>
    public bool TryReserve(
        OriginalPacketTuple tuple,
        ConnectionIdentity identity,
        WinDivertAddress address,
        bool pendingCommit = false)
    {
        lock (_lock)
        {
            // A tuple held by a different identity is never overwritten.
            if (_contexts.TryGetValue(tuple, out var existing))
            {
                if (existing.Identity.Equals(identity))
                {
                    // For the same identity, the address is replaced and a hold is optionally
                    // added. Only a new hold bumps the revision, because pruning ignores the
                    // address.
                    _contexts[tuple] = (identity, address, existing.PendingCommits + (pendingCommit ? 1 : 0));
                    if (pendingCommit)
                    {
                        _revision++;
                    }

                    return true;
                }

                return false;
            }

            _contexts[tuple] = (identity, address, pendingCommit ? 1 : 0);
            _revision++;
            return true;
        }
    }

    internal bool TryGetPendingIdentity(
        OriginalPacketTuple tuple,
        out ConnectionIdentity identity)
    {
        lock (_lock)
        {
            if (_contexts.TryGetValue(tuple, out var entry) && entry.PendingCommits > 0)
            {
                identity = entry.Identity;
                return true;
            }

            identity = default!;
            return false;
        }
    }

    internal void CompleteReservation(
        ConnectionIdentity identity,
        bool hasExactMapping)
    {
        lock (_lock)
        {
            var tuple = identity.ToOriginalTuple();
            if (!_contexts.TryGetValue(tuple, out var entry) ||
                entry.Identity != identity ||
                entry.PendingCommits == 0)
            {
                return;
            }

            // When the last hold is released, the context is removed unless an exact mapping now
            // exists. Otherwise it stays as an attached context.
            var remaining = entry.PendingCommits - 1;
            if (remaining == 0 && !hasExactMapping)
            {
                _contexts.Remove(tuple);
            }
            else
            {
                _contexts[tuple] = (identity, entry.Address, remaining);
            }

            _revision++;
        }
    }

    internal bool Retire(ConnectionIdentity identity)
    {
        lock (_lock)
        {
            var tuple = identity.ToOriginalTuple();
            // The identity must match, so a later identity that reuses the tuple is left in place.
            if (!_contexts.TryGetValue(tuple, out var entry) || entry.Identity != identity)
            {
                return false;
            }

            _contexts.Remove(tuple);
            _revision++;
            return true;
        }
    }

    /// <summary>Observes the direction's retained address under the exact generation identity.</summary>
    public bool TryGet(
        OriginalPacketTuple tuple,
        ConnectionIdentity expectedIdentity,
        out WinDivertAddress address)
    {
        lock (_lock)
        {
            if (_contexts.TryGetValue(tuple, out var entry) &&
                entry.Identity.Equals(expectedIdentity))
            {
                address = entry.Address;
                return true;
            }
            address = default;
            return false;
        }
    }

    /// <summary>
    /// Submits a restored frame while the same lock that retires exact contexts remains held. The
    /// caller must enqueue its bounded try-send during this call and do no other work; the native
    /// WinDivert submit occurs after return, without holding this lock, from the restored consumer.
    /// </summary>
    internal bool TrySubmitRestored(ConnectionIdentity identity, Action send)
    {
        lock (_lock)
        {
            if (!_contexts.TryGetValue(identity.ToOriginalTuple(), out var entry) || entry.Identity != identity)
            {
                return false;
            }

            // send runs under the lock, so Retire cannot remove the context between the identity
            // check and the enqueue.
            send();
            return true;
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _contexts.Clear();
            _revision++;
            // Forgetting the table forces the next PruneStale(TranslationTable) to scan.
            _prunedTranslationTable = null;
        }
    }
}

/// <summary>Adapter from a restored already-rewritten frame to the raw-preserving WinDivert caller mode.</summary>
internal sealed class RestoredIpv4WinDivertSink : IRestoredIpv4Sink
{
    private readonly WinDivertInjectionContextTable _contextTable;
    private readonly INetworkPacketInjector _injector;

    public RestoredIpv4WinDivertSink(
        WinDivertInjectionContextTable contextTable,
        INetworkPacketInjector injector)
    {
        _contextTable = contextTable ?? throw new ArgumentNullException(nameof(contextTable));
        _injector = injector ?? throw new ArgumentNullException(nameof(injector));
    }

    public async ValueTask DeliverAsync(ReadOnlyMemory<byte> packet, ConnectionIdentity identity, TranslationEntry entry, CancellationToken cancellationToken)
    {
        // entry and identity must describe the same flow; a mismatch is a caller error.
        if (!entry.Identity.Equals(identity))
            throw new InvalidOperationException("Mismatched entry and identity in restored sink delivery.");
        var originalTuple = identity.ToOriginalTuple();
        // Without a retained context, the packet is dropped silently.
        if (!_contextTable.TryGet(originalTuple, identity, out var original))
            return;
        // with yields a copy, so the stored address keeps its original flags.
        var address = original with
        {
            // Preserve the original but drop the 0x20000 flag bit before the single raw-preserving restore submit.
            LayerEventFlags = original.LayerEventFlags & ~0x20000UL
        };
        // The submission reports Retired when the context disappears before the send is enqueued.
        await _injector.InjectDirectAsync(packet, address,
                send => _contextTable.TrySubmitRestored(identity, send)
                    ? DirectSubmissionOutcome.Submitted
                    : DirectSubmissionOutcome.Retired,
                cancellationToken).ConfigureAwait(false);
    }
}
