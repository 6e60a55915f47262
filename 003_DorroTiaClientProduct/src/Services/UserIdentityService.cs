/*
 * Holds the wire helpers and data shapes for user accounts and login sessions. UserWire supplies
 * strict JSON options whose DateTimeOffset converter sends each timestamp through
 * ProductSessionValidation.ParseTimestamp. It also provides validators for route ids, IPv4 text,
 * emails, new passwords and redemption codes, and these throw ArgumentException or JsonException
 * on bad input. UserLoginSession keeps its token out of JSON and ToString and carries a
 * thread-safe rejected-authentication flag.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Product.Services;

internal static class UserWire
{
    internal static readonly UTF8Encoding StrictUtf8 = new(false, true);
    internal static readonly JsonSerializerOptions Options = CreateOptions();

    /// <summary>
    /// A JSON literal null deserializes to null, which is turned into JsonException so callers
    /// always receive a non-null value.
    /// </summary>
    internal static T Deserialize<T>(byte[] bytes) =>
        JsonSerializer.Deserialize<T>(bytes, Options)
        ?? throw new JsonException();

    internal static void Check(bool condition)
    {
        if (!condition) throw new JsonException();
    }

    internal static bool IsRouteId(string? value) =>
        value is not null &&
        value.Length is > 0 and <= 64 &&
        value.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-');

    internal static bool IsIPv4(string? value) =>
        IPAddress.TryParse(value, out var address) &&
        address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
        address.ToString() == value &&
        !address.Equals(IPAddress.Any);

    internal static string NormalizeEmail(string email) => email.Trim().ToLowerInvariant();

    /// <summary>
    /// Both limits are needed: at least 8 Unicode scalar values and at most 72 UTF-8 bytes, so
    /// eight 4-byte emoji (32 bytes) pass. The strict encoder throws on lone surrogates, which is
    /// caught and turned into the ArgumentException below. A null password also falls through to
    /// that throw.
    /// </summary>
    internal static void RequireNewPassword(string password)
    {
        try
        {
            if (password is not null &&
                StrictUtf8.GetByteCount(password) <= 72 &&
                password.EnumerateRunes().Count() >= 8)
                return;
        }
        catch (EncoderFallbackException) { }

        throw new ArgumentException(
            "Password must contain at least 8 characters and at most 72 UTF-8 bytes.",
            nameof(password));
    }

    internal static void RequireCode(string code)
    {
        if (code?.Length == 43 &&
            code.All(c =>
                c is >= 'A' and <= 'Z' or
                >= 'a' and <= 'z' or
                >= '0' and <= '9' or
                '_' or '-'))
        {
            // Forty-three base64url characters encode 32 bytes with one padding character
            // stripped, so the "=" restores it before standard decoding.
            var bytes = Convert.FromBase64String(code.Replace('-', '+').Replace('_', '/') + "=");
            try
            {
                // Re-encoding and comparing with the input rejects codes whose unused trailing
                // bits are nonzero, so only one spelling exists per 32-byte value.
                if (bytes.Length == 32 &&
                    Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_') == code)
                    return;
            }
            finally
            {
                // The decoded bytes are wiped whether or not validation succeeds.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes.AsSpan());
            }
        }
        throw new ArgumentException("Redemption code must be canonical 32-byte base64url.", nameof(code));
    }

    internal static DateTimeOffset Time(string? value, bool allowZero = false) =>
        ProductSessionValidation.ParseTimestamp(value);

    private static JsonSerializerOptions CreateOptions()
    {
        // Property names are case-sensitive, unknown members are ignored, and trailing commas and
        // comments make parsing fail.
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = false,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
            AllowTrailingCommas = false,
            ReadCommentHandling = JsonCommentHandling.Disallow
        };
        options.Converters.Add(new UtcConverter());
        return options;
    }

    private sealed class UtcConverter : JsonConverter<DateTimeOffset>
    {
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type _, JsonSerializerOptions __) =>
            Time(reader.GetString(), true);
        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions _) =>
            writer.WriteStringValue(value);
    }
}

public sealed class UserLoginSession
{
    /// <summary>
    /// Zero means not rejected. It is only set to 1 through Interlocked and read with Volatile, so
    /// other threads see the change, and nothing shown resets it.
    /// </summary>
    private int authenticationRejected;
    [JsonIgnore] internal string? LogoutOperationId { get; set; }

    public UserLoginSession(string token, string deviceId)
    {
        Token = token;
        DeviceId = deviceId;
    }

    [JsonIgnore] public string Token { get; }

    [JsonIgnore] internal bool AuthenticationRejected => Volatile.Read(ref authenticationRejected) != 0;

    internal void RejectAuthentication() =>
        Interlocked.Exchange(ref authenticationRejected, 1);
    public string DeviceId { get; }

    /// <summary>
    /// Keeps the token out of logs and string interpolation; DeviceId is the only member left for
    /// JSON serialization.
    /// </summary>
    public override string ToString() => "[redacted user login]";
}

public sealed record UserAccountView
{
    public required string ID { get; init; }
    public required string Email { get; init; }
    public bool EmailVerified { get; init; }
    public required string Status { get; init; }
    public required string Group { get; init; }
    public required string BaseGroup { get; init; }
    public required DateTimeOffset PaidUntil { get; init; }
    public required UserGroupBalance[] Balances { get; init; }
    public required DateTimeOffset GroupUntil { get; init; }
    public required DateTimeOffset GraceUntil { get; init; }
    public required ulong Version { get; init; }
    public bool SessionCreateVersioned { get; init; }
}

public sealed record UserGroupBalance
{
    public required string Group { get; init; }
    public required string RemainingSeconds { get; init; }
    public required DateTimeOffset ScheduledUntil { get; init; }
    public required bool Active { get; init; }
}
public sealed record UserRedemptionReceipt
{
    [JsonPropertyName("code_id")] public required string CodeId { get; init; }
    [JsonPropertyName("until")] public required DateTimeOffset Until { get; init; }
}
