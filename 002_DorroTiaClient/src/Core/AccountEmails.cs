namespace DorroTia.Client.Core;

/// <summary>The key one account's email is compared by: trimmed and lower-case, as the server stores it.</summary>
internal static class AccountEmails
{
    internal static string? Key(string? email) => email?.Trim().ToLowerInvariant();
}
