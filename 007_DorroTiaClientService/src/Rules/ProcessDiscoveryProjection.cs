/*
 * Takes discovery hints from the terms that have no ancestor conditions, using each term's image
 * path suffix or else its executable name. The names are deduplicated case-insensitively and
 * sorted ordinally, so the same profile always gives the same output.
 */
using System;
using System.Linq;
using DorroTia.Client.Contracts;
using DorroTia.Rules.Core;

namespace DorroTia.Client.Service.Rules;

/// <summary>
/// Extracts deterministic discovery hints from a content-verified compiled
/// recognition profile.
/// </summary>
internal static class ProcessDiscoveryProjection
{
    internal static ProcessDiscoveryHints FromVerifiedProfile(System.Text.Json.JsonElement profile)
    {
        var policy = CompiledProcessPolicy.Read(profile);
        var candidates = policy.Terms
            .Where(t => t.Ancestors.Count == 0)
            .Select(t => t.All.ImagePathSuffix ?? t.All.ExecutableName)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.Ordinal).ToArray();
        return new(candidates);
    }
}
