namespace DorroTia.Client.Service.Traffic;

/// <summary>
/// Counter-gap hole tracking: a skipped counter range stays <em>pending</em>
/// for a short bounded window; when a packet inside it arrives in time the
/// hole heals, otherwise the range becomes due and is taken out.  Pure state
/// machine: callers supply the monotonic clock in microseconds.
/// </summary>
internal sealed class PendingCounterGaps
{
    internal const long ReorderWaitUs = 15_000;

    private readonly List<Gap> _pending = [];
    private ulong? _highest;

    internal void Observe(ulong counter,long nowUs)
    {
        // The first counter only sets the baseline and opens no gap.
        if(_highest is not {} highest){_highest=counter;return;}
        if(counter>highest)
        {
            // With highest 10, counter 14 opens [11,14), due at now+15000 µs. An overflowing due
            // time throws.
            if(counter-highest>1)_pending.Add(new(highest+1,counter,checked(nowUs+ReorderWaitUs)));
            _highest=counter;return;
        }
        // A late counter inside an unexpired gap splits it. For example, 12 in [11,14) leaves
        // [11,12) and [13,14). Duplicates or counters outside every gap change nothing.
        for(int index=0;index<_pending.Count;index++)
        {
            Gap gap=_pending[index];
            if(counter<gap.First || counter>=gap.End || nowUs>=gap.DueUs)continue;
            _pending.RemoveAt(index);
            if(gap.First<counter)_pending.Insert(index++,gap with{End=counter});
            if(counter+1<gap.End)_pending.Insert(index,gap with{First=counter+1});
            return;
        }
    }
    internal bool TakeDue(long nowUs)
    {
        bool dueFound=false;
        // The walk runs backwards, so removals do not skip entries.
        for(int index=_pending.Count-1;index>=0;index--)
            if(nowUs>=_pending[index].DueUs){_pending.RemoveAt(index);dueFound=true;}
        return dueFound;
    }
    private readonly record struct Gap(ulong First,ulong End,long DueUs);
}
