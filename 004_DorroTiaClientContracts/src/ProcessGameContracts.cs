/*
 * Defines the contracts for process-based game instances sent over local IPC, with paging by a
 * text cursor, plus game-selection and public-server configuration data. A page becomes a
 * successful GetProcessGameInstances response. The page cursor encodes an instance's creation
 * ticks and process id, the same two keys Compare orders instances by. Server configuration is
 * read from JSON, and an empty certificate path is treated as absent. Selected application names
 * are deduplicated without regard to case and then sorted.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorroTia.Client.Contracts;

public sealed record ProcessGameInstance(
    ProcessInstanceIdentity Instance,
    string ExecutableName,
    string ImagePath)
{
    public ProcessCandidateBasis Basis { get; init; } = ProcessCandidateBasis.LegacyRule;
}

public sealed record ProcessGameInstancesPage(IReadOnlyList<ProcessGameInstance> Entries, string? NextCursor)
{
    /// <summary>
    /// Always builds a success reply with error code None, passing the entries and the cursor
    /// through unchanged.
    /// </summary>
    public LocalIpcResponse ToResponse() => new()
    {
        ProtocolVersion = LocalIpcProtocol.ProtocolVersion,
        Operation = LocalIpcOperation.GetProcessGameInstances,
        Success = true,
        ErrorCode = LocalIpcErrorCode.None,
        Message = "OK",
        ProcessGameInstances = Entries,
        NextCatalogCursor = NextCursor,
    };
}

public sealed record ProcessInstancePageCursor(ProcessInstanceIdentity Instance)
{
    /// <summary>
    /// Invariant formatting keeps the text free of culture-specific digits or separators, so
    /// TryParse can read it back, e.g. ticks 638000000000000000 and pid 1234 give
    /// "638000000000000000:1234".
    /// </summary>
    public override string ToString() => FormattableString.Invariant(
        $"{Instance.CreationTimeUtcTicks}:{Instance.ProcessId}");

    public static bool TryParse(string? value, out ProcessInstancePageCursor? cursor)
    {
        cursor = null;
        var parts = value?.Split(':');
        // Requires exactly one colon. NumberStyles.None rejects signs, spaces and thousands
        // separators, so a null, empty or malformed value returns false with a null cursor.
        if (parts is not { Length: 2 }
            || !long.TryParse(
                parts[0],
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var creationTimeUtcTicks)
            || !uint.TryParse(
                parts[1],
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var processId))
        {
            return false;
        }

        cursor = new ProcessInstancePageCursor(
            new ProcessInstanceIdentity(processId, creationTimeUtcTicks));
        return true;
    }

    /// <summary>
    /// Orders by creation time first and uses the process id only to break ties, which matches the
    /// two fields the cursor text carries.
    /// </summary>
    public static int Compare(ProcessInstanceIdentity left, ProcessInstanceIdentity right)
    {
        var creationOrder = left.CreationTimeUtcTicks.CompareTo(right.CreationTimeUtcTicks);
        return creationOrder != 0 ? creationOrder : left.ProcessId.CompareTo(right.ProcessId);
    }
}

public sealed record ProcessRecognitionInstallation(
    string ProductId,
    string Root);

public sealed record ProcessGameSelection(
    string ScopeId)
{
    public IReadOnlyList<ProcessGameSelection>? Selections { get; init; }

    public string Mode { get; init; } = "PROCESS";

    public int Version { get; init; } = 4;

    /// <summary>
    /// Left out of the JSON when null, so older selections without installations serialize
    /// unchanged.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ProcessRecognitionInstallation>? RecognitionInstallations { get; init; }

    /// <summary>
    /// Only written when true, because false is the default and is skipped.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool RefreshInstallationsOnly { get; init; }

    /// <summary>
    /// Creates a selection that keeps the defaults: mode "PROCESS", version 4, no nested
    /// selections.
    /// </summary>
    public static ProcessGameSelection SelectedGame(string scopeId) => new(scopeId);
}

public sealed record PublicServerConfiguration(string Origin, string? CertificateFile = null)
{
    public static PublicServerConfiguration Load(string path)
    {
        return Parse(File.ReadAllBytes(path));
    }

    public static PublicServerConfiguration Parse(byte[] bytes)
    {
        // A JSON literal null deserializes to null and is turned into an exception here.
        var configuration = JsonSerializer.Deserialize<PublicServerConfiguration>(bytes)
            ?? throw new JsonException("Missing server configuration.");
        // Treats an empty certificate path like a missing one, so callers only need to check for
        // null.
        return !string.IsNullOrEmpty(configuration.CertificateFile)
            ? configuration
            : configuration with { CertificateFile = null };
    }

    public static X509Certificate2 ParsePublicCa(byte[] bytes)
    {
        // Decodes the bytes as UTF-8 text and reads a PEM-encoded certificate from it.
        return X509Certificate2.CreateFromPem(System.Text.Encoding.UTF8.GetString(bytes));
    }
}

public static class SelectedApplicationPolicy
{
    public static bool TryNormalize(
        IEnumerable<string>? values,
        out IReadOnlyList<string> normalized)
    {
        // Gives an empty list even on failure, so the out value is never null.
        normalized = Array.Empty<string>();
        if (values is null)
        {
            return false;
        }

        // Case-insensitive deduplication keeps the first spelling seen, so "App" and "app" leave
        // only whichever came first. The result is then sorted without regard to case.
        normalized = values
            .ToHashSet(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ThenBy(value => value, StringComparer.Ordinal)
            .ToArray();
        return true;
    }
}

public sealed record SessionLineMetrics(
    string SessionId,
    string RouteId,
    SessionLineEstimate Estimate);
