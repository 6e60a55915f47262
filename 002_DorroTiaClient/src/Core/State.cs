/*
 * Immutable records carry user-facing notices, repeated denials with a running count, and
 * operation outcomes with an optional code.
 */
namespace DorroTia.Client.Core;

public sealed record Notice(
    long Id,
    string Scope,
    string Code,
    NoticeTone Tone,
    string Title,
    string Detail,
    DateTimeOffset At,
    bool ShowDialog = false,
    string? DialogKey = null);

public sealed record Denial(
    string Kind,
    string Code,
    string Title,
    string Detail,
    int ConsecutiveCount);

public sealed record OpResult(OpStatus Status, string? Code = null)
{
    public static readonly OpResult Done = new(OpStatus.Done);
    public static readonly OpResult Ignored = new(OpStatus.Ignored, "BUSY");
    /// <summary>
    /// Only Done counts, so the shared Ignored result with code BUSY reports false.
    /// </summary>
    public bool Succeeded => Status == OpStatus.Done;
}
