/*
 * Turns store manifest text into InstalledGameHint records without reading files itself. Steam
 * libraryfolders and appmanifest text goes through the private Vdf parser into case-insensitive
 * Node dictionaries, Epic item files go through System.Text.Json, and GOG records arrive already
 * structured. A missing or malformed required field raises InvalidDataException with a short code,
 * which InstalledGameDiscovery.Recoverable accepts as a per-record failure. Names are trimmed by
 * Label, and paths are built with DiscoveryPath helpers.
 */
using System.Text.Json;

namespace DorroTia.Client.Product.Discovery;

/// <summary>Read-only parsers for manifests, never a search and never a launch.</summary>
public static class InstallManifestReader
{
    public static IReadOnlyList<string> SteamLibraries(string text)
    {
        Node root = new Vdf(text).Parse().Object("libraryfolders"); List<string> libraries = [];
        // Only non-empty all-digit keys name libraries; the value may be a plain path string or an
        // object whose path field holds it, and an object without path is skipped.
        foreach (KeyValuePair<string,object> item in root)
            if (item.Key.All(char.IsAsciiDigit) && item.Key.Length > 0 && (item.Value as string ?? ((Node)item.Value).Text("path")) is { } path)
                libraries.Add(DiscoveryPath.Normalize(path));
        return libraries;
    }
    public static InstalledGameHint SteamGame(string text, string library, string fileName)
    {
        Node state = new Vdf(text).Parse().Object("AppState");
        // appid, name and installdir are all required; any one of them missing throws
        // MANIFEST_FIELD_MISSING.
        string appId = Required(state.Text("appid")), name = Label(Required(state.Text("name"))), install = Required(state.Text("installdir"));
        // The install root is built as library/steamapps/common/installdir.
        return new InstalledGameHint(name, DiscoveryPath.Child(library, "steamapps/common/" + install), "Steam", appId);
    }
    public static InstalledGameHint EpicGame(string text) => EpicGame(text, out _, out _);
    /// <summary>
    /// sourceId and storeNamespace are assigned as soon as each is parsed, so a caller catching a
    /// later failure can still report which record it was.
    /// </summary>
    internal static InstalledGameHint EpicGame(string text, out string? sourceId, out string? storeNamespace)
    {
        sourceId = null; storeNamespace = null;
        using JsonDocument document = JsonDocument.Parse(text, new() { MaxDepth = int.MaxValue });
        JsonElement root = document.RootElement;
        // A required property must exist and be a JSON string; a number or null throws
        // EPIC_FIELD_MISSING.
        string Text(string name) => root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? Required(value.GetString()) : throw new InvalidDataException("EPIC_FIELD_MISSING");
        sourceId = Label(Text("AppName"));
        // CatalogNamespace is optional, but when present it must be a string.
        storeNamespace = root.TryGetProperty("CatalogNamespace", out _) ? Label(Text("CatalogNamespace")) : null;
        // The launch fields are optional; when absent or not a string they stay null instead of
        // failing the record.
        return new InstalledGameHint(Label(Text("DisplayName")), DiscoveryPath.Normalize(Text("InstallLocation")), "Epic", sourceId)
        { StoreNamespace = storeNamespace, LaunchExecutable = root.TryGetProperty("LaunchExecutable", out JsonElement exe) && exe.ValueKind == JsonValueKind.String ? exe.GetString() : null,
          LaunchArguments = root.TryGetProperty("LaunchCommand", out JsonElement args) && args.ValueKind == JsonValueKind.String ? args.GetString() : null };
    }
    /// <summary>
    /// A blank name falls back to the product id, e.g. id 42 gives "GOG 42"; a null root throws
    /// MANIFEST_FIELD_MISSING.
    /// </summary>
    public static InstalledGameHint GogGame(GogInstallRecord record) => new(string.IsNullOrWhiteSpace(record.Name) ? "GOG " + record.ProductId : Label(record.Name), DiscoveryPath.Normalize(Required(record.Root)), "GOG", record.ProductId);
    public static string Label(string value) => value.Trim();
    private static string Required(string? value) => value ?? throw new InvalidDataException("MANIFEST_FIELD_MISSING");
    /// <summary>
    /// Keys compare case-insensitively, so "AppState" also finds "appstate".
    /// </summary>
    private sealed class Node : Dictionary<string, object>
    { public Node() : base(StringComparer.OrdinalIgnoreCase) { }
      public Node Object(string name) => this.TryGetValue(name, out object? value) && value is Node node ? node : throw new InvalidDataException("VDF_OBJECT_REQUIRED");
      public string? Text(string name) => this.TryGetValue(name, out object? value) && value is string text ? text : null; }
    /// <summary>
    /// Reads quoted key/value pairs, where a '{' after a key opens a child Node; the stack holds
    /// the parents of current.
    /// </summary>
    private sealed class Vdf(string text)
    { private int position;
      public Node Parse()
      { Node root = []; Stack<Node> stack = new(); Node current = root;
        while (true)
        { Skip(); if (position >= text.Length) { if (stack.Count != 0) throw new InvalidDataException("VDF_TRUNCATED"); return root; }
          // '}' returns to the parent, and a '}' at the top level throws.
          if (text[position] == '}') { if (stack.Count == 0) throw new InvalidDataException("VDF_UNEXPECTED_END"); position++; current = stack.Pop(); continue; }
          string key = String(); Skip();
          // A repeated key overwrites the earlier value through the indexer.
          if (position < text.Length && text[position] == '{') { position++; Node child = []; current[key] = child; stack.Push(current); current = child; }
          else current[key] = String(); } }
      /// <summary>
      /// Every token must be quoted. Only \" and \\ are valid escapes, and control characters such
      /// as newlines are rejected, so a string cannot span lines.
      /// </summary>
      private string String()
      { if (position >= text.Length || text[position++] != '"') throw new InvalidDataException("VDF_TOKEN");
        System.Text.StringBuilder value = new();
        while (position < text.Length)
        { char c = text[position++]; if (c == '"') return value.ToString();
          if (c == '\\') { if (position >= text.Length || text[position] is not ('"' or '\\')) throw new InvalidDataException("VDF_ESCAPE"); c = text[position++]; }
          if (char.IsControl(c)) throw new InvalidDataException("VDF_STRING_BOUND"); value.Append(c); }
        throw new InvalidDataException("VDF_TRUNCATED"); }
      /// <summary>
      /// Skips whitespace, a byte-order mark only at position 0, and // comments up to the newline,
      /// which the next pass consumes as whitespace.
      /// </summary>
      private void Skip()
      { while (position < text.Length)
        { if (char.IsWhiteSpace(text[position]) || position == 0 && text[position] == '\uFEFF') position++;
          else if (text[position] == '/' && position + 1 < text.Length && text[position + 1] == '/') while (position < text.Length && text[position] != '\n') position++;
          else break; } } }
}
