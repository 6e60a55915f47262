/*
 * Holds the control budgets for both directions and checks their range before they are handed out
 * as ControlPacketBudget values.
 */
namespace DorroTia.Client.Service.Traffic;

/// <summary>Access-owned control budgets for the two datagram directions.</summary>
internal readonly record struct AccessControlBudget(int UplinkOuterIpv4,
    int DownlinkOuterIpv4)
{
    internal void Validate()
    {
        // Each direction must be between 92 and 65535, and one value out of range rejects the
        // whole budget.
        if (UplinkOuterIpv4 is < 92 or > ushort.MaxValue ||
            DownlinkOuterIpv4 is < 92 or > ushort.MaxValue)
            throw new ArgumentException(
                "Actual two-direction access budget required.");
    }

    internal ControlPacketBudget Uplink =>
        new(UplinkOuterIpv4);

    internal ControlPacketBudget Downlink =>
        new(DownlinkOuterIpv4);
}
