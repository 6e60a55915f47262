/*
 * Defines the window services the shell offers to its parts: the controller, navigation, account
 * and notice panels, route picking, confirm and choice dialogs, toasts and stage effects. Two
 * members have default bodies, so an implementer may leave them out.
 */
using System.Windows;
using DorroTia.Client.Core;
using DorroTia.Client.Visual;

namespace DorroTia.Client.Shell;

public interface IShellHost
{
    ShellController Controller { get; }
    Window Window { get; }
    bool LiveAvailable { get; }
    void Navigate(string page, string argument = null);
    void OpenAccount();
    void OpenNotices();
    Task PickRouteAsync(string forTitle, TargetMode mode = TargetMode.Signed);
    Task<bool> ConfirmAsync(string title, string detail, string confirm, string cancel = "取消", bool caution = false);
    Task<string> ChooseAsync(string title, string detail, IReadOnlyList<string> choices);
    void PulseStage();
    /// <summary>
    /// The default overload drops scopeId and calls the two-argument overload.
    /// </summary>
    Task PickRouteAsync(string forTitle, TargetMode mode, string scopeId)
        => PickRouteAsync(forTitle, mode);
    void Toast(MessageText text);
    /// <summary>
    /// The default body does nothing.
    /// </summary>
    void SendInputToOrbit(FrameworkElement field, System.Windows.Point origin,
        int index, double delay, OrbitStage destination = null)
    {
    }
}
