/*
 * Defines the state kept for one flow, keyed by its original packet tuple, and the result type
 * returned by a flow lookup. A FlowRecord starts bound to a native endpoint built from its
 * endpoint id, and records whether attribution had a selected authority at creation. Settable
 * members track TCP snapshot membership, UDP binding ownership and direct-path bookkeeping. When
 * several endpoints claim the same flow, a per-endpoint map holds each one's decision,
 * selected-authority flag and snapshot member.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using DorroTia.Client.Service.ProcessTree;
using DorroTia.Client.Service.Rules;

namespace DorroTia.Client.Service.Traffic;

/// <summary>
/// This is a class record, so HasTcpSnapshotOwner compares instances by reference: two members with
/// equal epoch and process id still count as different owners.
/// </summary>
internal sealed record TcpSnapshotMember(ulong Epoch, uint ProcessId);

internal readonly record struct CapturedTcpSnapshotMember(
    OriginalPacketTuple Tuple,
    FlowEndpoint Endpoint,
    TcpSnapshotMember Member);

public sealed class FlowRecord
{
    public OriginalPacketTuple Tuple { get; }
    public ulong EndpointId { get; internal set; }
    internal ulong? TcpSnapshotEpoch { get; set; }
    internal TcpSnapshotMember? CurrentTcpSnapshotMember { get; set; }
    /// <summary>
    /// True only when a current snapshot member and a current endpoint both exist and, if conflicts
    /// are recorded, the entry for the current endpoint holds that exact member instance. An
    /// endpoint with no entry yields a default tuple whose member is null, so the result is false.
    /// </summary>
    internal bool HasTcpSnapshotOwner =>
        CurrentTcpSnapshotMember is { } member &&
        CurrentEndpoint is { } endpoint &&
        (ConflictingDecisions is null ||
         ReferenceEquals(ConflictingDecisions.GetValueOrDefault(endpoint).TcpSnapshotMember, member));
    internal bool NativeEndpointObserved { get; set; }
    public long DataPlaneGeneration { get; }
    internal bool IsDestination { get; set; }
    public AttributionVerdict Verdict { get; }
    public ProcessInstanceKey ProcessKey { get; }
    internal IReadOnlyList<ActivePolicyBinding> Selections { get; set; }
    public long PolicyVersion { get; }
    public ConnectionIdentity? Identity { get; }
    internal bool DirectCommitted { get; set; }
    internal UdpBinding? UdpBindingOwner { get; set; }
    internal ConnectionIdentity? UdpDirectFallbackSource { get; set; }
    internal bool TcpStartCaptured { get; set; }
    internal long DirectLastSeen { get; set; }
    internal long DirectSubmissionVersion { get; set; }
    public bool IsAmbiguous { get; internal set; }
    public bool HadSelectedAuthority { get; internal set; }
    internal bool OriginalHadSelectedAuthority { get; set; }
    internal FlowEndpoint? CurrentEndpoint { get; set; }
    internal Dictionary<FlowEndpoint, (AttributionDecision Decision, bool HadSelected, TcpSnapshotMember? TcpSnapshotMember)>?
        ConflictingDecisions { get; set; }

    internal FlowRecord(
        OriginalPacketTuple tuple,
        ulong endpointId,
        long dataPlaneGeneration,
        AttributionVerdict verdict,
        ProcessInstanceKey processKey,
        long policyVersion,
        ConnectionIdentity? identity,
        bool isAmbiguous = false)
    {
        Tuple = tuple;
        EndpointId = endpointId;
        CurrentEndpoint = new FlowEndpoint(endpointId, ProtocolEpochSource.NativeEndpoint);
        DataPlaneGeneration = dataPlaneGeneration;
        Verdict = verdict;
        ProcessKey = processKey;
        PolicyVersion = policyVersion;
        Identity = identity;
        IsAmbiguous = isAmbiguous;
        // A Matched verdict or any supplied identity counts as selected authority; the copy in
        // OriginalHadSelectedAuthority keeps the value at creation after the settable flag
        // changes.
        HadSelectedAuthority = verdict == AttributionVerdict.Matched || identity is not null;
        OriginalHadSelectedAuthority = HadSelectedAuthority;
    }
}

public readonly record struct FlowLookupResult(
    FlowLookupOutcome Outcome,
    ConnectionIdentity? CandidateIdentity = null,
    FlowRecord? Record = null)
{
    public bool IsTunnelCandidate => Outcome is FlowLookupOutcome.TunnelCandidate;
    /// <summary>
    /// Both the final and the ambiguous direct outcomes count as direct.
    /// </summary>
    public bool IsDirect => Outcome is FlowLookupOutcome.DirectFinal or FlowLookupOutcome.AmbiguousDirect;
}
