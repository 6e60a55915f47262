/*
 * Enables or disables game optimization for one recognized game by making sure its installation
 * roots are known and then saving a selection built from its installed-product record.
 */
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Services;
using DorroTia.Client.Product.Recognition;

namespace DorroTia.Client.Core;

public sealed partial class ShellController : IUserSessionCredentialSource
{
    public async Task<bool> SetGameOptimizationAsync(string id, bool enable)
    {
        if(closing || closed || optimizationBusy) return false;
        id = CanonicalRecognitionId(id);
        var intent = OptimizationIntent(id, enable);
        // With no record or no roots, it observes this game's sessions, awaits Resume and reads
        // the record again.
        if(!installedProducts.TryGetValue(id, out var query) || query.InstallationRoots.Count == 0)
        {
            await ObserveGameSessionsAsync(id, null);
            await Resume;
            installedProducts.TryGetValue(id, out query);
        }
        // If the intent value changed during those awaits, the call returns false.
        if(intent != OptimizationIntent(id, enable)) return false;
        if(closing || closed || query is null || query.InstallationRoots.Count == 0)
        {
            optimizationMessage = "尚未发现该游戏的安装位置。可从游戏原有启动器启动后重试，或补充安装位置。";
            RaiseChanged();
            return false;
        }
        var displayName = RecognitionProducts.FirstOrDefault(p => p.RecognitionId == id)?.DisplayName ?? id;
        // The copied record drops Launch, SeenRevision and ObservationId, so only the installation
        // data goes into the saved selection.
        return await SaveOptimizationSelectionAsync(
            new OptimizationSelection(displayName, query with { Launch = null, SeenRevision = 0L, ObservationId = Guid.Empty }), enable);
    }
}
