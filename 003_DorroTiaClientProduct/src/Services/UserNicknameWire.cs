/*
 * Defines the JSON shape of a nickname view, whose Version defaults to 0 when absent, plus an
 * internal pass-through to UserNicknameInput.Normalize.
 */
namespace DorroTia.Client.Product.Services;

public sealed record UserNicknameView
{
    [System.Text.Json.Serialization.JsonPropertyName("version")]
    public int Version { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("nickname")]
    public required string Nickname { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("revision")]
    public required ulong Revision { get; init; }
}

internal static class UserNicknameWire
{
    internal static string NormalizeInput(string value) => UserNicknameInput.Normalize(value);
}
