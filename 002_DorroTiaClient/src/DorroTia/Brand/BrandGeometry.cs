using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DorroTia.Brand;

public static class BrandGeometry
{
    // Light from above and the viewer's left.  A unit vector.
    private static readonly Vector3D Light = Normalized(new Vector3D(-0.52, 0.74, 0.42));

    /// <summary>
    /// Projects a point of the mark onto the screen, tilted by the spec's elevation and scaled by its perspective.
    /// DEPTH is the point's distance toward the viewer.
    /// </summary>
    public static Point Project(MarkSpec spec, double x, double y, double z, out double depth)
    {
        double a = spec.ElevationDegrees * Math.PI / 180.0;

        // Rotation about the x axis by the elevation. b is screen height before the flip.
        double b = y * Math.Cos(a) - z * Math.Sin(a);
        depth = y * Math.Sin(a) + z * Math.Cos(a);

        // Nearer points grow. With Perspective 0.2 and depth equal to Radius, scale is 1.2. The
        // Max keeps a zero radius from dividing by zero.
        double scale = 1.0 + spec.Perspective * depth / Math.Max(spec.Radius, 1e-6);
        // Screen y grows downward, so height is negated.
        return new Point(x * scale, -b * scale);
    }

    /// <summary>
    /// A point at ANGLE on a circle of RADIUS, the circle rolled by the spec's roll.
    /// </summary>
    public static (double X, double Y, double Z) OrbitPoint(MarkSpec spec, double angle, double radius)
    {
        double roll = spec.RollDegrees * Math.PI / 180.0;

        // With zero roll the circle lies flat at y = 0. Roll tilts it about the z axis.
        return (radius * Math.Cos(angle) * Math.Cos(roll), radius * Math.Cos(angle) * Math.Sin(roll),
                radius * Math.Sin(angle));
    }

    private static Vector3D Normalized(Vector3D vector)
    {
        // Vector3D is a struct, so this normalizes and returns the parameter's copy.
        vector.Normalize();
        return vector;
    }

    // `pose(i, baseAngle)`, when given, animates one sheet: spin turns it further along the circle, radiusOffset moves it
    // off the circle, lift raises it and heightScale shrinks it; a sheet scaled to nothing is hidden.
    private static Sheet[] Resolve(MarkSpec spec, Func<int, double, SlatPose> pose)
    {
        int n = spec.Slats;
        // The arc each slat owns. Radius 1 with 12 slats gives about 0.524. With zero slats no
        // sheets are built.
        double chord = 2.0 * Math.PI * spec.Radius / n;
        double lean = spec.SlatLeanDegrees * Math.PI / 180.0;
        double sinLean = Math.Sin(lean);
        double cosLean = Math.Cos(lean);
        Vector3D track = new(0, 1, 0);

        Sheet[] sheets = new Sheet[n];
        for (int i = 0; i < n; i++)
        {
            // Phase is in slat steps. With 12 slats, Phase 0.5 puts every slat half a step, 15°,
            // along.
            double baseAngle = 2.0 * Math.PI * (i + spec.Phase) / n;
            SlatPose slatPose = pose?.Invoke(i, baseAngle) ?? SlatPose.Rest;
            // Yaw and spin turn only the sheet's frame. Its position below still uses baseAngle.
            double angle = baseAngle + spec.SlatYawDegrees * Math.PI / 180.0 + slatPose.Spin;

            // Across: along the circle. Radial: out from the centre. The twist turns the radial and the vertical
            // about the across direction; the lean then tilts the sheet about its width.
            Vector3D across = new(-Math.Sin(angle), 0, Math.Cos(angle));
            Vector3D radial = new(Math.Cos(angle), 0, Math.Sin(angle));
            // Two cosine waves around the ring. TwistWaves is the number of full cycles of the
            // first.
            double twist = Math.PI / 180.0 * (spec.TwistDegrees * Math.Cos(spec.TwistWaves * baseAngle - spec.TwistPhaseDegrees * Math.PI / 180.0)
                + spec.CounterTwistDegrees * Math.Cos(spec.CounterTwistWaves * baseAngle - spec.CounterTwistPhaseDegrees * Math.PI / 180.0));
            // Rotating radial and track together by one angle keeps the frame orthonormal. Lean
            // does the same for plane and across.
            Vector3D width = radial * Math.Cos(twist) + track * Math.Sin(twist);
            Vector3D plane = -radial * Math.Sin(twist) + track * Math.Cos(twist);
            Vector3D up = across * sinLean + plane * cosLean;
            Vector3D normal = across * cosLean - plane * sinLean;

            (double X, double Up, double Z) placed = OrbitPoint(spec, baseAngle, spec.Radius + slatPose.RadiusOffset);
            double cx = placed.X, upOfCenter = placed.Up, cz = placed.Z;
            double halfHeight = spec.SlatHeight / 2.0, low = -halfHeight;
            // Extent along N is half of the slat's filled share of the chord. Extent along R is
            // half of SlatDepth. HeightScale moves only the top, so a shrinking slat keeps its
            // bottom fixed.
            sheets[i] = new Sheet(i, baseAngle, new Vector3D(cx, upOfCenter + slatPose.Lift, cz), normal, width, up, chord * spec.SlatFill / 2.0,
                                  spec.SlatDepth / 2.0, low, low + spec.SlatHeight * slatPose.HeightScale, slatPose.HeightScale <= 0.001);
        }
        return sheets;
    }

    /// <summary>Where the top edge of an unposed slat at ANGLE lands on the screen.</summary>
    public static Point SlatTop(MarkSpec spec, double angle)
    {
        // With one slat, baseAngle is 2π·Phase, so this Phase makes it exactly ANGLE.
        Sheet sheet = Resolve(spec with { Slats = 1, Phase = angle / (2.0 * Math.PI) }, null)[0];
        Vector3D corner = sheet.Centre + sheet.U * sheet.High;
        return Project(spec, corner.X, corner.Y, corner.Z, out _);
    }

    public static List<SlatFace> Slats(MarkSpec spec, Func<int, double, SlatPose> pose = null)
    {
        // The share of light every face gets regardless of its facing.
        const double Ambient = 0.42;
        // The unit view direction. Its dot product with a point equals the depth Project gives, so
        // a positive dot with a normal means the face turns toward the viewer.
        Vector3D track = new(0, Math.Sin(spec.ElevationDegrees * Math.PI / 180.0), Math.Cos(spec.ElevationDegrees * Math.PI / 180.0));

        int n = spec.Slats;
        // A normal along Light gives 1. A normal facing away gives 0.42, the ambient floor.
        double Lit(Vector3D normal) => Math.Clamp(Ambient + (1.0 - Ambient) * Math.Max(0, Vector3D.DotProduct(normal, Light)), 0, 1);

        Sheet[] sheets = Resolve(spec, pose);
        SlatFace[][] corners = new SlatFace[n][];
        double[] facing = new double[n], depth = new double[n];

        for (int i = 0; i < n; i++)
        {
            Sheet sheet = sheets[i];

            Point Corner(double along, double across, double height)
            {
                Vector3D point = sheet.Centre + sheet.N * along + sheet.R * across + sheet.U * height;
                return Project(spec, point.X, point.Y, point.Z, out _);
            }

            facing[i] = Vector3D.DotProduct(sheet.N, track);
            Project(spec, sheet.Centre.X, sheet.Centre.Y, sheet.Centre.Z, out depth[i]);

            // A hidden sheet keeps its facing and depth so the ring order stays connected, but it
            // adds no faces.
            if (sheet.Hidden)
            {
                corners[i] = [];
                continue;
            }

            // Of each pair of opposite faces, only the one turned toward the viewer is kept.
            double side = facing[i] >= 0 ? 1 : -1;
            double acrossSide = Vector3D.DotProduct(sheet.R, track) >= 0 ? 1 : -1;
            bool horizontalUp = Vector3D.DotProduct(sheet.U, track) >= 0;
            double top = horizontalUp ? sheet.High : sheet.Low;
            // Near means the centre lies in front of the plane through the ring's centre. Build
            // splits the faces on this.
            bool near = depth[i] > 0;
            double halfThick = sheet.HalfThick, halfWidth = sheet.HalfWidth;

            corners[i] =
            [
                // FACE: the side along R that faces the viewer.
                new(i, SlatTone.Face, Corner(-halfThick, acrossSide * halfWidth, sheet.Low), Corner(halfThick, acrossSide * halfWidth, sheet.Low),
                     Corner(halfThick, acrossSide * halfWidth, sheet.High), Corner(-halfThick, acrossSide * halfWidth, sheet.High), near, sheet.Angle, Lit(sheet.R * acrossSide)),
                // SIDE: the side along N that faces the viewer.
                new(i, SlatTone.Side, Corner(side * halfThick, -halfWidth, sheet.Low), Corner(side * halfThick, halfWidth, sheet.Low),
                     Corner(side * halfThick, halfWidth, sheet.High), Corner(side * halfThick, -halfWidth, sheet.High), near, sheet.Angle, Lit(sheet.N * side)),
                // TOP: the end along U that faces the viewer.
                new(i, SlatTone.Top, Corner(-halfThick, -halfWidth, top), Corner(halfThick, -halfWidth, top),
                     Corner(halfThick, halfWidth, top), Corner(-halfThick, halfWidth, top), near, sheet.Angle, Lit(sheet.U * (horizontalUp ? 1 : -1)))
            ];
        }

        // PAINTER'S ORDER: back to front. Around the ring each pair of neighbours is ordered by which way the first
        // one faces; ready sheets go farthest first, and a cycle is broken at its farthest remaining sheet.
        int[] incoming = new int[n];
        // Each neighbour pair adds exactly one edge. A sheet facing the viewer is drawn before its
        // next neighbour; otherwise it is drawn after it. A ring of n sheets that all face one way
        // forms a cycle. With one slat, the sheet is its own neighbour and waits on itself, so the
        // fallback below picks it.
        for (int i = 0; i < n; i++)
        {
            int next = (i + 1) % n;
            if (facing[i] > 0)
            {
                incoming[next]++;
            }
            else
            {
                incoming[i]++;
            }
        }

        List<SlatFace> order = new(n * 3);

        // Ready sheets keyed by depth, then by index.
        SortedSet<(double Depth, int Slat)> ready = new();

        // The index in the key stops sheets at equal depth from being dropped as duplicates. Min
        // is the smallest depth, which is the farthest sheet.
        for (int i = 0; i < n; i++)
        {
            if (incoming[i] == 0)
            {
                ready.Add((depth[i], i));
            }
        }

        bool[] done = new bool[n];
        for (int produced = 0; produced < n; produced++)
        {
            int pick;
            if (ready.Count > 0)
            {
                pick = ready.Min.Slat;
                ready.Remove(ready.Min);
            }
            else
            {
                // Nothing is ready, so a cycle remains. The farthest undrawn sheet is taken, with
                // the lowest index winning a tie.
                pick = -1;
                for (int i = 0; i < n; i++)
                {
                    if (!done[i] && (pick < 0 || depth[i] < depth[pick]))
                    {
                        pick = i;
                    }
                }
            }
            done[pick] = true;

            order.AddRange(corners[pick]);
            int next = (pick + 1) % n;
            int previous = (pick + n - 1) % n;
            // This releases exactly the edges the drawn sheet held: its next neighbour when it
            // faces the viewer, and its previous neighbour when that one does not. A sheet already
            // drawn through a cycle break is never queued again.
            if (facing[pick] > 0 && !done[next] && --incoming[next] == 0)
            {
                ready.Add((depth[next], next));
            }
            if (facing[previous] <= 0 && !done[previous] && --incoming[previous] == 0)
            {
                ready.Add((depth[previous], previous));
            }
        }
        return order;
    }

    /// <summary>The ground shadow of each sheet together with its neighbour, as convex hulls on the screen.</summary>
    public static List<Point[]> Shadow(MarkSpec spec, double ground, Func<int, double, SlatPose> pose = null)
    {
        Sheet[] sheets = Resolve(spec, pose);
        // Light.Y is positive, so fall.Y is never zero and the cast below cannot divide by zero.
        Vector3D fall = -Light;

        Point[][] footprint = new Point[sheets.Length][];
        for (int i = 0; i < sheets.Length; i++)
        {
            Sheet sheet = sheets[i];

            // One corner, cast along the light onto the ground.
            Point Cast(double across, double height)
            {
                Vector3D corner = sheet.Centre + sheet.R * across + sheet.U * height;
                // The corner slides along fall until it reaches the ground. A corner at height 1
                // over ground 0 travels about 1.35 units.
                Vector3D shadow = corner + fall * ((ground - corner.Y) / fall.Y);
                return Project(spec, shadow.X, shadow.Y, shadow.Z, out _);
            }

            // Only the sheet's mid-plane is cast, so thickness adds nothing to the footprint.
            footprint[i] = sheet.Hidden
                ? null
                : [Cast(-sheet.HalfWidth, sheet.Low), Cast(sheet.HalfWidth, sheet.Low), Cast(sheet.HalfWidth, sheet.High), Cast(-sheet.HalfWidth, sheet.High)];
        }

        // One hull per visible sheet, joined with the next sheet's footprint when that one is visible.
        List<Point[]> silhouettes = new(sheets.Length);
        for (int facet = 0; facet < sheets.Length; facet++)
        {
            Point[] here = footprint[facet], beside = footprint[(facet + 1) % sheets.Length];
            if (here != null)
            {
                // Joining each footprint with the next one fills the gap between neighbouring
                // shadows. There is one hull per visible sheet.
                silhouettes.Add(Hull(beside == null ? here : [.. here, .. beside]));
            }
        }
        return silhouettes;
    }

    // Andrew's monotone chain.
    private static Point[] Hull(Point[] points)
    {
        static double Cross(Point o, Point h, Point i) => (h.X - o.X) * (i.Y - o.Y) - (h.Y - o.Y) * (i.X - o.X);
        // Callers pass at least four points.
        Point[] sorted = [.. points.OrderBy(point => point.X).ThenBy(point => point.Y)];

        List<Point> hull = new(sorted.Length + 1);
        foreach (Point point in sorted)
        {
            // Popping on zero as well as negative drops collinear and duplicate points.
            while (hull.Count >= 2 && Cross(hull[^2], hull[^1], point) <= 0)
            {
                hull.RemoveAt(hull.Count - 1);
            }
            hull.Add(point);
        }
        // The upper chain may not pop into points already on the lower chain.
        int lower = hull.Count + 1;
        for (int i = sorted.Length - 2; i >= 0; i--)
        {
            while (hull.Count >= lower && Cross(hull[^2], hull[^1], sorted[i]) <= 0)
            {
                hull.RemoveAt(hull.Count - 1);
            }
            hull.Add(sorted[i]);
        }
        // The last point repeats the first.
        hull.RemoveAt(hull.Count - 1);
        return [.. hull];
    }

    // One sheet's own frame: centre, plane normal N, across-width R, up U, and its vertical extent.
    private readonly record struct Sheet(int Index, double Angle, Vector3D Centre, Vector3D N, Vector3D R, Vector3D U,
                                         double HalfThick, double HalfWidth, double Low, double High, bool Hidden);

    /// <summary>The star as four quadrants: each tip with its rounded approach, and each inner corner with its fillet.
    /// Fillet is clamped to half of each edge.</summary>
    public static StarQuadrant[] StarOutline(MarkSpec spec)
    {
        double outerX = spec.StarWidth, outerY = spec.StarHeight, waist = spec.StarWaist;
        // Fillets use at most 50% of an edge and tip rounding at most 45%, so the two never cross:
        // 95% stays under 100%.
        double fillet = Math.Clamp(spec.StarFillet, 0, 0.5);

        // A point DISTANCE from FROM toward TO, never more than 45% of the way.
        static Point Toward(Point from, Point to, double distance)
        {
            Vector span = to - from;
            double length = span.Length;
            // Coinciding points return FROM rather than dividing by zero.
            return length < 1e-9 ? from : from + span * Math.Min(distance / length, 0.45);
        }

        // Tips run top, right, bottom, left. Corner i sits between tip i and tip i+1.
        Point[] outwardTip = [new Point(0, -outerY), new Point(outerX, 0), new Point(0, outerY), new Point(-outerX, 0)];
        Point[] inwardCorner = [new Point(waist, -waist), new Point(waist, waist), new Point(-waist, waist), new Point(-waist, -waist)];

        StarQuadrant[] quadrants = new StarQuadrant[4];
        for (int i = 0; i < 4; i++)
        {
            Point forward = outwardTip[i], reverse = outwardTip[(i + 1) % 4];
            Point corner = inwardCorner[i], previous = inwardCorner[(i + 3) % 4];
            // Tip i is rounded between its two edges. Corner i is filleted on its edges toward tip
            // i and tip i+1.
            quadrants[i] = new(Toward(forward, previous, spec.StarTip), forward, Toward(forward, corner, spec.StarTip), corner + (forward - corner) * fillet,
                corner, corner + (reverse - corner) * fillet);
        }
        return quadrants;
    }

    /// <summary>The star as one frozen geometry: straight edges, with quadratic curves at its tips and its inner corners.</summary>
    public static Geometry Star(MarkSpec spec)
    {
        StarQuadrant[] quadrants = StarOutline(spec);
        StreamGeometry geometry = new() { FillRule = FillRule.Nonzero };
        using (StreamGeometryContext context = geometry.Open())
        {
            context.BeginFigure(quadrants[0].TipOut, isFilled: true, isClosed: true);
            for (int i = 0; i < 4; i++)
            {
                StarQuadrant next = quadrants[(i + 1) % 4];
                context.LineTo(quadrants[i].FilletStart, isStroked: true, isSmoothJoin: false);
                context.QuadraticBezierTo(quadrants[i].Corner, quadrants[i].FilletEnd, isStroked: true, isSmoothJoin: false);
                // After the fourth pass, next wraps to quadrant 0, so the figure ends where it
                // began.
                context.LineTo(next.TipIn, isStroked: true, isSmoothJoin: false);
                context.QuadraticBezierTo(next.Tip, next.TipOut, isStroked: true, isSmoothJoin: false);
            }
        }
        // Freezing lets the geometry be shared across threads.
        geometry.Freeze();
        return geometry;
    }

    /// <summary>The unposed mark, ready to draw: the star, its shade, and the slat faces split into far and near.</summary>
    public static StaticMark Build(MarkSpec spec)
    {
        List<SlatFace> all = Slats(spec);
        Geometry star = Star(spec);
        PathGeometry shade = Geometry.Combine(star, ShadeWedges, GeometryCombineMode.Exclude, null);
        shade.Freeze();
        return new(star, shade, [.. all.Where(face => !face.Near)], [.. all.Where(face => face.Near)]);
    }

    /// <summary>Four wedges from the centre, one per quadrant, cut out of the star to leave its shade.</summary>
    public static Geometry ShadeWedges { get; } = BuildWedges();

    private static Geometry BuildWedges()
    {
        StreamGeometry wedges = new();
        using (StreamGeometryContext ctx = wedges.Open())
        {
            (Point up, Point across)[] compass = [(new Point(0, -4), new Point(4, -4)), (new Point(4, 0), new Point(4, 4)),
                                                  (new Point(0, 4), new Point(-4, 4)), (new Point(-4, 0), new Point(-4, -4))];
            // Each wedge runs from an axis out to the diagonal, covering half a quadrant, and
            // reaches 4 units from the centre.
            foreach ((Point up, Point across) in compass)
            {
                ctx.BeginFigure(new Point(0, 0), isFilled: true, isClosed: true);
                ctx.PolyLineTo([up, across], isStroked: false, isSmoothJoin: false);
            }
        }
        wedges.Freeze();
        return wedges;
    }

    /// <summary>The star's silhouette as SVG path data inside a centred box: straight edges, with quadratic curves at
    /// its inner corners and its tips.</summary>
    public static string StarPathData(MarkSpec spec, double size, double margin = 0, double extent = 1)
    {
        // Size 64, margin 4 and extent 1 give scale 28 and offset 32, so (1, 0) becomes "60 32".
        double scale = (size - 2 * margin) / (2 * extent), offset = size / 2;
        string P(Point point)
        {
            // The invariant culture writes '.' as the decimal mark, and "0.##" drops trailing
            // zeros.
            return FormattableString.Invariant($"{Math.Round(point.X * scale + offset, 2):0.##} {Math.Round(point.Y * scale + offset, 2):0.##}");
        }

        StarQuadrant[] quadrants = StarOutline(spec);
        var data = new System.Text.StringBuilder("M").Append(P(quadrants[0].TipOut));
        for (int i = 0; i < 4; i++)
        {
            StarQuadrant next = quadrants[(i + 1) % 4];
            data.Append('L').Append(P(quadrants[i].FilletStart)).Append('Q').Append(P(quadrants[i].Corner)).Append(' ').Append(P(quadrants[i].FilletEnd))
                .Append('L').Append(P(next.TipIn)).Append('Q').Append(P(next.Tip)).Append(' ').Append(P(next.TipOut));
        }
        return data.Append('Z').ToString();
    }

    /// <summary>A unit geometry as path data inside a centred box.</summary>
    public static string PathData(Geometry geometry, double size, double margin = 0, double extent = 1)
    {
        double scale = (size - 2 * margin) / (2 * extent), offset = size / 2;

        string N(double value)
        {
            return Math.Round(value, 2).ToString("0.##", CultureInfo.InvariantCulture);
        }
        var data = new System.Text.StringBuilder();

        // Curves are flattened to lines within 0.0005 units. At scale 28 that stays under 0.02
        // pixel.
        foreach (PathFigure figure in geometry.GetFlattenedPathGeometry(0.0005, ToleranceType.Absolute).Figures)
        {
            data.Append('M').Append(N(figure.StartPoint.X * scale + offset)).Append(' ').Append(N(figure.StartPoint.Y * scale + offset));
            foreach (PathSegment segment in figure.Segments)
            {
                // Only line and polyline segments are written.
                foreach (Point point in segment is PolyLineSegment poly ? poly.Points : segment is LineSegment line ? [line.Point] : [])
                {
                    data.Append('L').Append(N(point.X * scale + offset)).Append(' ').Append(N(point.Y * scale + offset));
                }
            }
            if (figure.IsClosed)
            {
                data.Append('Z');
            }
        }
        return data.ToString();
    }

    /// <summary>One face as path data inside a centred box.</summary>
    public static string PathData(SlatFace face, double size, double margin = 0, double extent = 1)
    {
        double scale = (size - 2 * margin) / (2 * extent), offset = size / 2;

        string P(Point point)
        {
            return FormattableString.Invariant($"{Math.Round(point.X * scale + offset, 2):0.##} {Math.Round(point.Y * scale + offset, 2):0.##}");
        }
        return $"M{P(face.A)}L{P(face.B)}L{P(face.C)}L{P(face.D)}Z";
    }

    /// <summary>One quadrant of the star.</summary>
    public readonly record struct StarQuadrant(Point TipIn, Point Tip, Point TipOut, Point FilletStart, Point Corner, Point FilletEnd);

    /// <summary>All mark geometry, ready to draw.</summary>
    public sealed record StaticMark(Geometry Star, Geometry StarShade, IReadOnlyList<SlatFace> Far, IReadOnlyList<SlatFace> Near)
    {
        // How far the drawing reaches from the centre along either axis.
        public double Extent { get; } = Far.Concat(Near).SelectMany(face => new[] { face.A, face.B, face.C, face.D })
            .Append(Star.Bounds.TopLeft).Append(Star.Bounds.BottomRight).Max(point => Math.Max(Math.Abs(point.X), Math.Abs(point.Y)));
    }
}
