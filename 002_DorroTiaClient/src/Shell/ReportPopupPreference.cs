using System.Windows.Controls;
using DorroTia.Client.Core;

namespace DorroTia.Client.Shell;

/// <summary>
/// "Do not pop up the report again": checked means the finished-game report no longer opens by
/// itself. It writes GameReportAutoPopup through the recording settings, passing the others on.
/// </summary>
public sealed class ReportPopupPreference : CheckBox
{
    public ReportPopupPreference(ShellController controller, string text)
    {
        Content = text;
        IsChecked = !controller.Preferences.GameReportAutoPopup;
        IsEnabled = !controller.MonitoringBusy;
        Checked += async (_, _) => await SaveAsync(controller, false);
        Unchecked += async (_, _) => await SaveAsync(controller, true);
    }

    private async Task SaveAsync(ShellController controller, bool autoPopup)
    {
        var preferences = controller.Preferences;
        if (preferences.GameReportAutoPopup == autoPopup) return;
        await controller.SetGameRecordingAsync(preferences.GameRecordingEnabled, autoPopup,
            preferences.ApplicationWarningThreshold, preferences.BackgroundWarningThreshold, preferences.MonitoringGpuId);
        // A refused or failed save leaves the box on the stored choice.
        IsChecked = !controller.Preferences.GameReportAutoPopup;
    }
}
