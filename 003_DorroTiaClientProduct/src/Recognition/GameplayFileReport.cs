/*
 * Carries a list of paths, partial and canceled flags, diagnostic messages and an integer count of
 * path checks.
 */
using System.Buffers;
using System.Text.Json;

namespace DorroTia.Client.Product.Recognition;

/// <summary>
/// Record equality compares the two lists by reference, not by their contents.
/// </summary>
public sealed record GameplayFileReport(
    IReadOnlyList<string> Paths,
    bool Partial,
    bool Canceled,
    IReadOnlyList<string> Diagnostics,
    int PathChecks);
