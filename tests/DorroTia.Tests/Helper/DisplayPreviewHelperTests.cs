using System.Diagnostics;
using System.IO.Pipes;
using DorroTia.Client.Product.GameAssistant;

namespace DorroTia.Tests.Helper;

public class PowerRecoveryChildTests
{
    [Fact]
    public async Task ParentSeesReadyThenFinishedAfterClosingTheChildsInput()
    {
        // The parent starts DorroTia.DisplayPreview.exe from its own folder; off Windows the apphost
        // that the build copied beside the tests has no .exe suffix.
        var helper = Path.Combine(AppContext.BaseDirectory, "DorroTia.DisplayPreview.exe");
        if (!File.Exists(helper)) File.Copy(Path.ChangeExtension(helper, null), helper);
        var folder = Directory.CreateTempSubdirectory("dorrotia-recovery-").FullName;
        try
        {
            var host = new PowerRecoveryHost(Path.Combine(folder, "recovery.json"));
            await host.EnsureStartedAsync();
            Assert.Null(host.LastResult);
            // The child holds the power ownership lock while it is ready.
            Assert.Throws<IOException>(() => File.Open(Path.Combine(folder, "recovery.json.power-owner"), FileMode.Open, FileAccess.ReadWrite, FileShare.None));

            await host.StopAsync();
            Assert.True(host.LastResult!.Success, host.LastResult.Summary);
            // A stopped child is replaced by a new one on the next start.
            await host.EnsureStartedAsync();
            await host.StopAsync();
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}

/// <summary>StdioDisplayControl reads the process's standard input, which each test replaces.</summary>
[Collection(nameof(StandardInput))]
public class StdioDisplayControlTests
{
    static async Task<AssistantPreviewDecision> Decide(TextReader input, TimeSpan timeout)
    {
        var original = Console.In;
        Console.SetIn(input);
        try
        {
            using var self = Process.GetCurrentProcess();
            return await new StdioDisplayControl(self, "p1").WaitForDecisionAsync(timeout, CancellationToken.None);
        }
        finally
        {
            Console.SetIn(original);
        }
    }

    [Fact]
    public async Task OnlyTheExactConfirmLineKeepsTheMode()
    {
        var minute = TimeSpan.FromMinutes(1);
        Assert.Equal(AssistantPreviewDecision.Confirmed, await Decide(new StringReader("confirm:p1\n"), minute));
        Assert.Equal(AssistantPreviewDecision.Cancelled, await Decide(new StringReader("revert:p1\n"), minute));
        Assert.Equal(AssistantPreviewDecision.Cancelled, await Decide(new StringReader("confirm:p2\n"), minute));
        Assert.Equal(AssistantPreviewDecision.Abandoned, await Decide(new StringReader(""), minute));
    }

    [Fact]
    public async Task SilenceUntilTheTimeoutExpires()
    {
        // A pipe nobody writes to keeps the read waiting; closing it afterwards ends that read.
        using var silent = new AnonymousPipeServerStream(PipeDirection.In);
        using var writer = new AnonymousPipeClientStream(PipeDirection.Out, silent.ClientSafePipeHandle);
        Assert.Equal(AssistantPreviewDecision.Expired, await Decide(new StreamReader(silent), TimeSpan.FromMilliseconds(200)));
    }
}

[CollectionDefinition(nameof(StandardInput), DisableParallelization = true)]
public class StandardInput;
