/*
 * Reads a boolean preference stored as a registry DWORD and, for the current user only, turns it
 * off. Read opens the hive's 64-bit view and maps each outcome to a status. Decode accepts only
 * DWORD 0 or 1. DisableCurrentUser first checks that the caller's earlier reading was conclusive.
 * It then re-reads and decodes the value the same way, and sets it to 0 only if the result still
 * equals that reading, so an outside change made in between is left in place.
 */
namespace DorroTia.Client.Product.GameAssistant;

using Microsoft.Win32;

/// <summary>
/// A decoded DWORD preference value. Unavailable states never carry a proven value.
/// </summary>
internal readonly record struct ReplayPreferenceValue(
    ReplayPreferenceReadStatus Status,
    bool? Value = null)
{
    internal static ReplayPreferenceValue Decode(RegistryValueKind kind, object value)
    {
        // Only a DWORD holding exactly 0 or 1 counts as Read. For example, DWORD 2 or a string "1"
        // becomes Invalid with a null Value.
        if (kind == RegistryValueKind.DWord && value is int raw && raw is 0 or 1)
            return new(ReplayPreferenceReadStatus.Read, raw == 1);
        return new(ReplayPreferenceReadStatus.Invalid);
    }
}

/// <summary>
/// Reads and conditionally writes only the current-user replay preference entries.
/// </summary>
internal sealed class ReplayPreferenceRegistry : IReplayPreferenceRegistry, IReplayPreferenceWriter
{
    public ReplayPreferenceValue Read(RegistryHive hive, string path, string name)
    {
        // Below Windows 10 the registry is not touched at all.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10))
            return new(ReplayPreferenceReadStatus.Unsupported);
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var key = root.OpenSubKey(path, false);
            var raw = key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            // A missing key and a missing value both report Missing. GetValueKind is only asked
            // once a value is known to exist.
            return key is null || raw is null
                ? new(ReplayPreferenceReadStatus.Missing)
                : ReplayPreferenceValue.Decode(key.GetValueKind(name), raw);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Access failures become AccessDenied and IOException becomes Unavailable. Any other
            // exception propagates to the caller.
            return new(ReplayPreferenceReadStatus.AccessDenied);
        }
        catch (System.IO.IOException)
        {
            return new(ReplayPreferenceReadStatus.Unavailable);
        }
    }

    public void DisableCurrentUser(string path, string name,
        ReplayPreferenceValue expected)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10))
            throw new AssistantWriteNotStartedException("当前系统不支持保存此录制配置；未写入。");
        // The expected reading must be Missing, or Read with a value. Invalid, AccessDenied,
        // Unavailable or Unsupported readings stop here before any key is opened.
        if (expected.Status != ReplayPreferenceReadStatus.Missing &&
            (expected.Status != ReplayPreferenceReadStatus.Read || expected.Value is null))
            throw new AssistantWriteNotStartedException("当前用户录制偏好无法确认；未写入。");
        using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        // CreateSubKey opens the path for writing and creates it when absent, so a Missing
        // expectation can still be written.
        using var key = root.CreateSubKey(path, true);
        var raw = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        var current = raw is null
            ? new(ReplayPreferenceReadStatus.Missing)
            : ReplayPreferenceValue.Decode(key.GetValueKind(name), raw);
        // Record-struct equality compares both Status and Value. Read(true) differs from
        // Read(false), while Missing equals Missing.
        if (current != expected)
            throw new AssistantWriteNotStartedException("录制偏好已在写入前改变；保留外部修改。");
        // The stored DWORD 0 is what Decode later reports as Read with Value false.
        key.SetValue(name, 0, RegistryValueKind.DWord);
    }
}
