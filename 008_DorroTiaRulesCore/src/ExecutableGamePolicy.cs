/*
 * Static helpers for executable game policies. They parse a policy over a copy of its bytes with
 * no depth limit, select the process or route section, convert CIDR text into a network and mask
 * pair, and match domain names, allowing one leading wildcard.
 */
namespace DorroTia.Rules.Core;

using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Text.Json;

public static class ExecutableGamePolicy
{
    public static JsonDocument Read(byte[] bytes) => JsonDocument.Parse(
        (byte[])bytes.Clone(), new JsonDocumentOptions { MaxDepth = Int32.MaxValue });

    public static JsonElement? Mode(JsonElement root, string mode)
    {
        // Any other mode gives null. GetProperty throws if the chosen section is missing, while a
        // JSON null section gives null.
        if (mode is not ("PROCESS" or "ROUTE")) return null;
        var section = root.GetProperty(mode == "PROCESS" ? "process" : "route");
        return section.ValueKind == JsonValueKind.Null ? null : section;
    }

    public static (uint Network, uint Mask) Prefix(string text)
    {
        var address = text.Split('/');
        var bits = Int32.Parse(address[1], CultureInfo.InvariantCulture);
        var mask = bits == 0 ? 0U : UInt32.MaxValue << (32 - bits);
        return (Address(IPAddress.Parse(address[0])) & mask, mask);
    }

    public static uint Address(IPAddress address) =>
        BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());

    /// <summary>
    /// "*.game.test" matches "a.game.test" but not "game.test". The name must end with ".game.test"
    /// and be longer than it.
    /// </summary>
    public static bool DomainMatches(string rule, string name) => rule.StartsWith(
        "*.", StringComparison.Ordinal)
        ? name.EndsWith(rule[1..], StringComparison.OrdinalIgnoreCase) &&
            name.Length > rule.Length - 1
        : String.Equals(rule, name, StringComparison.OrdinalIgnoreCase);
}
