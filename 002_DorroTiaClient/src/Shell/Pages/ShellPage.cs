using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DorroTia.Client.Core;
using DorroTia.Client.Visual;

namespace DorroTia.Client.Shell.Pages;

/// <summary>A page rendered in the shell's content frame.</summary>
public abstract class ShellPage : UserControl, IShellPage
{
    /// <summary>
    /// Coalesces layout passes so that at most one visible-artwork report is queued at a time.
    /// </summary>
    private bool visibleContentPending;

    public abstract void Refresh();

    /// <summary>The shell that hosts the page; set on the page by
    /// <see cref="Attach"/>.</summary>
    protected IShellHost Host { get; private set; } = null!;

    /// <summary>The shell's controller, for pages that use it directly.</summary>
    protected ShellController Controller => Host.Controller;

    /// <summary>A named style resource from the application's resources.</summary>
    protected static Style Look(string key)
    {
        // Throws if the key is missing, or if the resource is not a Style.
        return (Style)Application.Current.FindResource(key);
    }

    /// <summary>Receives the shared host, then lets an artwork-backed page
    /// publish its visible records.</summary>
    public virtual void Attach(IShellHost host)
    {
        Host = host;

        // Only the library and home pages report visible artwork; other pages just keep the host.
        if (this is not LibraryPage && this is not HomePage)
        {
            return;
        }

        // LayoutUpdated fires after every layout pass, scrolling included. The pending flag drops
        // passes while a report is already queued.
        LayoutUpdated += (_, _) =>
        {
            if (!IsVisible || visibleContentPending)
            {
                return;
            }

            visibleContentPending = true;
            // Loaded priority runs the report after layout has settled, so render sizes and
            // transforms are current.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                // Cleared before the checks, so a hidden or unloaded page can queue a report again
                // once it is shown.
                visibleContentPending = false;
                if (!IsVisible || !IsLoaded)
                {
                    return;
                }

                // A minimized window reports nothing visible, even though its elements stay
                // loaded.
                Controller.SetVisibleCatalogItems(
                    Window.GetWindow(this) is { WindowState: WindowState.Minimized }
                        ? Array.Empty<string>()
                        : VisibleArtwork(this));
            });
        };
        // Leaving the visual tree clears the report, so unloaded tiles are never counted as on
        // screen.
        Unloaded += (_, _) => Controller.SetVisibleCatalogItems(Array.Empty<string>());
    }

    /// <summary>
    /// Depth-first walk of the visual tree. A CatalogImage ends its branch, and an image without a
    /// game id yields nothing.
    /// </summary>
    private IEnumerable<string> VisibleArtwork(DependencyObject node)
    {
        if (node is CatalogImage image)
        {
            if (!image.IsVisible)
            {
                yield break;
            }
            if (string.IsNullOrEmpty(image.GameId))
            {
                yield break;
            }

            // Bounds are taken in page coordinates and clipped to the page. Each scroll viewport
            // or ClipToBounds ancestor up to the page then narrows them further.
            var bounds = image.TransformToAncestor(this).TransformBounds(
                new Rect(image.RenderSize));
            bounds.Intersect(new Rect(RenderSize));
            for (DependencyObject? parent = VisualTreeHelper.GetParent(image);
                parent is not null && parent != this;
                parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is FrameworkElement element
                    && (element is ScrollContentPresenter || element.ClipToBounds))
                {
                    bounds.Intersect(element.TransformToAncestor(this)
                        .TransformBounds(new Rect(element.RenderSize)));
                }
            }

            // A rectangle that overlaps nothing becomes Rect.Empty. One that only touches an edge
            // has zero width or height; both count as off screen.
            if (!bounds.IsEmpty && bounds.Width > 0 && bounds.Height > 0)
            {
                yield return image.GameId;
            }

            yield break;
        }

        for (var child = 0; child < VisualTreeHelper.GetChildrenCount(node); child++)
        {
            foreach (var gameId in VisibleArtwork(VisualTreeHelper.GetChild(node, child)))
            {
                yield return gameId;
            }
        }
    }

    /// <summary>The page was shown, with an optional navigation argument.</summary>
    public virtual void Shown(string? argument)
    {
    }

    /// <summary>Navigation left the page.</summary>
    public virtual void Hidden()
    {
    }

    /// <summary>The reveal origin a page advertises; none by default.</summary>
    public virtual (Point, double)? Stage => null;

    /// <summary>Whether the visible content belongs to the given scope; none by default.</summary>
    public virtual bool Shows(string scope)
    {
        return false;
    }

    /// <summary>A page heading in the title type.</summary>
    protected static FrameworkElement Heading(string title)
    {
        return Ui.Text(title, "T.Title", size: 30);
    }

    /// <summary>An action button in the named style, with an optional icon
    /// set to the left of the label and an optional minimum width.</summary>
    protected static Button Action(string text, string style, string? icon = null,
        double? minWidth = null)
    {
        var answer = new Button
        {
            Style = Look(style),
        };
        // Only set when given, so otherwise the style's own MinWidth applies.
        if (minWidth is { } floor)
        {
            answer.MinWidth = floor;
        }
        if (icon is null)
        {
            answer.Content = text;
            return answer;
        }

        // Icon first, then the label, with an 8-px gap between them.
        var body = new StackPanel { Orientation = Orientation.Horizontal };
        body.Children.Add(new Icon
        {
            Kind = icon,
            Width = 14,
            Height = 14,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        body.Children.Add(new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
        });
        answer.Content = body;
        return answer;
    }
}
