/*
 * Turns per-process GPU engine counter samples into a verdict on which GPU the selected game
 * processes used: Unknown, Mixed, DiscreteObserved, NoDiscreteAvailable or IntegratedOnly. Each
 * verdict comes with Chinese explanation text. Analyze first rejects incomplete or inconsistent
 * adapter inventories and intervals. It then reduces the readings to peak usage per process,
 * adapter and engine kind, and runs ordered checks where the first one that matches decides the
 * result. Describe maps reason codes to user-facing text, and the factory opens the native query
 * only on Windows.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.GameAssistant;
using DorroTia.Client.Service.GamePerformance;

namespace DorroTia.Client.Service.GameAssistantDiagnostics;

static class GameGpuEvidenceAnalyzer
{
    /// <summary>
    /// Matches the whole counter instance name case-insensitively, for example
    /// pid_42_luid_0x00000000_0x0000abcd_phys_0_eng_3_engtype_3D, and captures the process id, the
    /// LUID pair used as the adapter id, the physical index, the engine index and the engine type.
    /// </summary>
    static readonly Regex Instance = new(
        @"^pid_(?<pid>[0-9]+)_(?<id>luid_0x[0-9a-f]{8}_0x[0-9a-f]{8})_phys_(?<physical>[0-9]+)_eng_(?<engine>[0-9]+)_engtype_(?<type>[A-Za-z0-9_]+)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Checks that the value is finite and in 0..100 before matching the name. A pid of 0 is
    /// rejected. The adapter id is lowercased so that later grouping and duplicate checks see a
    /// single spelling for each adapter.
    /// </summary>
    internal static bool TryParse(string instance, double value, out GameGpuEngineReading? reading)
    {
        reading = null;
        if (!double.IsFinite(value) || value is < 0 or > 100) return false;
        var match = Instance.Match(instance);
        if (!match.Success || !uint.TryParse(match.Groups["pid"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var pid) ||
            pid == 0 || !uint.TryParse(match.Groups["physical"].Value, out var physical) ||
            !uint.TryParse(match.Groups["engine"].Value, out var engine)) return false;
        reading = new GameGpuEngineReading(pid, match.Groups["id"].Value.ToLowerInvariant(), physical, engine,
            match.Groups["type"].Value, value);
        return true;
    }
    /// <summary>
    /// Normalizes engine types case-insensitively. Any other type becomes the sentinel "Unknown",
    /// which Analyze compares against in several places.
    /// </summary>
    internal static string Kind(string value) => value.ToUpperInvariant() switch
    {
        "3D" => "3D", "COMPUTE" => "Compute", "COPY" => "Copy", "VIDEODECODE" => "VideoDecode",
        "VIDEOENCODE" => "VideoEncode", "VIDEOPROCESSING" => "VideoProcessing", _ => "Unknown"
    };
    internal static GameGpuEvidence Analyze(IReadOnlyList<ProcessInstanceIdentity> targets,
        GameGpuInventory inventory, IReadOnlyList<GameGpuInterval> intervals)
    {
        var adapters = inventory.Adapters.ToArray();
        // Incomplete results carry no activity and report how many intervals were complete.
        // Result, by contrast, always reports 3.
        GameGpuEvidence Incomplete(string detail) => new("Unknown", GameGpuEvidenceText.Describe(detail), adapters, [], intervals.Count(i => i.Complete));
        // Fails when adapter ids repeat ignoring case, when any adapter's hardware flag is
        // unknown, or when a hardware adapter's integrated flag is unknown.
        if (!inventory.Complete || adapters.Length == 0 || adapters.Select(a => a.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != adapters.Length ||
            adapters.Any(a => a.IsHardware is null || (a.IsHardware == true && a.IsIntegrated is null)))
            return Incomplete("GpuClassificationOrInventoryIncomplete");
        // Requires exactly three complete intervals and targets with distinct process ids.
        // ToDictionary on the next line relies on that distinctness.
        if (targets.Count == 0 || targets.Select(t => t.ProcessId).Distinct().Count() != targets.Count ||
            intervals.Count != 3 || intervals.Any(i => !i.Complete)) return Incomplete("GpuIntervalsIncomplete");
        var identities = targets.ToDictionary(t => t.ProcessId);
        var adapterById = adapters.ToDictionary(a => a.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var interval in intervals)
        {
            // The identity key leaves out the engine type, so two readings on the same process,
            // adapter, physical and engine index count as duplicates even if their types differ.
            if (interval.Engines.Select(e => (e.ProcessId, e.AdapterId.ToLowerInvariant(), e.PhysicalIndex, e.EngineIndex)).Distinct().Count() != interval.Engines.Count)
                return Incomplete("GpuDuplicateEngineIdentity");
            // Every reading must belong to a target, sit on physical index 0 and name a known
            // hardware adapter. A single reading on a software adapter sends the whole analysis to
            // Incomplete.
            foreach (var reading in interval.Engines)
                if (!identities.ContainsKey(reading.ProcessId) || reading.PhysicalIndex != 0 ||
                    !adapterById.TryGetValue(reading.AdapterId, out var adapter) ||
                    adapter.IsHardware != true || !double.IsFinite(reading.UsagePercent) ||
                    reading.UsagePercent is < 0 or > 100)
                    return Incomplete("GpuEngineIdentityOrTypeUnknown");
        }
        var readings = intervals.SelectMany(i => i.Engines).ToArray();
        GameGpuActivity Summary(IGrouping<(uint pid, string adapter, string kind), GameGpuEngineReading> g) =>
            new(g.Key.pid, identities[g.Key.pid].CreationTimeUtcTicks, g.Key.adapter, g.Key.kind,
                g.Max(e => e.UsagePercent));
        // Groups across all three intervals and keeps each group's peak. Unverified types keep
        // their raw name behind a prefix, so distinct unknown engines stay as separate rows.
        var activity = readings
            .GroupBy(e => (e.ProcessId, AdapterId: e.AdapterId.ToLowerInvariant(),
                Type: Kind(e.EngineType) == "Unknown" ? "未核实类型：" + e.EngineType : Kind(e.EngineType)))
            .Select(Summary).OrderBy(a => a.ProcessId).ThenBy(a => a.AdapterId, StringComparer.Ordinal)
            .ThenBy(a => a.EngineType).ToArray();
        GameGpuEvidence Result(string status, string detail) => new(status, GameGpuEvidenceText.Describe(detail) +
            " 本次只观察了 3 个约 1 秒区间；占用率为该类引擎的观测峰值，不代表最终画面渲染归属或整场游戏情况。",
            adapters, activity, 3);
        // Since every reading already had to be on a hardware adapter, this is empty only when the
        // inventory holds software adapters alone.
        var hardware = adapters.Where(a => a.IsHardware == true).ToArray();
        if (hardware.Length == 0) return Incomplete("GpuHardwareUnavailable");
        // A positive unknown engine blocks every stronger verdict, but the known activity rows are
        // still returned.
        if (readings.Any(e => Kind(e.EngineType) == "Unknown" && e.UsagePercent > 0))
            return Result("Unknown", "GpuUnknownPositiveEngine");
        var discrete = hardware.Where(a => a.IsIntegrated == false).ToArray();
        // "Sustained" means a positive 3D reading for that process on that adapter in each of the
        // three intervals, not merely in one of them.
        bool Has(uint pid, string adapter) => intervals.All(i => i.Engines.Any(e => e.ProcessId == pid && e.AdapterId.Equals(adapter, StringComparison.OrdinalIgnoreCase) &&
            Kind(e.EngineType) == "3D" && e.UsagePercent > 0));
        // Collects the adapters with any positive 3D or Compute reading from any target in any
        // interval.
        var active = readings.Where(e => e.UsagePercent > 0 && Kind(e.EngineType) is "3D" or "Compute")
            .Select(e => e.AdapterId.ToLowerInvariant()).Distinct().ToArray();
        // Checked before DiscreteObserved, so activity on two adapters is reported as Mixed even
        // when discrete 3D was sustained.
        if (active.Length > 1) return Result("Mixed", "MultipleAdaptersHaveSelectedProcess3DOrComputeActivity");
        if (discrete.Any(d => targets.Any(t => Has(t.ProcessId, d.Id))))
            return Result("DiscreteObserved", "SustainedDiscrete3DObservedForAtLeastOneSelectedProcess;NotExclusiveForAllTargets");
        // Each target needs at least one reading in every interval. A missing target is never
        // treated as zero usage.
        if (intervals.Any(i => targets.Any(t => !i.Engines.Any(e => e.ProcessId == t.ProcessId))))
            return Result("Unknown", "GpuTargetActivityCoverageIncomplete");
        if (discrete.Length == 0) return Result("NoDiscreteAvailable", "NoDiscreteGpuInCurrentCompleteGraphicsInventory");
        // An empty active set also lands here. Otherwise, exactly one integrated adapter must
        // carry sustained 3D for every target.
        if (active.Length != 1 || adapterById[active[0]].IsIntegrated != true ||
            targets.Any(t => !Has(t.ProcessId, active[0])))
            return Result("Unknown", "NotEverySelectedTargetHasSustainedIntegrated3DActivity");
        // By this point the only active adapter is integrated, so any positive Compute reading is
        // integrated compute. That still blocks the integrated-only verdict.
        if (readings.Any(e => Kind(e.EngineType) == "Compute" && e.UsagePercent > 0))
            return Result("Unknown", "ComputeActivityPreventsIntegratedOnlyConclusion");
        // Demands explicit zero readings for every interval, target, discrete adapter and kind.
        // For example, 3 intervals, 2 targets and 1 discrete adapter give 12 combinations, and
        // each must have at least one reading, all of them exactly 0.
        foreach (var interval in intervals)
            foreach (var target in targets)
                foreach (var adapter in discrete)
                    foreach (var kind in new[] { "3D", "Compute" })
                    {
                        var matching = interval.Engines.Where(e => e.ProcessId == target.ProcessId &&
                            e.AdapterId.Equals(adapter.Id, StringComparison.OrdinalIgnoreCase) && Kind(e.EngineType) == kind).ToArray();
                        if (matching.Length == 0 || matching.Any(e => e.UsagePercent != 0)) return Result("Unknown", "DiscreteZeroCoverageNotEstablished");
                    }
        return Result("IntegratedOnly", "OnlyIntegrated3DObservedForEveryTargetInSampleWindow;ExplicitDiscrete3DAndComputeZeros");
    }
}

static class GameGpuEvidenceText
{
    /// <summary>
    /// Codes without a case, including misspelled ones, fall back to the generic message at the
    /// end.
    /// </summary>
    internal static string Describe(string reason) => reason switch
    {
        "GpuProbeCancelled" => "检测已取消，无法判断本次游戏的 GPU 使用情况。",
        "GpuTargetsInvalidOrAmbiguous" => "没有可确认身份的游戏进程，或进程身份存在冲突，无法判断。",
        "GpuProbeDeadlineExceeded" => "检测未能在 6 秒观察预算内完成，无法形成可靠结论。",
        "GpuIdentityOrInventoryChanged" => "检测期间游戏进程退出、身份或会话发生变化，或 GPU 设备列表发生变化，无法判断。",
        "GpuCounterWarmupUnavailable" => "无法初始化目标游戏进程的 GPU 计数器，无法判断。",
        "GpuClassificationOrInventoryIncomplete" => "GPU 枚举或集显、独显分类证据不完整，无法可靠区分使用情况。",
        "GpuIntervalsIncomplete" => "没有取得 3 个完整有效的采样区间，无法判断。",
        "GpuTargetActivityCoverageIncomplete" => "部分所选游戏进程缺少有效 GPU 计数器；缺少记录不能当作零占用。",
        "GpuDuplicateEngineIdentity" => "GPU 引擎记录的身份存在重复或冲突，无法可靠归属。",
        "GpuEngineIdentityOrTypeUnknown" => "存在无法确认所属进程、显卡或引擎类型的 GPU 记录，无法判断。",
        "GpuUnknownPositiveEngine" => "存在有活动但类型尚未核实的 GPU 引擎，不能形成完整结论；已保留能够确认的 3D 等活动记录。",
        "GpuHardwareUnavailable" => "未取得可确认的硬件 GPU 清单，无法判断。",
        "NoDiscreteGpuInCurrentCompleteGraphicsInventory" => "当前完整的图形硬件清单中未发现独立显卡；这不表示游戏的最终渲染设备已确认。",
        "MultipleAdaptersHaveSelectedProcess3DOrComputeActivity" => "本次在多块 GPU 上观察到所选进程的 3D 或计算活动，不能归结为只使用一块 GPU。",
        "SustainedDiscrete3DObservedForAtLeastOneSelectedProcess;NotExclusiveForAllTargets" => "至少一个所选游戏进程在独显上持续出现 3D 活动；这不能证明所有游戏进程只使用独显。",
        "NotEverySelectedTargetHasSustainedIntegrated3DActivity" => "并非每个所选游戏进程都取得了持续的集显 3D 活动证据，无法作出仅使用集显的判断。",
        "ComputeActivityPreventsIntegratedOnlyConclusion" => "已观察到集显 3D 和计算活动；现有证据不足以断言游戏只使用集显。",
        "DiscreteZeroCoverageNotEstablished" => "已观察到集显 3D，未取得独显完整排除证据，不能断言游戏没有使用独显。",
        "OnlyIntegrated3DObservedForEveryTargetInSampleWindow;ExplicitDiscrete3DAndComputeZeros" => "在本次短时间观察窗口内，每个所选游戏进程都持续出现集显 3D 活动，已知独显的相关 3D 和计算计数器均为明确零值。",
        "GpuLinkedOrVirtualAdapter" => "检测到关联的多 GPU、虚拟显卡或无法确认物理 GPU 数量的设备，无法可靠作出集显、独显判断。",
        "GpuCounterReadUnavailable" => "目标游戏进程的 GPU 计数器读取失败或数据不完整；缺失数据不会当作零。",
        _ => "当前系统接口、访问权限或 GPU 驱动未提供完整的可验证证据，暂时无法判断。"
    };
}

internal sealed class GameGpuNativeFactory(GpuCounterFeed? feed = null) : IGameGpuNativeFactory
{
    /// <summary>
    /// Targets, session id and the optional feed are passed straight to the native query. Any other
    /// operating system throws PlatformNotSupportedException.
    /// </summary>
    public IGameGpuNativeQuery Open(IReadOnlyList<ProcessInstanceIdentity> targets, int windowsSessionId) =>
        OperatingSystem.IsWindows() ? new GameGpuNativeQuery(targets, windowsSessionId, feed) : throw new PlatformNotSupportedException();
}
