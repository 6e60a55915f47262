// Stands in for the product's control server API as the service and the product library call it:
// accounts, tokens, routes, user sessions and session operations under user/v1/, kept in memory,
// and the rules v3 index, bodies and images read from a folder of rule JSON files (<game id>.json,
// its cover <game id>.png or .jpg). Each answer is computed from the request and that state.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DorroTia.Rules.Core;

namespace DorroTia.Stubs;

/// <summary>
/// The stand-in's own settings: the exit peer's UDP endpoint handed out as ingress_endpoint, the
/// routes (id to name) and how many days a new account may start sessions.
/// </summary>
sealed record ControlSettings(string Ingress, Dictionary<string, string> Routes, int EntitlementDays);

sealed class ControlServer(string rules, ControlSettings settings)
{
    sealed class Account(string email, string password, int days)
    {
        // The id follows from the email, so an account registered again after a restart keeps it.
        public readonly string Id = "account-" + Hex(email)[..12], Email = email, Password = password;
        public readonly DateTimeOffset PaidUntil = DateTimeOffset.UtcNow.AddDays(days);
        public ulong Version = 1;
    }

    sealed class Login(Account account, string deviceId)
    {
        public readonly Account Account = account;
        public readonly string DeviceId = deviceId;
        public bool Revoked;
    }

    sealed class Session(string id, Login login, JsonElement create, string clientIpv4)
    {
        public readonly string Id = id, AccountId = login.Account.Id, DeviceId = login.DeviceId, ClientIpv4 = clientIpv4,
            PublicKey = Text(create, "client_public_key"), RouteId = Text(create, "route_id"), Budget = "budget-" + id[..8];
        public readonly string? ScopeId = Optional(create, "selected_scope_id");
        public readonly DateTimeOffset Created = DateTimeOffset.UtcNow;
        public string State = "ACTIVE";
        public string? EndReason;
        public ulong Version = 1;
        public int UplinkOuter = 1500, DownlinkOuter = 1500;
    }

    readonly object gate = new();
    readonly Dictionary<string, Account> accounts = [];
    readonly Dictionary<string, Login> tokens = [];
    readonly Dictionary<string, string> firstLogins = [];
    readonly Dictionary<string, Session> sessions = [];
    readonly HashSet<string> fenced = [];
    readonly List<JsonElement> exitReports = [];
    readonly string ingressKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    int addresses;

    public (int Status, object Body) Answer(ProductRequest request)
    {
        var path = request.Path.Split('?')[0].Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        var token = request.Authorization?.StartsWith("Bearer ") == true ? request.Authorization[7..] : "";
        (int Status, object Body) reply;
        try
        {
            lock (gate)
                reply = (request.Method, path) switch
                {
                    ("GET", ["rules", "v3", "games"]) => Index(),
                    ("GET", ["rules", "v3", "games", var id, "rules"]) =>
                        File.Exists(RuleFile(id)) ? (200, File.ReadAllBytes(RuleFile(id))) : (410, new { error = "RETIRED" }),
                    ("GET", ["rules", "v3", "images", var id]) => Image(id),
                    ("POST", ["user", "v1", "register"]) => Register(request.Body!.Value),
                    ("POST", ["user", "v1", "login", "v3"]) => SignIn(request.Body!.Value),
                    (_, ["user", "v1", .. var rest]) => tokens.GetValueOrDefault(token) is { Revoked: false } login
                        ? Authorized(request.Method, rest, login, request.Body) : Error(401, "UNAUTHENTICATED"),
                    _ => Error(404, "NOT_FOUND"),
                };
        }
        catch (Exception error) when (error is InvalidOperationException or KeyNotFoundException or FormatException or ArgumentException)
        {
            reply = Error(400, "INVALID_REQUEST");
        }
        Console.WriteLine($"{request.Method} {request.Path} -> {reply.Status}");
        return reply;
    }

    (int, object) Authorized(string method, string[] path, Login login, JsonElement? body) => (method, path) switch
    {
        ("GET", ["account"]) => (200, View(login.Account)),
        ("POST", ["logout"]) => Logout(login),
        ("GET", ["routes"]) => (200, new { routes = settings.Routes.Select(route => new { id = route.Key, name = route.Value }), read_errors = new { } }),
        ("POST", ["access-protection" or "route-selection", "v1", "sessions"]) => Create(login, body!.Value),
        ("GET", ["sessions", var id]) => Owned(login, id) is { } session ? (200, Current(session)) : Error(404, "NOT_FOUND"),
        ("POST", ["sessions", var id, "mtu", "finalize"]) => Finalize(Owned(login, id), body!.Value),
        // The stand-in knows no game domains, so no resolver is attached to a session.
        ("POST", ["sessions", var id, "game-domain-dns-selection"]) =>
            Owned(login, id) is { State: "ACTIVE" } session && Text(body!.Value, "schema") == "game-domain-dns.selection.v1"
                ? (200, new { schema = "game-domain-dns.selection.v1", session_id = session.Id, mode = Text(body!.Value, "mode"), status = "NOT_ATTACHED" })
                : Error(404, "NOT_FOUND"),
        ("POST", ["session-operations", var operation, "cancel"]) => Cancel(login, operation, body!.Value),
        ("POST", ["game-exit-reports"]) => Report(body!.Value),
        _ => Error(404, "NOT_FOUND"),
    };

    (int, object) Index()
    {
        var games = new List<GameRuleIndexEntry>();
        foreach (var file in Directory.GetFiles(rules, "*.json").Order())
            try { games.Add((GameRuleParser.Read(File.ReadAllBytes(file)) with { GameId = Path.GetFileNameWithoutExtension(file) }).ToIndex()); }
            catch (JsonException error) { Console.Error.WriteLine($"{file} left out of the index: {error.Message}"); }
        return (200, GameRuleParser.Serialize(new GameRuleIndex { Games = [.. games] }));
    }

    (int, object) Image(string id)
    {
        var image = new[] { ".png", ".jpg" }.Select(extension => Path.Combine(rules, Path.GetFileName(id) + extension)).FirstOrDefault(File.Exists);
        if (image is null || !File.Exists(RuleFile(id))) return Error(404, "NOT_FOUND");
        var updatedAt = GameRuleParser.Read(File.ReadAllBytes(RuleFile(id))).Image?.UpdatedAt;
        return (200, new ProductReply(File.ReadAllBytes(image), $"X-Image-Updated-At: {updatedAt}\r\n"));
    }

    string RuleFile(string id) => Path.Combine(rules, Path.GetFileName(id) + ".json");

    (int, object) Register(JsonElement body)
    {
        var email = Text(body, "email").Trim().ToLowerInvariant();
        var password = Text(body, "password");
        if (!email.Contains('@') || password.EnumerateRunes().Count() < 8 || Encoding.UTF8.GetByteCount(password) > 72)
            return Error(400, "INVALID_REQUEST");
        if (accounts.ContainsKey(email)) return Error(409, "CONFLICT");
        return (201, View(accounts[email] = new Account(email, password, settings.EntitlementDays)));
    }

    (int, object) SignIn(JsonElement body)
    {
        if (!accounts.TryGetValue(Text(body, "email").Trim().ToLowerInvariant(), out var account) || account.Password != Text(body, "password"))
            return Error(403, "FORBIDDEN");
        var device = Text(body, "deviceId");
        if (device.Length == 0)
        {
            // A first sign-in gets a new device; retried with the same operation id, the same one.
            var operation = account.Id + "\0" + (Optional(body, "firstLoginOperationId") ?? Guid.NewGuid().ToString());
            device = firstLogins.TryGetValue(operation, out var known) ? known : firstLogins[operation] = "device-" + Hex(operation)[..16];
        }
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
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

    /// <summary>The id the client derives too: SHA-256 of account, device, operation and expected version.</summary>
    static string SessionId(Login login, string operation, string version) =>
        Hex($"{login.Account.Id}\0{login.DeviceId}\0{operation}\0{version}")[..32];

    (int, object) Create(Login login, JsonElement body)
    {
        var version = Text(body, "expected_account_version");
        var id = SessionId(login, Text(body, "operation_id"), version);
        // A repeated create answers with the session it made; a cancelled operation stays refused.
        if (sessions.TryGetValue(id, out var made)) return (200, Current(made));
        if (fenced.Contains(id) || version != login.Account.Version.ToString()) return Error(409, "CONFLICT");
        var route = Text(body, "route_id");
        if (!settings.Routes.ContainsKey(route))
            return (404, new { error = "NOT_FOUND", outcome = "NOT_APPLIED", route_id = route, read_error = "ROUTE_UNKNOWN" });
        if (DateTimeOffset.UtcNow >= login.Account.PaidUntil) return Error(403, "FORBIDDEN");
        login.Account.Version++;
        var n = ++addresses;
        return (200, Current(sessions[id] = new Session(id, login, body, $"10.66.{n / 250}.{n % 250 + 2}")));
    }

    Session? Owned(Login login, string id) =>
        sessions.TryGetValue(id, out var session) && session.AccountId == login.Account.Id && session.DeviceId == login.DeviceId ? session : null;

    (int, object) Finalize(Session? session, JsonElement body)
    {
        if (session is null) return Error(404, "NOT_FOUND");
        if (session.State != "ACTIVE" || Text(body, "budget_id") != session.Budget) return Error(409, "CONFLICT");
        session.UplinkOuter = body.GetProperty("uplink_outer_ipv4_bytes").GetInt32();
        session.DownlinkOuter = body.GetProperty("downlink_outer_ipv4_bytes").GetInt32();
        session.Version++;
        return (200, Current(session));
    }

    (int, object) Cancel(Login login, string operation, JsonElement body)
    {
        var version = Text(body, "expected_account_version");
        var id = SessionId(login, operation, version);
        // A cancel before any create fences the operation: a later create of it is refused.
        if (!sessions.TryGetValue(id, out var session)) fenced.Add(id);
        else End(session, Optional(body, "end_reason") ?? "USER_STOP");
        return (200, new
        {
            operation_id = operation, expected_account_version = version, state = session?.State ?? "FENCED",
            termination_confirmed = true, session = session is null ? null : Reference(session),
        });
    }

    (int, object) Report(JsonElement body)
    {
        exitReports.Add(body);
        return (202, new { received = exitReports.Count });
    }

    /// <summary>The session stop the exit peer read from the tunnel of the session's client address.</summary>
    public void Stopped(string id, string clientIpv4)
    {
        lock (gate)
            if (sessions.TryGetValue(id, out var session) && session.ClientIpv4 == clientIpv4)
            {
                End(session, "USER_STOP");
                Console.WriteLine($"exit peer: session {id} stopped from {clientIpv4}");
            }
    }

    static void End(Session session, string reason)
    {
        if (session.State == "CLOSED") return;
        (session.State, session.EndReason) = ("CLOSED", reason);
        session.Version++;
    }

    static object View(Account account) => new
    {
        ID = account.Id, Email = account.Email, EmailVerified = false, Status = "ACTIVE", Group = "standard", BaseGroup = "standard",
        PaidUntil = account.PaidUntil, Balances = Array.Empty<object>(), GroupUntil = account.PaidUntil, GraceUntil = account.PaidUntil,
        Version = account.Version, SessionCreateVersioned = true,
    };

    static object Reference(Session session) => new
    {
        ID = session.Id, UserID = session.AccountId, DeviceID = session.DeviceId, State = session.State,
        TerminationConfirmed = session.State == "CLOSED", Version = session.Version, EntitlementEpoch = 1,
        InitialAdmissionDeadline = session.Created.AddMinutes(5).ToString("O"), CreatedAt = session.Created.ToString("O"),
        ActiveAt = session.Created.ToString("O"),
    };

    /// <summary>
    /// The current-v3 view of a session: applied at once with its packet budget sealed from the
    /// outer sizes (inner is outer less the 60 bytes of IPv4, UDP and the tunnel's data header).
    /// </summary>
    object Current(Session session) => new
    {
        contract = "current-v3",
        current_session = Reference(session),
        connection = new
        {
            session_id = session.Id, client_public_key = session.PublicKey, client_ipv4 = session.ClientIpv4, route_id = session.RouteId,
            selected_scope_id = session.ScopeId, ingress_public_key = ingressKey, ingress_endpoint = settings.Ingress,
        },
        mtu_budget = new
        {
            contract = "budget-v1", session_id = session.Id, budget_id = session.Budget, status = "SEALED",
            uplink_inner_ipv4 = session.UplinkOuter - 60, downlink_inner_ipv4 = session.DownlinkOuter - 60,
            reserved_replication_bytes = 0, replication_placement = "none",
            access_uplink_outer_ipv4 = session.UplinkOuter, access_downlink_outer_ipv4 = session.DownlinkOuter,
        },
        node_application = new { status = session.State == "ACTIVE" ? "APPLIED" : "REMOVED", session_version = session.Version },
        access_protection = new { status = "NONE", admission = (object?)null },
        traffic_policy = new { status = "NONE", policy = (object?)null },
        end_reason = session.EndReason,
    };

    static (int, object) Error(int status, string code) => (status, new { error = code, outcome = "NOT_APPLIED" });

    static string Text(JsonElement body, string name) => body.GetProperty(name).GetString() ?? throw new FormatException(name);

    static string? Optional(JsonElement body, string name) => body.TryGetProperty(name, out var value) ? value.GetString() : null;

    static string Hex(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
