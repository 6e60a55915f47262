namespace DorroTia.Client.Core;

/// <summary>What may be shown before the password is entered.</summary>
public sealed record RememberedSignIn(string Email, bool HasPassword, bool AutoLogin);
