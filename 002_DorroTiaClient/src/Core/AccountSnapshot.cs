/*
 * Immutable view of endpoint reachability, sign-in, membership and pending logout or redemption
 * flags; every property is init-only, so any change means building a new instance, for example
 * with a with-expression.
 */
namespace DorroTia.Client.Core;

public sealed record AccountSnapshot
{
    public bool EndpointAvailable { get; init; }
    public string? EndpointUnavailableCode { get; init; }
    public string? EndpointHost { get; init; }
    public bool SignedIn { get; init; }
    public bool AuthenticationRequired { get; init; }
    public bool Fresh { get; init; }
    public bool Busy { get; init; }
    public string? Email { get; init; }
    public bool EmailVerified { get; init; }
    public string? Status { get; init; }
    public string? Group { get; init; }
    /// <summary>
    /// If an initializer leaves them out, PaidUntil, GroupUntil and GraceUntil hold
    /// default(DateTimeOffset), which is DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset PaidUntil { get; init; }
    /// <summary>
    /// Starts as an empty array, so it is not null unless an initializer sets null explicitly.
    /// </summary>
    public Product.Services.UserGroupBalance[] Balances { get; init; } = Array.Empty<Product.Services.UserGroupBalance>();
    public DateTimeOffset GroupUntil { get; init; }
    public DateTimeOffset GraceUntil { get; init; }
    public MembershipState Membership { get; init; }
    public bool PendingLogout { get; init; }
    public bool LogoutRevocationConfirmed { get; init; }
    public bool PendingRedemption { get; init; }
    public bool CanStartSession { get; init; }
}
