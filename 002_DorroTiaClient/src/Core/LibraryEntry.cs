/*
 * Immutable record of one title in the user's library. It holds the scope and game identifiers,
 * the launch location, start statistics and pinned/detected flags, and is serialized with
 * System.Text.Json.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorroTia.Client.Core;

/// <summary>One title the user has added to the library.</summary>
public sealed record LibraryEntry
{
 public string ScopeId { get; init; } = "";
 public string GameId { get; init; } = "";
 public string? LaunchDirectory { get; init; }
 public DateTimeOffset AddedAt { get; init; }
 public DateTimeOffset? LastStartedAt { get; init; }
 public int StartCount { get; init; }
 public bool Pinned { get; init; }
 public bool Detected { get; init; }
 public string? LaunchExecutablePath { get; init; }

 /// <summary>
 /// Derived from LaunchDirectory and excluded from JSON. A null, empty or whitespace-only path
 /// counts as absent.
 /// </summary>
 [JsonIgnore] public bool HasLaunchDirectory => !string.IsNullOrWhiteSpace(LaunchDirectory);
}
