using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DorroTia.Client.Contracts;

public sealed record GameSessionInstallationEvidence(string Root, string Source, string SourceId)
{
    public string? StoreNamespace { get; init; }

    /// <summary>
    /// Only this member is dropped from written JSON when null; the other nullable members here
    /// have no such attribute.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PackageFullName { get; init; }
    public string? LaunchExecutable { get; init; }
    public string? LaunchArguments { get; init; }
}

/// <summary>
/// Record equality compares the list members by reference, so two queries with the same roots in
/// different list instances are not equal.
/// </summary>
public sealed record GameSessionQuery(string RecognitionId, IReadOnlyList<string> InstallationRoots)
{
    /// <summary>
    /// System.Text.Json keeps these initializer values for absent properties, so an omitted field
    /// reads as version 1, a complete association and a limit of 50.
    /// </summary>
    public int Version { get; init; } = 1;
    public bool AssociationComplete { get; init; } = true;
    public bool Release { get; init; }
    public bool ReadHistory { get; init; }
    public string? HistoryAfter { get; init; }
    public int HistoryLimit { get; init; } = 50;
    /// <summary>Supplies the complete current catalog installation inventory without a recursive filesystem search.</summary>
    public bool RefreshCatalogInstallations { get; init; }
    /// <summary>Marks <see cref="InstallationRoots"/> as explicit operator input rather than a catalog inventory page.</summary>
    public bool ExplicitInstallationAssociation { get; init; }
    /// <summary>Supplies exact inventory-domain identities with the catalog refresh, including record-only entries.</summary>
    public IReadOnlyList<GameSessionInstallationEvidence>? CatalogInstallations { get; init; }
    public long SeenRevision { get; init; }
    public Guid ObservationId { get; init; }
    public GameLaunchObservation? Launch { get; init; }
    /// <summary>Carries the public request's explicit application path. Configuration derives defaults only after it is absent.</summary>
    public string? SpecifiedApplicationPath { get; init; }
}

/// <summary>Confidence is the recognizer's match for this process, such as "FullMatch"; null when none was made.</summary>
public sealed record GameSessionProcess(uint ProcessId, long? CreationTimeUtcTicks, string ImagePath, string State,
    string? Confidence = null);

public sealed record GameSessionStateReport(
    Guid SessionId,
    string State,
    bool ObservationComplete,
    IReadOnlyList<GameSessionProcess> Processes);

public sealed record GameLaunchStateReport(Guid RequestId, string State, string Evidence);
