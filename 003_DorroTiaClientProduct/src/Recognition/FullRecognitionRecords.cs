using System;
using System.Collections.Generic;
using System.Text.Json;

namespace DorroTia.Client.Product.Recognition;

/// <summary>
/// Minimal recognition source record.
/// Raw JSON is preserved so no signal is lost at the boundary.
/// </summary>
public sealed record FullRecognitionSourceRecord(
        string SourceKey,
        string ProductId,
        string RawJson,
        string IdentityStatus,
        string InstallStatus,
        string RuntimeStatus,
        IReadOnlyList<string> MissingSignals)
{
    public string? AliasTarget { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a record built without setting it enumerates as empty instead
    /// of null. Record equality compares this list by reference, so equal chains held in separate
    /// lists make records unequal.
    /// </summary>
    public IReadOnlyList<string> AliasChain { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Launch hint extracted from a source record raw JSON.
/// </summary>
public sealed record FullLaunchHint(
        string Executable,
        string? Arguments,
        string? WorkingDirectory,
        IReadOnlyList<FullMatchCondition> Conditions)
{
    public string? SourceKey { get; init; }
    public string? RawJson { get; init; }
    public string? EvidenceFactId { get; init; }
}

/// <summary>
/// Structured match condition; unsupported forms carry a reason string.
/// </summary>
public sealed record FullMatchCondition(string Os, string Store, int? Bit)
{
    /// <summary>
    /// Records compare by value, so two conditions with the same Os, Store and Bit still differ
    /// when their reasons differ.
    /// </summary>
    public string? UnsupportedReason { get; init; }
    public string? RawJson { get; init; }
}

/// <summary>
/// Record of a process image observation for one launch candidate.
/// </summary>
public sealed record FullObservedProcessImage(
        string ImagePath,
        bool ImageVerified,
        bool HasMainWindow);
