/*
 * Provides two logging paths. Info, Warning and Error forward free text to LocalDiagnostics, using
 * the caller's member name as the operation. Attempt writes structured key=value lines into the
 * BoundedDiagnosticBuffer installed by Configure, and those lines are dropped while no buffer is
 * set. Each Attempt takes an id from a process-wide counter and a start timestamp when it is
 * created, so every line it writes carries both.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product;

namespace DorroTia.Client.Service;

/// <summary>
/// Service runtime log entry schema.
/// </summary>
internal static class ServiceRuntimeLog
{
    /// <summary>
    /// Accessed with Volatile so a buffer set by Configure on one thread is seen by recorders on
    /// others.
    /// </summary>
    private static BoundedDiagnosticBuffer? diagnostics;
    /// <summary>
    /// Shared across all attempts; the first Attempt gets id 1.
    /// </summary>
    private static long nextAttempt;
    internal enum Stage { Start, ControlConnect, ControlCreate, EntryPreparation, LocalStart, MtuMeasure, MtuSubmit, Cleanup }
    internal enum Result { Begun, Confirmed, Failed, Cancelled, Unknown, Sent, Received, SizeRejected }
    internal sealed class Attempt
    {
        private readonly long id = Interlocked.Increment(ref nextAttempt);
        private readonly long started = Stopwatch.GetTimestamp();
        /// <summary>
        /// Stays 0 until the first Failed record flips it to 1.
        /// </summary>
        private int firstFailure;
        internal void Record(Stage stage, Result result, string? code = null,
            int? up = null, int? down = null)
        {
            // Any exception except out-of-memory and stack overflow is swallowed, so recording
            // never disturbs the caller.
            try
            {
                // The compare-exchange succeeds only once per attempt, even across threads, so
                // just the first Failed line is tagged first_failure=true.
                var first = result == Result.Failed
                    && Interlocked.CompareExchange(ref firstFailure, 1, 0) == 0;
                var version = typeof(ServiceRuntimeLog).Assembly.GetName().Version;
                // For example, a line might read "attempt=3 elapsed_ms=120 stage=ControlConnect
                // result=Failed first_failure=true code=OTHER".
                var text = $"attempt={id} elapsed_ms={(long)Stopwatch.GetElapsedTime(started).TotalMilliseconds} " +
                    $"stage={stage} result={result}";
                if (stage == Stage.Start)
                {
                    // Only Start lines carry the assembly version as major.minor.build; any
                    // missing part prints as 0.
                    text += $" version={version?.Major ?? 0}.{version?.Minor ?? 0}.{version?.Build ?? 0}";
                }
                if (first) text += " first_failure=true";
                // The code passes through PublicCode, so only allow-listed codes appear and
                // anything else is written as OTHER.
                if (code is not null) text += " code=" + PublicCode(code);
                if (up.HasValue) text += $" uplink_delivered_outer_bytes={up.Value}";
                if (down.HasValue) text += $" downlink_delivered_outer_bytes={down.Value}";
                Volatile.Read(ref diagnostics)?.Record(text);
            }
#pragma warning disable CA1031
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
            }
#pragma warning restore CA1031
        }
        internal void Trial(byte direction, uint trial, int size, Result result)
        {
            try
            {
                // Returns before building the string when no buffer is configured.
                var current = Volatile.Read(ref diagnostics);
                if (current is null) return;
                // A direction of 1 prints UPLINK and any other value prints DOWNLINK. The
                // received_df and local_pre_post fields are always written as UNOBSERVED.
                current.Record($"attempt={id} elapsed_ms={(long)Stopwatch.GetElapsedTime(started).TotalMilliseconds} " +
                    $"stage=MtuMeasure direction={(direction == 1 ? "UPLINK" : "DOWNLINK")} " +
                    $"trial={trial} outer_bytes={size} result={result} received_df=UNOBSERVED local_pre_post=UNOBSERVED");
            }
#pragma warning disable CA1031
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
            }
#pragma warning restore CA1031
        }
        /// <summary>
        /// Allow-list of codes that may appear in lines. For example, "CONFLICT" passes through
        /// unchanged, while "TIMEOUT" is written as "OTHER".
        /// </summary>
        private static string PublicCode(string code) => code is
            "MTU_MEASUREMENT_INCOMPLETE" or "MTU_ACCESS_UNSUPPORTED" or "MTU_BACKBONE_UNSUPPORTED"
            or "PROCESS_OBSERVER_UNAVAILABLE" or "INITIAL_ADMISSION_EXPIRED"
            or "USER_SESSION_START_FAILED" or "SESSION_TERMINATED" or "POLICY_UNAVAILABLE"
            or "ACCOUNT_SESSION_PAIRING_INVALID"
            or "UNAUTHENTICATED" or "INVALID_REQUEST" or "FORBIDDEN" or "CANCELLED"
            or "UNAVAILABLE" or "CONFLICT" or "HOLD" or "ROUTE_UNAVAILABLE" ? code : "OTHER";
    }
    /// <summary>
    /// Replaces any earlier buffer, and later attempt lines go to the new one.
    /// </summary>
    public static void Configure(BoundedDiagnosticBuffer buffer) =>
        Volatile.Write(ref diagnostics, buffer);
    public static void Info(string message,
        [CallerMemberName] string operation = "") => Write("INFO", operation, message);

    public static void Warning(string message,
        [CallerMemberName] string operation = "") => Write("WARN", operation, message);

    /// <summary>
    /// Unlike Info and Warning, Error passes the exception on to LocalDiagnostics.
    /// </summary>
    public static void Error(string message, Exception? exception = null,
        [CallerMemberName] string operation = "") => LocalDiagnostics.Error(operation, message, exception);

    private static void Write(string level, string operation, string message)
    {
        // Any level other than "WARN" goes to Info; callers here pass only "INFO" or "WARN".
        if (level == "WARN")
            LocalDiagnostics.Warning(operation, message);
        else
            LocalDiagnostics.Info(operation, message);
    }
}
