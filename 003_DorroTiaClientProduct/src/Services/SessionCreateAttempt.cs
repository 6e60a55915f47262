/*
 * Holds the parameters of one session-create request plus two values learned while it runs:
 * whether its outcome may already have been applied, and the session id it resolved to. A blank
 * route id becomes "default", and any other is trimmed.
 */
using System.Security.Cryptography;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Product.Services;

public sealed class SessionCreateAttempt
{
    private bool outcomeMayBeApplied;
    public bool AdaptiveMtu { get; init; } = true;
    public string AccessMode { get; init; } = "managed";
    public int AccessProtectionVersion { get; init; } = 4;
    public SessionCreateAttempt(string clientPublicKey, string idempotencyKey, string routeId = "default")
    {
        ClientPublicKey = clientPublicKey;
        IdempotencyKey = idempotencyKey;
        RouteId = string.IsNullOrWhiteSpace(routeId) ? "default" : routeId.Trim();
    }
    public string? ExpectedPathId { get; init; }
    public ulong ExpectedPathVersion { get; init; }
    public ulong ExpectedAccountVersion { get; set; }
    public AccessReplicationProfile? ReplicationProfile { get; init; }
    public string? SelectedScopeId { get; init; }
    public string? SelectedGameMode { get; init; }
    public string ClientPublicKey { get; }
    public string IdempotencyKey { get; }
    public string RouteId { get; }
    public bool OutcomeMayBeApplied
    {
        get => outcomeMayBeApplied;
        // The setter can only raise the flag; assigning false after true leaves it true.
        set => outcomeMayBeApplied |= value;
    }
    public string? ResolvedSessionId { get; set; }
    /// <summary>
    /// 16 bytes from the cryptographic random generator, returned as 32 lowercase hex characters.
    /// </summary>
    public static string GenerateIdempotencyKey()
    {
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
