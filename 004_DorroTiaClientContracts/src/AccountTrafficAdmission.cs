namespace DorroTia.Client.Contracts;

/// <summary>
/// Account traffic admission for one session: the session identity, the
/// budget identity and the admitted bandwidth in bits per second.
/// </summary>
public sealed record AccountTrafficAdmission
{
    /// <summary>Conversation session identity</summary>
    public required string SessionId { get; init; }

    /// <summary>
    /// Opaque budget identity, forwarded unmodified.
    /// </summary>
    public required string BudgetIdentity { get; init; }

    /// <summary>
    /// Admitted bandwidth in bits per second, forwarded unmodified.
    /// </summary>
    public required ulong BitsPerSecond { get; init; }

    /// <summary>
    /// Returns true when <see cref="BitsPerSecond"/> is non-zero; never
    /// inspects <see cref="BudgetIdentity"/>'s format.
    /// </summary>
    public bool IsValid() => BitsPerSecond != 0;

    /// <summary>
    /// Replaces the record's generated ToString, which would print SessionId, BudgetIdentity and
    /// BitsPerSecond. Logging or interpolating this record yields only this fixed text.
    /// </summary>
    public override string ToString() => "[internal admission]";
}
