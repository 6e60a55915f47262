using System.Windows;
using System.Windows.Controls;
using DorroTia.Client.Core;
using DorroTia.Client.Visual;

namespace DorroTia.Client.Shell.Pages;

/// <summary>Small readability helpers for building page trees with element syntax.</summary>
public static class Fluent
{
    /// <summary>Configures an already constructed element and returns it.</summary>
    public static T With<T>(this T element, Action<T> configure)
    {
        // Runs the configuration before returning, so the element is fully set up by the time the
        // caller adds it.
        configure(element);
        return element;
    }

    /// <summary>Places a child in a grid cell and optional span.</summary>
    public static T In<T>(this T element, int column, int row = 0,
        int columnSpan = 1, int rowSpan = 1) where T : UIElement
    {
        Grid.SetColumn(element, column);
        Grid.SetRow(element, row);
        // A span of 1 is the default. Values of 1 or less leave the span untouched rather than
        // being written.
        if (columnSpan > 1)
        {
            Grid.SetColumnSpan(element, columnSpan);
        }
        if (rowSpan > 1)
        {
            Grid.SetRowSpan(element, rowSpan);
        }
        return element;
    }

    /// <summary>Sets the dock edge of a <see cref="DockPanel"/> child.</summary>
    public static T Docked<T>(this T element, Dock dock) where T : UIElement
    {
        DockPanel.SetDock(element, dock);
        return element;
    }
}

/// <summary>A shell band: plate fill over readable card content.</summary>
public sealed class GlassPanel : Border
{
    /// <summary>Creates the plate around one content element.</summary>
    public GlassPanel(UIElement content, bool opaque = false,
        Thickness? padding = null)
    {
        // Opaque plates use the panel fill; the rest use the translucent glass fill.
        Background = opaque ? Palette.Panel : Palette.Glass;
        BorderBrush = Palette.Line;
        BorderThickness = new Thickness(1);
        // Children of a Grid share one cell. The padded content goes in first and the corner
        // strokes draw over it.
        var layers = new Grid();
        layers.Children.Add(new Border
        {
            Padding = padding ?? new Thickness(22, 20, 22, 22),
            Child = content,
        });
        // A small L-shaped corner mark in the top right.
        layers.Children.Add(new Border
        {
            Width = 9,
            Height = 1,
            Background = Palette.LineStrong,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 9, 9, 0),
            IsHitTestVisible = false,
        });
        // The vertical stroke covers 13–14 px from the right edge and 5–14 px from the top. The
        // horizontal one covers 9–18 px from the right at 9–10 px from the top, so the two cross.
        layers.Children.Add(new Border
        {
            Width = 1,
            Height = 9,
            Background = Palette.LineStrong,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 5, 13, 0),
            IsHitTestVisible = false,
        });
        Child = layers;
    }
}

/// <summary>Label-value row with the same alignment used by every launcher panel.</summary>
public sealed class FactRow : Grid
{
    private readonly TextBlock value;

    /// <summary>Creates an unset row for a short field label.</summary>
    public FactRow(string label, bool onPlate = false)
    {
        // The fixed 78-px label column lines values up across every row that uses it.
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
        ColumnDefinitions.Add(new ColumnDefinition());
        Margin = new Thickness(0, 0, 0, 7);
        Children.Add(Ui.Text(label, "T.Small", onPlate ? Palette.OnPlateSoft : Palette.InkFaint, 11.5));
        // The value cell starts empty and shows nothing until Set is called.
        value = Ui.Text("", "T.Mono", onPlate ? Palette.OnPlate : Palette.Ink, 11.5).In(1);
        Children.Add(value);
    }

    /// <summary>Publishes the row's value and renders an empty value as a dash.</summary>
    public void Set(string text)
    {
        // An empty or null value shows a dash and has no tooltip. Any other value repeats in the
        // tooltip, so trimmed long text stays readable.
        value.Text = string.IsNullOrEmpty(text) ? "—" : text;
        value.ToolTip = string.IsNullOrEmpty(text) ? null : text;
    }
}
