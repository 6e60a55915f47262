using System.Collections.Immutable;
using System.Text.Json;

namespace DorroTia.Client.Product.Discovery;

public enum GogInstalledTaskKind { Auto, Document, Redist, Web, Unknown }
public enum GogDeclaredTaskRole { Play, Configure, Support, Unknown }

public sealed record GogInstalledTaskDiagnostic(string Code, string? Field = null, int? TaskIndex = null);

/// <summary>
/// IsPrimary and IsHidden are nullable, so an absent field stays distinct from false.
/// </summary>
public sealed record GogInstalledTaskDeclaration(
    int Index, string Type, GogInstalledTaskKind Kind, string Category, GogDeclaredTaskRole Role,
    string Path, string Arguments, string WorkingDir, bool? IsPrimary, bool? IsHidden, string Name,
    string Link, ImmutableArray<string> Languages, ImmutableArray<string> OsBitness,
    ImmutableArray<string> UnparsedFields);
