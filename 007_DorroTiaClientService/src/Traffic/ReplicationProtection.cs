/*
 * Works out how many extra replication copies to send from probe quality and diagnostics. The
 * loss-based extra rises at once but only falls after HoldUs has passed since the latest failure.
 * A burst window opens when a diagnostic shows that an earlier probe failed and a later one
 * replied; while it lasts, it adds up to one copy with a 15 ms spread.
 */
using DorroTia.Rules.Core;

namespace DorroTia.Client.Service.Traffic;

internal readonly record struct ProtectionPolicy(double MeanExtra,int SpreadUs);

internal sealed class ReplicationProtection
{
    internal const long HoldUs=300_000_000;
    private readonly IntegerReplicationCurve _curve;
    private double _lossExtra;
    private long _lossUntil;
    private long _burstUntil;
    private ulong _lastFailure;
    private ulong _lastDiagnostic;

    public ReplicationProtection(ReplicationMode mode)=>_curve=new(mode);
    internal int TotalCap=>_curve.MaximumTotalCopies;
    /// <summary>
    /// The burst extra is capped at TotalCap-1, so a cap of one copy gives zero.
    /// </summary>
    internal ProtectionPolicy Current(long nowUs)=>
        new(Math.Max(_lossExtra,nowUs<_burstUntil ? Math.Min(1,TotalCap-1) : 0),
            nowUs<_burstUntil ? 15_000 : 0);
    internal void Observe(PlainProbeQuality quality,ProbeDiagnosticResult? diagnostic,long nowUs)
    {
        var choice=_curve.Choose(quality.JointFailure,_lossExtra);
        if(quality.LatestFailureSequence>_lastFailure)
        {_lastFailure=quality.LatestFailureSequence;_lossUntil=checked(quality.LatestFailureUs+HoldUs);}
        if(choice.HasEstimate && (choice.MeanExtraCopies>_lossExtra || nowUs>=_lossUntil))
            _lossExtra=choice.MeanExtraCopies;
        if(diagnostic is {} result && result.Group>_lastDiagnostic)
        {
            _lastDiagnostic=result.Group;
            if(result.EarlierFailedLaterReplied)_burstUntil=checked(result.AvailableUs+HoldUs);
        }
    }
}
