using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using DorroTia.Client.Core;
using DorroTia.Client.Visual;

namespace DorroTia.Client.Shell;

/// <summary>
/// The bell's side drawer: the standing conditions first, then the notices, newest on top. A
/// click on the scrim, the close button or Esc (through the window) closes it.
/// </summary>
public sealed class NoticeDrawer : Grid
{
    private readonly StackPanel list = new() { Margin = new Thickness(22, 8, 22, 24) };

    public event Action? Closed;

    public NoticeDrawer()
    {
        WindowChrome.SetIsHitTestVisibleInChrome(this, true);
        var scrim = new Border { Background = Palette.Scrim };
        scrim.MouseDown += (_, _) => Close();
        Children.Add(scrim);
        var head = new DockPanel { LastChildFill = false, Margin = new Thickness(22, 18, 14, 8) };
        var close = new Button
        {
            Style = (Style)Application.Current.FindResource("B.Icon"), ToolTip = "关闭",
            Content = new Icon { Kind = "close", Width = 14, Height = 14 },
        };
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        head.Children.Add(Ui.Text("通知", "T.Heading", size: 18));
        var panel = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(head, Dock.Top);
        panel.Children.Add(head);
        panel.Children.Add(new ScrollViewer { Content = list, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        Children.Add(new Border
        {
            Width = 380, HorizontalAlignment = HorizontalAlignment.Right,
            Background = Palette.Panel, BorderBrush = Palette.Line, BorderThickness = new Thickness(1, 0, 0, 0),
            Child = panel,
        });
    }

    public void Show(IReadOnlyList<(NoticeTone Tone, string Title, string Detail)> standing, IReadOnlyList<Notice> notices)
    {
        list.Children.Clear();
        foreach (var (tone, title, detail) in standing)
            list.Children.Add(Item(Ui.Message(tone, title, detail), null));
        if (standing.Count > 0 && notices.Count > 0) list.Children.Add(Ui.Rule(new Thickness(0, 4, 0, 12)));
        foreach (var notice in notices.OrderByDescending(notice => notice.At))
            list.Children.Add(Item(Ui.Message(notice.Tone, notice.Title, notice.Detail), Ui.Stamp(notice.At)));
        if (list.Children.Count == 0) list.Children.Add(Ui.Text("没有通知。", "T.Body", muted: true));
        Visibility = Visibility.Visible;
        Focus();
    }

    public void Close()
    {
        if (Visibility != Visibility.Visible) return;
        Visibility = Visibility.Collapsed;
        Closed?.Invoke();
    }

    private static FrameworkElement Item(FrameworkElement message, string? stamp)
    {
        var item = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        if (stamp is not null) item.Children.Add(Ui.Text(stamp, "T.Mono", Palette.InkFaint, 10.5, new Thickness(16, 0, 0, 3)));
        item.Children.Add(message);
        return item;
    }
}
