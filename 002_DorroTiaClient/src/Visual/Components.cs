/*
 * Draws catalog artwork and a searching placeholder as custom-rendered WPF elements, each painting
 * in OnRender. CatalogImage looks up the image through Covers.TryView, using GameId and the
 * inherited Presentation. It remembers the key it last drew, so an image handed in through
 * ArtworkArrived can fill one render when the lookup finds nothing for that same key.
 * ApplicationIcon clips artwork to a rounded square and can make a neutral border matte
 * transparent with a flood fill from the edges, while CoverArt fits or crops artwork in its box
 * over a backing plate. Silhouette draws a figure and, while scanning, redraws every frame to move
 * a sweep line.
 */
namespace DorroTia.Client.Visual;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using DorroTia.Client.Core;

/// <summary>A catalog image: cover or application icon, resolved by <c>GameId</c> (or an explicit <c>Presentation</c>).</summary>
public abstract class CatalogImage : FrameworkElement
{
    /// <summary>
    /// Attached and inherited, so setting it on a container reaches every CatalogImage beneath it;
    /// a change forces a redraw.
    /// </summary>
    public static readonly DependencyProperty PresentationProperty =
        DependencyProperty.RegisterAttached("Presentation", typeof(CatalogPresentation), typeof(CatalogImage),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty GameIdProperty =
        DependencyProperty.Register(nameof(GameId), typeof(string), typeof(CatalogImage),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static CatalogPresentation? GetPresentation(DependencyObject element) => (CatalogPresentation?)element.GetValue(PresentationProperty);

    public static void SetPresentation(DependencyObject element, CatalogPresentation? value) => element.SetValue(PresentationProperty, value);

    public string? GameId { get => (string?)GetValue(GameIdProperty); set => SetValue(GameIdProperty, value); }

    /// <summary>The key of the artwork this element last drew.</summary>
    internal string? ShownKey { get; private set; }

    /// <summary>
    /// The image handed in by ArtworkArrived, kept for at most one render because ReadImage clears
    /// it on every call.
    /// </summary>
    private ImageSource? arriving;

    /// <summary>Holds a freshly decoded image for the next render while the element is visible, and asks for that render.</summary>
    internal void ArtworkArrived(ImageSource image)
    {
        // An invisible element keeps nothing, so its next render shows only what the lookup finds;
        // it is still invalidated either way.
        if (this.IsVisible)
        {
            this.arriving = image;
        }

        this.InvalidateVisual();
    }

    /// <summary>The artwork to draw, and the reference it was read from; while the key is unchanged and no image is found, the image that just arrived stands in.</summary>
    protected ImageSource? ReadImage(out CatalogArtworkReference? reference)
    {
        var presentation = GetPresentation(this);

        // On failure the image is forced to null, while key and reference keep whatever TryView
        // wrote to them.
        if (!Covers.TryView(this.GameId, presentation, this, out var image, out var key, out reference))
        {
            image = null;
        }

        // The arrived image stands in only under the previously drawn key, so an image meant for
        // an earlier GameId is never shown under a new one.
        if (key == this.ShownKey && image is null)
        {
            image = this.arriving;
        }

        this.arriving = null;

        this.ShownKey = key;

        return image;
    }
}

/// <summary>The application quilt's square icon: the game's own artwork under a rounded frame, or a plain glyph when there is none.</summary>
public sealed class ApplicationIcon : CatalogImage
{
    protected override void OnRender(DrawingContext context)
    {
        if (this.ActualWidth < 1 || this.ActualHeight < 1)
        {
            return;
        }

        var side = Math.Min(this.ActualWidth, this.ActualHeight);

        // A centred square: a 100×60 element gives side 60 at (20, 0).
        var rect = new Rect((this.ActualWidth - side) / 2, (this.ActualHeight - side) / 2, side, side);

        // Corner radius is a fifth of the side, 12 for side 60; both branches draw inside this
        // clip, and the Pop below ends it.
        context.PushClip(new RectangleGeometry(rect, side * 0.2, side * 0.2));

        var image = this.ReadImage(out var reference);

        if (image is not null)
        {
            // The matte pass works in device pixels: side 60 at 1.5 pixels per dip gives a
            // 90-pixel bitmap.
            context.DrawImage(WithoutMatte(image, (int)Math.Ceiling(side * VisualTreeHelper.GetDpi(this).PixelsPerDip)), rect);
        }
        else
        {
            // The glyph is inset from the whole element rather than the square; Math.Max keeps its
            // size non-negative for tiny elements.
            var glyph = new Rect(6, 8, Math.Max(0, this.ActualWidth - 12), Math.Max(0, this.ActualHeight - 16));
            var stroke = new Pen(Palette.InkSoft, 1.5);

            context.DrawRectangle(null, stroke, glyph);
            context.DrawLine(stroke, new Point(glyph.Left, glyph.Top + 8), new Point(glyph.Right, glyph.Top + 8));
            context.DrawRectangle(Palette.Accent, null, new Rect(glyph.Left + 5, glyph.Top + 3, 3, 3));
        }

        context.Pop();
    }

    /// <summary>
    /// The source's opaque, neutral border matte made transparent, so the clip's curve shows the icon itself rather
    /// than the background it was drawn on. Artwork that is far from square, not opaque in every corner, coloured at
    /// its edge, or uneven across its corners is returned unchanged; otherwise the matte is traced inward from the
    /// edges and faded out.
    /// </summary>
    private static BitmapSource WithoutMatte(ImageSource image, int size)
    {
        var drawing = new DrawingVisual();

        using (var context = drawing.RenderOpen())
        {
            // Uses the larger scale so the image covers the square and its overflow is cut off: a
            // 200×100 image at size 90 gets fit 0.9, so 180×90 at x −45.
            var fit = Math.Max(size / image.Width, size / image.Height);

            context.DrawImage(image, new Rect((size - image.Width * fit) / 2, (size - image.Height * fit) / 2, image.Width * fit, image.Height * fit));
        }

        // At 96 dpi one drawing unit is one pixel, so the bitmap is exactly size×size.
        var target = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);

        target.Render(drawing);

        var aspect = image.Width / image.Height;

        if (aspect is < 0.85 or > 1.18)
        {
            return target;
        }

        // Converts premultiplied Pbgra32 to straight Bgra32, so each pixel is four bytes in blue,
        // green, red, alpha order, as the indexing below assumes.
        var converted = new FormatConvertedBitmap(target, PixelFormats.Bgra32, null, 0);

        var pixels = new byte[size * size * 4];

        converted.CopyPixels(pixels, size * 4, 0);

        // Row-major indices of the top-left, top-right, bottom-left and bottom-right pixels.
        var corners = new int[] { 0, size - 1, (size - 1) * size, (size * size) - 1 };

        if (corners.Any(at => pixels[at * 4 + 3] < 250))
        {
            return target;
        }

        // The top-left pixel serves as the reference matte colour.
        var blue = pixels[0];
        var green = pixels[1];
        var red = pixels[2];

        var brightest = Math.Max(red, Math.Max(green, blue));
        var darkest = Math.Min(red, Math.Min(green, blue));

        // Accepts only a near-grey matte (channel spread at most 64) that is dark (all channels ≤
        // 80) or light (all ≥ 224): (240, 240, 235) passes, mid grey (128, 128, 128) does not.
        if (brightest - darkest > 64 || (brightest > 80 && darkest < 224))
        {
            return target;
        }

        // The largest per-channel difference from the matte colour, ignoring alpha.
        double Distance(int at) => Math.Max(Math.Abs(pixels[at * 4] - blue), Math.Max(Math.Abs(pixels[at * 4 + 1] - green), Math.Abs(pixels[at * 4 + 2] - red)));

        if (corners.Any(at => Distance(at) > 48))
        {
            return target;
        }

        var pending = new Queue<int>();

        // Marks pixels already queued, so each is enqueued at most once.
        var reached = new bool[size * size];

        void Reach(int at)
        {
            // Pixels more than 96 away stop the fill, so the matte spreads only through connected
            // near-matte pixels reachable from an edge.
            if (reached[at] || Distance(at) > 96)
            {
                return;
            }

            reached[at] = true;

            pending.Enqueue(at);
        }

        // Seeds the fill from the top row, bottom row, left column and right column.
        for (var i = 0; i < size; i++)
        {
            Reach(i);
            Reach((size - 1) * size + i);
            Reach(i * size);
            Reach(i * size + (size - 1));
        }

        // Breadth-first fill over four neighbours; the x checks stop steps from wrapping onto the
        // next row.
        while (pending.TryDequeue(out var at))
        {
            var x = at % size;
            var y = at / size;

            if (x > 0)
            {
                Reach(at - 1);
            }

            if (x + 1 < size)
            {
                Reach(at + 1);
            }

            if (y > 0)
            {
                Reach(at - size);
            }

            if (y + 1 < size)
            {
                Reach(at + size);
            }
        }

        for (var i = 0; i < reached.Length; i++)
        {
            if (!reached[i])
            {
                continue;
            }

            // q is the opacity kept: distance 64 or less becomes fully transparent, 96 fully
            // opaque, and 80 gives 0.5.
            var q = Math.Clamp((Distance(i) - 64) / 32.0, 0, 1);
            var b = i * 4;

            // Treats the pixel as q·colour + (1−q)·matte and solves for the colour, e.g. matte
            // 240, pixel 200, q 0.5 gives 160. It is skipped at q 0, where the division would fail
            // and alpha becomes zero anyway.
            if (q > 0)
            {
                pixels[b] = (byte)Math.Clamp((pixels[b] - blue * (1 - q)) / q, 0, 255);
                pixels[b + 1] = (byte)Math.Clamp((pixels[b + 1] - green * (1 - q)) / q, 0, 255);
                pixels[b + 2] = (byte)Math.Clamp((pixels[b + 2] - red * (1 - q)) / q, 0, 255);
            }

            pixels[b + 3] = (byte)(pixels[b + 3] * q);
        }

        return BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, pixels, size * 4);
    }
}

/// <summary>Cover art, scaled uniformly into its box and clipped to it. Falls back to the generic cover when the game has none.</summary>
public sealed class CoverArt : CatalogImage
{
    public static readonly DependencyProperty DimmedProperty =
        DependencyProperty.Register(nameof(Dimmed), typeof(bool), typeof(CoverArt),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public CoverArt()
    {
        // Pixel snapping plus high-quality scaling keeps edges of scaled cover art sharp.
        this.UseLayoutRounding = true;
        this.SnapsToDevicePixels = true;

        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
    }

    /// <summary>When dimmed, the art is subdued under a dark wash.</summary>
    public bool Dimmed { get => (bool)this.GetValue(DimmedProperty); set => this.SetValue(DimmedProperty, value); }

    /// <summary>Fill the box by cropping the overflow instead of scaling to the nearer dimension.</summary>
    public bool CropToFill { get; init; }

    protected override void OnRender(DrawingContext context)
    {
        var box = new Rect(0, 0, this.ActualWidth, this.ActualHeight);

        if (box.Width < 1 || box.Height < 1)
        {
            return;
        }

        var art = this.ReadImage(out var reference);

        var image = art ?? Covers.Placeholder;

        var width = image.Width;
        var height = image.Height;

        // An image without a reference is scaled and backed like the placeholder.
        var artwork = art is not null && reference is not null;

        // Letterboxes (Min) real artwork unless CropToFill, when it is an icon or its aspect
        // differs from the box's by over 1%; otherwise fills (Max). 400×400 art in a 150×200 box
        // gives ratio 1.33, scale 0.375, 150×150 art 25 down.
        var scale = artwork && !this.CropToFill && (reference!.Kind == CatalogArtworkKind.Icon || Math.Abs((width / height) / (box.Width / box.Height) - 1) > 0.01)
            ? Math.Min(box.Width / width, box.Height / height)
            : Math.Max(box.Width / width, box.Height / height);

        // Centred; with the larger scale the offsets go negative and the clip trims the overflow.
        var destination = new Rect((box.Width - width * scale) / 2, (box.Height - height * scale) / 2, width * scale, height * scale);

        context.PushClip(new RectangleGeometry(box));

        if (artwork)
        {
            // Backs the artwork so letterbox bars show a plate colour, the panel colour when
            // cropping.
            context.DrawRectangle(this.CropToFill ? Palette.Panel : Palette.Plate, null, box);
        }

        context.DrawImage(image, destination);

        if (this.Dimmed)
        {
            // Alpha 0xA6 is about 65% of a near-black wash.
            context.DrawRectangle(new SolidColorBrush(Color.FromArgb(0xA6, 0x13, 0x14, 0x16)), null, box);
        }

        context.Pop();
    }
}

/// <summary>The quilt's tile for a game being searched: a standing figure with a scan line sweeping down over it while scanning. Runs a per-frame render subscription only while scanning, loaded and visible.</summary>
public sealed class Silhouette : FrameworkElement
{
    /// <summary>
    /// Changing Scanning re-evaluates the per-frame subscription as well as redrawing.
    /// </summary>
    public static readonly DependencyProperty ScanningProperty =
        DependencyProperty.Register(nameof(Scanning), typeof(bool), typeof(Silhouette),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, (sender, _) => ((Silhouette)sender).UpdateSubscription()));

    public static readonly DependencyProperty CompactProperty =
        DependencyProperty.Register(nameof(Compact), typeof(bool), typeof(Silhouette),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Drives the sweep position; restarted at each subscription so the sweep starts from the top.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private bool subscribed;

    public Silhouette()
    {
        this.IsHitTestVisible = false;

        this.IsVisibleChanged += (_, _) => this.UpdateSubscription();
        this.Loaded += (_, _) => this.UpdateSubscription();
        this.Unloaded += (_, _) => this.UpdateSubscription();
    }

    public bool Scanning { get => (bool)this.GetValue(ScanningProperty); set => this.SetValue(ScanningProperty, value); }
    public bool Compact { get => (bool)this.GetValue(CompactProperty); set => this.SetValue(CompactProperty, value); }

    private void UpdateSubscription()
    {
        // The subscribed flag stops the handler from being added twice or removed when never
        // added; Unloaded and hiding detach it from the static Rendering event.
        var watching = this.Scanning && this.IsLoaded && this.IsVisible;

        if (watching == this.subscribed)
        {
            return;
        }

        this.subscribed = watching;

        if (watching)
        {
            this.clock.Restart();
            CompositionTarget.Rendering += this.OnFrame;
        }
        else
        {
            CompositionTarget.Rendering -= this.OnFrame;
        }
    }

    /// <summary>
    /// Each frame invalidates the element so OnRender reads the new clock time.
    /// </summary>
    private void OnFrame(object? sender, EventArgs e) => this.InvalidateVisual();

    /// <summary>A standing figure: a body with shoulders and a round head, grouped into one geometry.</summary>
    private static Geometry Figure(double width, double height)
    {
        // Figure coordinates are fractions of the box.
        Point P(double x, double y) => new(x * width, y * height);

        var body = new StreamGeometry();

        using (var shape = body.Open())
        {
            shape.BeginFigure(P(0.10, 0.94), true, true);
            shape.LineTo(P(0.10, 0.76), true, false);
            shape.BezierTo(P(0.10, 0.62), P(0.23, 0.55), P(0.37, 0.52), true, false);
            shape.LineTo(P(0.50, 0.67), true, false);
            shape.LineTo(P(0.63, 0.52), true, false);
            shape.BezierTo(P(0.77, 0.55), P(0.90, 0.62), P(0.90, 0.76), true, false);
            shape.LineTo(P(0.90, 0.94), true, false);
            shape.QuadraticBezierTo(P(0.50, 1.00), P(0.10, 0.94), true, false);
        }

        // The head radius takes the smaller limit so the circle fits a non-square box: 100×200
        // gives min(20, 34) = 20.
        var head = Math.Min(width * 0.2, height * 0.17);

        var group = new GeometryGroup { FillRule = FillRule.Nonzero };

        group.Children.Add(body);
        group.Children.Add(new EllipseGeometry(P(0.50, 0.28), head, head));

        return group;
    }

    protected override void OnRender(DrawingContext context)
    {
        var width = this.ActualWidth;
        var height = this.ActualHeight;

        if (width < 6 || height < 6)
        {
            return;
        }

        var figure = Figure(width, height);

        // Compact draws only the figure, with no scan effect even while scanning.
        if (this.Compact)
        {
            context.DrawGeometry(Palette.OnPlate, null, figure);
            return;
        }

        context.DrawGeometry(Palette.Plate, null, figure);

        if (!this.Scanning)
        {
            return;
        }

        var period = 1.5;
        // Over each 1.5 s the line runs from −20 to height+20: height 100 at 0.75 s gives 0.5·140
        // − 20 = 50.
        var travel = ((this.clock.Elapsed.TotalSeconds / period) % 1) * (height + 40) - 20;

        var color = Palette.Signal.Color;

        // At angle 90 the gradient runs top to bottom, so the 46-unit wash drawn above the line
        // fades in toward it.
        var wash = new LinearGradientBrush(
            Color.FromArgb(0, color.R, color.G, color.B),
            Color.FromArgb(0x5C, color.R, color.G, color.B),
            90);

        // The wash and line start above the top and end below the bottom, so the clip keeps them
        // inside the element.
        context.PushClip(new RectangleGeometry(new Rect(0, 0, width, height)));
        context.DrawRectangle(wash, null, new Rect(0, travel - 46, width, 46));
        context.DrawRectangle(Palette.Signal, null, new Rect(0, travel, width, 2));
        context.Pop();
    }
}
