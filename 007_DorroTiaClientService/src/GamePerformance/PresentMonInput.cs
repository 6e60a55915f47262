namespace DorroTia.Client.Service.GamePerformance;

/// <summary>
/// One parsed PresentMon CSV row: a frame, or a gap reason when the row could not be used.
/// LineNumber counts the header as line 1.
/// </summary>
internal sealed record PresentMonInput(PerformanceFrame? Frame, string? GapReason, int LineNumber);
