/*
 * Turns controller state into SessionTarget values and display names. SessionBar tries Focused
 * first and falls back to Quick.
 */
using DorroTia.Client.Core;
using DorroTia.Client.Visual;

namespace DorroTia.Client.Shell;

public static class Targets
{
    // One human phrase for whatever the session currently carries.
    public static string Name(ShellController controller, SessionTarget target)
    {
        // Cases are checked in order: null gives empty text, an application group, a manual list
        // with its program count, and finally the presentation name.
        if (target == null) return "";
        if (target.IsApplicationGroup) return "我的应用";
        if (target.Mode == TargetMode.Manual) return $"手工列表（{target.Applications.Count} 个程序）";
        return controller.Presentation.DisplayName(target.CandidateId, target.GameId);
    }

    // Standing order: last played, else pinned.
    public static SessionTarget Quick(ShellController controller)
    {
        // The selected target is used unless it is an application group or an App kind, and its
        // GameMode is dropped.
        var selected = controller.SelectedTarget;
        if (selected != null && !selected.IsApplicationGroup
            && controller.Presentation.KindOf(selected.CandidateId, selected.GameId) != CatalogKind.App)
            return selected with { GameMode = null };
        // In the library fallback, App entries are excluded and the most recently started comes
        // first. Never-started entries rank as MinValue, so among them a pinned one comes first.
        var entry = controller.Library
            .Where(item => controller.Presentation.KindOf(item.ScopeId, item.GameId) != CatalogKind.App)
            .OrderByDescending(item => item.LastStartedAt ?? DateTimeOffset.MinValue)
            .ThenByDescending(item => item.Pinned)
            .FirstOrDefault();
        // An empty or all-App library gives null.
        return entry == null ? null : new SessionTarget(TargetMode.Signed, entry.ScopeId, entry.GameId, Array.Empty<string>());
    }

    // The currently focused catalog or library item.
    public static SessionTarget Focused(ShellController controller)
    {
        var id = controller.FocusedCandidateId;
        if (id == null) return null;
        // The catalog is checked before the library.
        var catalog = controller.FindCatalogItem(id);
        if (catalog != null) return Of(catalog);
        var entry = controller.FindLibrary(id);
        return entry == null ? null : Of(entry);
    }

    /// <summary>
    /// Both overloads build a Signed target with no applications. Library entries supply ScopeId as
    /// the candidate, and catalog items supply CandidateId.
    /// </summary>
    public static SessionTarget Of(LibraryEntry entry) => new(TargetMode.Signed, entry.ScopeId, entry.GameId, Array.Empty<string>());
    public static SessionTarget Of(CatalogItem item) => new(TargetMode.Signed, item.CandidateId, item.GameId, Array.Empty<string>());
}
