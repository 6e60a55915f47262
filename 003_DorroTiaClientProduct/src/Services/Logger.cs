/*
 * Sends runtime messages to the shared LocalDiagnostics sink and also keeps the most recent
 * formatted lines in a process-wide in-memory queue that GetAllLogs returns as one string. Info
 * and Warning go through Write. Error calls LocalDiagnostics.Error directly with the exception,
 * then retains the message with the exception's text appended.
 */
using System.Collections.Concurrent;

namespace DorroTia.Client.Product.Services;

public static class Logger
{
    private static readonly ConcurrentQueue<string> Entries = new();

    public static void Info(string message)
    {
        Write("INFO", message);
    }

    public static void Warning(string message)
    {
        Write("WARN", message);
    }

    public static void Error(string message, Exception? exception = null)
    {
        DorroTia.Client.Contracts.LocalDiagnostics.Error(
            "runtime", message, exception);
        Retain("ERROR", exception == null ? message : message + ": " + exception.Message);
    }

    public static string GetAllLogs()
    {
        // Joins the queue oldest-first, one entry per line; an empty queue gives an empty string.
        return string.Join(Environment.NewLine, Entries);
    }

    public static void Clear()
    {
        while (Entries.TryDequeue(out _))
        {
        }
    }

    private static void Write(string level, string message)
    {
        if (level == "WARN")
        {
            DorroTia.Client.Contracts.LocalDiagnostics.Warning(
                "runtime", message);
        }
        else
        {
            DorroTia.Client.Contracts.LocalDiagnostics.Info(
                "runtime", message);
        }

        Retain(level, message);
    }

    private static void Retain(string level, string message)
    {
        Entries.Enqueue($"{DateTimeOffset.Now:O} [{level}] {message}");

        // Trims the oldest entries so at most 1000 remain; for example, the 1001st Enqueue is
        // followed by removal of the first line.
        while (Entries.Count > 1000)
        {
            Entries.TryDequeue(out _);
        }
    }
}
