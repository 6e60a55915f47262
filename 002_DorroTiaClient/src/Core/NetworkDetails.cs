/*
 * Builds the Chinese display text for entry, backbone and session MTU readings. Each method
 * formats one part of a reading, and the entry and backbone texts are assembled from these
 * helpers. Any missing value shows as "—" or as fallback text.
 */
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Core;

/// <summary>Explains each lower-is-better network/session datum and the exact duration it describes.</summary>
public static class NetworkDetails
{
    /// <summary>
    /// A null time returns the fallback text. Invariant culture keeps the UTC stamp the same under
    /// every locale.
    /// </summary>
    public static string ObservationTime(DateTimeOffset? at) => at?.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", System.Globalization.CultureInfo.InvariantCulture) ?? "时间未知";
    public static string Latest(PathReading reading) => Messages.Latency(reading.LatestLatencyMs);
    public static string EntryProbeError(PathReading reading) =>
        reading?.ProbeError is { } error ? $"\n本地入口采样失败：{error}" : "";
    /// <summary>
    /// The optimized-loss column is always the dash placeholder.
    /// </summary>
    public static (string Loss, string OptimizedLoss) EntryMetrics(PathReading reading) => (Messages.ProbeLoss(reading.LossPercent), "—");
    public static string BackboneLatency(NetworkReading reading) => Latest(reading.Backbone);
    public static string Entry(PathReading reading, DateTimeOffset now)
    {
        // A range appears only when both bounds exist; for example, 12.34 and 40 render as
        // "12.3–40 ms".
        string range = reading.MinimumLatencyMs is { } low && reading.MaximumLatencyMs is { } high ? $"{low:0.#}–{high:0.#} ms" : "—";
        string latestAge = reading.LatestAnsweredAt is { } answeredAt
            ? $"（{Math.Max(0, (now - answeredAt).TotalSeconds):0} 秒前）"
            : "";
        // "No reply yet" takes precedence; a null last attempt adds nothing.
        string lossResult = !reading.Measured ? "\n尚无应答" : reading.LastAttemptAnswered == false ? "\n最近一次未应答" : "";
        return $"运营商网络\n最新：{Latest(reading)} {latestAge}\n平均探测延迟：{Messages.Latency(reading.LatencyMs)}　范围：{range}\n探测丢包：{Messages.ProbeLoss(reading.LossPercent)}{lossResult}\n最近完成探测：{ObservationTime(reading.ObservedAt)}"
            + EntryProbeError(reading);
    }
    /// <summary>
    /// The estimate row adds the entry and backbone RTTs and combines their losses as 1−(1−a)(1−b).
    /// </summary>
    public static string Backbone(NetworkReading reading) =>
        $"加速线路（入口至线路出口）\nRTT：{Latest(reading.Backbone)}　探测丢包：{Messages.Loss(reading.Backbone.LossPercent)}\n骨干观察时间：{ObservationTime(reading.Backbone.ObservedAt)}\n本机至线路出口\nRTT：{Latest(reading.Estimate)}　探测丢包：{Messages.Loss(reading.Estimate.LossPercent)}\n入口最近完成探测：{ObservationTime(reading.Entry.ObservedAt)}\n入口来自本机 ICMP；骨干来自实际隧道内 ICMP。RTT 相加，成功率相乘。";
    /// <summary>
    /// A null reading or field shows "—".
    /// </summary>
    public static string Mtu(SessionMtuReading? value) => $"\n总控内层 MTU 预算：上行 {value?.ControlUplink?.ToString() ?? "—"} / 下行 {value?.ControlDownlink?.ToString() ?? "—"}\n本地生效内层发送预算：上行 {value?.LocalUplink?.ToString() ?? "—"} / 下行 {value?.LocalDownlink?.ToString() ?? "—"}";
}
