/*
 * Keeps one JSON file of account state per scope in the given directory and reads it back. Load
 * returns a fresh state with only Scope set when no file exists. It rejects a file that is empty,
 * larger than 16384 bytes, deserializes to null, or names a different scope. Save writes through a
 * temporary file before replacing the real one, and unknown JSON members are skipped on load.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorroTia.Client.Product.Services;

public sealed record UserAccountLocalState
{
    public required string Scope { get; init; }
    public string? DeviceId { get; init; }
    public string? AccountId { get; init; }
    public bool FirstLoginPending { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FirstLoginOperationId { get; init; }
    public string? LogoutOperationId { get; init; }
    public bool LogoutRevocationConfirmed { get; init; }
    public UserRedemptionAttempt? Redemption { get; init; }
}

public sealed record UserRedemptionAttempt(string OperationId, string CodeSHA256, bool Confirmed = false);

public sealed class FileUserAccountStateStore(string directory) : IUserAccountStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };
    public UserAccountLocalState Load(string scope)
    {
        var path = Path.Combine(directory, scope + ".json");
        if (!File.Exists(path)) return new UserAccountLocalState { Scope = scope };

        var length = new FileInfo(path).Length;
        // The size check runs before the file is read, so an empty or oversized file fails with
        // the same error code as content that deserializes to null.
        if (length <= 0 || length > 16384)
            throw new InvalidDataException("ACCOUNT_RECOVERY_INVALID");

        var state = JsonSerializer.Deserialize<UserAccountLocalState>(File.ReadAllBytes(path), JsonOptions)
            ?? throw new InvalidDataException("ACCOUNT_RECOVERY_INVALID");
        // A file whose stored Scope differs from the scope used to build its name is refused
        // rather than returned.
        if (state.Scope != scope) throw new InvalidDataException("ACCOUNT_RECOVERY_SCOPE_MISMATCH");

        return state;
    }

    public void Save(UserAccountLocalState state)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, state.Scope + ".json"); var data = JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions);
        // The data is written to a sibling .tmp file and flushed to disk, and the overwriting Move
        // then replaces the old file, so an interrupted write leaves the previous state file in
        // place.
        using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(data); stream.Flush(true);
        }
        File.Move(path + ".tmp", path, true);
    }
}
