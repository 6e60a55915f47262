/*
 * Stores each executable's GPU preference as a string value, named by its path, under a
 * current-user registry key opened through the 64-bit view. Both operations first require Windows
 * 10 build 19041 or later.
 */
using Microsoft.Win32;

namespace DorroTia.Client.Product.GameAssistant;

internal sealed class WindowsGameGpuPreferenceStore : IGameGpuPreferenceStore
{
    private static void RequireSupportedWindows()
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
            throw new NotSupportedException("此 GPU 偏好适配器支持 Windows 10 2004 及以上版本。");
    }

    public (bool Exists, string? Text) Read(string executablePath)
    {
        RequireSupportedWindows();
        using var users = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        using var key = users.OpenSubKey(GameGpuPreference.RegistryPath, false);
        // A missing key and a missing value both read as (false, null). Environment names stay
        // unexpanded, so the text matches what is stored.
        var value = key?.GetValue(executablePath, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (value == null) return (false, null);
        // Any kind other than REG_SZ, including an expandable string, is rejected rather than
        // converted.
        if (key!.GetValueKind(executablePath) != RegistryValueKind.String || value is not string text)
            throw new NotSupportedException("游戏 GPU 偏好不是受支持的字符串格式。");
        return (true, text);
    }

    public void Write(string executablePath, bool exists, string? text)
    {
        RequireSupportedWindows();
        using var users = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        if (exists)
        {
            using var key = users.CreateSubKey(GameGpuPreference.RegistryPath, true)!;
            key.SetValue(executablePath, text!, RegistryValueKind.String);
            return;
        }
        // Writing a non-existing entry deletes the value; a missing key or value is not an error.
        using var existing = users.OpenSubKey(GameGpuPreference.RegistryPath, true);
        existing?.DeleteValue(executablePath, false);
    }
}
