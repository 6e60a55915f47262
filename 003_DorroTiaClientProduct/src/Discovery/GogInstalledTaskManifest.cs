/*
 * Parses the JSON text of a GOG .info sidecar into a manifest. The root must be an object. Ids go
 * through Id, and version is kept only when it is a number that fits Int32. Play tasks are read
 * before support tasks, with one index sequence running across both lists. A malformed list, entry
 * or field adds a diagnostic and leaves an empty or null value, and parsing goes on. Only
 * malformed JSON or a non-object root raises an exception.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace DorroTia.Client.Product.Discovery;

/// <summary>
/// Field and TaskIndex stay null when the problem concerns the file rather than one task field.
/// </summary>
public sealed record GogInstalledTaskDiagnostic(string Code, string? Field = null, int? TaskIndex = null);

public sealed record GogInstalledTaskDeclaration(
    int Index, string Type, GogInstalledTaskKind Kind, string Category, GogDeclaredTaskRole Role,
    string Path, string Arguments, string WorkingDir, bool? IsPrimary, bool? IsHidden, string Name,
    string Link, ImmutableArray<string> Languages, ImmutableArray<string> OsBitness,
    ImmutableArray<string> UnparsedFields);

/// <summary>
/// A parsed goggame-&lt;id&gt;.info sidecar. Only file format version 1 is supported, and the
/// sidecar names a root product when its gameId equals its rootGameId.
/// </summary>
public sealed record GogInstalledTaskManifest(
    string? GameId, string? RootGameId, int? Version, bool MatchesExpectedProductId,
    ImmutableArray<GogInstalledTaskDeclaration> Tasks, ImmutableArray<GogInstalledTaskDiagnostic> Diagnostics)
{
    public bool IsSupportedVersion => Version == 1;
    /// <summary>
    /// A missing or invalid id on either side gives Unknown.
    /// </summary>
    public GogProductRelation ProductRelation => GameId is null || RootGameId is null ? GogProductRelation.Unknown
        : GameId == RootGameId ? GogProductRelation.RootProduct : GogProductRelation.NonRootProduct;
}

/// <summary>
/// Reads the play and support tasks a GOG installation declares. Play tasks take their role from
/// the category; support tasks are auxiliary unless they declare a launcher, updater or setup.
/// A field of the wrong kind is reported with its task index and leaves the field empty.
/// </summary>
public static class GogInstalledTaskReader
{
    /// <summary>
    /// Ordinal and case-sensitive, like TryGetProperty, so a property spelled "Path" is neither
    /// read nor counted as known; it lands in UnparsedFields.
    /// </summary>
    private static readonly HashSet<string> TaskFields = new(StringComparer.Ordinal)
    { "arguments", "category", "isHidden", "isPrimary", "languages", "link", "name", "osBitness", "path", "type", "workingDir" };

    public static GogInstalledTaskManifest Parse(string text, string expectedProductId)
    {
        // The document's elements become invalid once it is disposed, so every value is copied
        // into strings or arrays before returning.
        using var document = JsonDocument.Parse(text);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("GOG_INFO_OBJECT_REQUIRED");
        var diagnostics = ImmutableArray.CreateBuilder<GogInstalledTaskDiagnostic>();
        var tasks = ImmutableArray.CreateBuilder<GogInstalledTaskDeclaration>();
        string? gameId = Id(root, "gameId", diagnostics), rootGameId = Id(root, "rootGameId", diagnostics);
        // An absent version, a string "1" or an out-of-range number all give null, which
        // IsSupportedVersion treats as unsupported.
        int? version = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var number) ? number : null;
        // With two play tasks and one support task, the support task gets index 2.
        foreach (var (list, support) in new[] { ("playTasks", false), ("supportTasks", true) })
        {
            // A missing list is silent, while a list of the wrong kind is reported under its own
            // name.
            if (!root.TryGetProperty(list, out var array)) continue;
            if (array.ValueKind != JsonValueKind.Array) { diagnostics.Add(new("GOG_TASK_LIST_INVALID", list)); continue; }
            // Count is read before Add, so each index equals the task's position in Tasks.
            // Non-object entries still add a placeholder, which keeps the indices aligned.
            foreach (var item in array.EnumerateArray()) tasks.Add(Task(item, tasks.Count, support, diagnostics));
        }
        // A null gameId never equals a non-null expected id, and the comparison is ordinal.
        return new(gameId, rootGameId, version, gameId == expectedProductId, tasks.ToImmutable(), diagnostics.ToImmutable());
    }

    private static GogInstalledTaskDeclaration Task(JsonElement item, int index, bool support, ImmutableArray<GogInstalledTaskDiagnostic>.Builder diagnostics)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(new("GOG_TASK_OBJECT_REQUIRED", null, index));
            return new(index, "", GogInstalledTaskKind.Unknown, "", GogDeclaredTaskRole.Unknown, "", "", "", null, null, "", "", [], [], []);
        }
        // In all three helpers, an absent field gives an empty or null value silently, while a
        // field of the wrong JSON kind also adds a diagnostic.
        string Text(string name)
        {
            if (!item.TryGetProperty(name, out var value)) return "";
            if (value.ValueKind == JsonValueKind.String) return value.GetString()!;
            diagnostics.Add(new("GOG_TASK_FIELD_INVALID", name, index)); return "";
        }
        bool? Flag(string name)
        {
            if (!item.TryGetProperty(name, out var value)) return null;
            if (value.ValueKind is JsonValueKind.True or JsonValueKind.False) return value.GetBoolean();
            diagnostics.Add(new("GOG_TASK_FIELD_INVALID", name, index)); return null;
        }
        ImmutableArray<string> List(string name)
        {
            if (!item.TryGetProperty(name, out var value)) return [];
            // One non-string element rejects the whole list.
            if (value.ValueKind == JsonValueKind.Array && value.EnumerateArray().All(x => x.ValueKind == JsonValueKind.String))
                return [.. value.EnumerateArray().Select(x => x.GetString()!)];
            diagnostics.Add(new("GOG_TASK_FIELD_INVALID", name, index)); return [];
        }
        string type = Text("type"), category = Text("category"), path = Text("path");
        // The type match is case-sensitive, unlike category. A missing type reads as "" and is
        // reported as unknown; a non-string type is reported twice.
        var kind = type switch { "FileTask" => GogInstalledTaskKind.FileTask, "URLTask" => GogInstalledTaskKind.UrlTask, _ => GogInstalledTaskKind.Unknown };
        if (kind == GogInstalledTaskKind.Unknown) diagnostics.Add(new("GOG_TASK_TYPE_UNKNOWN", "type", index));
        // URL tasks may have no path.
        if (kind == GogInstalledTaskKind.FileTask && path.Length == 0) diagnostics.Add(new("GOG_TASK_PATH_MISSING", "path", index));
        // Lowercasing lets "Game" or "GAME" map to Game, while Category keeps the original
        // spelling.
        var role = category.ToLowerInvariant() switch
        {
            "game" => GogDeclaredTaskRole.Game, "launcher" => GogDeclaredTaskRole.Launcher, "tool" => GogDeclaredTaskRole.Tool,
            "document" => GogDeclaredTaskRole.Document, "other" => GogDeclaredTaskRole.Other, "updater" => GogDeclaredTaskRole.Updater,
            "setup" => GogDeclaredTaskRole.Setup, _ => GogDeclaredTaskRole.Unknown
        };
        // A support task declared as game, tool or an unknown category becomes Auxiliary;
        // "Updater" keeps its role.
        if (support && role is not (GogDeclaredTaskRole.Launcher or GogDeclaredTaskRole.Updater or GogDeclaredTaskRole.Setup))
            role = GogDeclaredTaskRole.Auxiliary;
        // The remaining fields are read here, so their diagnostics follow those for type, category
        // and path. Unknown property names keep their order in the object.
        return new(index, type, kind, category, role, path, Text("arguments"), Text("workingDir"), Flag("isPrimary"), Flag("isHidden"),
            Text("name"), Text("link"), List("languages"), List("osBitness"),
            [.. item.EnumerateObject().Select(p => p.Name).Where(n => !TaskFields.Contains(n))]);
    }

    /// <summary>Ids are strings in the file; a number is read by its digits.</summary>
    private static string? Id(JsonElement root, string name, ImmutableArray<GogInstalledTaskDiagnostic>.Builder diagnostics)
    {
        if (!root.TryGetProperty(name, out var value)) return null;
        if (value.ValueKind == JsonValueKind.String) return value.GetString();
        // GetRawText keeps the number as written, so 12345 becomes "12345", and forms such as 1e5
        // stay as they are.
        if (value.ValueKind == JsonValueKind.Number) return value.GetRawText();
        diagnostics.Add(new("GOG_INFO_FIELD_INVALID", name)); return null;
    }
}
