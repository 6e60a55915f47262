/*
 * Exception carrying a required code plus optional stage and detail strings, beside a record of
 * tray texts and their tones.
 */
namespace DorroTia.Client.Core;

public sealed class ShellOperationException : Exception
{
    /// <summary>
    /// The code is also passed to the base exception as its message, so Message and Code match.
    /// </summary>
    public ShellOperationException(string code, string? stage = null,
        string? detail = null) : base(code)
    { Code = code; Stage = stage; Detail = detail; }

    public string Code { get; }
    public string? Stage { get; }
    public string? Detail { get; }
}

/// <summary>The system tray's projection.</summary>
public sealed record TrayState(
    string Acceleration, NoticeTone AccelerationTone,
    string Optimization, NoticeTone OptimizationTone);
