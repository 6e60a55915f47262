/*
 * Finds shortcut targets by walking the current user's and all users' desktop and Start Menu
 * program folders depth-first with a stack. Each .lnk file is resolved through one WScript.Shell
 * COM object, and its non-empty TargetPath is yielded. Reparse points are skipped, and a visited
 * set stops any directory path being processed twice. Unreadable directories or shortcuts are
 * noted and skipped. Each link object is released after use, and the shell when iteration ends or
 * the iterator is disposed.
 */
using System.Runtime.InteropServices;

namespace DorroTia.Client.Product.Discovery;

internal static class WindowsShortcutReader
{
    internal static IEnumerable<string> Read(DiscoveryBudget budget)
    {
        if (!OperatingSystem.IsWindows()) yield break;
        object? shell = null;
        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!);
            // Folders that are unavailable or missing are filtered out. Being a stack, the last
            // listed root, CommonPrograms, is walked first.
            var pending = new Stack<string>(new Environment.SpecialFolder[]
            {
                Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory,
                Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms
            }.Select(Environment.GetFolderPath).Where(Directory.Exists));
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (pending.TryPop(out var directory))
            {
                budget.Check();
                // Paths are compared case-insensitively, so the same folder reached twice is
                // listed once.
                if (!visited.Add(directory)) continue;
                string[] entries;
                try { entries = Directory.GetFileSystemEntries(directory); }
                catch (Exception ex) when (InstalledGameDiscovery.Recoverable(ex)) { budget.Note("SHORTCUT_DIRECTORY_UNREADABLE", channel: "Windows 快捷方式"); continue; }
                foreach (var entry in entries)
                {
                    // Every entry is charged, including subdirectories and files that are not
                    // shortcuts.
                    budget.TakeEntry();
                    string? target = null;
                    object? link = null;
                    try
                    {
                        var attributes = File.GetAttributes(entry);
                        // Reparse points are neither followed nor read, so linked folders cannot
                        // send the walk into a loop.
                        if ((attributes & FileAttributes.ReparsePoint) != 0) continue;
                        if ((attributes & FileAttributes.Directory) != 0) { pending.Push(entry); continue; }
                        if (!entry.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) continue;
                        // Late-bound calls reach the COM shortcut object's CreateShortcut and
                        // TargetPath members.
                        link = ((dynamic)shell!).CreateShortcut(entry);
                        target = ((dynamic)link!).TargetPath as string;
                    }
                    catch (Exception ex) when (InstalledGameDiscovery.Recoverable(ex) || ex is COMException) { budget.Note("SHORTCUT_UNREADABLE", channel: "Windows 快捷方式"); }
                    finally { if (link is not null && Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link); }
                    // The yield stays outside the try because a try with a catch clause cannot
                    // contain yield return.
                    if (!string.IsNullOrEmpty(target)) yield return target;
                }
            }
        }
        finally { if (shell is not null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell); }
    }
}
