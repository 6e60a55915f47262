namespace DorroTia.Client;

/// <summary>The command-line switches the client was started with.</summary>
public sealed record LaunchOptions
{
    /// <summary>
    /// The arguments do not affect the result; every call returns a default record.
    /// </summary>
    public static LaunchOptions Parse(string[] args) => new();
}
