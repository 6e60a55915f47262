/*
 * Exercises the process-wide diagnostics log. One test points it at a temporary folder, writes
 * info and error entries as JSON lines with secrets masked, and checks the crash report the error
 * produces. Another calls the redaction routine directly. The tests sit in a collection with
 * parallelisation switched off, because Initialize redirects the single log every test writes to.
 * For the same reason the default location is restored before the temporary folder is deleted.
 */
using System.Text.Json;
using DorroTia.Client.Contracts;

namespace DorroTia.Tests.Contracts;

/// <summary>The log is process-wide: these tests run alone so no other test logs into their folder.</summary>
[Collection(nameof(ProcessWideLog))]
public class LocalDiagnosticsTests
{
    [Fact]
    public void LogsJsonLinesWithSecretsRedactedAndWritesACrashReportPerError()
    {
        // A fresh folder, so the log file and crash report found below can only come from this
        // test's Initialize call.
        var root = Directory.CreateTempSubdirectory("dorrotia-diagnostics-").FullName;
        try
        {
            LocalDiagnostics.Initialize("tests", root);
            LocalDiagnostics.Info("sign-in",
                "sent Bearer abc.def password=hunter2&keep=1 https://control.test/v1/a?code=42 done");
            LocalDiagnostics.Error("sync", "failed", new InvalidOperationException("token: s3cr3t"));

            // Work that other tests left running may still log into the process-wide log.
            var log = Assert.Single(Directory.GetFiles(Path.Combine(root, "logs"), "*-tests-*.jsonl"));
            // Entries from other operations are filtered out. The order that remains shows
            // Initialize writes a process.start entry before anything else.
            var entries = File.ReadAllLines(log).Select(line => JsonDocument.Parse(line).RootElement)
                .Where(e => e.GetProperty("operation").GetString() is "process.start" or "sign-in" or "sync").ToArray();
            Assert.Equal(["process.start", "sign-in", "sync"], entries.Select(e => e.GetProperty("operation").GetString()));
            // The bearer token, the password value and the whole query string are masked. The
            // surrounding text and the unrelated keep=1 pair stay as they were.
            Assert.Equal(
                "sent Bearer [redacted] password=[redacted]&keep=1 https://control.test/v1/a?[redacted] done",
                entries[1].GetProperty("message").GetString());
            Assert.Equal("ERROR", entries[2].GetProperty("level").GetString());
            Assert.Equal("token: [redacted]",
                entries[2].GetProperty("errors")[0].GetProperty("message").GetString());

            // Exactly one crash report belongs to the sync error, and neither secret, from the
            // info text or the exception, may appear in it.
            var crash = Assert.Single(Directory.GetFiles(Path.Combine(root, "crash_reports")).Select(File.ReadAllText),
                report => report.Contains("\"operation\": \"sync\""));
            Assert.DoesNotContain("s3cr3t", crash);
            Assert.DoesNotContain("hunter2", crash);
        }
        finally
        {
            // The log goes back where it was, under its lock, so no later write lands in the folder being deleted.
            LocalDiagnostics.Initialize("client", Path.Combine(DorroTiaProductPaths.UserRoot, "Diagnostics"));
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void RedactionKeepsQuotedKeysAndStopsAtSeparators()
    {
        // The quoted key survives and only its value is masked. Masking stops at the closing
        // quote, so the next pair is untouched. Upper-case hyphenated keys and spaced separators
        // are matched too, and text with no key passes through unchanged.
        Assert.Equal("""{"access_token":"[redacted]","user":"ann"}""",
            LocalDiagnostics.Redact("""{"access_token":"eyJ0","user":"ann"}"""));
        Assert.Equal("secret = [redacted], PRIVATE-KEY:[redacted]",
            LocalDiagnostics.Redact("secret = abc, PRIVATE-KEY:xyz"));
        Assert.Equal("no secrets here", LocalDiagnostics.Redact("no secrets here"));
    }
}

/// <summary>
/// Collection the log tests join; DisableParallelization keeps them from running alongside any
/// other test.
/// </summary>
[CollectionDefinition(nameof(ProcessWideLog), DisableParallelization = true)]
public class ProcessWideLog;
