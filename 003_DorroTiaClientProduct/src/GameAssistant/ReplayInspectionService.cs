/*
 * Merges the results of three replay inspectors into one ReplayInspection, and forwards setting
 * reads and writes to them. InspectAsync awaits one inspector first, then runs the other two at
 * the same time, with a two-second limit on one of them. The live switch read and write go only to
 * the concretely typed inspector. Saved-configuration calls go to one of the other two by provider
 * name, as long as it implements IReplaySettings.
 */
namespace DorroTia.Client.Product.GameAssistant;

using System.Net.Http;

/// <summary>Coordinates bounded inspection of known local controls without installing or elevating providers.</summary>
public sealed class ReplayInspectionService : IReplayInspector, IReplaySettings, IReplaySavedConfigurationSettings
{
    private readonly NvidiaReplayInspector nvidia;
    private readonly IReplayInspector xbox;
    private readonly IReplayInspector amd;
    /// <summary>
    /// Builds the three inspectors with their own parameterless constructors.
    /// </summary>
    public ReplayInspectionService() : this(new NvidiaReplayInspector(), new XboxReplayInspector(), new AmdReplayInspector()) { }
    public ReplayInspectionService(IReplayEndpointDiscovery discovery, HttpClient http, IReplayInspector xbox, IReplayInspector amd)
        : this(new NvidiaReplayInspector(discovery, http), xbox, amd) { }
    public ReplayInspectionService(NvidiaReplayInspector nvidia, IReplayInspector xbox, IReplayInspector amd)
    {
        this.nvidia = nvidia ?? throw new ArgumentNullException(nameof(nvidia));
        this.xbox = xbox ?? throw new ArgumentNullException(nameof(xbox));
        this.amd = amd ?? throw new ArgumentNullException(nameof(amd));
    }
    public async Task<ReplayInspection> InspectAsync(CancellationToken token = default)
    {
        // This inspector runs alone and first, so if it throws, the other two never start.
        var xboxResult = await xbox.InspectAsync(token).ConfigureAwait(false);
        var nvidiaTask = nvidia.InspectAsync(token);
        var amdTask = InspectAmdAsync(token);
        // WhenAll throws if either task faults, and the caller's cancellation is checked again
        // after both finish.
        await Task.WhenAll(nvidiaTask, amdTask).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        var nvidiaResult = await nvidiaTask.ConfigureAwait(false);
        var amdResult = await amdTask.ConfigureAwait(false);
        // Providers keep a fixed order whatever finished first: the concretely typed inspector,
        // then the first awaited one, then the time-limited one.
        var providers = nvidiaResult.Providers.Concat(xboxResult.Providers).Concat(amdResult.Providers).ToArray();
        return new(providers);
    }
    /// <summary>Reads only the local official NVIDIA replay switch.</summary>
    public Task<AssistantValue> ReadSettingAsync(CancellationToken token = default) => nvidia.ReadSettingAsync(token);
    /// <summary>Writes only the NVIDIA replay switch after the live value matches the preview/token binding.</summary>
    public Task WriteSettingAsync(AssistantValue expected, AssistantValue next, CancellationToken token = default)
        => nvidia.WriteSettingAsync(expected, next, token);
    /// <summary>
    /// Only its own two-second timer becomes an "Unavailable" placeholder. For example, if the
    /// inspector honours the token and takes three seconds while the caller's token stays live, it
    /// is cancelled at two seconds and one stored-preference entry is returned. Cancellation by the
    /// caller still propagates.
    /// </summary>
    private async Task<ReplayInspection> InspectAmdAsync(CancellationToken token)
    {
        using var amdTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        amdTimeout.CancelAfter(TimeSpan.FromSeconds(2));
        try { return await amd.InspectAsync(amdTimeout.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return new([new("AMD", null, ReplayReadStatus.Unavailable,
                "AMD 配置检查超时；保留其他提供方的独立结果，未推断回放开关。", "https://www.amd.com/en/resources/support-articles/faqs/DH3-023.html") { EvidenceKind = ReplayConfigurationEvidenceKind.StoredPreference }]);
        }
    }
    public Task<AssistantValue> ReadSavedConfigurationAsync(string provider, CancellationToken token = default)
        => SavedSettings(provider).ReadSettingAsync(token);
    public Task DisableSavedConfigurationAsync(string provider, AssistantValue expected, CancellationToken token = default)
        => SavedSettings(provider).WriteSettingAsync(expected, new("false", "关闭"), token);
    /// <summary>
    /// Only two provider names map to adapters. Any other name, or an adapter that does not
    /// implement IReplaySettings, throws NotSupportedException.
    /// </summary>
    private IReplaySettings SavedSettings(string provider) => (provider switch { "Xbox" => xbox, "AMD" => amd, _ => null }) as IReplaySettings
        ?? throw new NotSupportedException("当前提供方没有保存关闭录制配置的适配器。");
}
