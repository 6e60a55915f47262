/*
 * Outcome enums for tunnel traffic handling. They cover admission, preparation, copies, direct
 * submission, flow lookup, fragments, IPv4 reassembly, MTU trials and probes, path observation,
 * replication, and translation creation. Some are public and some internal. Several have explicit
 * numeric values, so their numbers stay fixed.
 */
namespace DorroTia.Client.Service.Traffic;

public enum ActivePreparationDisposition
{
    NotActiveMapping,
    PreparedActivePacket,
    ActivePacketDrop
}

public enum AdmissionDisposition
{
    TunnelCandidate,
    DirectFinal,
    FailClosedSelected,
    Pending,
    DropPendingDuplicate,
    DropUnknown
}

/// <summary>
/// Values start at 3, so a default 0 matches no named kind.
/// </summary>
internal enum ControlKind : byte { Set=3, Result=4, ReadState=5, ActualState=6 }
internal enum ControlPressure : byte { Unknown, Clear, Active }

internal enum CopyFailure
{
    None,
    WouldBlock,
    MessageSize,
    Unavailable,
    OwnerChanged,
    AccountBudget,
    Unexpected
}

internal enum DirectSubmissionOutcome
{
    Submitted,
    SelectedDenied,
    ClassificationUnavailable,
    Retired
}

/// <summary>
/// Values 4 and 5 have no name, so casting either gives an unnamed outcome.
/// </summary>
public enum FlowLookupOutcome
{
    Unknown = 0,
    TunnelCandidate = 1,
    DirectFinal = 2,
    AmbiguousDirect = 3,
    SelectedPathUnavailable = 6,
    ClassificationUnavailable = 7,
    Closed = 8,
    ClassificationPending = 9
}

public enum FragmentDisposition
{
    Direct,
    DropCommitted
}

internal enum Ipv4ReassemblyDisposition
{
    Pending,
    Complete,
    Invalid
}

internal enum MtuTrialOutcome
{
    Unknown,
    Confirmed,
    SizeRejected
}

internal enum PathMtuProbeStatus
{
    UnsupportedPeerAcknowledgement,
    ConfirmedFrozen
}

internal enum PathObservationResult
{
    Unchanged,
    StaleGeneration,
    Stopped,
    PathObserved
}

internal enum PlainProbeOutcome
{
    Reply,
    Timeout,
    SendRejected,
    SendUnknown,
    UnknownSendReply,
    UnknownSendTimeout,
    Stopped
}

public enum PreparationDisposition
{
    PreparedTunnelPacket,
    DirectBeforeCommit,
    InvalidCandidate,
    SelectedPacketDrop
}

public enum ProtocolEpochSource : byte
{
    NativeEndpoint,
    TcpOwnerSnapshot,
    DnsOwnedSocket,
    UdpOwnerSnapshot
}

internal enum ReplicationMode
{
    Light,
    Moderate,
    Aggressive
}

public enum SelectionAuthority : byte
{
    Process,
    Destination,
    SharedUdp
}

internal enum SubmissionEvidence
{
    Unknown,
    KnownAccepted,
    KnownNotSubmitted
}

/// <summary>
/// Values 7 and 8 have no name.
/// </summary>
public enum TranslationCreateOutcome
{
    Created = 0,
    OkExisting = 1,
    WrongGeneration = 2,
    InvalidProcessAuthority = 3,
    InvalidProtocolEpoch = 4,
    InvalidProtocol = 5,
    ConflictWithExistingActive = 6,
    NoPortAvailable = 9,
    Closed = 10
}

/// <summary>
/// These are the IP protocol numbers from the IPv4 header, 6 for TCP and 17 for UDP, so a cast from
/// that header byte maps directly.
/// </summary>
public enum TransportProtocol : byte
{
    Tcp = 6,
    Udp = 17
}
