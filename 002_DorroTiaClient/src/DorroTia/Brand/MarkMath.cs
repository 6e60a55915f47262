/*
 * Holds the tunable numbers for drawing the mark as an immutable record with three presets, plus a
 * value type for one slat's four-corner face. Each preset changes only the properties its
 * initializer sets; the rest keep their defaults.
 */
using System.Windows;
using static System.Math;

namespace DorroTia.Brand;

public sealed record MarkSpec
{
    /// <summary>
    /// Full sets nothing, so it equals new MarkSpec() by record value equality.
    /// </summary>
    public static MarkSpec Full { get; } = new();

    public static MarkSpec Medium { get; } = new()
    {
        Slats = 64,
        SlatHeight = 0.27,
        SlatFill = 0.36,
        SlatDepth = 0.18,
        StarWaist = 0.12,
        StarFillet = 0.26,
        Radius = 0.74,
        StarWidth = 0.62,
        StarHeight = 0.88
    };

    /// <summary>
    /// Unlike Medium, Small also zeroes slat lean and yaw and replaces roll and elevation.
    /// </summary>
    public static MarkSpec Small { get; } = new()
    {
        Slats = 48,
        SlatHeight = 0.20,
        SlatLeanDegrees = 0,
        SlatYawDegrees = 0,
        SlatFill = 1.04,
        SlatDepth = 0.20,
        StarWaist = 0.18,
        StarFillet = 0.30,
        Radius = 0.70,
        StarWidth = 0.68,
        StarHeight = 0.96,
        RollDegrees = 14,
        ElevationDegrees = 26,
    };

    /// <summary>
    /// Properties are init-only, so variants come from a with-expression such as MarkSpec.Small
    /// with { Slats = 32 }.
    /// </summary>
    public int Slats { get; init; } = 150;
    public double Radius { get; init; } = 0.76;
    public double RollDegrees { get; init; } = 15;
    public double ElevationDegrees { get; init; } = 24;
    public double SlatHeight { get; init; } = 0.23;
    public double SlatLeanDegrees { get; init; } = 52;
    public double SlatYawDegrees { get; init; } = 10;
    public double SlatFill { get; init; } = 0.26;
    public double SlatDepth { get; init; } = 0.15;
    public double Perspective { get; init; } = 0.17;
    public double StarWidth { get; init; } = 0.6;
    public double StarHeight { get; init; } = 0.82;
    public double StarWaist { get; init; } = 0.094;
    public double StarFillet { get; init; } = 0.24;
    /// <summary>
    /// StarTip, Phase and the twist amounts default to zero.
    /// </summary>
    public double StarTip { get; init; }
    public double Phase { get; init; }
    public double TwistDegrees { get; init; }
    public double TwistPhaseDegrees { get; init; }
    public int TwistWaves { get; init; } = 1;
    public double CounterTwistDegrees { get; init; }
    public double CounterTwistPhaseDegrees { get; init; }
    public int CounterTwistWaves { get; init; } = 3;
}

/// <summary>
/// Two faces are equal when all nine fields match.
/// </summary>
public readonly record struct SlatFace(int Slat, SlatTone Tone, Point A, Point B, Point C, Point D, bool Near, double Angle, double Light);
