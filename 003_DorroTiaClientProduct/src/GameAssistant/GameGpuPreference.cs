/*
 * Manages a per-executable Windows GPU preference through an injected store, permitting only a
 * switch to high performance or its undo. Inspect reads the current value and proposes the desired
 * one. Write takes that pair back as expected and next, checks they differ only by that switch,
 * and writes only if the live value still equals expected. RawValue holds the JSON of an exists
 * flag and the entry text, and the label comes from the parsed preference.
 */
using System.IO;
using System.Text.Json;

namespace DorroTia.Client.Product.GameAssistant;

internal sealed class GameGpuPreference : IGameGpuPreference
{
    internal const string RegistryPath = @"Software\Microsoft\DirectX\UserGpuPreferences";
    private readonly IGameGpuPreferenceStore store;

    public GameGpuPreference(IGameGpuPreferenceStore store) => this.store = store;

    /// <summary>
    /// Normalizing with GetFullPath gives one game a single registry value name, e.g.
    /// C:\Games\Bin\..\x.exe becomes C:\Games\x.exe.
    /// </summary>
    internal static string Executable(string path)
    {
        if (!Path.IsPathFullyQualified(path) || !string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("请先选择游戏的完整 EXE 路径。");
        return Path.GetFullPath(path);
    }

    public AssistantGpuPreferenceState Inspect(string executablePath)
    {
        var executable = Executable(executablePath);
        var raw = Read(executable);
        var decoded = Decode(raw);
        var desired = Encode(new(true, SetHighPerformance(decoded.Text ?? "")));
        return new(executable, raw, desired,
            "只保存这个 EXE 的 Windows GPU 偏好，通常需下次启动生效；实际使用情况需另行检查。高性能偏好可能增加耗电和发热；多独显设备的具体 GPU 由 Windows 选择。此存储格式没有微软稳定兼容性承诺。");
    }

    public AssistantValue Read(string executablePath)
    {
        var (exists, text) = store.Read(Executable(executablePath));
        return Encode(new(exists, text));
    }

    public void Write(string executablePath, AssistantValue expected, AssistantValue value)
    {
        var executable = Executable(executablePath);
        var before = Decode(expected);
        var next = Decode(value);
        // Passes when next is before with the switch applied, or the reverse, which is the undo:
        // reverting (true, "GpuPreference=2;") to (false, null) passes the second test.
        if (SetHighPerformance(before.Text ?? "") != next.Text &&
            SetHighPerformance(next.Text ?? "") != before.Text)
            throw new AssistantWriteNotStartedException("此操作只能调整所选 EXE 的 GPU 偏好。");
        // Compare-and-swap, so a change made since Inspect aborts before anything is written.
        if (Read(executable).RawValue != expected.RawValue)
            throw new AssistantWriteNotStartedException("GPU 偏好已改变；请重新检查。");
        store.Write(executable, next.Exists, next.Text);
    }

    private sealed record StoredValue(bool Exists, string? Text);

    private static StoredValue Decode(AssistantValue value)
    {
        var decoded = JsonSerializer.Deserialize<StoredValue>(value.RawValue)
                      ?? throw new NotSupportedException("GPU 偏好记录不可读。");
        if (decoded.Exists != (decoded.Text != null))
            throw new NotSupportedException("GPU 偏好记录不完整。");
        Preference(decoded.Text ?? "");
        return decoded;
    }

    private static AssistantValue Encode(StoredValue value)
    {
        if (value.Exists != (value.Text != null))
            throw new NotSupportedException("GPU 偏好数据类型不支持。");
        var raw = Preference(value.Text ?? "");
        var json = JsonSerializer.Serialize(value);
        var label = raw switch { 1 => "省电 GPU", 2 => "高性能 GPU", _ => value.Exists ? "Windows 决定" : "未指定（Windows 决定）" };
        return new(json, label);
    }

    /// <summary>
    /// Returns the digit of the single GpuPreference entry, or null when there is none. Any
    /// SpecificAdapter entry, a second GpuPreference entry, or one that is not exactly =0, =1 or =2
    /// throws; "GpuPreference=1;" splits into "GpuPreference=1" and "" and yields 1.
    /// </summary>
    private static int? Preference(string text)
    {
        int? result = null;
        foreach (var entry in text.Split(';'))
        {
            if (entry.TrimStart().StartsWith("SpecificAdapter", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("已指定具体 GPU，请在 Windows 图形设置中更改。");
            if (!entry.TrimStart().StartsWith("GpuPreference", StringComparison.OrdinalIgnoreCase)) continue;
            if (result != null || entry is not ("GpuPreference=0" or "GpuPreference=1" or "GpuPreference=2"))
                throw new NotSupportedException("GPU 偏好格式无法确认，请在 Windows 图形设置中操作。");
            result = entry[^1] - '0';
        }
        return result;
    }

    private static string SetHighPerformance(string text)
    {
        if (Preference(text) != null)
        {
            var entries = text.Split(';');
            for (var i = 0; i < entries.Length; i++)
                if (entries[i].StartsWith("GpuPreference=", StringComparison.Ordinal))
                    entries[i] = "GpuPreference=2";
            return string.Join(';', entries);
        }
        // Adds a separator only when needed: "A=1" becomes "A=1;GpuPreference=2;", and "" becomes
        // "GpuPreference=2;".
        return text + (text.Length > 0 && !text.EndsWith(';') ? ";" : "") + "GpuPreference=2;";
    }
}
