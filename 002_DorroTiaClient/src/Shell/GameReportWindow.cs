/*
 * Builds a window that shows one saved game monitoring report, labelled with the name of its
 * recognition source. Any attempt to close the window is first cancelled, and a confirmation
 * overlay is shown instead. Only the overlay's close button sets the flag that lets the window
 * actually close. The monitoring view's data is released once the window has closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorroTia.Client.Contracts;
using DorroTia.Client.Core;
using DorroTia.Client.Shell.Pages;
using DorroTia.Client.Visual;
using Type = DorroTia.Client.Visual.Type;

namespace DorroTia.Client.Shell;

public sealed class GameReportWindow : Window
{
    public GameReportWindow(ShellController controller, GameMonitoringReport report)
    {
        Title = "星渡 · 性能报告";
        Width = 1180; Height = 760; MinWidth = 960; MinHeight = 580;
        Background = Palette.Paper; Foreground = Palette.Ink; FontFamily = Type.Text;
        // The window does not take focus when shown, so it opens without pulling activation away
        // from the current window.
        ShowActivated = false; Topmost = false; ShowInTaskbar = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen; UseLayoutRounding = true; SnapsToDevicePixels = true;
        var root = new StackPanel { Margin = new Thickness(28) };
        root.Children.Add(Ui.Text("性能报告", "T.Title", size: 28));
        // The source label is the matching recording selection's label if one exists, otherwise
        // the matching recognition product's display name, otherwise a fixed fallback text.
        var source = controller.RecordingSelections.FirstOrDefault(x => x.Query.RecognitionId == report.Performance.RecognitionId)?.Label
            ?? controller.RecognitionProducts.FirstOrDefault(x => x.RecognitionId == report.Performance.RecognitionId)?.DisplayName ?? "已保存的报告";
        root.Children.Add(Ui.Text(source, "T.Small", wrap: true));
        var view = new GameMonitoringView { Margin = new Thickness(0, 18, 0, 0), TimelineReader = controller.ReadGameMonitoringTimelineAsync };
        root.Children.Add(view);
        // A saved report is displayed with monitoring status Off, using the GPU id from the user's
        // preferences.
        view.Update(GameMonitoringStatus.Off, report, controller.Preferences.MonitoringGpuId);
        // Closed fires only after a close is not cancelled, so the data is released after
        // confirmation, not on the first attempt.
        Closed += (_, _) => view.ReleaseData();
        var dismiss = new Button { Content = "关闭报告", Style = (Style)Application.Current.FindResource("B.Ghost"), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        dismiss.Click += (_, _) => Close();
        root.Children.Add(dismiss);
        // The overlay is added to the same grid cell after the scroll viewer, so it draws on top
        // of the report.
        var canvas = new Grid();
        canvas.Children.Add(new ScrollViewer { Content = root, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        var confirmation = new Border { Background = Palette.Panel, BorderBrush = Palette.LineStrong, BorderThickness = new(1), Padding = new(30), Visibility = Visibility.Collapsed };
        var confirmationBody = new StackPanel { MaxWidth = 450, VerticalAlignment = VerticalAlignment.Center };
        confirmationBody.Children.Add(Ui.Text("关闭本次性能报告？", "T.Title", size: 24));
        confirmationBody.Children.Add(Ui.Text("报告已保存在历史报告中，可随时查看。", "T.Body", margin: new(0, 12, 0, 18)));
        confirmationBody.Children.Add(new ReportPopupPreference(controller, "不再弹出性能报告"));
        var actions = new WrapPanel { Margin = new(0, 22, 0, 0) };
        bool confirmed = false;
        var cancel = new Button { Content = "继续查看", Style = (Style)Application.Current.FindResource("B.Ghost"), Margin = new(0, 0, 12, 0) };
        var close = new Button { Content = "关闭报告", Style = (Style)Application.Current.FindResource("B.Primary") };
        // The flag stays false, so the next close attempt asks again.
        cancel.Click += (_, _) => { confirmation.Visibility = Visibility.Collapsed; dismiss.Focus(); };
        close.Click += (_, _) => { confirmed = true; Close(); };
        actions.Children.Add(cancel); actions.Children.Add(close); confirmationBody.Children.Add(actions);
        // Tab cycles within the overlay, keeping keyboard focus on its controls.
        KeyboardNavigation.SetTabNavigation(confirmation, KeyboardNavigationMode.Cycle); confirmation.Child = confirmationBody; canvas.Children.Add(confirmation);
        Content = canvas;
        // This catches every close path, including the title bar button and the dismiss button.
        Closing += (_, e) => { if (!confirmed) { e.Cancel = true; confirmation.Visibility = Visibility.Visible; cancel.Focus(); } };
    }
}
