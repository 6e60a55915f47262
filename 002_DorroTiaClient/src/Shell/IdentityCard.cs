/*
 * Builds a fixed 600 by 680 account card that serves as the sign-in, registration, password reset,
 * email verification and nickname form, all placed absolutely on one canvas. The constructor
 * creates every control once and wires its events. Attach supplies the shell host, Prepare
 * prefills the remembered email and choices and moves focus, and Refresh re-reads the controller's
 * account state to choose what is visible, what each label says and which message shows. The flags
 * registering, resetting and verifyingEmail pick the entry mode. Refresh does nothing until Attach
 * has run, while Prepare and the action handlers read Controller directly and so need a host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using DorroTia.Client.Core;
using DorroTia.Client.Product.Services;
using DorroTia.Client.Shell.Pages;
using DorroTia.Client.Visual;
using Type = DorroTia.Client.Visual.Type;

namespace DorroTia.Client.Shell;

/// <summary>
/// Card state lives in the private flags below; every handler changes them and then calls Refresh,
/// which is the single place that turns them into visibility, labels and messages.
/// </summary>
public sealed class IdentityCard : Border
{
    /// <summary>
    /// Canvas size; the account bar, the password row and the signal rule under it are all W wide,
    /// and PlaceRight measures from this right edge.
    /// </summary>
    private const double W = 600, H = 680;

    private IShellHost? host;
    private readonly Canvas canvas;
    private readonly TextBox emailBox, nickBox, emailToken;
    private readonly TextBlock nameText, accountText, ghostName, sessionLine;
    private readonly TextBlock statusTitle, statusDetail, requestText;
    private readonly StackPanel emailFields;
    private readonly Grid accountBar;
    private readonly Button sendEmail, verifyEmail;
    private readonly TextBlock verificationHint;
    private readonly PasswordBox password;
    private readonly CheckBox remember, keep;
    private readonly MicroLabel stateTag, photoTag, profileHead;
    private readonly MicroLabel accountLabel, keyLabel, attemptLabel;
    private readonly Border photoPlate, statusDot, progressBlock;
    private readonly Silhouette portrait;
    private readonly Grid profile;
    /// <summary>
    /// Six label and value pairs are made once; Rows shows only the first N of them and collapses
    /// the rest.
    /// </summary>
    private readonly (TextBlock label, TextBlock value)[] rows = new (TextBlock, TextBlock)[6];
    private readonly Ellipse lightCaps, lightNum, lightKey;
    private readonly Button request, close;
    private readonly WrapPanel links, checks;
    /// <summary>
    /// While the card is visible, this timer re-reads the Caps Lock and Num Lock toggles every 500
    /// ms, so the lights follow changes made outside the card.
    /// </summary>
    private readonly DispatcherTimer lockPoll = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// It restarts on each keystroke, so the KEY light goes out 170 ms after the last character
    /// typed.
    /// </summary>
    private readonly DispatcherTimer keyFlash = new() { Interval = TimeSpan.FromMilliseconds(170) };
    /// <summary>
    /// registering and resetting select the entry mode, and verifyingEmail swaps the profile for
    /// the code entry. requireTypedPassword is set after a successful reset, so the saved password
    /// is not offered until a typed login succeeds.
    /// </summary>
    private bool registering, resetting, verifyingEmail, requireTypedPassword;
    /// <summary>
    /// applying is raised around programmatic text changes so that the TextChanged handlers ignore
    /// them. progressRunning records whether the progress sweep is running, and nicknameEdited
    /// marks a user draft that Refresh must not overwrite.
    /// </summary>
    private bool gate, applying, progressRunning, nicknameEdited;
    /// <summary>
    /// Joined state that the link row was last built from; setting it to empty forces BuildLinks to
    /// rebuild on the next Refresh.
    /// </summary>
    private string linkSignature = "";
    /// <summary>
    /// Message raised by the card itself, such as a missing email; it outranks controller notices
    /// in Refresh and is cleared by typing or by a new action.
    /// </summary>
    private string localHint = "";
    /// <summary>
    /// Email of the account the nickname box was last filled for.
    /// </summary>
    private string? namedFor;
    /// <summary>
    /// Email that the current verifyingEmail state belongs to; when the signed-in email changes,
    /// Refresh turns verification off.
    /// </summary>
    private string? verificationFor;
    /// <summary>
    /// Controller instance Prepare last prefilled from, compared by reference; setting it to null
    /// makes Prepare prefill again.
    /// </summary>
    private object? prefilledFor;

    public event Action? SkipRequested, CloseRequested, RenewRequested;

    /// <summary>
    /// Uses the null-forgiving operator on host, so any call before Attach fails with a null
    /// reference; only Refresh checks host first.
    /// </summary>
    private DorroTia.Client.Core.ShellController Controller => host!.Controller;

    /// <summary>
    /// When true, the close button is hidden and BuildLinks adds a skip link; clearing the
    /// signature makes the next Refresh rebuild the links for the new mode.
    /// </summary>
    public bool IsGate
    {
        get => gate;
        set
        {
            gate = value;
            close.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            linkSignature = "";
        }
    }

    /// <summary>
    /// Canvas children draw in the order they are added, so the ghost name placed before the photo
    /// sits behind it. Controls that later lambdas use are created first.
    /// </summary>
    public IdentityCard()
    {
        canvas = new Canvas { Width = W, Height = H };
        emailBox = new TextBox();
        nickBox = new TextBox { MaxLength = 64 };
        emailToken = new TextBox();
        emailFields = new StackPanel { Width = 338 };
        password = new PasswordBox { MaxLength = 72 };
        remember = new CheckBox { Content = "保存密码" };
        keep = new CheckBox { Content = "自动登录" };
        portrait = new Silhouette();
        profile = new Grid { Width = 338, Height = 128 };
        links = new WrapPanel();
        checks = new WrapPanel();

        Background = Palette.Panel;
        BorderBrush = Palette.Line;
        BorderThickness = new Thickness(1);

        var page = new Grid();
        page.Children.Add(new Border { Padding = new Thickness(30, 28, 30, 20), Child = canvas });
        close = new Button { Style = Look("B.Icon"), Width = 30, MinHeight = 30,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Content = new Icon { Kind = "close", Width = 13, Height = 13 }, ToolTip = "收起" };
        // Closing clears the password and the email code before the event is raised, so nothing
        // typed stays in the hidden card.
        close.Click += (_, _) =>
        {
            password.Clear();
            emailToken.Clear();
            CloseRequested?.Invoke();
        };
        page.Children.Add(close);
        Child = page;

        /* Heading rail: one mark, one uppercase section, quiet progress bar. */
        Place(new Border { Width = 5, Height = 5, Background = Palette.Ink }, 0, 5);
        Place(Ui.Micro("SECTION PROFILE", Palette.Ink), 12, 0);
        // The 34-wide block starts at X -40 inside a clipped 118-wide frame, so it is out of
        // sight; Refresh animates X from -40 to 124, which sweeps it in from the left and out past
        // the right edge.
        Place(new Border { Width = 118, Height = 9, BorderBrush = Palette.Line,
            BorderThickness = new Thickness(1), ClipToBounds = true, Child = progressBlock =
            new Border { Width = 34, Background = Palette.Ink, HorizontalAlignment = HorizontalAlignment.Left,
                RenderTransform = new TranslateTransform(-40, 0), Opacity = 0 } }, 128, 2);
        var accessTag = new Border { BorderBrush = Palette.InkFaint, BorderThickness = new Thickness(1),
            Padding = new Thickness(7, 2, 7, 2), Child = Ui.Micro("ACCOUNT ACCESS") };
        PlaceRight(accessTag, 0, -3);
        var network = new Border { Background = Palette.Plate, Padding = new Thickness(9, 3, 9, 3),
            Child = Ui.Micro("DORROTIA NETWORK", Palette.OnPlate) };
        PlaceRight(network, 0, 18);

        /* Ghosted wordmark behind the photo, like an old dossier stamp. */
        ghostName = new TextBlock { FontFamily = Type.Display, FontSize = 86, FontWeight = FontWeights.Bold,
            Foreground = Palette.Ink, Opacity = 0.045, Width = 380, Height = 72, IsHitTestVisible = false,
            TextTrimming = TextTrimming.None, ClipToBounds = true };
        Place(ghostName, 248, -32);

        /* Identification photo, with a status patch on its corner. */
        var photo = new Grid { Width = 236, Height = 292 };
        photo.Children.Add(new Border { Background = Palette.Field, BorderBrush = Palette.Line,
            BorderThickness = new Thickness(1) });
        photo.Children.Add(portrait.With(figure => figure.Margin = new Thickness(14, 20, 14, 12)));
        photoTag = Ui.Micro("", Palette.OnAccent);
        photoPlate = new Border { Background = Palette.Accent, Padding = new Thickness(9, 3, 9, 3),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 34), Child = photoTag };
        photo.Children.Add(photoPlate);
        Place(photo, 0, 44);
        // The photo covers x 0 to 236 and y 44 to 336, so these four points mark its corners.
        foreach (var (corner, y) in new[] { (-1.0, 43.0), (236, 43.0), (-1, 336), (236, 336) })
        {
            Cross(corner, y);
        }

        /* Clearance. Operator is an official role, not a paid tier. */
        var cert = new Border { Background = Palette.Plate, Padding = new Thickness(11, 5, 12, 5),
            Child = new TextBlock { Text = Type.Track("OPERATOR"), FontFamily = Type.Display,
                FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Palette.OnPlate } };
        Place(cert, 262, 44);
        stateTag = Ui.Micro("");
        var bubble = new Border { BorderBrush = Palette.Line, BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 4, 8, 4), Child = stateTag };
        Place(bubble, 392, 47);

        var names = new Grid { Width = 338, Height = 64, Background = Palette.Plate };
        nameText = new TextBlock { FontFamily = Type.Display, FontSize = 30, FontWeight = FontWeights.Bold,
            Foreground = Palette.OnPlate, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(18, 0, 14, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        names.Children.Add(nameText);
        Place(names, 262, 82);

        /* The profile block: a field plate with a dark top edge and a
         * rule with the network mark along its foot. */
        profile.Children.Add(new Border { Background = Palette.Field,
            BorderBrush = Palette.Line, BorderThickness = new Thickness(1) });
        profileHead = Ui.Micro("PROFILE", Palette.OnPlate);
        profile.Children.Add(new Border { Height = 20, VerticalAlignment = VerticalAlignment.Top,
            Background = Palette.Plate, Padding = new Thickness(9, 0, 0, 0),
            Child = profileHead.With(label => label.VerticalAlignment = VerticalAlignment.Center) });
        // Each pair is added straight to the profile grid without rows; Rows later positions them
        // by margin.
        for (int index = 0; index < rows.Length; index++)
        {
            var label = new TextBlock { FontFamily = Type.Display, FontSize = 10.5,
                Foreground = Palette.InkFaint, VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left };
            var value = new TextBlock { FontFamily = Type.Text, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = Palette.Ink, VerticalAlignment = VerticalAlignment.Top,
                TextTrimming = TextTrimming.CharacterEllipsis };
            profile.Children.Add(label);
            profile.Children.Add(value);
            rows[index] = (label, value);
        }
        profile.Children.Add(new Border { Height = 1, Background = Palette.LineStrong,
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(12, 0, 12, 13) });
        profile.Children.Add(new TextBlock { Text = Type.Track("DORROTIA NETWORK"),
            FontFamily = Type.Display, FontSize = 7, Foreground = Palette.InkFaint,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 12, 3) });
        Place(profile, 262, 160);

        /* Faint INFO wordmark sitting above the panel tops,
         * like the document class mark on a visa. */
        var classMark = new TextBlock { Text = "INFO", FontFamily = Type.Display, FontSize = 74,
            FontWeight = FontWeights.Bold, Foreground = Palette.Field, IsHitTestVisible = false };
        Place(classMark, -4, 328);

        lightCaps = Light(8, "CAPS");
        lightNum = Light(48, "NUM");
        lightKey = Light(88, "KEY");

        remember.Style = keep.Style = Look("C.Check");
        keep.Margin = new Thickness(22, 0, 0, 0);
        checks.Children.Add(remember);
        checks.Children.Add(keep);
        Place(checks, 276, 218);

        sessionLine = new TextBlock { FontFamily = Type.Mono, FontSize = 11, Foreground = Palette.InkSoft,
            Width = 338, TextTrimming = TextTrimming.CharacterEllipsis };
        Place(sessionLine, 262, 399);

        // Unchecking save password also clears auto login, and checking auto login also checks
        // save password, so auto login is never selected without a saved password.
        remember.Click += (_, _) =>
        {
            if (remember.IsChecked != true)
            {
                keep.IsChecked = false;
            }
            ChoicesChanged();
        };
        keep.Click += (_, _) =>
        {
            if (keep.IsChecked == true)
            {
                remember.IsChecked = true;
            }
            ChoicesChanged();
        };
        remember.ToolTip = "只有当前 Windows 用户能读取";
        keep.ToolTip = "下次启动时自动登录";
        emailToken.Style = Look("F.Text");
        sendEmail = new Button { Style = Look("B.Quiet"), Content = "发送验证码邮件",
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 6) };
        sendEmail.Click += async (_, _) => await SendEmailAsync();
        verificationHint = new TextBlock { Text = "验证邮箱后领取 3 天会员",
            FontSize = 13, Foreground = Palette.Ink, Margin = new Thickness(0, 0, 0, 10) };
        emailFields.Children.Add(verificationHint);
        emailFields.Children.Add(sendEmail);
        emailFields.Children.Add(Ui.Micro("邮箱验证码", Palette.InkSoft));
        emailToken.Tag = "粘贴邮件中的完整验证码";
        emailToken.Margin = new Thickness(0, 5, 0, 0);
        emailToken.MinHeight = 38;
        AutomationProperties.SetName(emailToken, "邮箱验证码");
        emailFields.Children.Add(emailToken);
        verifyEmail = new Button { Style = Look("B.Quiet"), Content = "验证并领取 3 天会员",
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        verifyEmail.Click += async (_, _) => await VerifyEmailAsync();
        emailFields.Children.Add(verifyEmail);
        // The email code panel shares its position with the profile block; Refresh shows only one
        // of the two.
        Place(emailFields, 262, 160);

        /* Account entry. */
        Place(new Border { Width = 14, Height = 3, Background = Palette.Ink }, 0, 458);
        accountLabel = Ui.Micro("", Palette.Ink);
        accountLabel.FontSize = 11;
        Place(accountLabel, 24, 452);
        accountBar = new Grid { Width = W, Height = 44, Background = Palette.Plate };
        emailBox.Style = nickBox.Style = Look("F.PlateField");
        emailBox.Margin = new Thickness(24, 0, 24, 0);
        accountText = new TextBlock { FontFamily = Type.Text, FontSize = 15, Foreground = Palette.OnPlate,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24, 0, 24, 1),
            TextTrimming = TextTrimming.CharacterEllipsis };
        accountBar.Children.Add(emailBox);
        accountBar.Children.Add(accountText);
        var accountLine = new Border { Height = 2, Background = Palette.Signal,
            VerticalAlignment = VerticalAlignment.Bottom, Opacity = 0, IsHitTestVisible = false };
        accountBar.Children.Add(accountLine);
        Place(accountBar, 0, 470);

        Place(new Border { Width = 14, Height = 3, Background = Palette.Ink }, 0, 530);
        keyLabel = Ui.Micro("", Palette.Ink);
        keyLabel.FontSize = 11;
        Place(keyLabel, 24, 524);
        attemptLabel = Ui.Micro("", Palette.Accent);
        PlaceRight(attemptLabel, 0, 526);

        var guard = new Grid { Width = W, Height = 56, Background = Palette.Plate };
        guard.ColumnDefinitions.Add(new ColumnDefinition());
        guard.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(138) });
        password.Style = Look("F.PlateSecret");
        // The password box and the nickname box share column 0 of the row, and Refresh shows only
        // one of them; column 1 holds the 138-wide action button.
        password.Margin = nickBox.Margin = new Thickness(24, 0, 12, 0);
        guard.Children.Add(password);
        guard.Children.Add(nickBox);

        requestText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        var requestStrip = new StackPanel { Orientation = Orientation.Horizontal };
        requestStrip.Children.Add(requestText);
        requestStrip.Children.Add(new Icon { Kind = "forward", Width = 13, Height = 13,
            Margin = new Thickness(8, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        request = new Button { Style = Look("B.PlateAction"), Margin = new Thickness(0, 6, 6, 6),
            Content = requestStrip };
        Grid.SetColumn(request, 1);
        guard.Children.Add(request);
        Place(guard, 0, 542);

        var keyLine = new Border { Width = W, Height = 2, Background = Palette.Signal };
        Place(keyLine, 0, 598);

        // While the email box has focus, its underline shows and the password rule dims to 0.28,
        // which moves the highlight to the active field.
        emailBox.IsKeyboardFocusedChanged += (_, _) =>
        {
            accountLine.Opacity = emailBox.IsKeyboardFocused ? 1 : 0;
            keyLine.Opacity = emailBox.IsKeyboardFocused ? 0.28 : 1;
        };

        statusDot = new Border { Width = 6, Height = 6, Background = Palette.Accent };
        Place(statusDot, 0, 616);
        statusTitle = new TextBlock { FontFamily = Type.Text, FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Accent };
        statusDetail = new TextBlock { FontFamily = Type.Text, FontSize = 11.5,
            Foreground = Palette.InkSoft, TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(10, 0, 0, 0) };
        var status = new DockPanel { Width = 584, LastChildFill = true };
        DockPanel.SetDock(statusTitle, Dock.Left);
        status.Children.Add(statusTitle);
        status.Children.Add(statusDetail);
        Place(status, 16, 610);

        links.Width = 620;
        Place(links, -10, 640);

        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
        AutomationProperties.SetName(emailBox, "邮箱");
        AutomationProperties.SetName(password, "密码");
        AutomationProperties.SetName(nickBox, "昵称");
        InputOrbitInput.Attach(emailBox, () => host, () => applying);
        InputOrbitInput.Attach(nickBox, () => host, () => applying);
        InputOrbitInput.Attach(password, () => host);
        // Prepare sets the text with applying raised and then calls Refresh itself, so the handler
        // skips that refresh and keeps only the hint reset.
        emailBox.TextChanged += (_, _) =>
        {
            localHint = "";
            if (!applying)
            {
                Refresh();
            }
        };
        // Enter moves from email to password; Enter in the password box submits.
        emailBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                password.Focus();
                e.Handled = true;
            }
        };
        password.PasswordChanged += (_, _) => Typed();
        password.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                await SubmitAsync();
            }
        };
        // Programmatic fills set applying and are ignored here; a real edit sets nicknameEdited,
        // so later Refresh calls keep the user's draft.
        nickBox.TextChanged += (_, _) =>
        {
            if (applying)
            {
                return;
            }
            nicknameEdited = true;
            localHint = "";
        };
        nickBox.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                await SaveNicknameAsync();
            }
        };
        // The action button submits whichever entry is visible: the nickname in the signed-in
        // state, otherwise the sign-in, registration or reset.
        request.Click += async (_, _) =>
        {
            if (nickBox.Visibility == Visibility.Visible)
            {
                await SaveNicknameAsync();
            }
            else
            {
                await SubmitAsync();
            }
        };

        // The lock read is queued at Input priority instead of running inside the key event, so it
        // runs after the current key has been handled.
        PreviewKeyDown += (_, _) =>
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, ReadLocks);
        lockPoll.Tick += (_, _) => ReadLocks();
        keyFlash.Tick += (_, _) => { keyFlash.Stop(); lightKey.Opacity = 0; };
        // Hiding the card clears both secret fields, stops both timers, and removes the progress
        // animation by passing null to BeginAnimation. Resetting progressRunning lets the next
        // Refresh start the sweep again when the controller is busy.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                lockPoll.Start();
            }
            else
            {
                password.Clear();
                emailToken.Clear();
                lockPoll.Stop();
                keyFlash.Stop();
                progressRunning = false;
                progressBlock.Opacity = 0;
                ((TranslateTransform)progressBlock.RenderTransform).BeginAnimation(
                    TranslateTransform.XProperty, null);
                portrait.Scanning = false;
            }
        };
    }

    /// <summary>
    /// Clearing prefilledFor and the link signature makes the next Prepare and Refresh work from
    /// the new host's controller rather than from cached state.
    /// </summary>
    public void Attach(IShellHost shell)
    {
        host = shell;
        prefilledFor = null;
        linkSignature = "";
    }

    /// <summary>
    /// FindResource throws when the key is not in the application resources, so every style key
    /// used here must exist there.
    /// </summary>
    private static Style Look(string key) => (Style)Application.Current.FindResource(key);

    private void Place(UIElement element, double x, double y)
    {
        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);
        canvas.Children.Add(element);
    }

    private void PlaceRight(UIElement element, double right, double y)
    {
        Canvas.SetRight(element, right);
        Canvas.SetTop(element, y);
        canvas.Children.Add(element);
    }

    /* What the card shows where no nickname is known. */
    private static string Ghost(string? text)
        => string.IsNullOrWhiteSpace(text) ? "DORROTIA" : text.Trim().ToUpperInvariant();

    /// <summary>
    /// Draws a 13 px cross centred on the given point; each bar is offset by 6 px so that it
    /// straddles the point.
    /// </summary>
    private void Cross(double x, double y)
    {
        var horizontal = new Border { Width = 13, Height = 1, Background = Palette.InkFaint, IsHitTestVisible = false };
        Place(horizontal, x - 6, y);
        var vertical = new Border { Width = 1, Height = 13, Background = Palette.InkFaint, IsHitTestVisible = false };
        Place(vertical, x, y - 6);
    }

    /// <summary>
    /// The 15 px dot sits 4.5 px inside the 24 px ring, which is (24 − 15) / 2, so it is centred.
    /// The 40 px label starts 8 px left of the ring so that both are centred on x + 12. The caller
    /// turns the light on and off through the returned dot's opacity.
    /// </summary>
    private Ellipse Light(double x, string label)
    {
        var ring = new Ellipse { Width = 24, Height = 24, Stroke = Palette.Signal, StrokeThickness = 2.5, Opacity = 0.9 };
        Place(ring, x, 408);
        var dot = new Ellipse { Width = 15, Height = 15, Fill = Palette.Signal, Opacity = 0 };
        Place(dot, x + 4.5, 412.5);
        Place(new TextBlock { Text = Type.Track(label), FontFamily = Type.Display, FontSize = 7,
            Foreground = Palette.InkFaint, Width = 40, TextAlignment = TextAlignment.Center }, x - 8, 436);
        return dot;
    }

    private void ReadLocks()
    {
        lightCaps.Opacity = Keyboard.IsKeyToggled(Key.CapsLock) ? 1 : 0;
        lightNum.Opacity = Keyboard.IsKeyToggled(Key.NumLock) ? 1 : 0;
    }

    /// <summary>
    /// A cleared password has length 0 and does not flash the light; otherwise each change lights
    /// KEY and restarts the 170 ms timer that turns it off.
    /// </summary>
    private void Typed()
    {
        localHint = "";
        if (password.SecurePassword.Length == 0)
        {
            return;
        }
        lightKey.Opacity = 1;
        keyFlash.Stop();
        keyFlash.Start();
    }

    /// <summary>
    /// The checkbox change goes into the stored record only when one exists; without one,
    /// SubmitAsync reads the checkboxes at login.
    /// </summary>
    private void ChoicesChanged()
    {
        if (host is not null && Controller.Remembered is not null)
        {
            Controller.UpdateRemembered(remember.IsChecked == true, keep.IsChecked == true);
        }
        Refresh();
    }

    /// <summary>
    /// Prefilling runs once per controller instance, so reopening the card keeps what the user
    /// typed. applying is raised while the email is set, which keeps the TextChanged handler from
    /// refreshing in mid-fill.
    /// </summary>
    public void Prepare()
    {
        localHint = "";
        if (!ReferenceEquals(prefilledFor, Controller))
        {
            prefilledFor = Controller;
            applying = true;
            registering = resetting = false;
            var saved = Controller.Remembered;
            emailBox.Text = saved?.Email ?? "";
            password.Clear();
            namedFor = null;
            // The box is checked only for a saved record that holds a password; a record with only
            // an email leaves both boxes clear.
            remember.IsChecked = saved is not null && saved.HasPassword;
            keep.IsChecked = saved is not null && saved.AutoLogin;
            applying = false;
        }
        Refresh();
        // Focus is set at Input priority after this call returns, once the visibility changes from
        // Refresh apply. It picks the password box for a lapsed sign-in or a known email, and the
        // email box for registration, reset or an empty email.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            if (!IsVisible)
            {
                return;
            }
            var account = Controller.GetAccount();
            if (!account.EndpointAvailable)
            {
                return;
            }
            if (account.SignedIn)
            {
                if (account.AuthenticationRequired)
                {
                    password.Focus();
                }
            }
            else if (registering || resetting)
            {
                emailBox.Focus();
            }
            else if (emailBox.Text.Length == 0)
            {
                emailBox.Focus();
            }
            else
            {
                password.Focus();
            }
        });
    }

    /// <summary>
    /// Reads account, notice, remembered record and busy state once at the start, so one pass works
    /// from a single consistent view; it is safe to call at any time and returns early before
    /// Attach.
    /// </summary>
    public void Refresh()
    {
        if (host is null)
        {
            return;
        }
        var account = Controller.GetAccount();
        var session = Controller.GetSession();
        var notice = Controller.LastNotice("account");
        var saved = Controller.Remembered;
        bool busy = Controller.Busy;
        bool signedIn = account.SignedIn;
        bool expired = signedIn && account.AuthenticationRequired;
        bool usable = account.EndpointAvailable;

        // The animation is touched only when busy flips, so repeated Refresh calls do not restart
        // a sweep already running. When ReduceMotion is set, no animation is started.
        if (busy != progressRunning)
        {
            progressRunning = busy;
            progressBlock.Opacity = busy ? 1 : 0;
            ((TranslateTransform)progressBlock.RenderTransform).BeginAnimation(
                TranslateTransform.XProperty,
                busy && !Controller.Preferences.ReduceMotion
                    ? new DoubleAnimation(-40, 124, TimeSpan.FromMilliseconds(900))
                    { RepeatBehavior = RepeatBehavior.Forever }
                    : null);
        }
        portrait.Scanning = busy && !Controller.Preferences.ReduceMotion;

        // The signed-in state with a valid login is the only one that shows the nickname editor in
        // place of the password box.
        bool registeredSignIn = signedIn && !expired;
        accountBar.Visibility = accountLabel.Visibility = Visibility.Visible;
        // Verification mode survives only while the same account is signed in, its login is valid
        // and its email is still unverified; otherwise it is turned off. The code field is cleared
        // when verification was on or the account changed.
        if (verificationFor != account.Email || !signedIn || expired || account.EmailVerified)
        {
            if (verifyingEmail || verificationFor != account.Email)
            {
                emailToken.Clear();
            }
            verifyingEmail = false;
            verificationFor = account.Email;
        }
        // During reset only the send button and code field show, because the hint and the verify
        // button are limited to email verification.
        emailFields.Visibility = (!signedIn && resetting) || verifyingEmail
            ? Visibility.Visible : Visibility.Collapsed;
        verificationHint.Visibility = verifyEmail.Visibility = verifyingEmail
            ? Visibility.Visible : Visibility.Collapsed;
        sendEmail.IsEnabled = verifyEmail.IsEnabled = emailToken.IsEnabled =
            !busy && usable && !account.PendingLogout;
        emailBox.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        accountText.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        emailBox.IsEnabled = !busy && usable;
        password.Visibility = registeredSignIn ? Visibility.Collapsed : Visibility.Visible;
        nickBox.Visibility = registeredSignIn ? Visibility.Visible : Visibility.Collapsed;
        password.IsEnabled = !busy && usable;
        // In the nickname state the button waits only on a pending nickname request, not on the
        // controller's general busy state.
        request.IsEnabled = registeredSignIn
            ? !Controller.NicknameRequestPending
            : !busy && usable;
        nickBox.IsEnabled = !Controller.NicknameRequestPending;
        checks.Visibility = signedIn || registering || resetting ? Visibility.Collapsed : Visibility.Visible;
        profile.Visibility = (!signedIn && resetting) || verifyingEmail ? Visibility.Collapsed : Visibility.Visible;
        // The signed-in profile is 216 tall to fit up to six rows of membership data; the
        // signed-out one is 128.
        profile.Height = signedIn ? 216 : 128;
        sessionLine.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        remember.IsEnabled = keep.IsEnabled = !busy;
        accountLabel.Label = "邮箱";
        attemptLabel.Foreground = registeredSignIn ? Palette.InkFaint : Palette.Accent;

        // The nickname is looked up by the signed-in email, or by the typed email when signed out,
        // so a known address shows its name before login.
        string? nickname = Controller.NicknameOf(signedIn ? account.Email : emailBox.Text);
        nameText.Text = nickname
            ?? (signedIn
                ? (Controller.NicknameValueKnown ? "未设置昵称" : "昵称未读回")
                : registering ? "注册" : resetting ? "找回密码" : "未登录");
        nameText.Foreground = nickname is null ? Palette.OnPlateSoft : Palette.OnPlate;
        nameText.FontSize = nickname is null ? 22 : 30;
        ghostName.Text = Ghost(nickname);
        // Ghost text longer than 6 characters gets the smaller font and moves down. The fallback
        // "DORROTIA" has 8 characters, so it always uses 62.
        var ghostLong = ghostName.Text.Length > 6;
        ghostName.FontSize = ghostLong ? 62 : 86;
        Canvas.SetTop(ghostName, ghostLong ? -12 : -32);
        // Leaving the nickname state forgets the draft. For the same account, the box is refilled
        // from the controller's draft only while the user has not edited it, so Refresh never
        // overwrites a half-typed nickname.
        if (!registeredSignIn)
        {
            namedFor = null;
            nicknameEdited = false;
        }
        else if (!string.Equals(namedFor, account.Email, StringComparison.Ordinal) || !nicknameEdited)
        {
            namedFor = account.Email;
            applying = true;
            nickBox.Text = Controller.NicknameDraft;
            nicknameEdited = false;
            applying = false;
        }

        MessageText message;
        if (!signedIn)
        {
            stateTag.Label = busy
                ? "VERIFYING"
                : registering ? "NEW OPERATOR"
                : resetting ? "RESET PASSWORD" : "SIGNED OUT";
            photoTag.Label = busy
                ? "SCANNING"
                : "IDENTITY UNVERIFIED";
            photoPlate.Background = Palette.Accent;
            profileHead.Label = registering ? "无需验证码即可注册" : "登录选项";
            if (registering)
            {
                Rows((
                    "赠送会员",
                    "登录后验证邮箱领取 3 天"));
            }
            else
            {
                Rows(Array.Empty<(string, string)>());
            }
            emailBox.Tag = "邮箱地址";
            // Mirrors the saved-password test in SubmitAsync: the saved password counts only in
            // plain login, outside a post-reset state, and for the trimmed typed email compared
            // without case. This keeps the placeholder telling the truth about what Enter will do.
            bool remembered = saved is not null && saved.HasPassword && !registering && !resetting &&
                !requireTypedPassword &&
                string.Equals(saved.Email, emailBox.Text.Trim(), StringComparison.OrdinalIgnoreCase);
            keyLabel.Label = registering ? "设置密码" : resetting ? "新密码" : "密码";
            attemptLabel.Label = "";
            password.Tag = remembered ? "已保存密码，按回车登录"
                : registering || resetting ? "至少 8 个字符，最多 72 个 UTF-8 字节" : "密码";
            requestText.Text = busy ? "处理中" : registering ? "注册" : resetting ? "重设密码" : "登录";
            // Priority order is an unavailable endpoint, then the card's own hint, then the
            // controller's account notice, then the registration guidance, then an empty line.
            message = !usable
                ? Messages.Account(account.EndpointUnavailableCode ?? "ENDPOINT_NOT_CONFIGURED")
                : localHint.Length > 0 ? new MessageText(NoticeTone.Info, localHint, "")
                : notice is not null
                    ? new MessageText(notice.Tone, notice.Title, notice.Detail)
                    : registering ? new MessageText(NoticeTone.Info,
                        "无需验证码即可注册",
                        "登录后验证邮箱领取 3 天会员；请核对邮箱，注册后暂不能更换。")
                    : new MessageText(NoticeTone.Info, "", "");
        }
        else
        {
            accountText.Text = account.Email ?? "";
            stateTag.Label = busy ? "WORKING" : expired ? "LOGIN REVOKED" : "SIGNED IN";
            photoTag.Label = expired ? "RE-VERIFY"
                : account.EmailVerified ? "EMAIL VERIFIED" : "EMAIL UNVERIFIED";
            photoPlate.Background = expired ? Palette.Accent : Palette.Signal;
            var state = account.Membership switch
            {
                MembershipState.Active => "会员有效",
                MembershipState.ExpiringSoon => "会员即将到期",
                MembershipState.Grace => "已到期 · 宽限期内",
                MembershipState.Expired => "会员已过期",
                MembershipState.None => "尚未开通会员",
                _ => "—",
            };
            // Remaining times are measured against the controller environment's clock, not the
            // system clock directly.
            var now = Controller.Environment.Clock();
            profileHead.Label = "MEMBERSHIP";
            var rowsNow = new List<(string, string)>
            {
                ("等级", account.Group ?? "—"),
                ("状态", state),
                ("有效期至", account.PaidUntil == default ? "尚未开通" : Ui.Stamp(account.PaidUntil)),
                ("剩余", account.Membership switch
                {
                    MembershipState.Active or MembershipState.ExpiringSoon => Remaining(account.PaidUntil - now),
                    MembershipState.Grace => "宽限 " + Remaining(account.GraceUntil - now),
                    MembershipState.Expired => "已结束",
                    _ => "—",
                }),
            };
            // Lists balances scheduled past now for groups other than the current one, joined with
            // "、"; for example, two such balances give "A · 3600 秒、B · 60 秒".
            var scheduled = string.Join("、", account.Balances
                .Where(b => b.ScheduledUntil > now && b.Group != account.Group)
                .Select(b => $"{b.Group} · {b.RemainingSeconds} 秒"));
            if (scheduled.Length > 0)
            {
                rowsNow.Add(("后续等级", scheduled));
            }
            // Any status other than ACTIVE shows in an extra row; SUSPENDED reads as suspended and
            // every other value reads as revoked.
            if (account.Status != "ACTIVE")
            {
                rowsNow.Add(("账户状态", account.Status == "SUSPENDED" ? "已暂停" : "已撤销"));
            }
            Rows(rowsNow.ToArray());
            bool remembered = saved is not null && saved.HasPassword &&
                string.Equals(saved.Email, account.Email, StringComparison.OrdinalIgnoreCase);
            // A pending logout outranks an expired login, which outranks stale data; fresh data
            // leaves the line empty.
            sessionLine.Text = account.PendingLogout
                ? account.LogoutRevocationConfirmed
                    ? "■ 本机已退出 · 服务器未确认"
                    : "■ 退出未确认"
                : expired ? "■ 登录已撤销"
                : account.Fresh ? "" : "■ 账户信息待刷新";
            keyLabel.Label = expired ? "重新登录" : "昵称";
            attemptLabel.Label = expired || Controller.NicknameStatus == "READY"
                ? ""
                : "未同步";
            nickBox.ToolTip = Controller.NicknameStatusText.Length == 0 ? null : Controller.NicknameStatusText;
            password.Tag = remembered ? "已保存密码，按回车登录" : "密码";
            nickBox.Tag = "昵称";
            requestText.Text = expired ? busy ? "处理中" : "登录"
                : Controller.NicknameRequestPending ? "处理中" : "保存";
            // Signed in, the card hint comes first. An expired login with no notice shows the
            // revoked message; otherwise a notice shows, then a pending redemption reminder, then
            // the nickname status text.
            message = localHint.Length > 0 ? new MessageText(NoticeTone.Info, localHint, "")
                : expired && notice is null ? Messages.Account("LOGIN_REVOKED")
                : notice is not null ? new MessageText(notice.Tone, notice.Title, notice.Detail)
                : account.PendingRedemption ? Messages.Account("REENTER_PENDING_CODE")
                : new MessageText(NoticeTone.Info, Controller.NicknameStatusText, "");
        }
        // Hidden rather than collapsed, so the dot keeps its space and the status text does not
        // shift.
        statusDot.Visibility = message.Title.Length > 0 ? Visibility.Visible : Visibility.Hidden;
        statusDot.Background = statusTitle.Foreground = message.Tone switch
        {
            NoticeTone.Info => Palette.InkSoft,
            NoticeTone.Success => Palette.Ink,
            _ => Palette.Accent,
        };
        statusTitle.Text = message.Title;
        statusDetail.Text = message.Detail;
        // Details over 40 characters may be cut off with an ellipsis, so the full text is also put
        // in a tooltip.
        statusDetail.ToolTip = message.Detail.Length > 40 ? message.Detail : null;
        BuildLinks(account, busy, signedIn, expired, usable);
    }

    /* What sits under the advice line when an action fails. */
    private static MessageText Brief(SessionSnapshot session)
    {
        var fault = Messages.Fault(session);
        return new MessageText(NoticeTone.Attention, fault.What, fault.Next);
    }

    /// <summary>
    /// Visible row N has its label at top 33 + 27·N and its value 2 px higher for the larger font;
    /// for example, row 2 puts its label at 87 and its value at 85. Items beyond the six rows are
    /// ignored.
    /// </summary>
    private void Rows(params (string label, string value)[] items)
    {
        for (int index = 0; index < rows.Length; index++)
        {
            var (label, value) = rows[index];
            label.Visibility = value.Visibility =
                index < items.Length ? Visibility.Visible : Visibility.Collapsed;
            if (index < items.Length)
            {
                label.Margin = new Thickness(14, 33 + index * 27, 0, 0);
                value.Margin = new Thickness(106, 31 + index * 27, 10, 0);
                /* Only pure-ASCII keys keep the spaced-caps treatment. */
                label.Text = items[index].label.All(character => character < 128)
                    ? Type.Track(items[index].label) : items[index].label;
                value.Text = items[index].value;
            }
        }
    }

    /// <summary>
    /// Shows the two largest units. For example, 1 day 3 h 20 min gives "1 天 3 小时", 2 h 5 min gives
    /// "2 小时 5 分", and 45 seconds rounds up to "1 分钟" through Math.Max; zero or a negative span
    /// gives "不足 1 分钟".
    /// </summary>
    private static string Remaining(TimeSpan span)
    {
        if (span <= TimeSpan.Zero)
        {
            return "不足 1 分钟";
        }
        if (span.TotalDays >= 1)
        {
            return $"{(int)span.TotalDays} 天 {span.Hours} 小时";
        }
        if (span.TotalHours >= 1)
        {
            return $"{(int)span.TotalHours} 小时 {span.Minutes} 分";
        }
        return $"{Math.Max(1, span.Minutes)} 分钟";
    }

    /// <summary>
    /// The link row is rebuilt only when the joined flags that shape it change, so the buttons are
    /// not recreated on every Refresh. Any new input to the row must join the signature, or the row
    /// would go stale.
    /// </summary>
    private void BuildLinks(AccountSnapshot account,
        bool waiting, bool signedIn, bool expired, bool usable)
    {
        bool cancelWait = Controller.AccountWaitCancellable;
        const string LinkSeparator = "|";
        var signature = string.Join(LinkSeparator, signedIn, expired, registering, resetting, gate, waiting,
            cancelWait, usable, account.EmailVerified, account.PendingLogout, verifyingEmail);
        if (signature == linkSignature)
        {
            return;
        }
        linkSignature = signature;
        links.Children.Clear();
        // When the controller reports a cancellable account wait, the stop link comes first and
        // stays enabled while everything else waits.
        if (cancelWait)
        {
            AddLink("停止等待", StopWaitingAsync, enabled: true, strong: true);
        }
        if (!signedIn)
        {
            if (usable)
            {
                // From registration or reset this link returns to login; from login it enters
                // registration.
                AddLink(registering || resetting ? "返回登录" : "注册",
                    () => { SetEntryMode(!registering && !resetting, false); return Task.CompletedTask; }, !waiting);
                if (!resetting)
                {
                    AddLink("忘记密码",
                        () => { SetEntryMode(false, true); return Task.CompletedTask; }, !waiting);
                }
            }
            // Only the gated card offers skipping; the non-gated card has the close button
            // instead.
            if (gate)
            {
                AddLink("暂不登录", () => { SkipRequested?.Invoke(); return Task.CompletedTask; }, !waiting,
                    "forward", strong: true);
            }
            return;
        }
        // Offered only for a valid, unverified sign-in; each click toggles verification mode,
        // clears the code and hint, and focuses the code field when turning on.
        if (!expired && !account.EmailVerified)
        {
            AddLink(verifyingEmail ? "返回会员信息" : "验证邮箱领 3 天", () =>
            {
                verifyingEmail = !verifyingEmail;
                emailToken.Clear();
                localHint = "";
                Refresh();
                if (verifyingEmail)
                {
                    emailToken.Focus();
                }
                return Task.CompletedTask;
            }, !waiting && !account.PendingLogout);
        }
        // Refreshing the account needs a valid login; renewing stays enabled even while waiting.
        AddLink("刷新账户", () => Controller.RefreshAccountAsync(), !waiting && !expired);
        if (!expired)
        {
            AddLink("续费", () => { RenewRequested?.Invoke(); return Task.CompletedTask; },
                true, "forward");
        }
        AddLink("退出登录", SignOutAsync, !waiting);
    }

    private void AddLink(string text, Func<Task> action, bool enabled = true, string? icon = null, bool strong = false)
    {
        var link = new Button { Style = Look("B.Quiet"), IsEnabled = enabled, Margin = new Thickness(0, 0, 2, 0) };
        if (strong)
        {
            link.Foreground = Palette.Ink;
        }
        if (icon is null)
        {
            link.Content = text;
        }
        else
        {
            var strip = new StackPanel { Orientation = Orientation.Horizontal };
            strip.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            strip.Children.Add(new Icon { Kind = icon, Width = 12, Height = 12,
                Margin = new Thickness(6, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            link.Content = strip;
        }
        // The handler awaits the action, so links run their task on the UI thread and nothing
        // guards against a second click beyond the enabled state set here.
        link.Click += async (_, _) => await action();
        links.Children.Add(link);
    }

    /// <summary>
    /// Switching mode discards the password, the email code and the card hint, and forces a link
    /// rebuild, because registering and resetting are part of the link signature.
    /// </summary>
    private void SetEntryMode(bool register, bool reset)
    {
        registering = register;
        resetting = reset;
        localHint = "";
        linkSignature = "";
        password.Clear();
        emailToken.Clear();
        Refresh();
        emailBox.Focus();
    }

    /// <summary>
    /// Verification mode mails the signed-in account; reset mails the typed address. Outside those
    /// two modes the button does nothing.
    /// </summary>
    private async Task SendEmailAsync()
    {
        if (Controller.Busy)
        {
            return;
        }
        localHint = "";
        if (verifyingEmail)
        {
            await Controller.SendAccountEmailAsync();
        }
        else if (resetting)
        {
            await Controller.SendPasswordResetEmailAsync(emailBox.Text);
        }
        /* In normal registration the save button is the outcome. */
    }

    /// <summary>
    /// The code is read and cleared before the await, so it does not stay in the field whatever the
    /// outcome.
    /// </summary>
    private async Task VerifyEmailAsync()
    {
        if (Controller.Busy)
        {
            return;
        }
        localHint = "";
        var value = emailToken.Text;
        emailToken.Clear();
        await Controller.VerifyAccountEmailAsync(value);
        Refresh();
    }

    /// <summary>
    /// The password is read and cleared before any check or await, so a failed attempt always needs
    /// it entered again or the saved one used. The email comes from the account when signed in and
    /// from the trimmed box otherwise.
    /// </summary>
    private async Task SubmitAsync()
    {
        if (Controller.Busy)
        {
            return;
        }
        var account = Controller.GetAccount();
        string email = account.SignedIn ? account.Email ?? "" : emailBox.Text.Trim();
        string typed = password.Password;
        password.Clear();
        var remembered = Controller.Remembered;
        // The saved password is used only for a plain login with nothing typed, outside a
        // post-reset state, when the stored record has a password for this email without regard to
        // case.
        bool useSavedPassword = !registering && !resetting && !requireTypedPassword && typed.Length == 0 &&
            remembered is not null && remembered.HasPassword &&
            string.Equals(remembered.Email, email, StringComparison.OrdinalIgnoreCase);
        if (email.Length == 0)
        {
            localHint = "请先输入邮箱";
            Refresh();
            emailBox.Focus();
            return;
        }
        if (typed.Length == 0 && !useSavedPassword)
        {
            localHint = "请输入密码";
            Refresh();
            password.Focus();
            return;
        }
        // Reset sends the box text, the pasted code and the new password; on success,
        // requireTypedPassword blocks the old saved password and the card returns to login mode.
        if (resetting)
        {
            string token = emailToken.Text;
            emailToken.Clear();
            var result = await Controller.ResetPasswordAsync(emailBox.Text, token, typed);
            if (result.Succeeded)
            {
                requireTypedPassword = true;
                SetEntryMode(false, false);
            }
        }
        else if (registering)
        {
            // After a successful registration the card drops to login mode and focuses the
            // password, since the box was already cleared.
            var result = await Controller.RegisterAsync(email, typed);
            if (result.Succeeded)
            {
                registering = false;
                linkSignature = "";
                Refresh();
                password.Focus();
            }
        }
        else
        {
            // Signed out, the checkboxes decide saving and auto login; signed in again after
            // expiry, the stored record's current choices are kept.
            bool saveActive = !account.SignedIn ? remember.IsChecked == true
                : remembered is not null && remembered.HasPassword;
            bool autoLogin = !account.SignedIn ? keep.IsChecked == true
                : remembered is not null && remembered.AutoLogin;
            var result = useSavedPassword
                ? await Controller.LoginRememberedAsync(saveActive, autoLogin)
                : await Controller.LoginAsync(email, typed, saveActive, autoLogin);
            if (result.Succeeded)
            {
                requireTypedPassword = false;
            }
            if (!result.Succeeded && IsVisible)
            {
                password.Focus();
            }
        }
    }

    /// <summary>
    /// A pending nickname request makes repeated Enter or clicks return early. On success the box
    /// is refilled from the controller's draft under applying, with the caret at the end, and the
    /// edit flag is reset.
    /// </summary>
    private async Task SaveNicknameAsync()
    {
        if (Controller.NicknameRequestPending)
        {
            return;
        }
        localHint = "";
        var result = await Controller.SetNicknameAsync(nickBox.Text);
        if (result.Succeeded)
        {
            applying = true;
            nickBox.Text = Controller.NicknameDraft;
            nickBox.CaretIndex = nickBox.Text.Length;
            nicknameEdited = false;
            applying = false;
            localHint = "昵称已保存";
        }
        Refresh();
    }

    /// <summary>
    /// The cancel action is captured before the confirmation is awaited, so it acts on the wait
    /// that was running when the link was clicked. Confirmation is asked only for a signed-out
    /// login wait.
    /// </summary>
    private async Task StopWaitingAsync()
    {
        var cancel = Controller.CaptureAccountWait();
        if (!Controller.GetAccount().SignedIn && !registering && !resetting &&
            !await host!.ConfirmAsync("停止等待登录？",
                "请求可能已到达服务器，建议再等一会儿。", "仍然停止", "继续等待", caution: true))
        {
            return;
        }
        cancel();
    }

    private async Task SignOutAsync()
    {
        if (Controller.Busy)
        {
            return;
        }
        /* Capture the logout before asking, so the confirmation cannot change what it acts on. */
        var logout = Controller.CaptureLogout();
        // Confirmation is needed only when the session phase holds a session; otherwise the logout
        // runs at once.
        if (SessionPhases.HoldsSession(Controller.GetSession().Phase) &&
            !await host!.ConfirmAsync("退出登录会先停止加速", "",
                "停止并退出登录", "取消", caution: false))
        {
            return;
        }
        if (!(await logout()).Succeeded)
        {
            return;
        }
        // After a successful logout, clearing prefilledFor makes Prepare refill the email and
        // choices from the remembered record.
        prefilledFor = null;
        Prepare();
    }
}
