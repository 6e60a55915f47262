/*
 * Animates a star inside a ring of slats and paints it into three child DrawingVisuals: a dotted
 * field, a ground shadow and the ring itself. While the element is loaded, visible and not
 * suspended, UpdateSubscription hooks OnFrame to CompositionTarget.Rendering. OnFrame feeds the
 * elapsed time to Advance, which eases the speed, twist, laying, entrance and pulse state, and
 * then invalidates. OnRender reads that shared state, asks BrandGeometry for the slat faces with
 * PoseOf as the per-slat callback, and paints the faces, the star and either metric arcs or orbit
 * rings. The field and ground are repainted only when the rounded size changes; their offsets
 * place them each frame.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace DorroTia.Client.Visual;

/// <summary>
/// A rotating star ringed by twisted slats that orbits the screen while the app
/// is open — idle presence by default, faster with pulses while active. This
/// element animates the pose and paints into <see cref="DrawingVisual"/>s, the
/// ground and field cached so they are only redrawn when their size changes.
/// </summary>
public sealed class OrbitStage : FrameworkElement
{
    /// <summary>
    /// Advance divides elapsed time by this, so the entrance reaches entered = 1 after 1.7 seconds.
    /// </summary>
    public const double EntranceSeconds = 1.7;
    /// <summary>
    /// The angle, in radians, where laying, the entrance sweep and default pulses start; PoseOf
    /// measures each slat's turned fraction from here.
    /// </summary>
    private const double LayFrom = -2.356194490192345;
    /// <summary>
    /// The vertical coordinate of the ground plane, passed to Project and Shadow for the wash and
    /// the shadow.
    /// </summary>
    private const double GroundLevel = -0.3;

    /// <summary>
    /// AffectsRender makes a toggle repaint; OnRender then draws either the metric arcs or the two
    /// plain orbit rings.
    /// </summary>
    public static readonly DependencyProperty ShowMetricsProperty = DependencyProperty.Register(
        nameof(ShowMetrics), typeof(bool), typeof(OrbitStage),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public bool ShowMetrics
    {
        get => (bool)GetValue(ShowMetricsProperty);
        set => SetValue(ShowMetricsProperty, value);
    }

    /// <summary>
    /// The slots are fixed: 0 is CPU, 1 is GPU, 2 is RAM, matching MetricStarts and the colour
    /// order in DrawMetrics. A null, negative or non-finite value is drawn as a dotted track with a
    /// "-" label. The values are not dependency properties, so the repaint has to be asked for
    /// here.
    /// </summary>
    public void UpdateMetrics(double? cpu, double? gpu, double? ram)
    {
        metrics[0] = cpu;
        metrics[1] = gpu;
        metrics[2] = ram;
        InvalidateVisual();
    }

    public static readonly DependencyProperty ModeProperty = DependencyProperty.Register(
        nameof(Mode), typeof(StageMode), typeof(OrbitStage),
        new FrameworkPropertyMetadata(StageMode.Idle, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
        nameof(Progress), typeof(double), typeof(OrbitStage),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, (sender, change) =>
        {
            // Resetting to exactly 0 sets laid back to 1. The next positive Progress then eases
            // laid down from a full ring towards its target instead of continuing from the old
            // value.
            if ((double)change.NewValue == 0.0) ((OrbitStage)sender).laid = 1; // a fresh stack lays down again
        }));

    public static readonly DependencyProperty ReduceMotionProperty = DependencyProperty.Register(
        nameof(ReduceMotion), typeof(bool), typeof(OrbitStage),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Has no AffectsRender; the callback re-evaluates the subscription, so setting this to true
    /// detaches the frame handler and the animation stops.
    /// </summary>
    public static readonly DependencyProperty SuspendedProperty = DependencyProperty.Register(
        nameof(Suspended), typeof(bool), typeof(OrbitStage),
        new FrameworkPropertyMetadata(false, (sender, _) => ((OrbitStage)sender).UpdateSubscription()));

    /// <summary>
    /// Where the star sits within the element, as fractions from the top-left
    /// corner. The default centres it.
    /// </summary>
    public static readonly DependencyProperty AnchorProperty = DependencyProperty.Register(
        nameof(Anchor), typeof(Point), typeof(OrbitStage),
        new FrameworkPropertyMetadata(new Point(0.5, 0.5), FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>The radius as a fraction of the height — the default leaves room for its metric leaders.</summary>
    public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
        nameof(Scale), typeof(double), typeof(OrbitStage),
        new FrameworkPropertyMetadata(0.46, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The single time source; lastFrame holds its reading at the previous OnFrame so the next dt
    /// can be measured.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private double lastFrame;
    /// <summary>
    /// Each pulse's Age grows by 0.85 a second and it is dropped once Age passes 1, so a pulse
    /// lives about 1.18 seconds while its angle sweeps one full turn.
    /// </summary>
    private readonly List<(double Age, double Angle)> pulses = [];
    /// <summary>
    /// The fixed seed gives the same jitter table on every construction. The same generator then
    /// decides the spontaneous pulses in Advance.
    /// </summary>
    private readonly Random random = new(7);
    /// <summary>
    /// 512 values in [0, 1), looked up by slat index modulo 512. They are used only in the alert
    /// state to break up the ring.
    /// </summary>
    private readonly double[] jitter;

    /// <summary>
    /// twistTurn accumulates degrees and is added to the twist phase in Twisted; twistRate is eased
    /// towards TargetTwistRate.
    /// </summary>
    private double twistTurn, twistRate;
    /// <summary>
    /// Both range from 0 to 1 and scale the twist amplitudes. twistShown eases towards twistWanted,
    /// and Twist sets twistWanted.
    /// </summary>
    private double twistShown = 1, twistWanted = 1;
    /// <summary>
    /// phase is fed to the slat geometry and grows by speed × Slats each second; speed is eased
    /// towards TargetSpeed.
    /// </summary>
    private double phase, speed;
    /// <summary>
    /// laid is the fraction of the ring laid down while starting. entered is the entrance progress
    /// from 0 to 1; it starts at 0, so the entrance plays on the first frames.
    /// </summary>
    private double laid, entered;
    /// <summary>
    /// Set to 1 by Pulse and decayed at rate 5 in Advance; drawStar turns it into a swell of up to
    /// 3.5%.
    /// </summary>
    private double starBeat;
    /// <summary>
    /// Holds the previous RenderingTime so that OnFrame can skip repeated callbacks for the same
    /// frame.
    /// </summary>
    private TimeSpan lastRenderingTime;
    private bool subscribed;
    /// <summary>
    /// field and ground are bitmap-cached and repainted only when their signature changes; ring is
    /// re-rendered on every OnRender.
    /// </summary>
    private readonly DrawingVisual field = new();
    private readonly DrawingVisual ground = new();
    private readonly DrawingVisual ring = new();
    private readonly double?[] metrics = new double?[3];
    private readonly Geometry starBody;
    private readonly Geometry starShade;
    /// <summary>
    /// The unit, to one decimal, at the last paint of each cached visual; a matching signature
    /// skips the redraw.
    /// </summary>
    private string groundSignature = "";
    private string fieldSignature = "";

    /// <summary>
    /// The base shape. Twisted and DrawMetrics derive altered copies from it with with-expressions,
    /// and it is never modified.
    /// </summary>
    private readonly Brand.MarkSpec spec = new Brand.MarkSpec
    {
        Slats = 190,
        Radius = 0.8,
        SlatHeight = 0.24,
        SlatLeanDegrees = 50,
        SlatFill = 0.24,
        SlatDepth = 0.175,
        ElevationDegrees = 25,
        RollDegrees = 14,
        Perspective = 0.2,
        TwistDegrees = 40,
        TwistWaves = 2,
        CounterTwistDegrees = 24,
        CounterTwistWaves = 3,
        CounterTwistPhaseDegrees = 40,
        StarWidth = 0.55,
        StarHeight = 0.75,
        StarWaist = 0.086,
        StarFillet = 0.24,
    };

    public OrbitStage()
    {
        // This consumes the first 512 draws of random, before Advance starts using the generator
        // for pulses.
        jitter = Enumerable.Range(0, 512).Select(_ => random.NextDouble()).ToArray();
        starBody = Brand.BrandGeometry.Star(spec);
        // The shaded part of the star is the star intersected with the shade wedges. It is
        // computed and frozen once, because the star is only scaled and moved when drawn.
        starShade = Geometry.Combine(starBody, Brand.BrandGeometry.ShadeWedges, GeometryCombineMode.Intersect, null);
        starShade.Freeze();
        // Clicks and hover pass through the stage to whatever lies beneath it.
        IsHitTestVisible = false;
        // The ground bitmap is rendered at 1.5 times its size so the blurred shadow stays sharp
        // when composed; the field uses the default scale.
        ground.CacheMode = new BitmapCache { RenderAtScale = 1.5 };
        field.CacheMode = new BitmapCache();
        // The order here must match GetVisualChild: the field is behind the ground, and the ground
        // is behind the ring.
        AddVisualChild(field);
        AddVisualChild(ground);
        AddVisualChild(ring);

        // All three events funnel into UpdateSubscription, which returns early when nothing has
        // changed, so repeated events are harmless.
        IsVisibleChanged += (_, _) => UpdateSubscription();
        Loaded += (_, _) => UpdateSubscription();
        Unloaded += (_, _) => UpdateSubscription();
        Palette.Changed += InvalidateVisual;
    }

    public StageMode Mode { get => (StageMode)GetValue(ModeProperty); set => SetValue(ModeProperty, value); }
    public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
    /// <summary>
    /// Idle with a positive Progress is the starting phase. It sets its own speeds and drives laid
    /// from Progress.
    /// </summary>
    private bool Starting => Mode == StageMode.Idle && Progress > 0;
    public bool ReduceMotion { get => (bool)GetValue(ReduceMotionProperty); set => SetValue(ReduceMotionProperty, value); }
    public bool Suspended { get => (bool)GetValue(SuspendedProperty); set => SetValue(SuspendedProperty, value); }
    public Point Anchor { get => (Point)GetValue(AnchorProperty); set => SetValue(AnchorProperty, value); }
    public double Scale { get => (double)GetValue(ScaleProperty); set => SetValue(ScaleProperty, value); }
    /// <summary>
    /// These plain properties do not invalidate anything; a change shows up at the next render.
    /// ShowField is checked by DrawField.
    /// </summary>
    public bool ShowField { get; set; } = true;
    public bool MetricLeaders { get; set; }
    public bool CurvedMetricLabels { get; set; }

    /// <summary>An angle on the orbit, nose on by default — where the pulse blooms.</summary>
    public void Pulse(double angle = LayFrom) { if (!ReduceMotion) { pulses.Add((0, angle)); starBeat = 1; } }

    /// <summary>
    /// Where, in element coordinates, the top of the slat at this angle sits
    /// in the current twist.
    /// </summary>
    public Point InputLandingPoint(double angle)
    {
        // The mapping uses the same unit and anchor as OnRender. For example, with height 400 and
        // Scale 0.46 the unit is 184, so a face point (0.5, -0.2) lands 92 DIPs right of the
        // anchor and 36.8 DIPs above it.
        var face = Brand.BrandGeometry.SlatTop(Twisted(twistTurn), angle);
        var unit = ActualHeight * Scale;
        return new Point(ActualWidth * Anchor.X + face.X * unit, ActualHeight * Anchor.Y + face.Y * unit);
    }

    /// <summary>How much of the twist shows, from 0 to 1.</summary>
    public void Twist(double amount, bool immediately = false)
    {
        // The amount is clamped to 0–1. Unless the change is immediate, Advance eases towards it
        // at rate 1.5 and snaps once the gap is under 0.001.
        twistWanted = Math.Clamp(amount, 0, 1);
        if (immediately) twistShown = twistWanted;
        InvalidateVisual();
    }

    /// <summary>Runs the entrance again.</summary>
    public void Replay() { entered = 0; InvalidateVisual(); }

    /// <summary>Screenshot-tour support: both clocks move by exactly this many seconds, then one frame paints.</summary>
    public void Step(double seconds) { Advance(seconds); InvalidateVisual(); }

    // ------------------------------------------------------------------

    private void UpdateSubscription()
    {
        // The frame handler should run only while all three conditions hold; comparing with
        // subscribed keeps OnFrame from being added twice.
        bool wanted = IsLoaded && IsVisible && !Suspended;
        if (wanted == subscribed) return;
        subscribed = wanted;
        if (wanted)
        {
            // Resetting lastFrame makes the first dt after resubscribing start from now, not from
            // when the stage was hidden.
            lastFrame = clock.Elapsed.TotalSeconds;
            CompositionTarget.Rendering += OnFrame;
        }
        else CompositionTarget.Rendering -= OnFrame;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        if (e is RenderingEventArgs rendering)
        {
            // Rendering can fire more than once for the same frame; a repeated RenderingTime would
            // advance the clocks twice.
            if (rendering.RenderingTime == lastRenderingTime) return;
            lastRenderingTime = rendering.RenderingTime;
        }
        double now = clock.Elapsed.TotalSeconds;
        // After a stall the animation advances at most 0.1 seconds, so a long pause cannot make it
        // jump.
        double dt = Math.Min(now - lastFrame, 0.1);
        lastFrame = now;
        Advance(dt);

        // Under ReduceMotion a repaint happens only while something is still changing. Without
        // ReduceMotion every frame invalidates.
        bool moving = Mode == StageMode.Active || Starting || pulses.Count > 0 || entered < 1 || Palette.IsAlert
            || Math.Abs(speed - TargetSpeed()) > 0.002 || twistRate > 0.05 || twistShown != twistWanted;
        if (ReduceMotion && !moving) return;
        InvalidateVisual();
    }

    /// <summary>
    /// phase grows by speed × 190 a second: 2.28 while idle, 5.7 while starting and 9.5 while
    /// active. Alert and ReduceMotion bring it to rest.
    /// </summary>
    private double TargetSpeed()
    {
        if (ReduceMotion || Palette.IsAlert) return 0;
        if (Starting) return 0.03;
        return Mode switch
        {
            StageMode.Idle => 0.012,
            StageMode.Active => 0.05,
            _ => 0,
        };
    }

    /// <summary>How fast the twist itself turns, in degrees a second.</summary>
    private double TargetTwistRate()
    {
        // This value feeds twistTurn, which shifts TwistPhaseDegrees by that many degrees a
        // second.
        if (ReduceMotion || Palette.IsAlert) return 0;
        if (Starting) return 26;
        return Mode switch
        {
            StageMode.Idle => 14,
            StageMode.Active => 34,
            _ => 0,
        };
    }

    private void Advance(double seconds)
    {
        // This is exponential easing, which closes a fixed share of the gap per unit of time
        // whatever the frame rate. At rate 2.2 and a 0.016 s frame, 1 − e^−0.0352 ≈ 0.035, so 3.5%
        // of the distance is covered.
        double Ease(double current, double target, double rate, double dt)
            => current + (target - current) * (1 - Math.Exp(-rate * dt));

        speed = Ease(speed, TargetSpeed(), 2.2, seconds);
        twistRate = Ease(twistRate, TargetTwistRate(), 2.2, seconds);
        twistTurn += twistRate * seconds;
        // Snapping within 0.001 makes twistShown exactly equal to twistWanted, which lets the
        // "moving" check in OnFrame come to rest.
        twistShown = Math.Abs(twistWanted - twistShown) < 0.001 ? twistWanted
            : Ease(twistShown, twistWanted, 1.5, seconds);

        phase += speed * seconds * spec.Slats;
        // Under ReduceMotion the divisor is 0.001, so any frame of a millisecond or more finishes
        // the entrance at once.
        entered = Math.Min(1, entered + seconds / (ReduceMotion ? 0.001 : EntranceSeconds));
        // While starting, the target follows Progress: Progress 0.5 gives 0.12 + 0.41 = 0.53 of
        // the ring laid. Otherwise the target is the full ring.
        double laying = Starting ? 0.12 + 0.82 * Math.Clamp(Progress, 0, 1) : 1;
        laid = Ease(laid, laying, Starting ? 3.5 : 2.4, seconds);
        starBeat = Ease(starBeat, 0, 5, seconds);

        // The loop runs backwards so that RemoveAt does not skip the element that moves into the
        // freed index.
        for (int i = pulses.Count - 1; i >= 0; i--)
        {
            // The tuple is a value, so it is rebuilt and stored back rather than changed in place.
            pulses[i] = (pulses[i].Age + seconds * 0.85, pulses[i].Angle);
            if (pulses[i].Age > 1) pulses.RemoveAt(i);
        }
        // While active, each frame adds a pulse with probability seconds × 0.9, which is about 0.9
        // pulses a second, and never more than three at a time.
        if (Mode == StageMode.Active && !ReduceMotion && pulses.Count < 3 && random.NextDouble() < seconds * 0.9)
            pulses.Add((0, LayFrom));
    }

    /// <summary>The slat's world-space pose this frame.</summary>
    private Brand.SlatPose PoseOf(int index, double angle)
    {
        // This normalises to a fraction of a turn in [0, 1) measured from LayFrom; the double
        // modulo handles negative differences. An angle of LayFrom + π gives 0.5.
        double turnedAngle = (((angle - LayFrom) % (Math.PI * 2)) + Math.PI * 2) % (Math.PI * 2) / (Math.PI * 2);
        double scale = 1, lift = 0;

        if (entered < 1)
        {
            // The entrance: each slat grows in as the advancing edge reaches
            // its place around the ring.
            double dropping = Smooth(entered, 0, 1) * 1.07;
            double dropped = Smooth(turnedAngle - 0.02, turnedAngle + 0.05, dropping);
            // A slat the edge has not yet reached gets a zero pose and does not show.
            if (dropped <= 0) return new Brand.SlatPose(0, 0, 0, 0);
            scale *= dropped;
            lift += (1 - dropped) * 0.16;
        }

        if (laid < 0.995)
        {
            // While starting, the slats past the laid fraction shrink down.
            scale *= 0.1 + 0.9 * (1 - Smooth(laid - 0.04, laid + 0.02, turnedAngle));
        }

        if (Palette.IsAlert)
        {
            // A roll below 0.22 hides the slat, which is about a fifth of them. The rest scale
            // between 0.35 and 1.25, and a second lookup lifts them by up to ±0.04.
            double roll = jitter[index % jitter.Length];
            scale *= roll < 0.22 ? 0 : 0.35 + 0.9 * roll;
            lift += (jitter[(index * 7 + 3) % jitter.Length] - 0.5) * 0.08;
        }

        foreach (var (age, pulseAngle) in pulses)
        {
            // Each pulse travels a full turn as its age goes from 0 to 1. Within 0.42 radians of
            // it a cos² bloom applies; dead on, the slat lifts by 0.035 and scales by 1.22.
            double delta = AngularDistance(angle, pulseAngle + age * Math.PI * 2);
            if (delta < 0.42)
            {
                double bloom = Math.Cos(delta / 0.42 * Math.PI / 2);
                lift += 0.035 * bloom * bloom;
                scale *= 1 + 0.22 * bloom * bloom;
            }
        }

        return new Brand.SlatPose(scale, lift, 0, 0);
    }

    /// <summary>The twist, scaled by how far it has assembled and the current turn.</summary>
    private Brand.MarkSpec Twisted(double turn) => spec with
    {
        TwistDegrees = spec.TwistDegrees * twistShown,
        CounterTwistDegrees = spec.CounterTwistDegrees * twistShown,
        TwistPhaseDegrees = spec.TwistPhaseDegrees + turn,
        CounterTwistPhaseDegrees = spec.CounterTwistPhaseDegrees - turn * 0.62, // slower, setting up the slip
    };

    // ------------------------------------------------------------------

    private void DrawGround(double unit, bool alert)
    {
        // Every vector off the star's own projection, in DIPs so it stays
        // crisp at any window size.
        string signature = FormattableString.Invariant($"{unit:0.0}");
        ground.Opacity = alert ? 0 : 1;
        if (alert || signature == groundSignature) return;
        groundSignature = signature;

        using var context = ground.RenderOpen();
        Point Scaled(Point point) => new(point.X * unit, point.Y * unit);

        // A soft wash on the ground beneath the ring.
        var pool = new RadialGradientBrush(Color.FromArgb(34, 19, 20, 22), Color.FromArgb(0, 19, 20, 22));
        var centreOfGround = Brand.BrandGeometry.Project(spec, 0, GroundLevel, 0, out _);
        // The wash is rotated by the negative roll so that it lies along the tilted ground.
        context.PushTransform(new RotateTransform(-spec.RollDegrees));
        context.DrawEllipse(pool, null,
            new Point(centreOfGround.X * unit + unit * 0.05, centreOfGround.Y * unit),
            unit * 1.12, unit * 0.54);
        context.Pop();

        // The shadow lies flat on the ground plane, drawn several times with
        // small offsets to soften its edge.
        var wedges = new StreamGeometry { FillRule = FillRule.Nonzero };
        using (var geo = wedges.Open())
            foreach (var polygon in Brand.BrandGeometry.Shadow(spec, GroundLevel))
            {
                // A polygon with fewer than three points cannot enclose an area and is skipped.
                if (polygon.Length < 3) continue;
                geo.BeginFigure(Scaled(polygon[0]), isFilled: true, isClosed: true);
                geo.PolyLineTo([.. polygon.Skip(1).Select(Scaled)], false, false);
            }
        wedges.Freeze();

        var shadow = new SolidColorBrush(Color.FromArgb(7, 19, 20, 22));
        shadow.Freeze();
        double blur = unit * 0.016;
        // Seven copies at alpha 7, shifted by up to two blur steps (unit × 0.016), pile up darkest
        // in the middle and fade at the edge.
        foreach (var (dx, dy) in new (double, double)[] { (0, 0), (1, .5), (-1, -.5), (.5, -1), (-.5, 1), (2, 1), (-2, -1) })
        {
            context.PushTransform(new TranslateTransform(dx * blur, dy * blur));
            context.DrawGeometry(shadow, null, wedges);
            context.Pop();
        }
    }

    /// <summary>
    /// A grid of small dots around the star, darker towards a band just
    /// outside the ring and fading out towards the edges.
    /// </summary>
    private void DrawField(double unit, bool alert)
    {
        string signature = FormattableString.Invariant($"{unit:0.0}");
        field.Opacity = alert || !ShowField ? 0 : 1;
        // When hidden or in the alert state only the opacity changes. The cached drawing is kept,
        // so turning the field back on at the same size shows it again without a repaint.
        if (alert || !ShowField || signature == fieldSignature) return;
        fieldSignature = signature;

        using var context = field.RenderOpen();
        // This is the dot spacing, at least 13 DIPs. With unit 184 it is 15.09, which gives 31
        // columns and 22 rows each side, so a grid of 63 by 45.
        double dotRadius = Math.Max(13, unit * 0.082);

        double reach = unit * 2.5, vertical = unit * 1.75;
        var greys = Enumerable.Range(1, 6)
            .Select(level => { var b = new SolidColorBrush(Color.FromArgb((byte)(level * 9), 19, 20, 22)); b.Freeze(); return b; })
            .ToArray();
        int columns = (int)Math.Ceiling(reach / dotRadius);
        int rows = (int)Math.Ceiling(vertical / dotRadius);
        for (int row = -rows; row <= rows; row++)
            for (int col = -columns; col <= columns; col++)
            {
                double cx = col * dotRadius, cy = row * dotRadius;
                double nested = Math.Sqrt(cx * cx / (reach * reach) + cy * cy / (vertical * vertical));
                double circle = Math.Sqrt((cx / (unit * 1.5)) * (cx / (unit * 1.5)) + (cy / (unit * 0.86)) * (cy / (unit * 0.86)));
                // The edge fade (nested) multiplies a ramp that rises between 0.92 and 1.45 of the
                // ellipse just outside the ring. The product times six, rounded, picks one of six
                // greys of alpha 9 to 54; zero draws nothing.
                int shade = (int)Math.Round(Smooth(0, 0.55, 1 - nested) * Smooth(0.92, 1.45, circle) * greys.Length);
                if (shade > 0) context.DrawRectangle(greys[shade - 1], null, new Rect(cx - 0.8, cy - 0.8, 1.6, 1.6));
            }
    }

    /// <summary>
    /// The start angles, in degrees, are 120 apart. Each arc spans 108 degrees, so 12-degree gaps
    /// separate them.
    /// </summary>
    private static readonly double[] MetricStarts = [-174, -54, 66];

    /// <summary>
    /// CPU, GPU and RAM as arcs on an orbit round the same centre, each
    /// sweeping up to 108 degrees at a hundred percent.
    /// </summary>
    private void DrawMetrics(DrawingContext context, double unit, Point centre)
    {
        // The metrics use their own steeper elevation and the untwisted base spec, so the arcs
        // ignore the phase and the twist.
        var shape = spec with { ElevationDegrees = 38 };

        Point To(double degrees, double radius)
        {
            var (lateral, vertical, toViewer) = Brand.BrandGeometry.OrbitPoint(shape, degrees * Math.PI / 180, radius);
            var point = Brand.BrandGeometry.Project(shape, lateral, vertical, toViewer, out _);
            return new Point(centre.X + point.X * unit, centre.Y + point.Y * unit);
        }

        var tick = new Pen(Palette.Line, 1);
        var colors = new Brush[]
        {
            Palette.Ink,       // CPU
            Palette.Accent,    // GPU
            Palette.InkSoft,   // RAM
        };
        for (int index = 0; index < metrics.Length; index++)
        {
            var color = colors[index];
            double start = MetricStarts[index];

            Geometry QuarterAt(double sweep)
            {
                var geometry = new StreamGeometry();
                using (var geo = geometry.Open())
                {
                    geo.BeginFigure(To(start, 1.13), false, false);
                    // There is one straight segment per 3 degrees of sweep, so a full 108-degree
                    // track has 36 segments.
                    int cuts = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / 3));
                    for (int cut = 1; cut <= cuts; cut++)
                        geo.LineTo(To(start + sweep * cut / cuts, 1.13), true, false);
                }
                geometry.Freeze();
                return geometry;
            }

            // The track, dotted while there is no reading, with eleven ticks,
            // every fifth longer; the level as a thick arc with a dot at its end.
            bool valid = metrics[index] is double v && v >= 0 && double.IsFinite(v);
            context.DrawGeometry(null, new Pen(Palette.Line, 2) { DashStyle = valid ? DashStyles.Solid : DashStyles.Dot }, QuarterAt(108));
            // Eleven ticks sit 10.8 degrees apart; steps 0, 5 and 10, which are 0%, 50% and 100%,
            // reach further out.
            for (int step = 0; step <= 10; step++) context.DrawLine(tick, To(start + step * 10.8, 1.17), To(start + step * 10.8, step % 5 == 0 ? 1.215 : 1.19));
            if (valid)
            {
                // The percentage is clamped to 0–100 and turned into degrees: 50% sweeps 54
                // degrees. The end dot is drawn even at 0%.
                double swept = Math.Clamp(metrics[index]!.Value, 0, 100) * 1.08;
                if (swept > 0) context.DrawGeometry(null, new Pen(color, 3), QuarterAt(swept));
                context.DrawEllipse(Palette.Panel, new Pen(color, 1.7), To(start + swept, 1.13), 3.3, 3.3);
            }

            if (CurvedMetricLabels)
            {
                string name = index switch
                {
                    0 => "CPU",
                    1 => "GPU",
                    _ => "RAM",
                };
                string value = valid
                    ? $"{metrics[index]!.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}%"
                    : "-";
                string textValue = $"{name}  {value}";
                // start + 54 is the middle of the arc. The GPU label instead sits just past its
                // start.
                double middle = index == 1 ? start + 4 : start + 54;
                DrawCurvedMetric(context, textValue, middle, angle => To(angle, 1.285), color, Math.Clamp(unit * 0.065, 11, 16));
            }

            if (MetricLeaders)
            {
                // CPU and GPU lead out to the sides, RAM down to the bottom edge.
                var level = To(start + 54, 1.235);
                var target = index switch
                {
                    0 => new Point(ActualWidth / 3 - 22, level.Y),
                    1 => new Point(ActualWidth * 2 / 3 + 22, level.Y),
                    _ => new Point(centre.X, ActualHeight - 10),
                };
                context.DrawLine(tick, level, target);
                context.DrawEllipse(color, null, level, 2, 2);
            }
        }
    }

    private void DrawCurvedMetric(DrawingContext context, string text, double middle, Func<double, Point> at, Brush ink, double size)
    {
        var typeface = new Typeface(Type.Mono, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        // Each character becomes its own FormattedText so it can be rotated separately along the
        // curve.
        var glyphs = text.Select(character => new FormattedText(character.ToString(), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, size, ink, VisualTreeHelper.GetDpi(this).PixelsPerDip)).ToArray();
        double width = glyphs.Sum(glyph => glyph.WidthIncludingTrailingWhitespace);
        // The direction is chosen so that text runs left to right on screen wherever the arc's
        // middle lies.
        double direction = at(middle + 0.1).X >= at(middle - 0.1).X ? 1 : -1;
        // The arc is sampled at 85 points, one degree apart, spanning 42 degrees either side of
        // middle, with cumulative lengths in distances.
        var arc = Enumerable.Range(0, 85).Select(index => at(middle + direction * (index - 42))).ToArray();
        var distances = new double[arc.Length];
        for (int index = 1; index < arc.Length; index++) distances[index] = distances[index - 1] + (arc[index] - arc[index - 1]).Length;
        // Starting half the spare length in centres the text on the arc.
        double position = (distances[^1] - width) / 2;
        int segment = 1;
        foreach (var glyph in glyphs)
        {
            double glyphWidth = glyph.WidthIncludingTrailingWhitespace;
            double sample = position + glyphWidth / 2;
            while (segment < arc.Length - 1 && distances[segment] < sample) segment++;
            var tangent = arc[segment] - arc[segment - 1];
            double fraction = (sample - distances[segment - 1]) / tangent.Length;
            var point = arc[segment - 1] + tangent * fraction;
            context.PushTransform(new TranslateTransform(point.X, point.Y));
            // Each glyph is centred on its point and turned to the local tangent. The two pushes
            // are popped in reverse order.
            context.PushTransform(new RotateTransform(Math.Atan2(tangent.Y, tangent.X) * 180 / Math.PI));
            context.DrawText(glyph, new Point(-glyphWidth / 2, -glyph.Height / 2));
            context.Pop(); context.Pop();
            position += glyphWidth;
        }
    }

    // ------------------------------------------------------------------

    protected override int VisualChildrenCount => 3;
    /// <summary>
    /// The indexes must match the AddVisualChild order in the constructor.
    /// </summary>
    protected override System.Windows.Media.Visual GetVisualChild(int index) => index switch
    {
        0 => field,
        1 => ground,
        _ => ring,
    };

    /// <summary>
    /// The supplied context goes unused: everything is drawn into the ring visual. Below 40 DIPs
    /// either way the ring is cleared and the field and ground keep their last drawing.
    /// </summary>
    protected override void OnRender(DrawingContext unused)
    {
        using var context = ring.RenderOpen();
        if (ActualWidth < 40 || ActualHeight < 40) return;
        double unit = ActualHeight * Scale;
        var centre = new Point(ActualWidth * Anchor.X, ActualHeight * Anchor.Y);
        bool alert = Palette.IsAlert;
        // The twist follows the current turn and the per-frame phase; both come from Advance.
        var shape = Twisted(twistTurn) with { Phase = phase };

        DrawField(unit, alert);
        // Round to the device pixel: a cached visual offset off the integer
        // grid is what softened the tiles and lines on the second monitor.
        field.Offset = new Vector(Math.Round(centre.X), Math.Round(centre.Y));
        DrawGround(unit, alert);
        // The ground offset is not rounded. The ground's cache is rendered at 1.5×.
        ground.Offset = new Vector(centre.X, centre.Y);

        // PoseOf is called back for each slat with the current entrance, laying, alert and pulse
        // state.
        var slats = Brand.BrandGeometry.Slats(shape, (index, angle) => PoseOf(index, angle));

        // Each face's tone runs from deep through shade and face to light.
        Color Tone(double light) => light < 0.50 ? Palette.Mix(Palette.SlatDeep, Palette.SlatShade, Smooth(0, 0.5, light))
            : light < 0.78 ? Palette.Mix(Palette.SlatShade, Palette.SlatFace, Smooth(0.5, 0.78, light))
            : Palette.Mix(Palette.SlatFace, Palette.SlatLight, Smooth(0.78, 1, light));

        // Brushes and pens are frozen and reused: allocating a few hundred of
        // them every rendered frame is what showed up as composition stalls.
        var brushes = new Dictionary<int, SolidColorBrush>();
        SolidColorBrush Brush(Color color)
        {
            // Colours are packed into ARGB integers as keys. The cache lives for one render, so
            // equal colours in a frame share one frozen brush.
            int key = color.A << 24 | color.R << 16 | color.G << 8 | color.B;
            if (!brushes.TryGetValue(key, out var brush)) { brush = new SolidColorBrush(color); brush.Freeze(); brushes[key] = brush; }
            return brush;
        }

        if (ShowMetrics) DrawMetrics(context, unit, centre);

        var pens = new Dictionary<(int, int), Pen>();
        Pen Pen(Color color, double width)
        {
            // The width is quantised to quarter DIPs, so widths within about 0.125 of each other
            // share a pen.
            var key = (color.A << 24 | color.R << 16 | color.G << 8 | color.B, (int)Math.Round(width * 4));
            if (!pens.TryGetValue(key, out var pen)) { pen = new Pen(Brush(color), key.Item2 / 4d); pen.Freeze(); pens[key] = pen; }
            return pen;
        }

        // Without metrics, two thin orbit rings surround the slats.
        if (!ShowMetrics) foreach (double offPlane in new[] { 1.04, 1.22 })
        {
            var orbit = new StreamGeometry();
            using (var geo = orbit.Open())
            {
                const int segments = 96;
                for (int i = 0; i <= segments; i++)
                {
                    double angle = Math.PI * 2 * i / segments;
                    var (lateral, vertical, toViewer) = Brand.BrandGeometry.OrbitPoint(shape, angle, offPlane);
                    var point = Brand.BrandGeometry.Project(shape, lateral, vertical, toViewer, out _);
                    var p = new Point(centre.X + point.X * unit, centre.Y + point.Y * unit);
                    if (i == 0) geo.BeginFigure(p, isFilled: false, isClosed: false);
                    else geo.LineTo(p, isStroked: true, isSmoothJoin: false);
                }
            }
            context.DrawGeometry(null, new Pen(Palette.Line, 1), orbit);
        }

        // The star is drawn just before the first face marked Near, so earlier faces paint behind
        // it and the rest over it. If no face is Near, it is drawn last.
        bool starDrawn = false;
        void drawStar()
        {
            starDrawn = true;
            // The star swells briefly with each pulse.
            double swell = 1 + 0.035 * starBeat;
            var local = new TransformGroup { Children = { new ScaleTransform(unit * swell, unit * swell), new TranslateTransform(centre.X, centre.Y) } };
            context.PushTransform(local);
            context.DrawGeometry(Brush(Palette.Star), null, starBody);
            context.DrawGeometry(Brush(Palette.StarShade), null, starShade);
            context.Pop();
        }

        foreach (var face in slats)
        {
            if (!starDrawn && face.Near) drawStar();
            Color fill = Tone(face.Light);

            if (!alert)
            {
                var (lateral, vertical, depth) = Brand.BrandGeometry.OrbitPoint(shape, face.Angle, shape.Radius);
                Brand.BrandGeometry.Project(shape, lateral, vertical, depth, out double z);
                // Faces whose projected z is below −0.12 get 28% of the dim colour, faces above
                // 0.12 get none, and a smooth step blends between.
                fill = Palette.Mix(fill, Palette.SlatDim, 0.28 * (1 - Smooth(-0.12, 0.12, z)));
            }
            foreach (var (age, pulseAngle) in pulses)
            {
                double delta = AngularDistance(face.Angle, pulseAngle + age * Math.PI * 2);
                if (delta < 0.30)
                    fill = Palette.Mix(fill, Palette.Pulse, (1 - delta / 0.30) * (1 - age * 0.5) * (face.Tone == Brand.SlatTone.Top ? 0.95 : 0.6));
            }

            Point P(Point p) => new(centre.X + p.X * unit, centre.Y + p.Y * unit);
            var cornerA = P(face.A);
            var cornerB = P(face.B);
            var cornerC = P(face.C);
            var cornerD = P(face.D);

            // Side faces are filled as four-corner polygons.
            if (face.Tone == Brand.SlatTone.Side)
            {
                var leaf = new StreamGeometry();
                using (var geo = leaf.Open())
                {
                    geo.BeginFigure(cornerA, isFilled: true, isClosed: true);
                    geo.PolyLineTo([cornerB, cornerC, cornerD], false, false);
                }
                context.DrawGeometry(Brush(fill), null, leaf);
            }
            else
            {
                // Other faces are drawn as one stroke from the midpoint of edge AB to the midpoint
                // of edge DC, as wide as AB. The 0.9 minimum keeps edge-on faces visible.
                context.DrawLine(Pen(fill, Math.Max(0.9, (cornerB - cornerA).Length)),
                    new Point((cornerA.X + cornerB.X) / 2, (cornerA.Y + cornerB.Y) / 2),
                    new Point((cornerD.X + cornerC.X) / 2, (cornerD.Y + cornerC.Y) / 2));
            }
        }
        if (!starDrawn) drawStar();
    }

    private static double Smooth(double edge0, double edge1, double value)
    {
        // This is a smoothstep: a clamped linear position turned into 3t² − 2t³, giving 0 below
        // edge0 and 1 above edge1. Smooth(0, 1, 0.25) is about 0.156.
        double t = Math.Clamp((value - edge0) / (edge1 - edge0), 0, 1);
        return t * t * (3 - 2 * t);
    }

    private static double AngularDistance(double a, double b)
    {
        // The result is the shorter way round the circle, between 0 and π, whatever the number of
        // whole turns between the two angles.
        double d = Math.Abs(a - b) % (Math.PI * 2);
        return d > Math.PI ? Math.PI * 2 - d : d;
    }
}
