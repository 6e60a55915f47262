using System.Windows.Controls;
using DorroTia.Client.Core;

namespace DorroTia.Client.Shell;

/// <summary>
/// "Do not pop up the report again": checked means the finished-game report no longer opens by
/// itself. It writes GameReportAutoPopup through SetGameReportAutoPopup.
/// </summary>
public sealed class ReportPopupPreference : CheckBox
{
    public ReportPopupPreference(ShellController controller, string text)
    {
        Content = text;
        IsChecked = !controller.Preferences.GameReportAutoPopup;
        Checked += (_, _) => Save(controller, false);
        Unchecked += (_, _) => Save(controller, true);
    }

    private void Save(ShellController controller, bool autoPopup)
    {
        if (controller.Preferences.GameReportAutoPopup == autoPopup) return;
        controller.SetGameReportAutoPopup(autoPopup);
        // A failed save leaves the box on the stored choice.
        IsChecked = !controller.Preferences.GameReportAutoPopup;
    }
}
