/*
 * Result of attributing a process: matched, not matched, excluded, or unavailable.
 */
namespace DorroTia.Client.Service.ProcessTree;

public enum AttributionVerdict
{
    NotMatched,
    Matched,
    Excluded,
    Unavailable
}
