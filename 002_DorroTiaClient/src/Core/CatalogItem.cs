/*
 * Wraps a process game candidate with display text and kind; CandidateId and GameId read through
 * to the candidate on every access.
 */
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Core;

public sealed record CatalogItem(
    ProcessGameCandidate Candidate,
    string DisplayName,
    string Subtitle,
    CatalogKind Kind,
    bool HasLocalPresentation)
{
    public string CandidateId => Candidate.ScopeId;
    public string GameId => Candidate.GameId;
    public bool HasArtwork { get; init; }
    public IReadOnlyList<string> Aliases { get; init; } = [];
}
