using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using DorroTia.Client.Shell.Pages;
using DorroTia.Client.Visual;

namespace DorroTia.Client.Shell;

/// <summary>
/// The "verifying identity" veil shown while a sign-in is in flight; it takes the pointer so
/// nothing underneath is pressed meanwhile. A scan line runs while it is up.
/// </summary>
public sealed class VerifyOverlay : Grid
{
    private readonly TranslateTransform scan = new(-60, 0);
    private bool shown;

    public VerifyOverlay()
    {
        Background = Palette.Veil;
        Visibility = Visibility.Collapsed;
        WindowChrome.SetIsHitTestVisibleInChrome(this, true);
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(Ui.Micro("VERIFYING", Palette.InkSoft).With(label => label.HorizontalAlignment = HorizontalAlignment.Center));
        panel.Children.Add(Ui.Text("正在验证身份", "T.Heading", size: 18, margin: new Thickness(0, 8, 0, 12))
            .With(text => text.HorizontalAlignment = HorizontalAlignment.Center));
        panel.Children.Add(new Border
        {
            Width = 156, Height = 2, ClipToBounds = true, Background = Palette.Line,
            Child = new Border { Width = 60, HorizontalAlignment = HorizontalAlignment.Left, Background = Palette.Signal, RenderTransform = scan },
        });
        Children.Add(panel);
    }

    /// <summary>
    /// Shows or hides the veil, fading unless instant. holdCheck stops the scan and takes the veil
    /// down at once, so a denial that follows plays on a clear window.
    /// </summary>
    public void Set(bool visible, bool instant, bool holdCheck = false)
    {
        if (holdCheck) scan.BeginAnimation(TranslateTransform.XProperty, null);
        if (visible == shown && !holdCheck) return;
        shown = visible;
        if (visible)
        {
            Visibility = Visibility.Visible;
            if (!instant)
                scan.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(-60, 156, TimeSpan.FromMilliseconds(1100)) { RepeatBehavior = RepeatBehavior.Forever });
            if (instant) { BeginAnimation(OpacityProperty, null); Opacity = 1; }
            else Ui.Fade(this, 0, 1, 160);
            return;
        }
        if (instant || holdCheck)
        {
            BeginAnimation(OpacityProperty, null);
            Visibility = Visibility.Collapsed;
            scan.BeginAnimation(TranslateTransform.XProperty, null);
            return;
        }
        // A later show before the fade ends keeps the veil up.
        Ui.Fade(this, Opacity, 0, 180, () =>
        {
            if (shown) return;
            Visibility = Visibility.Collapsed;
            scan.BeginAnimation(TranslateTransform.XProperty, null);
        });
    }
}
