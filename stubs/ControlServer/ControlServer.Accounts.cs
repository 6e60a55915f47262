// Stands in for the product's control server accounts and its billing: registration, sign-in and
// sign-out, the email verification and password reset codes (no mail is sent: each code is written on
// the console), nicknames and CDK redeem. An account has no paid time: no code redeems, and only a
// test's own call to Pay gives it some.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DorroTia.Stubs;

sealed partial class ControlServer
{
    sealed class Account(string email, string password)
    {
        // The id follows from the email, so an account registered again after a restart keeps it.
        public readonly string Id = "account-" + Hex(email)[..12], Email = email;
        public string Password = password, Nickname = "";
        // Unset: the account has no paid time, so it starts no session.
        public DateTimeOffset PaidUntil;
        public bool EmailVerified;
        public ulong Version = 1, NicknameRevision;
    }

    /// <summary>The codes the product would mail, by purpose and email, until one is used.</summary>
    readonly Dictionary<(string Purpose, string Email), string> mailed = [];

    /// <summary>Gives an account paid time. Only tests call it: no request, setting or start of the stand-in does.</summary>
    internal void Pay(string email, DateTimeOffset until)
    {
        lock (gate) accounts[email].PaidUntil = until;
    }

    (int, object) Register(JsonElement body)
    {
        var email = Email(body);
        var password = Text(body, "password");
        if (!IsPassword(password)) return Error(400, "INVALID_REQUEST");
        if (accounts.ContainsKey(email)) return Error(409, "CONFLICT");
        return (201, View(accounts[email] = new Account(email, password)));
    }

    (int, object) SignIn(JsonElement body)
    {
        if (!accounts.TryGetValue(Email(body), out var account) || account.Password != Text(body, "password"))
            return Error(401, "UNAUTHENTICATED");
        var device = Text(body, "deviceId");
        if (device.Length == 0)
        {
            // A first sign-in gets a new device; retried with the same operation id, the same one.
            var operation = account.Id + "\0" + (Optional(body, "firstLoginOperationId") ?? Guid.NewGuid().ToString());
            device = firstLogins.TryGetValue(operation, out var known) ? known : firstLogins[operation] = "device-" + Hex(operation)[..16];
        }
        var token = NewToken();
        tokens[token] = new Login(account, device);
        return (200, new { token, device_id = device, login_validity = "LONG" });
    }

    (int, object) Logout(Login login)
    {
        login.Revoked = true;
        var open = sessions.Values.Where(s => s.AccountId == login.Account.Id && s.DeviceId == login.DeviceId && s.State != "CLOSED").ToList();
        open.ForEach(session => End(session, "LOGOUT"));
        return (200, new { token_state = "REVOKED", session_state = open.Count == 0 ? "NONE" : "CLOSED", termination_confirmed = true });
    }

    (int, object) MailEmailCode(Account account)
    {
        Mail("email verification", account.Email);
        return (202, new { });
    }

    (int, object) VerifyEmail(Account account, JsonElement body)
    {
        if (!Used("email verification", account.Email, Text(body, "emailToken"))) return Error(400, "EMAIL_TOKEN_INVALID");
        account.EmailVerified = true;
        return (200, View(account));
    }

    /// <summary>Accepted whether or not the email has an account; only an account's is mailed a code.</summary>
    (int, object) MailPasswordCode(JsonElement body)
    {
        var email = Email(body);
        if (accounts.ContainsKey(email)) Mail("password reset", email);
        return (202, new { });
    }

    (int, object) ResetPassword(JsonElement body)
    {
        var (email, password) = (Email(body), Text(body, "password"));
        if (!IsPassword(password)) return Error(400, "INVALID_REQUEST");
        if (!Used("password reset", email, Text(body, "emailToken"))) return Error(400, "EMAIL_TOKEN_INVALID");
        accounts[email].Password = password;
        return (200, new { });
    }

    void Mail(string purpose, string email)
    {
        var code = mailed[(purpose, email)] = NewToken();
        Console.WriteLine($"mail to {email}: {purpose} code {code}");
    }

    bool Used(string purpose, string email, string code) =>
        mailed.TryGetValue((purpose, email), out var sent) && sent == code && mailed.Remove((purpose, email));

    (int, object) SetNickname(Account account, JsonElement body)
    {
        var nickname = Text(body, "nickname").Trim();
        if (Encoding.UTF8.GetByteCount(nickname) > 128 || nickname.EnumerateRunes().Count() > 32) return Error(400, "INVALID_REQUEST");
        if (body.GetProperty("expectedRevision").GetUInt64() != account.NicknameRevision) return Error(409, "CONFLICT");
        (account.Nickname, account.NicknameRevision) = (nickname, account.NicknameRevision + 1);
        return (200, Nickname(account));
    }

    static object Nickname(Account account) => new { nickname = account.Nickname, revision = account.NicknameRevision };

    /// <summary>No code is known, so every code is refused and no paid time is given.</summary>
    static (int, object) Redeem(JsonElement body) =>
        Text(body, "code").Length == 0 ? Error(400, "INVALID_REQUEST") : Error(404, "NOT_FOUND");

    static object View(Account account) => new
    {
        ID = account.Id, Email = account.Email, EmailVerified = account.EmailVerified, Status = "ACTIVE", Group = "standard", BaseGroup = "standard",
        PaidUntil = account.PaidUntil, Balances = Array.Empty<object>(), GroupUntil = account.PaidUntil, GraceUntil = account.PaidUntil,
        Version = account.Version, SessionCreateVersioned = true,
    };

    /// <summary>The email of a request, normalised as the client does; one without '@' is malformed.</summary>
    static string Email(JsonElement body) =>
        Text(body, "email").Trim().ToLowerInvariant() is var email && email.Contains('@') ? email : throw new FormatException("email");

    static bool IsPassword(string password) => password.EnumerateRunes().Count() >= 8 && Encoding.UTF8.GetByteCount(password) <= 72;

    static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
