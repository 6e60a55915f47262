/*
 * Turns a game id into cover art for catalogue views. A plan resolves the id through a
 * presentation to an artwork reference and to a key built from the file's path, size and write
 * time. Decoding goes through a shared artwork cache guarded by one lock. For returns the image
 * synchronously; TryView first checks a small most-recently-used table of weak references, and
 * otherwise starts a background load whose result reaches views still showing that key on the
 * view's dispatcher. Setting Directory calls Forget, which empties every table and bumps a
 * generation so loads already in flight are discarded; a frozen placeholder drawn from the brand
 * slats is also offered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DorroTia.Client.Core;
using DorroTia.Brand;

namespace DorroTia.Client.Visual;

/// <summary>
/// Cover art, decoded once and shared by every catalogue view.
/// </summary>
public static class Covers
{
    /// <summary>Decodes cover bytes to at most 640 px on the longer side.
    /// Null means undecodable.</summary>
    private static DecodedCatalogArtwork<ImageSource>? Decode(CatalogArtworkBytes input)
    {
        // Only the exception types listed in the filter become a null result; any other exception
        // propagates to the caller.
        try
        {
            using var stream = new MemoryStream(input.Bytes, writable: false);
            // DelayCreation reads only the image header, so this first pass learns the pixel size
            // without decoding the whole image.
            var probe = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            var (width, height) = (probe.PixelWidth, probe.PixelHeight);

            // The probe moved the stream's position, so it is rewound before the real decode reads
            // it again.
            stream.Position = 0;
            var decoded = new BitmapImage();
            decoded.BeginInit();
            // OnLoad decodes everything during EndInit, which lets the using block dispose the
            // stream right after this method returns.
            decoded.CacheOption = BitmapCacheOption.OnLoad;
            // Only the longer side is capped, and WPF keeps the aspect ratio when just one decode
            // dimension is set. A 300x400 portrait takes the else branch and decodes at min(400,
            // MaxDecodedHeight) in height, while a square goes through the width branch; images
            // below the cap keep their size.
            if (width >= height)
            {
                decoded.DecodePixelWidth = System.Math.Min(width, CatalogArtworkFile.MaxDecodedWidth);
            }
            else
            {
                decoded.DecodePixelHeight = System.Math.Min(height, CatalogArtworkFile.MaxDecodedHeight);
            }

            decoded.StreamSource = stream;
            decoded.EndInit();
            // Freezing lets an image decoded on a thread-pool thread, as TryView arranges, be used
            // on the UI thread.
            decoded.Freeze();
            // The last value is whole bytes per pixel, rounded up and never below 4: 24 bpp gives
            // (24+7)/8 = 3, which is raised to 4, and 32 bpp gives 4.
            return new DecodedCatalogArtwork<ImageSource>(
                decoded,
                decoded.PixelWidth,
                decoded.PixelHeight,
                System.Math.Max(4, (decoded.Format.BitsPerPixel + 7) / 8));
        }
        catch (Exception exception) when (
            exception is IOException or NotSupportedException or UnauthorizedAccessException
            or FileFormatException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Every access to this shared cache goes through CacheGate, because Load runs both on callers'
    /// threads and on the thread pool.
    /// </summary>
    private static readonly CatalogArtworkCache<ImageSource> Cache = new();
    private static readonly object CacheGate = new();
    /// <summary>
    /// The presentation used whenever a caller passes none; it is created on first use.
    /// </summary>
    private static readonly Lazy<CatalogPresentation> EmbeddedPresentation = new(() => CatalogPresentation.CreateCurrent());

    /// <summary>The covers directory. Setting it drops every cached cover.</summary>
    public static string Directory
    {
        get => directory;
        set
        {
            directory = value;
            // Forget runs on every assignment, even when the value is unchanged.
            Forget();
        }
    }

    private static string directory = System.IO.Path.Combine(
        System.AppContext.BaseDirectory, "covers");

    /// <summary>Decode synchronously on the calling thread.</summary>
    public static bool Synchronous { get; set; }

    /// <summary>
    /// Key identifies one version of a cover file, and Reference is what Load hands to the cache.
    /// </summary>
    private sealed record Plan(
        string Key,
        CatalogArtworkReference? Reference,
        string LegacyDirectory,
        string GameId);

    private static Plan? PlanFor(string gameId, CatalogPresentation? presentation)
    {
        // An empty covers directory or game id means no cover: For returns null, and TryView
        // returns true at once with no image.
        if (Directory.Length == 0 || string.IsNullOrEmpty(gameId))
        {
            return null;
        }

        presentation ??= EmbeddedPresentation.Value;
        var reference = presentation.ArtworkReferenceFor(gameId);
        if (reference is null)
        {
            return null;
        }

        // The key is directory|file followed by the stamp, for example covers|a.jpg|1000|<ticks>,
        // so replacing the file changes the key. Cache.Get receives only the directory and file
        // name.
        return new Plan($"{reference.Directory}|{reference.FileName}{Stamp(System.IO.Path.Combine(reference.Directory, reference.FileName))}", reference, Directory, gameId);
    }

    /// <summary>The file's size and write time, so a replaced cover gets a new key.</summary>
    private static string Stamp(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A missing file stamps as |-, and a file that cannot be inspected stamps as |?.
            return info.Exists ? $"|{info.Length}|{info.LastWriteTimeUtc.Ticks}" : "|-";
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return "|?";
        }
    }

    private static ImageSource? Load(Plan plan)
    {
        // The lock spans the whole Get call, so any decoding Get performs runs one call at a time.
        lock (CacheGate)
        {
            return plan.Reference is { } reference
                ? Cache.Get(reference.Directory, reference.FileName, Decode)
                : null;
        }
    }

    /// <summary>
    /// A synchronous lookup that skips the Ready and Waiting tables; it returns null when there is
    /// no plan, otherwise whatever Load returns.
    /// </summary>
    public static ImageSource? For(string gameId, CatalogPresentation? presentation = null)
    {
        var plan = PlanFor(gameId, presentation);
        return plan is null ? null : Load(plan);
    }

    /// <summary>
    /// Ready maps a key to its node in ReadyOrder, which runs from least to most recently used. The
    /// weak reference lets an image no view holds be collected, and a null reference records a load
    /// that produced no image.
    /// </summary>
    private static readonly Dictionary<string, LinkedListNode<(string Key, WeakReference<ImageSource?> Image)>> Ready = new(System.StringComparer.Ordinal);
    private static readonly LinkedList<(string Key, WeakReference<ImageSource?> Image)> ReadyOrder = new();
    /// <summary>
    /// The views waiting on each running load; weak references, so a discarded view is not kept
    /// alive by waiting.
    /// </summary>
    private static readonly Dictionary<string, List<WeakReference<CatalogImage>>> Waiting = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Ready holds at most this many keys; Arrived evicts the oldest before adding a new one.
    /// </summary>
    private const int ReadyEntries = 64;
    /// <summary>
    /// Bumped by Forget. Each load records the value when it starts, and its result is dropped if
    /// the value has changed by the time it arrives.
    /// </summary>
    private static int generation;

    /// <summary>True when the decoded image is already available and the caller should assign it synchronously.</summary>
    internal static bool TryView(string gameId, CatalogPresentation? presentation, CatalogImage view, out ImageSource? image, out string? key, out CatalogArtworkReference? reference)
    {
        image = null;
        var plan = PlanFor(gameId, presentation);
        key = plan?.Key;
        reference = plan?.Reference;
        if (plan is null)
        {
            // With no plan, the method returns true with a null image, so the view shows no cover
            // straight away.
            return true;
        }
        if (Synchronous)
        {
            image = Load(plan);
            return true;
        }
        if (Ready.TryGetValue(plan.Key, out var cached))
        {
            // Moving the node to the end marks the key as the most recently used.
            ReadyOrder.Remove(cached);
            ReadyOrder.AddLast(cached);
            // A cached null means the last load yielded nothing; it is returned as is and is not
            // retried until the key is evicted or forgotten.
            if (cached.Value.Image is null)
            {
                return true;
            }
            if (cached.Value.Image.TryGetTarget(out image))
            {
                return true;
            }
            // The image was collected, so the stale entry is dropped and a fresh load follows
            // below.
            ReadyOrder.Remove(cached);
            Ready.Remove(plan.Key);
        }
        // A load for this key is already running; the view joins its waiters, and false tells the
        // caller to wait for ArtworkArrived.
        if (Waiting.TryGetValue(plan.Key, out var waiters))
        {
            waiters.Add(new WeakReference<CatalogImage>(view));
            return false;
        }
        Waiting[plan.Key] = [new WeakReference<CatalogImage>(view)];
        var started = generation;
        var dispatcher = view.Dispatcher;
        // Load runs on the thread pool, and the continuation hands the result to Arrived on the
        // view's dispatcher; a faulted or cancelled load arrives as null.
        _ = Task.Run(() => Load(plan)).ContinueWith(done => dispatcher.BeginInvoke(() =>
        {
            Arrived(plan.Key, done.IsCompletedSuccessfully ? done.Result : null, started);
        }), TaskScheduler.Default);
        return false;
    }

    private static void Arrived(string key, ImageSource? image, int started)
    {
        // If nothing is waiting for the key, as after Forget, or the generation has changed, the
        // result is discarded without being cached.
        if (!Waiting.Remove(key, out var waiters) || started != generation)
        {
            return;
        }
        // At the 64-entry limit, the least recently used key is evicted first.
        if (Ready.Count >= ReadyEntries && ReadyOrder.First is { } oldest)
        {
            ReadyOrder.RemoveFirst();
            Ready.Remove(oldest.Value.Key);
        }
        Ready[key] = ReadyOrder.AddLast((
            key,
            image is null ? null : new WeakReference<ImageSource?>(image)));
        foreach (var waiter in waiters)
        {
            // A view that has since switched to another key is skipped, so a late result never
            // replaces a newer cover.
            if (waiter.TryGetTarget(out var target) && target.ShownKey == key)
            {
                target.ArtworkArrived(image);
            }
        }
    }

    /// <summary>
    /// Empties the shared cache under its lock and clears the view tables, then bumps generation so
    /// any load still in flight is ignored when it arrives.
    /// </summary>
    private static void Forget()
    {
        lock (CacheGate)
        {
            Cache.Clear();
        }
        Ready.Clear();
        ReadyOrder.Clear();
        Waiting.Clear();
        generation++;
    }

    public static CatalogArtworkReference? ReferenceFor(string gameId, CatalogPresentation? presentation = null)
    {
        // Unlike PlanFor, this asks the presentation through ArtworkFor and does no directory or
        // id checks.
        return (presentation ?? EmbeddedPresentation.Value).ArtworkFor(gameId);
    }

    /// <summary>The icon-only fallback cover: the mark's slats in flat fills
    /// over a near-black basis, rendered once and frozen.</summary>
    public static ImageSource Placeholder => placeholder ??= BuildPlaceholder();

    /// <summary>
    /// Built on the first read of Placeholder and reused afterwards.
    /// </summary>
    private static ImageSource? placeholder;

    private static ImageSource BuildPlaceholder()
    {
        var drawing = new DrawingVisual();
        using (var context = drawing.RenderOpen())
        {
            context.DrawRectangle(
                new SolidColorBrush(Color.FromRgb(23, 24, 26)),
                null,
                new Rect(0, 0, 640, 300));
            var spec = new MarkSpec
            {
                Slats = 96,
                SlatHeight = 0.20,
                SlatFill = 0.50,
                Radius = 0.90,
                ElevationDegrees = 28,
                RollDegrees = 12,
            };
            // Clipping to the canvas cuts off slats that the transform places past its edges.
            context.PushClip(new RectangleGeometry(new Rect(0, 0, 640, 300)));
            // Children apply in order, scale then translate, so a geometry point (x, y) lands at
            // (470x + 396.8, 470y + 258); the origin sits at (396.8, 258).
            context.PushTransform(new TransformGroup
            {
                Children =
                {
                    new ScaleTransform(470, 470),
                    new TranslateTransform(396.8, 258),
                }
            });
            // Top faces are the lightest and side faces the darkest, which shades the slats
            // against the 23,24,26 background.
            var front = new SolidColorBrush(Color.FromRgb(43, 44, 48));
            var top = new SolidColorBrush(Color.FromRgb(58, 59, 64));
            var side = new SolidColorBrush(Color.FromRgb(32, 33, 36));
            foreach (var face in BrandGeometry.Slats(spec))
            {
                var geometry = new StreamGeometry();
                using (var shape = geometry.Open())
                {
                    // Each face is a filled, closed quadrilateral A-B-C-D; the segments are
                    // unstroked because only fills are drawn.
                    shape.BeginFigure(face.A, true, true);
                    shape.PolyLineTo([face.B, face.C, face.D], false, false);
                }

                context.DrawGeometry(
                    face.Tone switch { SlatTone.Top => top, SlatTone.Side => side, _ => front },
                    null,
                    geometry);
            }
            // The two pops undo the transform and then the clip, in reverse order of the pushes.
            context.Pop();
            context.Pop();
        }

        // At 96 dpi one device-independent unit is one pixel, so the bitmap is exactly 640x300
        // pixels.
        var target = new RenderTargetBitmap(640, 300, 96, 96, PixelFormats.Pbgra32);
        target.Render(drawing);
        // Frozen so the shared image can be read from any thread.
        target.Freeze();
        return target;
    }
}
