using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DorroTia.Client.Visual;

/// <summary>
/// Attached policy: a PasswordBox's hint shows only while the box holds nothing.
/// </summary>
public static class Field
{
    /// <summary>PasswordBox carries no hint element of its own, so its hint
    /// visibility is kept here and follows every password change.</summary>
    public static Visibility GetHintVisibility(DependencyObject element) => (Visibility)element.GetValue(HintVisibilityProperty);

    public static void SetHintVisibility(DependencyObject element, Visibility value) => element.SetValue(HintVisibilityProperty, value);
    public static readonly DependencyProperty HintVisibilityProperty = DependencyProperty.RegisterAttached("HintVisibility", typeof(Visibility), typeof(Field), new PropertyMetadata(Visibility.Visible));

    public static void Register()
    {
        // A class handler fires for every PasswordBox in the application, so no box needs its own
        // wiring.
        EventManager.RegisterClassHandler(typeof(System.Windows.Controls.PasswordBox), System.Windows.Controls.PasswordBox.PasswordChangedEvent, new RoutedEventHandler((sender, _) =>
        {
            var box = (System.Windows.Controls.PasswordBox)sender;
            // Any character hides the hint. The property defaults to Visible, so a box that has
            // never changed still shows its hint.
            SetHintVisibility(box, box.SecurePassword.Length == 0 ? Visibility.Visible : Visibility.Collapsed);
        }));
        AccessibleNames.Register();
    }
}

/// <summary>
/// Gives a button whose content is not plain text an automation name, read from the
/// text in its content, else its tooltip, else its icon's word. The name is rewatched
/// whenever that text changes.
/// </summary>
public static class AccessibleNames
{
    private static readonly DependencyProperty WatchProperty = DependencyProperty.RegisterAttached(
        "Watch", typeof(Watch), typeof(AccessibleNames));

    /// <summary>Listens for changes to the text of any TextBlock in a button's content.</summary>
    private static readonly System.ComponentModel.DependencyPropertyDescriptor TextDescriptor =
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));

    /// <summary>
    /// The spoken word for each icon kind. An icon with no entry here is announced as
    /// silence.
    /// </summary>
    private static readonly Dictionary<string, string> IconNames = new(StringComparer.Ordinal)
    {
        ["close"] = "关闭",
        ["minimize"] = "最小化",
        ["maximize"] = "最大化",
        ["restore"] = "还原",
        ["bell"] = "通知",
        ["user"] = "账户",
        ["plus"] = "添加",
        ["refresh"] = "刷新",
        ["search"] = "搜索",
        ["settings"] = "设置",
    };

    public static void Register()
    {
        // SizeChanged serves as a first-layout hook; it fires for every button that gets laid out.
        EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Primitives.ButtonBase), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler((sender, _) => First((System.Windows.Controls.Primitives.ButtonBase)sender)));
    }

    /// <summary>
    /// The first layout of a button is the anchor: from then on the button is watched
    /// while loaded and released when unloaded.
    /// </summary>
    private static void First(System.Windows.Controls.Primitives.ButtonBase button)
    {
        // SizeChanged repeats on every resize. The flag keeps the Loaded and Unloaded handlers
        // from being added more than once per button.
        if ((bool)button.GetValue(SeenProperty)) return;
        button.SetValue(SeenProperty, true);
        button.Unloaded += (_, _) => Detach(button);
        button.Loaded += (_, _) => Attach(button);
        // The first layout comes after Loaded has already fired, so the first attach is made
        // directly.
        Attach(button);
    }

    private static readonly DependencyProperty SeenProperty = DependencyProperty.RegisterAttached(
        "Seen", typeof(bool), typeof(AccessibleNames));

    private static void Attach(System.Windows.Controls.Primitives.ButtonBase button)
    {
        // Plain-text or empty content is left alone.
        if (button.Content is string or null) return;
        if (button.GetValue(WatchProperty) is not null) return;
        // A name set locally elsewhere is never overwritten. Attach also sets the name locally, so
        // Detach must clear it or a reload would be refused here.
        if (button.ReadLocalValue(AutomationProperties.NameProperty) != DependencyProperty.UnsetValue) return;

        var watch = new Watch(button);
        // TextBlocks are gathered once per attach; text added to the content later is not watched
        // until the button unloads and loads again.
        Collect(button.Content, watch.Texts);
        // The descriptor keeps each handler, and with it the button, reachable until it is removed
        // in Detach.
        foreach (var text in watch.Texts) TextDescriptor.AddValueChanged(text, watch.Update);

        button.SetValue(WatchProperty, watch);
        watch.Update();
    }

    private static void Detach(System.Windows.Controls.Primitives.ButtonBase button)
    {
        if (button.GetValue(WatchProperty) is not Watch watch) return;
        foreach (var text in watch.Texts) TextDescriptor.RemoveValueChanged(text, watch.Update);
        button.ClearValue(WatchProperty);
        button.ClearValue(AutomationProperties.NameProperty);
    }

    private sealed class Watch(System.Windows.Controls.Primitives.ButtonBase button)
    {
        public readonly List<TextBlock> Texts = [];
        public void Update(object? sender = null, EventArgs? e = null)
            => AutomationProperties.SetName(button, NameOf(button, Texts));
    }

    /// <summary>Walks the logical tree of the content and gathers every TextBlock.</summary>
    private static void Collect(object node, List<TextBlock> texts)
    {
        // The search stops at a TextBlock and does not look into its inlines.
        if (node is TextBlock text) { texts.Add(text); return; }
        if (node is not DependencyObject owner) return;
        // Only the logical tree is searched, so text that comes from a template is never found.
        foreach (var child in LogicalTreeHelper.GetChildren(owner)) Collect(child, texts);
    }

    /// <summary>
    /// The visible text, else the raw value a MicroLabel carries under its spaced
    /// uppercase, else the tooltip, else the icon's own word.
    /// </summary>
    private static string NameOf(System.Windows.Controls.Primitives.ButtonBase button, List<TextBlock> texts)
    {
        // Hidden and collapsed texts are skipped, and a MicroLabel gives its raw Label, not its
        // shown text. For example, a visible "Save" plus a MicroLabel labelled "beta" gives "Save
        // beta".
        var spoken = string.Join(" ", texts
            .Where(text => text.Visibility == Visibility.Visible)
            .Select(text => text is MicroLabel micro ? micro.Label : text.Text)
            .Where(value => !string.IsNullOrWhiteSpace(value)));
        if (spoken.Length > 0) return spoken;
        // Only a string tooltip counts; a tooltip element is passed over.
        if (button.ToolTip is string tip) return tip;
        // With no icon, or an icon kind not in the table, the name is an empty string.
        return FindIcon(button.Content) is { } icon && IconNames.TryGetValue(icon.Kind, out var mark) ? mark : "";
    }

    private static Icon? FindIcon(object? node)
    {
        // The first icon in depth-first order wins.
        if (node is Icon icon) return icon;
        if (node is not DependencyObject owner) return null;
        foreach (var child in LogicalTreeHelper.GetChildren(owner))
            if (FindIcon(child) is { } found) return found;
        return null;
    }
}

/// <summary>
/// A label shown in spaced uppercase tracking. Its automation name is the raw value.
/// </summary>
public sealed class MicroLabel : TextBlock
{
    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
        nameof(Label), typeof(string), typeof(MicroLabel),
        new PropertyMetadata("", static (sender, e) =>
        {
            var label = (MicroLabel)sender;
            // The shown text is the upper-cased, tracked form; a null label passes null into
            // Track.
            label.Text = Type.Track(((string?)e.NewValue)?.ToUpperInvariant(), 1);
            // The automation name keeps the raw value, and a null label becomes an empty string.
            AutomationProperties.SetName(label, (string?)e.NewValue ?? "");
        }));
}
