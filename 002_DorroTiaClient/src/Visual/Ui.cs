using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DorroTia.Client.Core;

namespace DorroTia.Client.Visual;

/// <summary>
/// The inline builders every page uses: text in one of the application's T.* styles, micro
/// labels, rules, chips, messages and fades. The time formats are in Ui.Format.cs.
/// </summary>
public static partial class Ui
{
    /// <summary>
    /// A text block in the named T.* style. A null brush, size or wrap keeps what the style
    /// gives; muted softens the ink when no brush is given.
    /// </summary>
    public static TextBlock Text(string text, string style, Brush? brush = null, double? size = null,
        Thickness? margin = null, bool? wrap = null, bool muted = false)
    {
        var block = new TextBlock { Text = text, Style = (Style)Application.Current.FindResource(style) };
        if (brush is not null) block.Foreground = brush;
        else if (muted) block.Foreground = Palette.InkSoft;
        if (size is { } points) block.FontSize = points;
        if (margin is { } space) block.Margin = space;
        if (wrap is { } wrapping) block.TextWrapping = wrapping ? TextWrapping.Wrap : TextWrapping.NoWrap;
        return block;
    }

    /// <summary>A tracked uppercase label in the T.Micro style.</summary>
    public static MicroLabel Micro(string label, Brush? brush = null, Thickness? margin = null)
    {
        var micro = new MicroLabel { Style = (Style)Application.Current.FindResource("T.Micro"), Label = label };
        if (brush is not null) micro.Foreground = brush;
        if (margin is { } space) micro.Margin = space;
        return micro;
    }

    /// <summary>A one-pixel horizontal rule in the line colour.</summary>
    public static FrameworkElement Rule(Thickness? margin = null)
        => new Border { Height = 1, Background = Palette.Line, Margin = margin ?? new Thickness(0), SnapsToDevicePixels = true };

    /// <summary>
    /// A tone dot beside a title and its detail. Compact messages are the toasts, drawn smaller
    /// on the plate, so they take the on-plate inks.
    /// </summary>
    public static FrameworkElement Message(NoticeTone tone, string title, string detail, bool compact = false)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new Border
        {
            Width = 6, Height = 6, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, compact ? 5 : 6, 0, 0),
            Background = tone switch
            {
                NoticeTone.Success => Palette.Signal,
                NoticeTone.Attention or NoticeTone.Fault => Palette.Accent,
                _ => compact ? Palette.OnPlateSoft : Palette.InkSoft,
            },
        });
        var lines = new StackPanel();
        lines.Children.Add(Text(title, "T.Strong", compact ? Palette.OnPlate : null, compact ? 12.5 : null, wrap: true));
        if (!string.IsNullOrEmpty(detail))
            lines.Children.Add(Text(detail, "T.Small", compact ? Palette.OnPlateSoft : null, compact ? 11.5 : null,
                new Thickness(0, 3, 0, 0), wrap: true));
        Grid.SetColumn(lines, 1);
        grid.Children.Add(lines);
        return grid;
    }

    /// <summary>A small filled tag: ink plate by default. The text block is the border's child.</summary>
    public static Border Chip(string text, Brush? background = null, Brush? foreground = null)
        => new()
        {
            Background = background ?? Palette.Plate,
            Padding = new Thickness(7, 2, 7, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = text, FontFamily = Type.Text, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = foreground ?? Palette.OnPlate,
            },
        };

    /// <summary>Animates the opacity from one value to another, then calls done.</summary>
    public static void Fade(UIElement element, double from, double to, int milliseconds, Action? done = null)
    {
        var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(milliseconds));
        if (done is not null) animation.Completed += (_, _) => done();
        element.BeginAnimation(UIElement.OpacityProperty, animation);
    }
}
