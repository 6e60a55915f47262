namespace DorroTia.Client.Service.Traffic;

/// <summary>
/// Source address 0 and port 0 mean the sender was not IPv4.
/// </summary>
internal readonly record struct ReceivedOuterDatagram(
    uint SourceAddressNbo, // Network byte order (big-endian)
    ushort SourcePort,
    int Length);
