/*
 * Defines the named brand colors and three ways to get a palette. Mono paints every part in one
 * color. OnLight and OnDark share the orange star and its deeper shade but use different slat
 * tones. Of maps a SlatTone to its slat color.
 */
using System.Windows.Media;

namespace DorroTia.Brand;

/// <summary>The fixed palette of one rendition of the mark.</summary>
public sealed record MarkColors(Color Star, Color StarShade, Color SlatFace, Color SlatTop, Color SlatSide)
{
    public static readonly Color Ink = Color.FromRgb(0x13, 0x14, 0x16);
    public static readonly Color Graphite = Color.FromRgb(0x2C, 0x2D, 0x30);
    public static readonly Color Paper = Color.FromRgb(0xE9, 0xE7, 0xE1);
    public static readonly Color Bone = Color.FromRgb(0xF3, 0xEF, 0xE5);
    public static readonly Color BoneShade = Color.FromRgb(0xC9, 0xC2, 0xB2);
    public static readonly Color Orange = Color.FromRgb(0xF2, 0x6B, 0x1D);
    public static readonly Color OrangeDeep = Color.FromRgb(0xCB, 0x4E, 0x0E);
    public static readonly Color Lime = Color.FromRgb(0xC6, 0xF1, 0x35);

    /// <summary>
    /// Star equals StarShade here, so BrandPainter skips the facet layer for mono marks.
    /// </summary>
    public static MarkColors Mono(Color color) => new(color, color, color, color, color);
    public static MarkColors OnLight { get; } = new(Orange, OrangeDeep, Color.FromRgb(0, 0, 0), Color.FromRgb(106, 107, 112), Ink);
    public static MarkColors OnDark { get; } = new(Orange, OrangeDeep, Color.FromRgb(156, 149, 134), Color.FromRgb(255, 255, 255), Bone);

    /// <summary>
    /// Any tone other than Top or Side, including Face or an undefined enum value, falls back to
    /// SlatFace.
    /// </summary>
    public Color Of(SlatTone tone) => tone switch
    {
        SlatTone.Top => SlatTop,
        SlatTone.Side => SlatSide,
        _ => SlatFace,
    };
}
