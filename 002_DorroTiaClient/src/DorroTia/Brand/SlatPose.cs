namespace DorroTia.Brand;

/// <summary>Per-slat placement overrides on the neuroform radial:
/// HeightScale scales the cylinder's own axis (a blossom petal — the canopy's six
/// distended petals raise their tips — or a foreshortened run of slats receding
/// around the back), Lift raises/lowers it along the screen-up direction, and
/// RadiusOffset moves it along the outward axis (a cross/pinwheel pattern
/// "exploding" outward), all combinable and all rest by default; Spin is the
/// cylinder's roll about its own outward axis (an elastic in progress), in
/// degrees CCW viewed outward — additive with the cylinder's own alternation.</summary>
public readonly record struct SlatPose(double HeightScale, double Lift, double RadiusOffset,
    double Spin)
{
    /// <summary>No override — the slat renders exactly as before poses existed.</summary>
    public static SlatPose Rest { get; } = new(1, 0, 0, 0);
}
