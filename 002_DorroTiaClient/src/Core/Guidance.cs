/*
 * Two immutable positional records with value equality hold plain text fields.
 */
namespace DorroTia.Client.Core;

public sealed record FaultBrief(string What, string Network, string Next);
/// <summary>
/// ShowDialog is false unless the caller passes it.
/// </summary>
public sealed record MessageText(
    NoticeTone Tone,
    string Title,
    string Detail,
    bool ShowDialog = false);
