/*
 * Asks for confirmation before stopping a session that carries traffic. The confirm text differs
 * for ROUTE targets. The session is stopped only if it is still active once the dialog closes.
 */
using DorroTia.Client.Core;

namespace DorroTia.Client.Shell;

public static class StopPrompt
{
    // Stopping a session that carries traffic confirms first.
    public static async Task StopAsync(IShellHost host)
    {
        if (Messages.Carried(host.Controller.GetSession()) != Messages.Carriage.None
            && !await host.ConfirmAsync("停止加速？",
                    host.Controller.GetSession().Target?.GameMode == "ROUTE"
                        ? "访问相同目标的程序可能需要重新连接。" : "正在进行的对局可能会断线。",
                    "停止加速", "继续加速", caution: true))
            return;
        // The phase is checked again after the awaited dialog, because it may have left Active in
        // the meantime.
        if (host.Controller.GetSession().Phase != SessionPhase.Active) return;
        await host.Controller.StopAsync();
    }
}
