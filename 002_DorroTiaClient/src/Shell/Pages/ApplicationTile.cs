using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using DorroTia.Client.Visual;

namespace DorroTia.Client.Shell.Pages;

/// <summary>
/// The library's icon tile (系统程序 → 应用程序): the game's 48-px application
/// icon, its name below, an optional detail line and a one-line status line; a
/// marked tile carries the signal-color frame. <paramref name="statusLook"/> tints
/// the status line: <c>a</c> accent, <c>s</c> bold.
/// </summary>
public sealed class ApplicationTile : Button
{
    /// <summary>
    /// Any statusLook other than 'a' or 's' gives a muted, normal-weight status line.
    /// </summary>
    public ApplicationTile(string gameId, string name, string detail,
        string status, char statusLook, bool marked)
    {
        Style = (Style)Application.Current.FindResource("B.Tile");
        Width = 120;
        Margin = new Thickness(0, 0, 16, 18);
        // The tooltip lists only the non-empty parts, one per line.
        ToolTip = string.Join("\n", new[] { name, detail, status }
            .Where(value => !string.IsNullOrEmpty(value)));
        var stack = new StackPanel { Margin = new Thickness(8, 10, 8, 8) };
        stack.Children.Add(new ApplicationIcon
        {
            GameId = gameId, Width = 48, Height = 48,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        // The fixed 36-px height keeps tiles in a row the same height whatever the name length.
        // Text beyond it is trimmed with an ellipsis.
        stack.Children.Add(new TextBlock
        {
            Text = name, FontFamily = Visual.Type.Text, FontSize = 12, Foreground = Palette.Ink,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis, Height = 36,
            Margin = new Thickness(0, 8, 0, 0),
        });
        // An empty detail or status adds no line at all, so tiles with different content can
        // differ in height.
        if (!string.IsNullOrEmpty(detail))
        {
            stack.Children.Add(new TextBlock
            {
                Text = detail, FontFamily = Visual.Type.Text, FontSize = 10.5,
                Foreground = Palette.InkFaint, TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, Height = 16,
            });
        }
        if (!string.IsNullOrEmpty(status))
        {
            stack.Children.Add(new TextBlock
            {
                Text = status, FontFamily = Visual.Type.Text, FontSize = 10.5,
                Foreground = statusLook == 'a' ? Palette.Accent :
                    statusLook == 's' ? Palette.InkSoft : Palette.InkFaint,
                FontWeight = statusLook == 's' ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = TextAlignment.Center, Height = 16,
            });
        }
        // The tile named as a whole: name, detail, and status line together.
        SetValue(AutomationProperties.NameProperty, string.Join(" ",
            new[] { name, detail, status }.Where(value => !string.IsNullOrEmpty(value))));
        // An unmarked tile still has a transparent 1-px border, so marked and unmarked tiles are
        // the same size.
        Content = new Border
        {
            Child = stack,
            BorderThickness = new Thickness(1),
            BorderBrush = marked ? Palette.Signal : Brushes.Transparent,
        };
    }
}
