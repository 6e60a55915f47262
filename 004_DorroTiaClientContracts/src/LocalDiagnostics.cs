/*
 * Writes structured events as one JSON object per line into a log file for each day, component,
 * process and run, under a configurable root. For errors it also writes a standalone crash report
 * that embeds the tail of that log. Info, Warning and Error all funnel into Write, which holds one
 * lock so concurrent lines never interleave. Write also prunes old logs once per UTC day and
 * redacts messages and stack traces. I/O, access and security failures while writing go to
 * standard error instead of propagating.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DorroTia.Client.Contracts;

/// <summary>Thread-safe local JSON Lines diagnostics.</summary>
public static class LocalDiagnostics
{
    /// <summary>
    /// Guards the mutable component, root and retainedDay fields, and serializes file appends
    /// across threads.
    /// </summary>
    private static readonly object Gate = new();
    private static string component = "client";
    private static string root = Path.Combine(DorroTiaProductPaths.UserRoot, "Diagnostics");
    /// <summary>
    /// Generated once per process load and written into every entry and the file name, so two runs
    /// that reuse a process ID still get separate files.
    /// </summary>
    private static readonly string RunId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Holds the UTC date of the last cleanup pass. The default value never equals today's date, so
    /// the first Write always prunes.
    /// </summary>
    private static DateTime retainedDay;
    private static bool initialized;

    /// <summary>
    /// Can be called again to change the name and directory, but the global exception handlers are
    /// attached only on the first call. The start event is logged after the new settings are in
    /// place, so it lands under the new root.
    /// </summary>
    public static void Initialize(string name, string directory)
    {
        lock (Gate)
        {
            component = name;
            root = Path.GetFullPath(directory);
            if (!initialized)
            {
                initialized = true;
                // Routes unhandled and unobserved exceptions through Error, so each one also
                // produces a crash report.
                AppDomain.CurrentDomain.UnhandledException += (_, args) => Error("process.unhandled",
                    "Unhandled process exception", args.ExceptionObject as Exception);
                TaskScheduler.UnobservedTaskException += (_, args) => Error("task.unobserved",
                    "Unobserved asynchronous operation failed", args.Exception);
            }
        }

        Info("process.start",
            $"version={Assembly.GetEntryAssembly()?.GetName().Version}; executable={Environment.ProcessPath}");
    }

    public static void Info(string operation, string message) => Write("INFO", operation, message);
    public static void Warning(string operation, string message) => Write("WARN", operation, message);
    public static void Error(string operation, string message, Exception? exception = null) =>
        Write("ERROR", operation, message, exception);

    /// <summary>
    /// Runs three passes. A Bearer token keeps its prefix. A secret-like key followed by ":" or "="
    /// (optionally quoted) keeps the key and separator. An http(s) URL keeps everything before "?".
    /// Example: "password=abc&amp;x=1" becomes "password=[redacted]&amp;x=1", because the value
    /// stops at "&amp;".
    /// </summary>
    public static string Redact(string value)
    {
        value = Regex.Replace(value, @"(?i)(Bearer\s+)[^\s""']+", "$1[redacted]");
        value = Regex.Replace(value,
            @"(?i)((?:password|passwd|access[_-]?token|refresh[_-]?token|token|" +
            @"authorization|private[_-]?key|secret)\s*[""']?\s*[:=]\s*[""']?)" +
            @"[^\s,""';&}]+",
            "$1[redacted]");
        return Regex.Replace(value, @"(https?://[^\s?""']+)\?[^\s""']+", "$1?[redacted]");
    }

    private static void Write(string level, string operation, string message,
        Exception? exception = null)
    {
        lock (Gate)
        {
            try
            {
                var now = DateTimeOffset.UtcNow;
                var directory = Path.Combine(root, "logs");
                Directory.CreateDirectory(directory);
                // Cleanup runs at most once per UTC day. Files last written more than seven days
                // ago are deleted, and a file that cannot be deleted is skipped with a console
                // note.
                if (retainedDay != now.UtcDateTime.Date)
                {
                    foreach (var file in Directory.EnumerateFiles(directory, "*.jsonl",
                        SearchOption.TopDirectoryOnly))
                    {
                        try
                        {
                            if (File.GetLastWriteTimeUtc(file)
                                < now.UtcDateTime.AddDays(-7))
                                File.Delete(file);
                        }
                        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                        {
                            Console.Error.WriteLine("Old runtime log cleanup failed: " + error.Message);
                        }
                    }
                    retainedDay = now.UtcDateTime.Date;
                }

                var errors = new List<object>();
                // Flattens the exception tree depth first. An AggregateException lists each inner
                // exception and skips InnerException, which is the first of them, to avoid
                // duplicates. Other exceptions follow the InnerException chain.
                void Describe(Exception error)
                {
                    errors.Add(new
                    {
                        type = error.GetType().FullName,
                        message = Redact(error.Message),
                        hresult = $"0x{error.HResult:X8}",
                        nativeError = (error as System.ComponentModel.Win32Exception)?.NativeErrorCode,
                        stack = Redact(error.StackTrace ?? "")
                    });
                    if (error is AggregateException aggregate)
                    {
                        foreach (var child in aggregate.InnerExceptions)
                            Describe(child);
                        return;
                    }
                    if (error.InnerException is { } inner)
                        Describe(inner);
                }

                if (exception is not null) Describe(exception);
                var entry = new
                {
                    timestamp = now,
                    component,
                    processId = Environment.ProcessId,
                    runId = RunId,
                    operation,
                    level,
                    message = Redact(message),
                    errors
                };
                // A run that crosses UTC midnight continues in a new file.
                var path = Path.Combine(directory,
                    $"{now:yyyyMMdd}-{component}-{Environment.ProcessId}-{RunId}.jsonl");
                File.AppendAllText(path, JsonSerializer.Serialize(entry) + Environment.NewLine,
                    Encoding.UTF8);
                // Only ERROR entries go on to produce a crash report.
                if (level != "ERROR") return;

                var crash = Path.Combine(root, "crash_reports");
                Directory.CreateDirectory(crash);
                // Reopens the just-written log with ReadWrite sharing and seeks to its last 65536
                // bytes, so recentLog holds at most that much and may start mid-line.
                using var bounded = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                bounded.Seek(Math.Max(0, bounded.Length - 65536L),
                    SeekOrigin.Begin);
                using var reader = new StreamReader(bounded, Encoding.UTF8);
                var report = new
                {
                    entry,
                    version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(),
                    executable = Environment.ProcessPath,
                    operatingSystem = Environment.OSVersion.ToString(),
                    runtime = Environment.Version.ToString(),
                    is64BitProcess = Environment.Is64BitProcess,
                    logFile = path,
                    recentLog = reader.ReadToEnd(),
                    exception = exception?.ToString() is { } text ? Redact(text) : null
                };
                // The timestamp to ten-millionths of a second plus a new GUID keep reports written
                // in the same instant from overwriting each other.
                File.WriteAllText(Path.Combine(
                        crash, $"crash_report-{now:yyyyMMdd-HHmmss-fffffff}-{Guid.NewGuid():N}.json"),
                    JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }),
                    Encoding.UTF8);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                or System.Security.SecurityException)
            {
                Console.Error.WriteLine(
                    $"Local diagnostics write failed: {error}; {operation}: {Redact(message)}; " +
                    $"{Redact(exception?.ToString() ?? "")}");
            }
        }
    }
}
