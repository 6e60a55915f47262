/*
 * Shows a full-window notice after a login or redeem denial, and plays a timed bar pattern over a
 * canvas. DenialOverlay fills its title, detail and attempt line from a Denial in Begin and starts
 * a countdown. A timer tick, pointer press or key press all route into End, which hides the
 * overlay and runs the stored callback once. Glitch.Play draws bars sized to a source element onto
 * a given layer, then after the delay hides and empties that layer and calls its continuation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;
using DorroTia.Client.Core;
using DorroTia.Client.Visual;
using Type = DorroTia.Client.Visual.Type;

namespace DorroTia.Client.Shell;

// 被拒反馈覆盖层与屏幕干扰演出。

// 登录或兑换被拒后的覆盖层。覆盖整个窗口并吃掉一切指针与按键，
// 计时结束或任意输入即收起并回调。
public sealed class DenialOverlay : Grid {
    readonly TextBlock title;
    readonly TextBlock detail;
    readonly MicroLabel attempt;
    readonly System.Windows.Threading.DispatcherTimer timer = new();
    Action? finished;

    public DenialOverlay() {
        // A transparent brush, unlike a null background, makes the whole grid hit-testable, so a
        // click anywhere reaches the preview handler.
        Background = Brushes.Transparent;
        // Clicks over the caption area defined by WindowChrome reach the overlay instead of
        // dragging the window.
        WindowChrome.SetIsHitTestVisibleInChrome(this, true);
        // Needed so the deferred Focus call in Begin can route key presses to PreviewKeyDown.
        Focusable = true;
        var panel = new Border {
            Width = 400,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(242, 12, 13, 14)),
            BorderBrush = Palette.Accent,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(26, 22, 26, 22),
        };
        var stack = new StackPanel();
        var info = new StackPanel { Orientation = Orientation.Horizontal };
        info.Children.Add(new Icon {
            Kind = "warn", Width = 20, Height = 20, Brush = Palette.Accent,
            VerticalAlignment = VerticalAlignment.Center,
        });
        attempt = new MicroLabel {
            Style = (Style)Application.Current.FindResource("T.Micro"),
            Foreground = Palette.Accent,
            Margin = new Thickness(10, 1, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        info.Children.Add(attempt);
        stack.Children.Add(info);
        var titleBorder = new Border {
            BorderBrush = Palette.Accent,
            BorderThickness = new Thickness(2),
            Margin = new Thickness(0, 14, 0, 0),
            Padding = new Thickness(14, 8, 14, 9),
        };
        title = new TextBlock {
            FontFamily = Type.Display, FontSize = 26, FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Accent, TextWrapping = TextWrapping.Wrap,
        };
        titleBorder.Child = title;
        stack.Children.Add(titleBorder);
        detail = new TextBlock {
            FontFamily = Type.Text, FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(243, 239, 229)),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0), LineHeight = 20,
        };
        stack.Children.Add(detail);
        stack.Children.Add(new TextBlock {
            Text = "按任意键或点击继续", FontFamily = Type.Text, FontSize = 11.5,
            Foreground = new SolidColorBrush(Color.FromRgb(142, 138, 128)),
            Margin = new Thickness(0, 14, 0, 0),
        });
        panel.Child = stack;
        Children.Add(panel);
        timer.Tick += (_, _) => End();
        // Marking the press handled keeps it from also reaching the controls beneath the overlay.
        PreviewMouseDown += (_, e) => { End(); e.Handled = true; };
        PreviewKeyDown += (_, e) => { End(); e.Handled = true; };
    }

    public bool Running => Visibility == Visibility.Visible;

    // 显示「第 N 次」行不说「次数过多」；兑换被拒用另一套词。
    public void Begin(Denial denial, Action whenFinished) {
        finished = whenFinished;
        title.Text = denial.Title;
        detail.Text = denial.Detail;
        attempt.Label = denial.Kind == "redeem"
            ? $"兑换未通过 · 第 {denial.ConsecutiveCount} 次"
            : $"登录未通过 · 第 {denial.ConsecutiveCount} 次";
        Visibility = Visibility.Visible;
        // Repeat denials close faster: a ConsecutiveCount of 1 (or 0) gives 1500 ms, and 2 or more
        // gives 800 ms.
        timer.Interval = TimeSpan.FromMilliseconds(denial.ConsecutiveCount > 1 ? 800 : 1500);
        // Stopping first restarts the countdown from zero if Begin is called while the overlay is
        // already showing.
        timer.Stop();
        timer.Start();
        // Focus is queued at Input priority so it runs after the visibility change takes effect,
        // because a collapsed element cannot take focus.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
            new Action(() => Focus()));
    }

    void End() {
        // Input arriving after the overlay has already closed is ignored, so the callback is not
        // run twice.
        if (!Running) return;
        timer.Stop();
        Visibility = Visibility.Collapsed;
        var f = finished;
        // The field is cleared before invoking, so a callback that calls Begin again keeps its new
        // callback.
        finished = null;
        f?.Invoke();
    }
}

// 雪花像素底：半透明灰底上铺深灰、亮白与烧录橙色的短横条，
// 自上而下覆盖源元素高度，到时清空并回调。
public static class Glitch {
    public static void Play(Canvas layer, FrameworkElement source, int milliseconds, Action after) {
        var w = source.ActualWidth;
        var h = source.ActualHeight;
        // For sources smaller than 8 px in either dimension, nothing is drawn and the continuation
        // runs immediately.
        if (w < 8 || h < 8) {
            after();
            return;
        }
        layer.Children.Clear();
        layer.Background = new SolidColorBrush(Color.FromArgb(82, 74, 74, 72));
        // The fixed seed makes every play produce the same pattern for the same size.
        var r = new Random(11);
        Color[] palette = [
            Color.FromArgb(184, 19, 20, 22),
            Color.FromArgb(112, 19, 20, 22),
            Color.FromArgb(200, 233, 231, 225),
            Color.FromArgb(208, 242, 107, 29),
        ];
        var y = r.NextDouble() * 40;
        while (y < h - 4) {
            // Bar heights are usually 3–15 px, and one time in four they are 3–49 px.
            var rowH = 3 + r.NextDouble() * (r.NextDouble() < 0.25 ? 46 : 12);
            var rowW = w * (0.25 + r.NextDouble() * 0.75);
            var bar = new Rectangle {
                Width = rowW,
                Height = Math.Min(rowH, h - y),
                Fill = new SolidColorBrush(palette[r.Next(palette.Length)]),
            };
            // About half the bars start near the left edge and the rest end near the right edge,
            // each shifted by up to ±40 px, so bars may overhang the layer.
            Canvas.SetLeft(bar, r.NextDouble() < 0.5 ? (r.NextDouble() - 0.5) * 80 : w - rowW + (r.NextDouble() - 0.5) * 80);
            Canvas.SetTop(bar, y);
            layer.Children.Add(bar);
            // Each gap adds 14–84 px to the bar height, which keeps the bands sparse.
            y += rowH + 14 + r.NextDouble() * 70;
        }
        layer.Visibility = Visibility.Visible;
        var timer = new System.Windows.Threading.DispatcherTimer {
            Interval = TimeSpan.FromMilliseconds(milliseconds),
        };
        timer.Tick += (_, _) => {
            // Stopping on the first tick makes the timer one-shot.
            timer.Stop();
            layer.Visibility = Visibility.Collapsed;
            layer.Children.Clear();
            layer.Background = null;
            after();
        };
        timer.Start();
    }
}
