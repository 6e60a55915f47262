/*
 * Finds the local MCP endpoint by reading a JSON advertisement file, either at the given path or,
 * in order, at two fixed locations under local application data. Returns null when no file exists
 * or the file has no http property. Throws InvalidDataException when the root is not an object or
 * the address is not a supported loopback URL.
 */
using System.Text.Json;

namespace DorroTia.Client.Product.GameAssistant;

public sealed class ReplayNvidiaEndpointDiscovery(string? discoveryFilePath = null, string? localApplicationData = null) : IReplayEndpointDiscovery
{
    public async Task<Uri?> FindEndpointAsync(CancellationToken token)
    {
        string localAppData = localApplicationData
            ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] candidates = discoveryFilePath is null
            ? [Path.Combine(localAppData, "NVIDIA Corporation", "NVIDIA App", "McpServer", "server.json"),
                Path.Combine(localAppData, "NVIDIA Corporation", "NvAppMcpServer", "server.json")]
            : [discoveryFilePath];
        string? text = null;
        foreach (string path in candidates)
        {
            // The first readable file wins; only missing file or directory errors move on to the
            // next candidate, and other read errors propagate.
            try { text = await File.ReadAllTextAsync(path, token).ConfigureAwait(false); break; }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
        if (text is null) return null;
        // Malformed JSON throws JsonException from here.
        using var document = JsonDocument.Parse(text);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("NVIDIA MCP endpoint advertisement must be an object.");
        if (!document.RootElement.TryGetProperty("http", out var httpProperty)) return null;
        if (httpProperty.ValueKind != JsonValueKind.String ||
            !Uri.TryCreate(httpProperty.GetString(), UriKind.Absolute, out var endpoint)
            || !IsSupportedEndpoint(endpoint))
            throw new InvalidDataException("NVIDIA MCP endpoint advertisement is unsupported.");
        return endpoint;
    }

    internal static bool IsSupportedEndpoint(Uri uri)
        => uri.IsAbsoluteUri && uri.Scheme == Uri.UriSchemeHttp
        && (uri.Host == "127.0.0.1" || uri.Host is "[::1]" or "::1")
        && uri.AbsolutePath is "/mcp" or "/mcp/" && uri.UserInfo.Length == 0
        && uri.Query.Length == 0 && uri.Fragment.Length == 0;
}
