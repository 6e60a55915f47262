using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using DorroTia.Brand;

namespace DorroTia.Client.Visual;

/// <summary>
/// The product's mark, drawn with <see cref="BrandPainter.Draw"/>.
///
/// <para/>The geometry is cached per spec; the tone picks the colours.
/// </summary>
public sealed class BrandMark : FrameworkElement
{
    public static readonly DependencyProperty ToneProperty =
        DependencyProperty.Register(nameof(Tone), typeof(MarkTone), typeof(BrandMark),
            new FrameworkPropertyMetadata(MarkTone.OnLight, FrameworkPropertyMetadataOptions.AffectsRender));

    public MarkTone Tone
    {
        get => (MarkTone)GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    /// <summary>
    /// Not locked. It holds one entry per distinct spec, so OnRender adds at most three.
    /// </summary>
    private static readonly Dictionary<MarkSpec, BrandGeometry.StaticMark> Cache = new();

    /// <summary>The resolved geometry for a spec, built once and cached so the
    /// mark and everything derived from it share one instance per spec.</summary>
    public static BrandGeometry.StaticMark Resolve(MarkSpec spec)
    {
        if (!Cache.TryGetValue(spec, out var mark))
        {
            Cache[spec] = mark = BrandGeometry.Build(spec);
        }

        return mark;
    }

    protected override void OnRender(DrawingContext context)
    {
        var side = System.Math.Min(ActualWidth, ActualHeight);
        if (side < 4)
        {
            return;
        }

        // Tiers go by the smaller side: up to 34 is Small, up to 72 Medium, above that Full, so 48
        // gets Medium. Snapping starts at 40, so 35 to 39 draws Medium unsnapped. Under 4 nothing
        // is drawn.
        var spec = side <= 34 ? MarkSpec.Small : side <= 72 ? MarkSpec.Medium : MarkSpec.Full;
        // Any tone other than OnDark or Accent draws in the OnLight colours.
        BrandPainter.Draw(
            context,
            Resolve(spec),
            Tone switch
            {
                MarkTone.OnDark => MarkColors.OnDark,
                MarkTone.Accent => MarkColors.Mono(MarkColors.Orange),
                _ => MarkColors.OnLight
            },
            new Rect(0, 0, ActualWidth, ActualHeight),
            snap: side >= 40);
    }
}
