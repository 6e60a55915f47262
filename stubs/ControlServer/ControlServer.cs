// Stands in for the product's control server API as the service and the product library call it:
// accounts, tokens, routes, route candidates, the client version, user sessions and session operations
// under user/v1/, kept in memory (the accounts' part is ControlServer.Accounts.cs), and the rules v3
// index, bodies and images read from a folder of rule JSON files (<game id>.json, its cover
// <game id>.png or .jpg). Each answer is computed from the request and that state.
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using DorroTia.Rules.Core;

namespace DorroTia.Stubs;

/// <summary>
/// The stand-in's own settings: the exit peer's UDP endpoint handed out as ingress_endpoint, the
/// routes (id to name) and the lowest client version still supported.
/// </summary>
sealed record ControlSettings(string Ingress, Dictionary<string, string> Routes, string LowestClientVersion);

sealed partial class ControlServer(string rules, ControlSettings settings)
{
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
                    ("GET", ["user", "v1", "client-version"]) => ClientVersion(HttpUtility.ParseQueryString(request.Path.Split('?').ElementAtOrDefault(1) ?? "")),
                    ("POST", ["user", "v1", "register"]) => Register(request.Body!.Value),
                    ("POST", ["user", "v1", "login", "v3"]) => SignIn(request.Body!.Value),
                    ("POST", ["user", "v1", "password", "email"]) => MailPasswordCode(request.Body!.Value),
                    ("POST", ["user", "v1", "password", "reset"]) => ResetPassword(request.Body!.Value),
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
        ("POST", ["account", "email"]) => MailEmailCode(login.Account),
        ("POST", ["account", "email", "verify"]) => VerifyEmail(login.Account, body!.Value),
        ("GET", ["profile", "v1", "nickname"]) => (200, Nickname(login.Account)),
        ("PUT", ["profile", "v1", "nickname"]) => SetNickname(login.Account, body!.Value),
        ("POST", ["redeem"]) => Redeem(body!.Value),
        ("POST", ["logout"]) => Logout(login),
        ("GET", ["routes"]) => (200, new { routes = settings.Routes.Select(route => new { id = route.Key, name = route.Value }), read_errors = new { } }),
        ("POST", ["route-selection", "v1", "candidates"]) => Candidates(body!.Value),
        ("POST", ["access-protection" or "route-selection", "v1", "sessions"]) => Create(login, body!.Value),
        ("GET", ["sessions", var id]) => Owned(login, id) is { } session ? (200, Current(session)) : Error(404, "NOT_FOUND"),
        ("POST", ["sessions", var id, "mtu", "finalize"]) => Finalize(Owned(login, id), body!.Value),
        // The stand-in knows no game domains, so no resolver is attached to a session.
        ("POST", ["sessions", var id, "game-domain-dns-selection"]) =>
            Owned(login, id) is { State: "ACTIVE" } session && Text(body!.Value, "schema") == "game-domain-dns.selection.v1"
                ? (200, new { schema = "game-domain-dns.selection.v1", session_id = session.Id, mode = Text(body!.Value, "mode"), status = "NOT_ATTACHED" })
                : Error(404, "NOT_FOUND"),
        ("POST", ["session-operations", var operation, "cancel"]) => Cancel(login, operation, body!.Value),
        ("POST", ["session-operations", var operation, "query"]) => Query(login, operation, body!.Value),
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

    /// <summary>
    /// The client version asked for on a platform: only windows is configured, and a version below
    /// the lowest supported one is retired.
    /// </summary>
    (int, object) ClientVersion(NameValueCollection query)
    {
        var (platform, version) = (query["platform"] ?? "", Version.Parse(query["version"] ?? throw new FormatException("version")));
        return (200, new
        {
            platform, client_version = version.ToString(), configured = platform == "windows",
            status = platform != "windows" ? "UNCONFIGURED" : version < Version.Parse(settings.LowestClientVersion) ? "RETIRED" : "CURRENT",
        });
    }

    /// <summary>The candidates for a scope: every route, one path each, with the exit peer as its entry.</summary>
    (int, object) Candidates(JsonElement body)
    {
        var scope = Text(body, "scopeId");
        if (scope.Length == 0) return Error(400, "INVALID_REQUEST");
        var entry = IPEndPoint.Parse(settings.Ingress).Address.ToString();
        return (200, new
        {
            status = "OK", selected_scope_id = scope, default_route_strategy = "fastest", entry_addresses = new[] { entry },
            routes = settings.Routes.Select(route => new { id = route.Key, name = route.Value, path_id = "path-" + route.Key, path_version = "1", entry_address = entry }),
            regions = Array.Empty<object>(), read_errors = new { },
        });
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
        // An account with no paid time, or past it, is refused.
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
        return (200, Operation(operation, version, session));
    }

    /// <summary>What became of an operation: its session, or none once a cancel fenced it.</summary>
    (int, object) Query(Login login, string operation, JsonElement body)
    {
        var version = Text(body, "expected_account_version");
        var id = SessionId(login, operation, version);
        if (!sessions.TryGetValue(id, out var session) && !fenced.Contains(id)) return Error(404, "NOT_FOUND");
        return (200, Operation(operation, version, session));
    }

    static object Operation(string operation, string version, Session? session) => new
    {
        operation_id = operation, expected_account_version = version, state = session?.State ?? "FENCED",
        termination_confirmed = session is null || session.State == "CLOSED", session = session is null ? null : Reference(session),
    };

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
