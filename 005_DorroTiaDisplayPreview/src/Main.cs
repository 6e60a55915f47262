using System.Diagnostics;
using System.Text.Json;
using DorroTia.Client.Product.GameAssistant;

// Started by the client's PowerRecoveryHost with "--power-recovery <journal>" or by its
// DisplayPreviewHost with "--display-preview <journal>"; the first stdin line is the request that
// names the parent instance. The parent reads only the JSON lines on stdout, so a bad start is one
// stderr line and exit code 2; a run that ends with a failed result exits with 1.
if (args is not [("--power-recovery" or "--display-preview") and var mode, var journal])
{
    Console.Error.WriteLine("usage: DorroTia.DisplayPreview --power-recovery|--display-preview <recovery journal>");
    return 2;
}
try
{
    var line = Console.In.ReadLine() ?? throw new InvalidDataException("No request line on standard input.");
    AssistantActionResult result;
    if (mode == "--power-recovery")
    {
        var request = JsonSerializer.Deserialize<AssistantPowerRecoveryRequest>(line) ?? throw new InvalidDataException("Empty request.");
        using var parent = Parent(request.ParentProcessId, request.ParentStartTimeUtcTicks);
        // Built without preview or recovery hosts, so this child never starts another one.
        var actions = new GameAssistantActions(new WindowsAssistantSystem(), new AssistantJournalStore(journal));
        result = await new PowerRecoveryWatchdog(journal, new StdioPowerLifetimeControl(parent), actions.RestorePowerOnCloseAsync).RunAsync();
    }
    else
    {
        var request = JsonSerializer.Deserialize<AssistantDisplayRequest>(line) ?? throw new InvalidDataException("Empty request.");
        using var parent = Parent(request.ParentProcessId, request.ParentStartTimeUtcTicks);
        result = await new DisplayPreviewWatchdog(new WindowsAssistantSystem(), new AssistantJournalStore(journal),
            new StdioDisplayControl(parent, request.PreviewId)).RunAsync(request);
    }
    return result.Success ? 0 : 1;
}
catch (Exception error) when (error is JsonException or InvalidDataException or ArgumentException or InvalidOperationException)
{
    Console.Error.WriteLine("DorroTia.DisplayPreview: " + error.Message);
    return 2;
}

// The request's parent must be the running process with that id and start time, so a recycled
// process id never becomes the parent. Windows gives the exact creation time; elsewhere .NET
// derives it from a boot time each process reads for itself, a few milliseconds apart.
static Process Parent(int processId, long startTimeUtcTicks)
{
    var parent = Process.GetProcessById(processId);
    var difference = Math.Abs(parent.StartTime.ToUniversalTime().Ticks - startTimeUtcTicks);
    if (difference == 0 || !OperatingSystem.IsWindows() && difference < TimeSpan.TicksPerSecond) return parent;
    parent.Dispose();
    throw new InvalidDataException("The parent process is not the instance that started this helper.");
}
