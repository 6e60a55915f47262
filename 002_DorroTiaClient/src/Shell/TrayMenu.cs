using System.Windows;
using DorroTia.Client.Core;
using Drawing = System.Drawing;
using Wf = System.Windows.Forms;

namespace DorroTia.Client.Shell;

/// <summary>
/// The notification-area icon: its tooltip and menu show the tray state (acceleration and
/// optimization, each with its tone); double-click or 打开星渡 restores the window, 退出 runs the
/// window's exit path. The icon is the program's own.
/// </summary>
public sealed class TrayMenu : IDisposable
{
    private readonly Func<TrayState> state;
    private readonly Wf.NotifyIcon icon;
    private readonly Wf.ContextMenuStrip menu = new();
    private readonly Wf.ToolStripMenuItem acceleration = new() { Enabled = false };
    private readonly Wf.ToolStripMenuItem optimization = new() { Enabled = false };

    public TrayMenu(Window owner, Func<TrayState> state, Action restore, Func<Task> exit)
    {
        this.state = state;
        var open = new Wf.ToolStripMenuItem("打开星渡");
        open.Click += (_, _) => restore();
        var quit = new Wf.ToolStripMenuItem("退出");
        quit.Click += async (_, _) => await exit();
        menu.Items.AddRange([open, new Wf.ToolStripSeparator(), acceleration, optimization, new Wf.ToolStripSeparator(), quit]);
        icon = new Wf.NotifyIcon
        {
            Icon = Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? Drawing.SystemIcons.Application,
            Text = owner.Title is { Length: > 0 } title ? title : "星渡",
            ContextMenuStrip = menu,
        };
        icon.DoubleClick += (_, _) => restore();
        Refresh();
        icon.Visible = true;
    }

    /// <summary>Reads the tray state again.</summary>
    public void Refresh()
    {
        var current = state();
        Show(acceleration, current.Acceleration, current.AccelerationTone);
        Show(optimization, current.Optimization, current.OptimizationTone);
        // The tooltip is limited to 127 characters.
        var tip = "星渡 · " + current.Acceleration;
        icon.Text = tip.Length > 127 ? tip[..127] : tip;
    }

    public void CloseMenu() => menu.Close();

    public void Dispose()
    {
        icon.Visible = false;
        icon.Dispose();
        menu.Dispose();
    }

    private static void Show(Wf.ToolStripMenuItem item, string text, NoticeTone tone)
    {
        item.Text = text;
        item.Visible = text.Length > 0;
        item.ForeColor = tone switch
        {
            NoticeTone.Success => Drawing.Color.ForestGreen,
            NoticeTone.Attention => Drawing.Color.DarkOrange,
            NoticeTone.Fault => Drawing.Color.Firebrick,
            _ => Drawing.SystemColors.GrayText,
        };
    }
}
