using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace DorroTia.Brand;

/// <summary>
/// A star held in slatted shade. The far sheets, the star, and the near sheets are
/// painted in order in one rendition's fixed palette. The optional faceted star shade
/// lies between the star and the near sheets.
/// </summary>
public static class BrandPainter
{
    /// <summary>
    /// Paints one static mark, scaled to fit and centered in the given square.
    /// </summary>
    /// <param name="context">The drawing surface.</param>
    /// <param name="mark">The static mark, from <see cref="BrandGeometry.StaticMark"/>.</param>
    /// <param name="colors">The rendition's fixed palette.</param>
    /// <param name="bounds">The device-independent bounding square; only its
    /// smaller dimension is used, and the drawing is centered in it.</param>
    /// <param name="faceted">True to draw the star's shaded facet when the palette
    /// gives it its own color.</param>
    /// <param name="inset">Fraction of the square kept clear around the mark.</param>
    /// <param name="snap">True to put the mark's center on a whole unit, so a large mark's
    /// edges fall on the same pixels at every position.</param>
    public static void Draw(DrawingContext context, BrandGeometry.StaticMark mark, MarkColors colors, Rect bounds,
        bool faceted = true, double inset = 0.06, bool snap = false)
    {
        // Scale maps a mark spanning 2 × Extent onto the smaller side less the inset on both
        // edges. For a 100×80 square, inset 0.06 and Extent 10: 80 × 0.88 / 20 = 3.52.
        var scale = Math.Min(bounds.Width, bounds.Height) * (1.0 - 2.0 * inset)
            / (2.0 * mark.Extent);

        // Scale comes before translate, so the mark scales about its own origin and only then
        // moves to the square's center. Reversed, the center offset would be scaled too.
        var transform = new TransformGroup();
        transform.Children.Add(new ScaleTransform(scale, scale));
        var center = new Point(bounds.X + bounds.Width / 2.0, bounds.Y + bounds.Height / 2.0);
        if (snap) center = new Point(Math.Round(center.X), Math.Round(center.Y));
        transform.Children.Add(new TranslateTransform(center.X, center.Y));

        var brushes = new Dictionary<SlatTone, Brush>
        {
            [SlatTone.Face] = Solid(colors.SlatFace),
            [SlatTone.Top] = Solid(colors.SlatTop),
            [SlatTone.Side] = Solid(colors.SlatSide),
        };

        // Everything up to Pop is drawn in mark units; the push and the pop must stay paired.
        context.PushTransform(transform);
        Sheets(context, mark.Far, brushes);
        context.DrawGeometry(Solid(colors.Star), null, mark.Star);
        // When the palette gives the shade the star's own color the facet would not show, so it is
        // skipped.
        if (faceted && colors.Star != colors.StarShade)
        {
            context.DrawGeometry(Solid(colors.StarShade), null, mark.StarShade);
        }
        // Near sheets go last so they cover the star and its facet.
        Sheets(context, mark.Near, brushes);
        context.Pop();
    }

    private static void Sheets(DrawingContext context, IReadOnlyList<SlatFace> faces,
        Dictionary<SlatTone, Brush> brushes)
    {
        foreach (var face in faces)
        {
            var geometry = new StreamGeometry();
            using (var figure = geometry.Open())
            {
                // Each face is a closed, filled quadrilateral A-B-C-D with no outline.
                figure.BeginFigure(face.A, isFilled: true, isClosed: true);
                figure.PolyLineTo([face.B, face.C, face.D], isStroked: false, isSmoothJoin: false);
            }
            // A tone outside the three keyed above throws here.
            context.DrawGeometry(brushes[face.Tone], null, geometry);
        }
    }

    private static SolidColorBrush Solid(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush cannot change, so WPF need not track it for changes.
        brush.Freeze();
        return brush;
    }
}
