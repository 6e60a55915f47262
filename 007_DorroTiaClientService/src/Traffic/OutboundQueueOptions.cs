/*
 * Holds the outbound queue's packet and byte limits and its pacing settings. Validate throws on
 * the first field outside its range.
 */
namespace DorroTia.Client.Service.Traffic;

internal sealed record OutboundQueueOptions(
    int MaxPackets = 256,
    int MaxBytes = 512 * 1024,
    int PacingBurstBytes = 0,
    TimeSpan? PacingInterval = null)
{
    /// <summary>
    /// A null PacingInterval resolves to 1 ms. Validate checks this resolved value against the 0 to
    /// 5 ms range.
    /// </summary>
    internal TimeSpan Interval => PacingInterval ?? TimeSpan.FromMilliseconds(1);

    internal void Validate()
    {
        if (MaxPackets < 1) throw new ArgumentOutOfRangeException(nameof(MaxPackets));

        if (MaxBytes < 65_535)
            throw new ArgumentOutOfRangeException(nameof(MaxBytes));

        switch (PacingBurstBytes)
        {
            case < 0 or > 65_535:
                throw new ArgumentOutOfRangeException(nameof(PacingBurstBytes));
        }

        if (Interval < TimeSpan.Zero || Interval > TimeSpan.FromMilliseconds(5))
            throw new ArgumentOutOfRangeException(nameof(PacingInterval));
    }
}
