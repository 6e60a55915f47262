/*
 * Draws one named icon from a fixed table of path data on a 24-unit grid, scaled uniformly to fit
 * the element's smaller side. Each table entry is parsed and frozen once and flagged as filled or
 * stroked. OnRender looks up Kind, takes the ink from Brush or the inherited Foreground, and then
 * either fills the path or strokes it with a pen whose on-screen width follows the scale. Icons
 * default to 18 by 18 and are not hit-testable.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;

namespace DorroTia.Client.Visual;

/// <summary>
/// The product's icon set, drawn rather than chosen: hairline paths on a
/// 24-unit grid, one stroke weight, one ink.
/// </summary>
public sealed class Icon : FrameworkElement
{
    /// <summary>
    /// Unknown or empty kinds, including the default empty string, draw nothing.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(string), typeof(Icon),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty BrushProperty =
        DependencyProperty.Register(nameof(Brush), typeof(Brush), typeof(Icon),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Inheritable foreground, used when no Brush is set; the default black
    /// stands for the palette's ink.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(Icon),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Keys are matched ordinally, so the case must match exactly.
    /// </summary>
    public string Kind
    {
        get => (string)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    /// <summary>Null draws in the inherited Foreground.</summary>
    public Brush? Brush
    {
        get => (Brush?)GetValue(BrushProperty);
        set => SetValue(BrushProperty, value);
    }

    /// <summary>
    /// Tiny segments such as M15,11 H15.2 show up as dots because the stroking pen uses square
    /// caps.
    /// </summary>
    private static readonly Dictionary<string, (Geometry Path, bool Solid)> Shapes =
        new(System.StringComparer.Ordinal)
        {
            ["home"] = Line("M4,11 L12,4 L20,11 M6.5,9.5 V20 H17.5 V9.5"),
            ["game"] = Line("M3,7 H21 V17 H3 Z M7.5,10 V14 M5.5,12 H9.5 M15,11 H15.2 M18,13 H18.2"),
            ["performance"] = Line("M3,18 A10,10 0 1 1 21,18 H3 Z M12,6 V8 M5.6,9.2 L7,10.6 M18.4,9.2 L17,10.6 M12,16 L16,11 M11,16 A1,1 0 1 0 13,16 A1,1 0 1 0 11,16"),
            ["app"] = Line("M4,4 H10 V10 H4 Z M14,4 H20 V10 H14 Z M4,14 H10 V20 H4 Z M14,14 H20 V20 H14 Z"),
            ["user"] = Line("M8,8 A4,4 0 1 0 16,8 A4,4 0 1 0 8,8 Z M4,20 V18.5 C4,15.5 7.5,14 12,14 C16.5,14 20,15.5 20,18.5 V20"),
            ["bell"] = Line("M6,17 V11 A6,6 0 0 1 18,11 V17 M4,17 H20 M10,20 H14"),
            ["settings"] = Line("M4,7 H20 M4,12 H20 M4,17 H20 M8,5 V9 M15,10 V14 M10,15 V19"),
            ["search"] = Line("M4,10.5 A6.5,6.5 0 1 0 17,10.5 A6.5,6.5 0 1 0 4,10.5 Z M15.5,15.5 L20,20"),
            ["close"] = Line("M6,6 L18,18 M18,6 L6,18"),
            ["minimize"] = Line("M6,12 H18"),
            ["maximize"] = Line("M6,6 H18 V18 H6 Z"),
            ["restore"] = Line("M8,8 H18 V18 H8 Z M6,16 V6 H16"),
            ["play"] = Solid("M8,5 L19,12 L8,19 Z"),
            ["stop"] = Solid("M7,7 H17 V17 H7 Z"),
            ["pin"] = Line("M9,4 H15 L14,10 L17,13 H7 L10,10 Z M12,13 V20"),
            ["refresh"] = Line("M19,12 A7,7 0 1 1 16.5,6.6 M17,3 V7 H13"),
            ["folder"] = Line("M4,7 H10 L12,9 H20 V18 H4 Z"),
            ["check"] = Line("M5,12.5 L10,17 L19,7"),
            ["warn"] = Line("M12,4 L21,19 H3 Z M12,10 V14 M12,16.4 V16.6"),
            ["info"] = Line("M4,4 H20 V20 H4 Z M12,10.5 V16.5 M12,7.4 V7.6"),
            ["forward"] = Line("M5,12 H19 M13,6 L19,12 L13,18"),
            ["back"] = Line("M19,12 H5 M11,6 L5,12 L11,18"),
            ["plus"] = Line("M12,5 V19 M5,12 H19"),
            ["minus"] = Line("M5,12 H19"),
            ["route"] = Line("M3,12 H8 M16,12 H21 M8,9 H16 V15 H8 Z"),
            ["flask"] = Line("M9,4 H15 M10,4 V10 L5,19 H19 L14,10 V4"),
            ["list"] = Line("M6,4 H18 V20 H6 Z M9,9 H15 M9,13 H15"),
            ["remove"] = Line("M5,7 H19 M9,7 V5 H15 V7 M7,7 L8,20 H16 L17,7"),
            ["key"] = Line("M5,15 A3,3 0 1 0 11,15 A3,3 0 1 0 5,15 Z M10.2,12.8 L18,5 M15,8 L17.5,10.5 M17,6 L19,8"),
            ["ticket"] = Line("M3,7 H21 V11 A1.5,1.5 0 0 0 21,14 V18 H3 V14 A1.5,1.5 0 0 0 3,11 Z M10,8 V17"),
            ["exit"] = Line("M10,5 H5 V19 H10 M9,12 H20 M15,7 L20,12 L15,17"),
            ["chevron"] = Line("M9,6 L15,12 L9,18"),
            ["dot"] = Solid("M9,9 H15 V15 H9 Z"),
            ["clock"] = Line("M4,12 A8,8 0 1 0 20,12 A8,8 0 1 0 4,12 Z M12,7.5 V12 L15,14"),
            ["bolt"] = Solid("M13.5,3 L6,13.5 H11 L10,21 L18,10 H13 Z"),
            ["loss"] = Line("M4,12 H8 M16,6 L11,12 L16,18 M17,5 H19 V7 H17 Z M17,17 H19 V19 H17 Z M4,11 H6 V13 H4 Z"),
            ["plug"] = Line("M9,3 V8 M15,3 V8 M6,8 H18 V12 A6,6 0 0 1 6,12 Z M12,18 V21"),
            ["pc"] = Line("M4,5 H20 V16 H4 Z M9,20 H15 M12,16 V20"),
            ["node"] = Line("M4,13 H20 V19 H4 Z M8,13 V8 M16,13 V8 M12,13 V5 M7.4,16 H7.6 M11,16 H16.5"),
            ["server"] = Line("M5,4 H19 V10 H5 Z M5,14 H19 V20 H5 Z M8,7 H8.2 M8,17 H8.2 M12,10 V14"),
        };

    /// <summary>
    /// Stroked entries; freezing the parsed geometry lets every icon instance share it.
    /// </summary>
    private static (Geometry Path, bool Solid) Line(string data)
    {
        var geometry = Geometry.Parse(data);
        geometry.Freeze();
        return (geometry, false);
    }

    /// <summary>
    /// Filled entries, drawn with the ink as the fill and no pen.
    /// </summary>
    private static (Geometry Path, bool Solid) Solid(string data)
    {
        var geometry = Geometry.Parse(data);
        geometry.Freeze();
        return (geometry, true);
    }

    /// <summary>
    /// Defaults every icon to 18x18 and turns hit testing off for it.
    /// </summary>
    static Icon()
    {
        WidthProperty.OverrideMetadata(typeof(Icon), new FrameworkPropertyMetadata(18.0));
        HeightProperty.OverrideMetadata(typeof(Icon), new FrameworkPropertyMetadata(18.0));
        IsHitTestVisibleProperty.OverrideMetadata(typeof(Icon), new FrameworkPropertyMetadata(false));
    }

    protected override void OnRender(DrawingContext context)
    {
        if (!Shapes.TryGetValue(Kind, out var shape))
        {
            return;
        }

        var foreground = (Brush)GetValue(ForegroundProperty);
        // An explicit Brush wins. Otherwise the inherited Foreground is used, except that the
        // exact Brushes.Black instance, which is the default, is replaced by Palette.Ink; a
        // separately created black brush is kept.
        var ink = Brush ?? (ReferenceEquals(foreground, Brushes.Black) ? Palette.Ink : foreground);

        // An 18 px side gives 18 / 24 = 0.75, and a side of 0 px gives a scale of 0, so nothing is
        // visible.
        var scale = System.Math.Min(ActualWidth, ActualHeight) / 24;
        context.PushTransform(new ScaleTransform(scale, scale));
        if (shape.Solid)
        {
            context.DrawGeometry(ink, null, shape.Path);
        }
        else
        {
            // Thickness is in grid units because the pen sits inside the scale transform. At a
            // scale of 0.75 or more it is 1.5 units, which is 1.5 x scale px. Between 0.5 and 0.75
            // it is 1.5 / scale x 0.75 units, holding the line at 1.125 px (scale 0.6 gives 1.875
            // units). Below 0.5 it is 2.25 units and thins with the scale.
            context.DrawGeometry(null,
                new Pen(ink, 1.5 / System.Math.Max(scale, 0.5) * System.Math.Max(scale, 0.75))
                {
                    StartLineCap = PenLineCap.Square,
                    EndLineCap = PenLineCap.Square,
                    LineJoin = PenLineJoin.Miter
                },
                shape.Path);
        }
        // Pops the scale pushed above; both branches reach it.
        context.Pop();
    }
}
