using System.Windows;
using System.Windows.Controls;
using DorroTia.Client.Visual;

namespace DorroTia.Client.Shell;

/// <summary>
/// Sends each character typed into a field to the orbit as a chip, from where it was typed; the
/// host's InputOrbitLayer draws the flight. Only growth is sent: deleting sends nothing, and a
/// paste sends at most three chips.
/// </summary>
public static class InputOrbitInput
{
    /// <summary>To the shell's stage; suppress, when true, marks a change made by code.</summary>
    public static void Attach(Control field, Func<IShellHost?> host, Func<bool>? suppress = null)
        => AttachCore(field, host, suppress, null);

    /// <summary>To a page's own stage.</summary>
    public static void Attach(Control field, Func<IShellHost?> host, OrbitStage destination)
        => AttachCore(field, host, null, destination);

    private static void AttachCore(Control field, Func<IShellHost?> host, Func<bool>? suppress, OrbitStage? destination)
    {
        var length = 0;
        void Changed(int now)
        {
            var typed = now - length;
            length = now;
            if (typed <= 0 || suppress?.Invoke() == true || host() is not { } shell) return;
            for (var chip = 0; chip < Math.Min(typed, 3); chip++)
            {
                var index = now - 1 - chip;
                shell.SendInputToOrbit(field, Origin(field, index), index, chip * 0.06, destination);
            }
        }
        if (field is TextBox text) text.TextChanged += (_, _) => Changed(text.Text.Length);
        else if (field is PasswordBox secret) secret.PasswordChanged += (_, _) => Changed(secret.SecurePassword.Length);
    }

    /// <summary>
    /// The typed character's place in the field: the caret's edge for a text box; a password box
    /// shows no glyph positions, so its dots are counted at a fixed pitch.
    /// </summary>
    private static Point Origin(Control field, int index)
    {
        var middle = field.ActualHeight / 2;
        if (field is TextBox text && text.GetRectFromCharacterIndex(Math.Min(index + 1, text.Text.Length)) is { IsEmpty: false } caret
            && double.IsFinite(caret.X))
            return new Point(caret.X, middle);
        return new Point(Math.Min(Math.Max(0, field.ActualWidth - 8), field.Padding.Left + 6 + index * 8), middle);
    }
}
