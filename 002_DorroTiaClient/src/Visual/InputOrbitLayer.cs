/*
 * Animates glowing dots that travel from a point inside a field, loop once around the field's
 * bounds and then curve to a landing point on an OrbitStage, ending in a short burst of sparks.
 * Send queues a flight and hooks the per-frame Rendering event. Frame retires flights and sparks
 * and repaints, while OnRender rebuilds each route and draws it. Send, Frame and OnRender share
 * the flight and spark lists and one stopwatch clock. The layer unhooks itself through Clear once
 * both lists are empty or the element unloads.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace DorroTia.Client.Visual;

/// <summary>Transparent layer drawing chip release trajectories over non-clipping animation space.</summary>
public sealed class InputOrbitLayer : FrameworkElement
{
    /// <summary>
    /// Seconds a flight takes from its start time to landing; progress in OnRender is elapsed time
    /// divided by this.
    /// </summary>
    private const double travel = 1.45;
    private readonly List<Flight> flights = [];
    private readonly List<Spark> sparks = [];
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private bool subscribed;

    public InputOrbitLayer()
    {
        // Purely decorative, so it never takes mouse input from the controls beneath it.
        IsHitTestVisible = false;
        ClipToBounds = true;
        // Detaches from the static Rendering event when the layer leaves the tree, so no frames
        // keep running for it.
        Unloaded += (_, _) => Clear();
    }

    public void Send(FrameworkElement field, Point origin, int index, double delay, OrbitStage stage)
    {
        // Nothing is queued while the layer, field or stage is hidden, while motion is reduced or
        // while the stage is suspended.
        if (!IsLoaded || !field.IsVisible || !stage.IsVisible || stage.ReduceMotion || stage.Suspended) return;
        // The angle is 2.35 minus (index * 0.137) % 1.7, because * and % bind left to right; index
        // 0 gives 2.35 and index 5 gives 1.665, so angles stay within (0.65, 2.35].
        flights.Add(new(field, origin, clock.Elapsed.TotalSeconds + delay, 2.35 - index * 0.137 % 1.7, stage));
        // The subscribed flag keeps Frame from being attached twice when flights overlap.
        if (subscribed) return;
        CompositionTarget.Rendering += Frame;
        subscribed = true;
    }

    public void Clear()
    {
        flights.Clear();
        sparks.Clear();
        if (subscribed) CompositionTarget.Rendering -= Frame;
        subscribed = false;
        InvalidateVisual();
    }

    private void Frame(object? sender, EventArgs e)
    {
        var now = clock.Elapsed.TotalSeconds;
        // Walks backwards so RemoveAt does not shift the entries still to be visited.
        for (var index = flights.Count - 1; index >= 0; index--)
        {
            var flight = flights[index];
            if (!flight.Field.IsVisible || !flight.Stage.IsVisible || flight.Stage.ReduceMotion || flight.Stage.Suspended)
            {
                flights.RemoveAt(index);
                continue;
            }
            // Flights still in the air are kept; a landed one pulses the stage and is swapped for
            // sparks.
            if (now < flight.Start + travel) continue;
            var stop = flight.Stage.TranslatePoint(flight.Stage.InputLandingPoint(flight.Angle), this);
            flight.Stage.Pulse(flight.Angle);
            for (var spark = 0; spark < 9; spark++)
            {
                var angle = spark / 9.0 * Math.PI * 2 + 0.3;
                // Spark speed cycles with spark % 3, giving horizontal speeds of 13, 23 and 33 and
                // vertical speeds of 10, 17 and 24, so the burst is uneven.
                sparks.Add(new(stop, new(Math.Cos(angle) * (13 + spark % 3 * 10), Math.Sin(angle) * (10 + spark % 3 * 7)), now));
            }
            flights.RemoveAt(index);
        }
        sparks.RemoveAll(spark => now - spark.Start > 0.55);
        // Once nothing is left to draw, Clear unhooks the frame handler and repaints an empty
        // layer.
        if (flights.Count == 0 && sparks.Count == 0) { Clear(); return; }
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext context)
    {
        var now = clock.Elapsed.TotalSeconds;
        foreach (var flight in flights)
        {
            var progress = (now - flight.Start) / travel;
            // Skips flights whose delay has not yet passed and flights that have reached the
            // landing point.
            if (progress is < 0 or >= 1) continue;
            var source = flight.Field.TransformToVisual(this).TransformBounds(new(flight.Field.RenderSize));
            var from = flight.Field.TranslatePoint(flight.Origin, this);
            var to = flight.Stage.TranslatePoint(flight.Stage.InputLandingPoint(flight.Angle), this);
            // The path climbs 7 units above the field, runs around its bounding box from the
            // top-left corner down, right and back up, then continues along the curve.
            var route = new Point[] {
                from, new(from.X, source.Top - 7),
                new(source.Left - 7, source.Top - 7),
                new(source.Left - 7, source.Bottom + 8),
                new(source.Right + 9, source.Bottom + 8),
                new(source.Right + 9, source.Top - 7)
            }.ToList();
            var start = route[^1];
            var control1 = new Point(start.X + (to.X - start.X) * 0.36, start.Y - 22);
            var control2 = new Point(to.X - 36, to.Y + 48);
            // Samples a cubic Bezier from the loop's last corner to the landing point in 42 steps.
            for (var step = 1; step <= 42; step++)
            {
                var t = step / 42.0; var inverse = 1 - t;
                route.Add(new(
                    inverse * inverse * inverse * start.X + 3 * inverse * inverse * t * control1.X + 3 * inverse * t * t * control2.X + t * t * t * to.X,
                    inverse * inverse * inverse * start.Y + 3 * inverse * inverse * t * control1.Y + 3 * inverse * t * t * control2.Y + t * t * t * to.Y));
            }
            var lengths = new double[route.Count];
            // Maps a fraction of the whole path length to a point by finding the first segment
            // whose cumulative length reaches that distance; the 0.001 floor avoids dividing by
            // zero on repeated points.
            Point At(double fraction)
            {
                var clamped = Math.Clamp(fraction, 0, 1);
                var distance = clamped * lengths[^1];
                var index = 1;
                while (index < route.Count - 1 && lengths[index] < distance) index++;
                return route[index - 1] + (route[index] - route[index - 1]) * ((distance - lengths[index - 1]) / Math.Max(0.001, lengths[index] - lengths[index - 1]));
            }
            for (var index = 1; index < route.Count; index++) lengths[index] = lengths[index - 1] + (route[index] - route[index - 1]).Length;
            // Smoothstep easing, so the dot starts and finishes slowly.
            var eased = progress * progress * (3 - 2 * progress);
            // Draws 20 short segments behind the head; alpha runs from about 4 at trail 20 to
            // about 83 at trail 1, and width grows toward the head.
            for (var trail = 20; trail >= 1; trail--)
            {
                var brush = new SolidColorBrush(Color.FromArgb((byte)((1 - trail / 21.0) * 87), 174, 238, 40));
                context.DrawLine(new(brush, 1.4 + (1 - trail / 21.0) * 1.4), At(eased - 0.0018 * trail), At(eased - 0.0018 * trail + 0.003));
            }
            Dot(context, At(eased), 2.6, 1);
            // A fading marker stays at the origin during the first 13% of the flight.
            if (progress < 0.13) Dot(context, from, 2.1, (1 - progress / 0.13) * 0.8);
        }
        foreach (var spark in sparks)
        {
            var age = now - spark.Start;
            // Sparks drift at their velocity, gain a downward pull of 9·age², and fade to zero at
            // 0.55 s, when Frame drops them.
            Dot(context, spark.At + spark.Velocity * age + new Vector(0, age * age * 9), 1.1, (1 - age / 0.55) * 0.7);
        }
    }

    private static void Dot(DrawingContext context, Point at, double radius, double opacity)
    {
        // Paired with the Pop below, so the opacity applies only to these three ellipses.
        context.PushOpacity(Math.Clamp(opacity, 0, 1));
        var glow = new RadialGradientBrush(Color.FromArgb(100, 165, 235, 28), Colors.Transparent);
        context.DrawEllipse(glow, null, at, radius + 9, radius + 9);
        context.DrawEllipse(new SolidColorBrush(Color.FromRgb(200, 255, 79)), null, at, radius, radius);
        context.DrawEllipse(new SolidColorBrush(Color.FromRgb(240, 255, 198)), null, new(at.X - 0.2, at.Y - 0.3), radius * 0.42, radius * 0.42);
        context.Pop();
    }

    private sealed record Flight(FrameworkElement Field, Point Origin, double Start, double Angle, OrbitStage Stage);
    private sealed record Spark(Point At, Vector Velocity, double Start);
}
