/*
 * Builds a clickable poster tile whose art area stacks the cover image, a thin frame, a bottom row
 * of caller-supplied badges and, when marked, a signal bar. The name and an optional detail line
 * sit below the art. Hovering thickens and darkens the frame, and leaving restores it. The
 * accessible name joins the badge texts, then the name, then the detail. Badge and AttentionTag
 * make the chips that callers pass in as tags.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using DorroTia.Client.Visual;

namespace DorroTia.Client.Shell.Pages;

/// <summary>
/// A game poster cover tile (封面 surfaces): the key art with its corner badges,
/// then the game's name and an optional detail line beneath. A marked tile
/// carries a signal-color bar along the top of the art.
/// </summary>
public sealed class CoverTile : Button
{
    public CoverTile(string gameId, string name, string detail,
        IEnumerable<Border> tags, double width = 232, bool dimmed = false, bool marked = false,
        bool cropArtwork = false)
    {
        {
            Style = (Style)Application.Current.FindResource("B.Tile");
            Width = width;
            Margin = new Thickness(0, 0, 16, 18);
            var stack = new StackPanel();
            // With the default width of 232, cropped art gets 232 / 1.777… = 130.5, which
            // Math.Round's default to-even rounding turns into 130. Uncropped art gets 232 ×
            // 0.467… ≈ 108.4, which becomes 108.
            var art = new Grid
            {
                // Cropped artwork fills a 16:9 box.
                Height = Math.Round(width * (cropArtwork ? 1.0 / 1.7777777777777777 : 0.4673913043478261)),
            };
            art.Children.Add(new CoverArt
            {
                GameId = gameId, Dimmed = dimmed, CropToFill = cropArtwork,
            });
            // The frame is added after the art, so it draws on top of the image edge. The hover
            // handlers below change only this frame.
            var frame = new Border { BorderBrush = Palette.Line, BorderThickness = new Thickness(1) };
            art.Children.Add(frame);
            MouseEnter += (_, _) =>
            {
                frame.BorderBrush = Palette.LineStrong;
                frame.BorderThickness = new Thickness(2);
            };
            MouseLeave += (_, _) =>
            {
                frame.BorderBrush = Palette.Line;
                frame.BorderThickness = new Thickness(1);
            };
            var badges = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(8, 0, 8, 8) };
            var accessibleTags = new List<string>();
            // The tags sequence is enumerated once, and each badge's Margin is overwritten. A
            // badge counts toward the accessible name only if its child is a TextBlock with
            // non-empty text.
            foreach (var tag in tags)
            {
                tag.Margin = new Thickness(0, 0, 6, 0);
                badges.Children.Add(tag);
                if (tag.Child is TextBlock { Text.Length: > 0 } text)
                {
                    accessibleTags.Add(text.Text);
                }
            }
            art.Children.Add(badges);
            if (marked)
            {
                art.Children.Add(new Border { Height = 3, VerticalAlignment = VerticalAlignment.Top,
                    Background = Palette.Signal });
            }
            stack.Children.Add(art);
            stack.Children.Add(Ui.Text(name, "T.Strong", size: 13.5,
                margin: new Thickness(1, 9, 0, 0)));
            if (!string.IsNullOrEmpty(detail))
            {
                stack.Children.Add(Ui.Text(detail, "T.Small", Palette.InkFaint, 11.5,
                    new Thickness(1, 3, 0, 0)));
            }
            Content = stack;
            // The name follows the badge texts, so a tile with a badge "新" is announced as "新
            // <name> <detail>".
            accessibleTags.Add(name);
            if (!string.IsNullOrEmpty(detail))
            {
                accessibleTags.Add(detail);
            }
            SetValue(AutomationProperties.NameProperty, string.Join(" ", accessibleTags));
        }
    }

    /// <summary>A corner badge: ink plate by default, signal red for emphasis.</summary>
    public static Border Badge(string text, bool strong = false)
    {
        // A strong badge pairs the signal fill with the on-accent text color.
        return Ui.Chip(text, strong ? Palette.Signal : Palette.Plate,
            strong ? Palette.OnAccent : Palette.OnPlate);
    }

    /// <summary>An attention stamp in the accent color with legible contrast.</summary>
    public static Border AttentionTag(string text)
    {
        return Ui.Chip(text, Palette.Accent, Palette.OnAccent);
    }
}
