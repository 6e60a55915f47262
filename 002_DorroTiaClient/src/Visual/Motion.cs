/*
 * Provides easing curves, linear interpolation and a frame-driven timer for animations. Run
 * reports linear progress from 0 to 1 on each composition frame, and callers can shape that value
 * with the easing functions.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace DorroTia.Client.Visual;

/// <summary>Animation math: easing curves, lerp, rect lerp and the animation frame loop.</summary>
public static class Motion
{
    /// <summary>
    /// A cubic ease-in-out; both branches give 0.5 at t = 0.5, so the curve is continuous.
    /// </summary>
    public static double EaseInOut(double t) => t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;

    public static double EaseOut(double t) => 1 - Math.Pow(1 - t, 3);

    public static double EaseIn(double t) => t * t * t;

    public static double Lerp(double from, double to, double t) => from + (to - from) * t;

    /// <summary>
    /// Width and height are clamped at 0 because a WPF Rect cannot hold negative sizes.
    /// </summary>
    public static Rect Lerp(Rect from, Rect to, double t) => new(
        Lerp(from.X, to.X, t), Lerp(from.Y, to.Y, t),
        Math.Max(0, Lerp(from.Width, to.Width, t)), Math.Max(0, Lerp(from.Height, to.Height, t)));

    /// <summary>
    /// Rescales t to 0–1 within the window [from, to]; Span(0.5, 0.25, 0.75) is 0.5.
    /// </summary>
    public static double Span(double t, double from, double to) => Math.Clamp((t - from) / (to - from), 0, 1);

    /// <summary>Runs a linear-progress animation over the composition frames: apply(progress).</summary>
    public static Task Run(int milliseconds, Action<double> apply, bool instant = false)
    {
        // A zero or negative duration, or an instant request, applies the final state at once.
        if (instant || milliseconds <= 0)
        {
            apply(1); return Task.CompletedTask;
        }
        var done = new TaskCompletionSource();
        var watch = Stopwatch.StartNew();
        // Declared as null first so the lambda can remove itself from the event.
        EventHandler? frame = null;
        frame = (_, _) =>
        {
            var t = Math.Min(1, watch.Elapsed.TotalMilliseconds / milliseconds);
            apply(t);
            if (t >= 1)
            {
                CompositionTarget.Rendering -= frame;
                done.TrySetResult();
            }
        };
        // Applies the start state right away, before the first frame arrives.
        apply(0);
        CompositionTarget.Rendering += frame;
        return done.Task;
    }
}
