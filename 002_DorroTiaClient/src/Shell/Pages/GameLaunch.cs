using System.Linq;
using DorroTia.Client.Core;

namespace DorroTia.Client.Shell.Pages;

/// <summary>
/// The shell's game-start decision: read the game's launch entries, choose one
/// and launch exactly that entry. A catalogued item passed as
/// <c>addToLibrary</c> is put into the library first.
/// </summary>
public static class GameLaunch
{
    public static async Task RunAsync(IShellHost host, string candidateId, string displayName,
        CatalogItem? addToLibrary, bool chooseAgain = false)
    {
        var controller = host.Controller;
        // The item enters the library before its launch entries are read, even if no entry turns
        // up.
        if (addToLibrary is not null)
        {
            controller.AddToLibrary(addToLibrary);
        }

        var (entries, complete) =
            await controller.ReadLaunchChoicesAsync(candidateId, chooseAgain);
        // Shutdown may have begun during the read; if so, no toast or picker is shown.
        if (controller.ShuttingDown)
        {
            return;
        }

        switch (entries.Count)
        {
            case 0:
                host.Toast(new MessageText(NoticeTone.Info,
                    complete ? "没有找到可用的启动入口" : "启动入口未能完整读取",
                    "请从游戏原有启动器启动。"));
                return;
            // A single entry from a partial read is not trusted as the only one and goes to the
            // picker.
            case 1 when complete:
                // Exactly one launch entry, found whole, is unambiguous — run it rather than ask.
                await controller.LaunchGameAsync(candidateId, entries[0]);
                return;
        }

        // More than one (or an entry list read partially): choose one explicitly.
        var options = entries.Select(p =>
            {
                // Each label is the last path segment plus the full path, e.g. "C:\G\x.exe" →
                // "x.exe · C:\G\x.exe".
                var segments = p.Replace('\\', '/').Split(
                    '/', StringSplitOptions.None);
                return (Name: segments.Last() + " · " + p, Path: p);
            })
            .ToArray();
        var picked = await host.ChooseAsync("选择《" + displayName + "》的启动入口",
            (complete ? "" : "只读到部分启动入口。")
            + "启动成功后保存所选入口；不影响其他版本的加速、优化和监测。",
            options.Select(o => o.Name).ToArray());
        // A cancelled or unmatched choice yields the default tuple with a null Path, so nothing
        // launches. With duplicate labels, the first one wins.
        var chosenPath = options.FirstOrDefault(o => o.Name == picked).Path;
        if (chosenPath is not null)
        {
            await controller.LaunchGameAsync(candidateId, chosenPath);
        }
    }
}
