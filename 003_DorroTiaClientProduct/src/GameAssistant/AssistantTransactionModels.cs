namespace DorroTia.Client.Product.GameAssistant;

/// <summary>
/// 表示能確認 Game mode 是否用 hardware-composed Multiplane Overlay 顯示的可驗證 GPU 狀態。
/// </summary>
/// <param name="Adapters">可寫入設定的 display GPU adapter。</param>
/// <param name="Outputs">Windows 回報的 active display output。</param>
/// <param name="Complete">所有 adapter/output 查詢不是只能讀 cache 或 partial query。</param>
public sealed record AssistantDesktopGpuState(
    IReadOnlyList<Contracts.GameGpuAdapter> Adapters,
    IReadOnlyList<GpuDisplayOutput> Outputs,
    bool Complete = true);

/// <summary>
/// 已經通過 platform 安全檢查的電源方案。
/// </summary>
/// <param name="Enabled">使用者 policy 是否啟用這項自動化。</param>
/// <param name="WindowsPerformance">Windows High Performance plan 是否可用。</param>
/// <param name="OemPerformance">OEM-provided Performance plan 是否可用。</param>
public sealed record AssistantPowerPolicy(bool Enabled, bool WindowsPerformance, bool OemPerformance);

/// <summary>
/// Windows active power plan 自動確認結果；不包含 ROG AI Mode 或廠商 GPU Mode。
/// </summary>
/// <param name="Completed">自動化流程是否依 policy 完整結束。</param>
/// <param name="Message">不洩漏本機路徑、GUID 或 raw registry value 的結果訊息。</param>
/// <param name="Actions">best-effort 動作的 shared fallback result。</param>
public sealed record AssistantAutomaticPowerResult(bool Completed, string Message, AssistantActionResult? Actions = null);

/// <summary>
/// 已確認執行或提示過的 reversible 設定動作原子紀錄。
/// </summary>
/// <param name="Id">journal 內的單一 setting 識別碼。</param>
/// <param name="ActionId">action view model 的穩定識別碼。</param>
/// <param name="Setting">原 setting descriptor，用來在 registry 移除後定位 resolver。</param>
/// <param name="Original">快照時讀到的 raw value。</param>
/// <param name="Written">已確認寫入或 manual guidance 當時要求的 raw value；任一 setting 有 required step 時為 null。</param>
/// <param name="State">Applied、Prepared、ManualRequired 或 Restored。</param>
public sealed record AssistantJournalEntry(
    string Id,
    string ActionId,
    AssistantSetting Setting,
    AssistantValue Original,
    AssistantValue? Written,
    string State)
{
    /// <summary>
    /// 需要 session rebind 的設定還原所需的使用者 SID 與本機 hive path。
    /// </summary>
    public AssistantSessionBinding? RestoreSession { get; init; }

    /// <summary>
    /// 由 Assistant policy 套用的 Windows power plan，復原時依 policy 處理而非手動 setting。
    /// </summary>
    public bool AutomaticPower { get; init; }
}

/// <summary>
/// Assistant action 與復原點 DPAPI journal 的 schema。
/// </summary>
/// <param name="Version">journal schema version；不支援的檔案會被 cancel restore 拒絕。</param>
/// <param name="Entries">已成功或已提示確認的 action 復原點。</param>
/// <param name="DismissedFindingIds">使用者明確略過的不恆定 finding，刷新後自動跳過。</param>
public sealed record AssistantJournal(
    int Version,
    IReadOnlyList<AssistantJournalEntry> Entries,
    IReadOnlyList<string> DismissedFindingIds);

/// <summary>
/// Assistant 要驗證並持久化 Windows display preference 的單一 output。
/// </summary>
/// <param name="DeviceName">目前 Windows device name；只存在目前 journal。</param>
/// <param name="Identity">下次啟動可重新定位的穩定 display identity。</param>
public sealed record AssistantDisplayTarget(string DeviceName, string Identity);
