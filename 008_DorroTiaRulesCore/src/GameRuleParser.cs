/*
 * Converts rule documents and the rule index to and from snake_case JSON through one shared
 * options object, and caches each document's serialized bytes per instance.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace DorroTia.Rules.Core;
public static class GameRuleParser
{
    /// <summary>
    /// Entries are keyed by document instance and last only as long as that instance. Repeated
    /// calls for the same instance return the bytes produced on the first call.
    /// </summary>
    private static readonly ConditionalWeakTable<GameRuleDocument, byte[]> serialized = new();
    public static ReadOnlyMemory<byte> SerializedContent(GameRuleDocument value) =>
        serialized.GetValue(value, static document => Serialize(document));
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
        MaxDepth = int.MaxValue
    };
    public static byte[] Serialize(GameRuleDocument value) =>
        JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
    public static byte[] Serialize(GameRuleIndex value) =>
        JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
    /// <summary>
    /// A JSON null literal deserializes to null, which is turned into a JsonException carrying a
    /// fixed code.
    /// </summary>
    public static GameRuleDocument Read(ReadOnlySpan<byte> bytes) =>
        JsonSerializer.Deserialize<GameRuleDocument>(bytes, JsonOptions)
        ?? throw new JsonException("GAME_RULE_NULL");
    public static GameRuleIndex ReadIndex(ReadOnlySpan<byte> bytes) =>
        JsonSerializer.Deserialize<GameRuleIndex>(bytes, JsonOptions)
        ?? throw new JsonException("GAME_RULE_INDEX_NULL");
}
