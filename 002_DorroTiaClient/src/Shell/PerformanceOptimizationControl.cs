using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using DorroTia.Client.Core;
using DorroTia.Client.Shell.Pages;
using DorroTia.Client.Visual;

namespace DorroTia.Client.Shell;

/// <summary>
/// The per-game 性能优化 switch and its state. For a performance-only title it is the main action:
/// the switch adds the game, with its installation roots, to automatic optimization or removes it. For an accelerated title it
/// is the companion choice to optimize the game while it is accelerated.
/// </summary>
public sealed class PerformanceOptimizationControl : UserControl
{
    private readonly CheckBox toggle;
    private readonly TextBlock title, status;
    private readonly StackPanel labels;
    private IShellHost? host;
    private string? scope;
    private bool performanceOnly;
    /// <summary>True while Refresh sets the switch, so only the user's clicks act.</summary>
    private bool applying;

    public PerformanceOptimizationControl()
    {
        toggle = new CheckBox { Style = (Style)Application.Current.FindResource("C.Switch"), VerticalAlignment = VerticalAlignment.Center };
        title = Ui.Text("性能优化", "T.Strong", size: 13, wrap: false);
        status = Ui.Text("", "T.Small", Palette.InkSoft, 11.5, new Thickness(0, 2, 0, 0), wrap: true);
        labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        labels.Children.Add(title);
        labels.Children.Add(status);
        var row = new DockPanel { LastChildFill = true };
        row.Children.Add(toggle.Docked(Dock.Right));
        row.Children.Add(labels);
        Content = row;
        Visibility = Visibility.Collapsed;
        toggle.Checked += async (_, _) => await ChangeAsync(true);
        toggle.Unchecked += async (_, _) => await ChangeAsync(false);
    }

    /// <summary>The bar's compact form: the title beside the switch, the state in the tooltip.</summary>
    public void UseSessionBarLayout()
    {
        status.Visibility = Visibility.Collapsed;
        labels.Margin = new Thickness(0, 0, 8, 0);
    }

    public void Refresh(IShellHost host, string? candidateId, bool performanceOnly)
    {
        this.host = host;
        scope = candidateId;
        this.performanceOnly = performanceOnly;
        var controller = host.Controller;
        // Only a catalog or library title can be optimized.
        if (candidateId is null || controller.OptimizationRecognitionId(candidateId) is null)
        {
            Visibility = Visibility.Collapsed;
            return;
        }
        Visibility = Visibility.Visible;
        var active = controller.IsPerformanceOptimizationEnabled(candidateId);
        applying = true;
        toggle.IsChecked = performanceOnly ? active : controller.OptimizeWithAcceleration(candidateId);
        applying = false;
        toggle.IsEnabled = !controller.OptimizationBusy && !controller.ShuttingDown;
        title.Text = performanceOnly ? "性能优化" : "加速时性能优化";
        status.Text = controller.OptimizationMessage is { Length: > 0 } message ? message
            : controller.OptimizationBusy ? "正在应用…"
            : active ? "已开启，游戏运行时调整 CPU 调度，结束后恢复。"
            : performanceOnly ? "这款游戏不需要网络加速，可以只做性能优化。"
            : toggle.IsChecked == true ? "开始加速后随游戏开启。" : "加速时不做性能优化。";
        ToolTip = status.Text;
        AutomationProperties.SetName(toggle, title.Text);
    }

    private async Task ChangeAsync(bool enabled)
    {
        if (applying || host is null || scope is null) return;
        var controller = host.Controller;
        if (!performanceOnly)
        {
            controller.SetOptimizeWithAcceleration(scope, enabled);
            return;
        }
        if (controller.OptimizationRecognitionId(scope) is not { } id) return;
        if (enabled) await controller.SetGameOptimizationAsync(id, true);
        else await controller.RemoveOptimizationSelectionAsync(id);
        Refresh(host, scope, performanceOnly);
    }
}
