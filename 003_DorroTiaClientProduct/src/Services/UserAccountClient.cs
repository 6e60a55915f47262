/*
 * Wraps the HTTPS account service for the product: registration, login and logout, email and
 * password flows, routes, nickname, redemption, game exit reports and client version checks. The
 * constructor accepts only a bare HTTPS origin and sets the innermost handler to no redirects, no
 * cookies and TLS 1.2 or 1.3. Most calls go through SendAsync<T>, which builds an HTTP/1.1 request
 * under user/v1/, applies the timeout from RequestLimit and reads the reply. SendAsync<T> returns
 * only on the expected status code and turns any other status into an exception through MapError.
 * The game exit report and the client version read build their requests themselves and handle
 * failures differently.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Product.Services;

public sealed partial class UserAccountClient : IDisposable
{
    public string ProductApiOrigin { get; }
    private readonly HttpClient http;
    private readonly Uri origin;
    /// <summary>
    /// Null means no per-request limit; when set, it is always positive, as the constructor
    /// enforces.
    /// </summary>
    private readonly TimeSpan? timeout;
    /// <summary>
    /// The clock that RequestLimit's timer runs on, so a supplied TimeProvider controls when
    /// requests time out.
    /// </summary>
    private readonly TimeProvider responseClock;

    public UserAccountClient(
        Uri origin,
        HttpMessageHandler? handler = null,
        TimeSpan? requestTimeout = null,
        bool disposeHandler = false,
        TimeProvider? responseClock = null)
    {
        ArgumentNullException.ThrowIfNull(origin);
        // Every part except scheme, host and port must be empty; for example, an origin with a
        // "/v1" path, a query or user info is rejected, while a bare host with only "/" as its
        // path passes.
        if (!origin.IsAbsoluteUri ||
            origin.Scheme != Uri.UriSchemeHttps ||
            string.IsNullOrEmpty(origin.Host) ||
            origin.UserInfo.Length != 0 ||
            origin.Query.Length != 0 ||
            origin.Fragment.Length != 0 ||
            origin.AbsolutePath != "/")
        {
            throw new ArgumentException(
                "Account endpoint must be an HTTPS origin without credentials, path, query or fragment.",
                nameof(origin));
        }

        // Only the scheme, host and port are lowercased here, because the path and query were
        // already required to be empty.
        ProductApiOrigin = origin.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped).ToLowerInvariant();
        // The trailing slash makes relative Uri combination append to the origin; relative paths
        // such as "user/v1/register" resolve beneath it.
        this.origin = new Uri(ProductApiOrigin + "/");
        timeout = requestTimeout;
        this.responseClock = responseClock ?? TimeProvider.System;

        // A zero or negative timeout throws; this check comes after the fields are set, but before
        // any handler is created or changed.
        if (timeout is { } value && value <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(requestTimeout),
                "Account request timeout must be positive.");
        }

        if (handler is null)
        {
            // A handler made here is owned by the client, so disposeHandler is forced to true and
            // the HttpClient disposes it.
            handler = ProductHttpTransport.CreateHandler(null, null);
            disposeHandler = true;
        }

        var inner = handler;
        // Comparing by reference finds loops in the delegating chain; a handler seen twice, or a
        // delegating handler without an inner handler, makes the chain invalid.
        var seen = new HashSet<HttpMessageHandler>(ReferenceEqualityComparer.Instance);
        while (inner is DelegatingHandler delegating)
        {
            if (!seen.Add(inner) || delegating.InnerHandler is null)
            {
                throw new ArgumentException("Account transport chain is invalid.", nameof(handler));
            }

            inner = delegating.InnerHandler;
        }

        // Only the innermost transport is changed, and the caller's handler is modified in place;
        // a transport of any other type is left as given.
        if (inner is SocketsHttpHandler sockets)
        {
            sockets.AllowAutoRedirect = false;
            sockets.UseCookies = false;
            sockets.SslOptions.EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
        }
        else if (inner is HttpClientHandler clientHandler)
        {
            clientHandler.AllowAutoRedirect = false;
            clientHandler.UseCookies = false;
            clientHandler.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
        }

        // HttpClient's own timeout is turned off because each request gets its limit from
        // RequestLimit on the response clock.
        http = new HttpClient(handler, disposeHandler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// Posts the report bytes as JSON to an absolute path outside SendAsync; a non-success status
    /// is logged and the method returns normally, while exceptions are logged and rethrown.
    /// </summary>
    public async Task SendGameExitReportAsync(
        UserLoginSession login,
        byte[] report,
        CancellationToken token)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            new Uri(origin, "user/v1/game-exit-reports"))
        {
            Version = HttpVersion.Version11,
            // HTTP/1.1 only: no upgrade to HTTP/2 or HTTP/3.
            VersionPolicy = HttpVersionPolicy.RequestVersionExact,
            Content = new ByteArrayContent(report),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer", login.Token);
        request.Headers.Add("X-DorroTia-Outcome", "windows-v1");
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(
            "application/json");
        LocalDiagnostics.Info("report.upload", "Sending game exit report");
        // A timeout here is not converted the way SendAsync converts it, so it reaches the general
        // catch below as an OperationCanceledException.
        using var limit = RequestLimit();
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(token, limit.Token);

        try
        {
            // ResponseHeadersRead means only the status is used and the reply body is never read.
            using var response = await this.http.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    timeoutSource.Token)
                .ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                LocalDiagnostics.Info(
                    "report.upload",
                    $"Game exit report accepted; HTTP={(int)response.StatusCode}");
                return;
            }

            LocalDiagnostics.Error(
                "report.upload",
                $"Game exit report rejected; HTTP={(int)response.StatusCode}");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Cancellation by the caller is rethrown without logging; only the caller's token is
            // tested, so a request-limit cancellation falls through to the logging catch.
            throw;
        }
        catch (Exception exception)
        {
            LocalDiagnostics.Error(
                "report.upload",
                "Could not send game exit report",
                exception);
            throw;
        }
    }

    /// <summary>
    /// The path passes through SendAsync, so the request goes to
    /// user/v1/route-selection/v1/candidates; a null exit region is sent as an empty string, and
    /// 200 is expected.
    /// </summary>
    public async Task<RouteCandidatesResult> GetRouteCandidatesAsync(
        UserLoginSession login,
        string scopeId,
        CancellationToken ct = default,
        bool continentOnly = false,
        string continentCode = "",
        string? exitRegionId = null) =>
        await SendAsync<RouteCandidatesResult>(
                "route-selection/v1/candidates",
                HttpMethod.Post,
                login,
                new
                {
                    scopeId,
                    continentOnly,
                    continentCode,
                    exitRegionId = exitRegionId ?? "",
                },
                HttpStatusCode.OK,
                null,
                ct)
            .ConfigureAwait(false);

    /// <summary>
    /// The version is escaped into the query string. Unlike SendAsync, a non-success status throws
    /// HttpRequestException through EnsureSuccessStatusCode, and a timeout is reported as plain
    /// cancellation.
    /// </summary>
    public async Task<ClientVersionSnapshot> ReadClientVersionAsync(
        string version,
        CancellationToken token)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            new Uri(this.origin, "user/v1/client-version?platform=windows&version=" + Uri.EscapeDataString(version)));
        using var limit = RequestLimit();
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(token, limit.Token);

        using var response = await this.http.SendAsync(request, timeoutSource.Token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A JSON null body becomes a JsonException, so callers never get a null snapshot.
        return await response.Content
                .ReadFromJsonAsync<ClientVersionSnapshot>(timeoutSource.Token)
                .ConfigureAwait(false)
            ?? throw new JsonException("Missing client version response.");
    }

    public Task<UserAccountView> RegisterAsync(
        string email,
        string password,
        string registrationDeviceId,
        CancellationToken ct = default)
    {
        // The normalized email is used both in the body and in the echo check below, so the server
        // must return that normalized form.
        email = UserWire.NormalizeEmail(email);
        // The password is checked locally before any request is sent.
        UserWire.RequireNewPassword(password);
        return SendAsync<UserAccountView>(
            "register",
            HttpMethod.Post,
            null,
            new { email, password, platform = "windows", registrationDeviceId },
            HttpStatusCode.Created,
            view => UserWire.Check(view.Email == email),
            ct);
    }

    /// <summary>
    /// Sends an empty JSON object and expects 202 Accepted; the reply is parsed as a JsonElement
    /// only to validate it and is then discarded.
    /// </summary>
    public Task SendAccountEmailAsync(UserLoginSession login, CancellationToken ct = default) =>
        SendAsync<JsonElement>(
            "account/email",
            HttpMethod.Post,
            login,
            new { },
            HttpStatusCode.Accepted,
            null,
            ct);

    /// <summary>
    /// The email token is trimmed before sending, so surrounding whitespace from pasting does not
    /// reach the server.
    /// </summary>
    public Task<UserAccountView> VerifyAccountEmailAsync(
        UserLoginSession login,
        string emailToken,
        CancellationToken ct = default) =>
        SendAsync<UserAccountView>(
            "account/email/verify",
            HttpMethod.Post,
            login,
            new { emailToken = emailToken.Trim() },
            HttpStatusCode.OK,
            null,
            ct);

    /// <summary>
    /// No login is attached, so the request carries no Authorization header.
    /// </summary>
    public Task SendPasswordResetEmailAsync(string email, CancellationToken ct = default) =>
        SendAsync<JsonElement>(
            "password/email",
            HttpMethod.Post,
            null,
            new { email = UserWire.NormalizeEmail(email) },
            HttpStatusCode.Accepted,
            null,
            ct);

    public Task ResetPasswordAsync(
        string email,
        string emailToken,
        string password,
        CancellationToken ct = default) =>
        SendAsync<JsonElement>(
            "password/reset",
            HttpMethod.Post,
            null,
            new { email = UserWire.NormalizeEmail(email), emailToken = emailToken.Trim(), password },
            HttpStatusCode.OK,
            null,
            ct);

    public Task<UserLoginSession> LoginAsync(
        string email,
        string password,
        string deviceId,
        CancellationToken ct = default) =>
        LoginCoreAsync(email, password, deviceId, null, ct);

    /// <summary>
    /// The recovery login sends an empty device id, which also turns off the device echo check in
    /// LoginCoreAsync.
    /// </summary>
    public Task<UserLoginSession> LoginWithRecoveryAsync(
        string email,
        string password,
        string operationId,
        CancellationToken ct = default) =>
        LoginCoreAsync(email, password, null, operationId, ct);

    /// <summary>
    /// Builds one of three bodies: a pending logout id takes precedence over a first-login id, so
    /// LoginAttemptAsync with both set sends only pendingLogoutOperationId.
    /// </summary>
    private async Task<UserLoginSession> LoginCoreAsync(
        string email,
        string password,
        string? deviceId,
        string? firstLoginOperationId,
        CancellationToken ct,
        string? pendingLogoutOperationId = null)
    {
        email = UserWire.NormalizeEmail(email);
        // A null device id becomes empty, which both sends "" and disables the echo check below.
        deviceId ??= "";
        object body;
        if (pendingLogoutOperationId is not null)
        {
            body = new { email, password, deviceId, platform = "windows", pendingLogoutOperationId };
        }
        else if (firstLoginOperationId is not null)
        {
            body = new { email, password, deviceId, platform = "windows", firstLoginOperationId };
        }
        else
        {
            body = new { email, password, deviceId, platform = "windows" };
        }

        // With a non-empty device id, the reply must echo it exactly; for example, sending "d1"
        // and getting back "d2" fails the UserWire.Check condition.
        var response = await SendAsync<UserLoginResponse>(
                "login/v3",
                HttpMethod.Post,
                null,
                body,
                HttpStatusCode.OK,
                value => UserWire.Check(deviceId.Length == 0 || value.DeviceId == deviceId),
                ct)
            .ConfigureAwait(false);
        return new UserLoginSession(response.Token, response.DeviceId);
    }

    /// <summary>
    /// The logout reply is validated before the receipt is returned to the caller.
    /// </summary>
    public Task<UserLogoutReceipt> LogoutAsync(
        UserLoginSession login,
        string operationId,
        CancellationToken ct = default) =>
        SendAsync<UserLogoutReceipt>(
            "logout",
            HttpMethod.Post,
            login,
            new { operationId },
            HttpStatusCode.OK,
            value =>
            {
                // The token must be REVOKED and the session state one of the four listed; if the
                // server also confirms termination, the state must be NONE or CLOSED. So REVOKED
                // with STOP_REQUESTED passes unconfirmed but fails when confirmed.
                var revoked = value.TokenState == "REVOKED" &&
                    value.SessionState is "NONE" or "CLOSED" or "STOP_REQUESTED" or "UNKNOWN";
                UserWire.Check(
                    revoked &&
                    (!value.TerminationConfirmed || value.SessionState is "NONE" or "CLOSED"));
            },
            ct);

    /// <summary>
    /// The logout operation id is sent as pendingLogoutOperationId, with no first-login id.
    /// </summary>
    public Task<UserLoginSession> LoginAfterLogoutAsync(
        string email,
        string password,
        string deviceId,
        string operationId,
        CancellationToken ct) =>
        LoginCoreAsync(email, password, deviceId, null, ct, operationId);

    public Task<UserLoginSession> LoginAttemptAsync(
        string email,
        string password,
        string deviceId,
        string firstLoginOperationId,
        string pendingLogoutOperationId,
        CancellationToken ct) =>
        LoginCoreAsync(email, password, deviceId, firstLoginOperationId, ct, pendingLogoutOperationId);

    public Task<UserAccountView> AccountAsync(UserLoginSession login, CancellationToken ct = default) =>
        SendAsync<UserAccountView>(
            "account",
            HttpMethod.Get,
            login,
            null,
            HttpStatusCode.OK,
            null,
            ct);

    /// <summary>
    /// Available routes come first, in reply order, followed by one unavailable entry for each read
    /// error; a null list or map counts as empty.
    /// </summary>
    public async Task<IReadOnlyList<ProductRoute>> GetRoutesAsync(
        UserLoginSession login,
        CancellationToken ct = default)
    {
        var response = await SendAsync<UserRouteListResponse>(
                "routes",
                HttpMethod.Get,
                login,
                null,
                HttpStatusCode.OK,
                null,
                ct)
            .ConfigureAwait(false);
        var available = (response.Routes ?? new List<UserRouteResponse>())
            .Select(route => new ProductRoute
            {
                RouteId = route.ID,
                DisplayName = route.Name,
                Availability = "AVAILABLE",
            });
        // A route that could not be read has only its key, so the key serves as both its id and
        // its display name.
        var unavailable = (response.ReadErrors ?? new Dictionary<string, string>())
            .Select(error => new ProductRoute
            {
                RouteId = error.Key,
                DisplayName = error.Key,
                Availability = "UNAVAILABLE",
                ReadError = error.Value,
            });
        return available.Concat(unavailable).ToArray();
    }

    public Task<UserNicknameView> NicknameAsync(UserLoginSession login, CancellationToken ct = default) =>
        SendAsync<UserNicknameView>(
            "profile/v1/nickname",
            HttpMethod.Get,
            login,
            null,
            HttpStatusCode.OK,
            null,
            ct);

    public Task<UserNicknameView> SetNicknameAsync(
        UserLoginSession login,
        string nickname,
        ulong expectedRevision,
        CancellationToken ct = default)
    {
        // The nickname is normalized before sending, and expectedRevision goes along with it so
        // the server can check it.
        nickname = UserNicknameWire.NormalizeInput(nickname);
        return SendAsync<UserNicknameView>(
            "profile/v1/nickname",
            HttpMethod.Put,
            login,
            new { nickname, expectedRevision },
            HttpStatusCode.OK,
            null,
            ct);
    }

    public Task<UserRedemptionReceipt> RedeemAsync(
        UserLoginSession login,
        string operationId,
        string code,
        CancellationToken ct = default)
    {
        // The code is checked locally first; for this path MapError also sets ResponseStatus on a
        // failure.
        UserWire.RequireCode(code);
        return SendAsync<UserRedemptionReceipt>(
            "redeem",
            HttpMethod.Post,
            login,
            new { operationId, code },
            HttpStatusCode.OK,
            null,
            ct);
    }

    /// <summary>
    /// Requires 200 and the "current-v3" contract, and adds timing measured around the whole
    /// SendAsync call, which includes transfer and parsing.
    /// </summary>
    internal async Task<UserCurrentSessionResponse> SendSessionAsync(
        string path,
        HttpMethod method,
        UserLoginSession login,
        object? body,
        Action<UserCurrentSessionResponse> validate,
        CancellationToken ct)
    {
        var started = Stopwatch.GetTimestamp();
        var result = await SendAsync(
                path,
                method,
                login,
                body,
                HttpStatusCode.OK,
                validate,
                ct,
                sessionContract: "current-v3")
            .ConfigureAwait(false);
        var completed = Stopwatch.GetTimestamp();
        // The with expression returns a copy carrying the duration and the raw Stopwatch timestamp
        // at which the read finished.
        return result with
        {
            ReadDuration = Stopwatch.GetElapsedTime(started, completed),
            ReadCompletedTimestamp = completed,
        };
    }

    /// <summary>
    /// The one HTTP path for account, route and session calls: path is relative to user/v1/, the
    /// body is JSON in the wire options, and a login adds its bearer token. Only the expected status
    /// is read as a reply; it is parsed strictly, checked against the session contract when one is
    /// named, then validated. Any other status must carry an error body, which becomes a
    /// UserApiException; UNAUTHENTICATED also marks the login rejected. The request timeout runs on
    /// the response clock and surfaces as a cancellation, like HttpClient's own timeout.
    /// </summary>
    internal async Task<T> SendAsync<T>(
        string path,
        HttpMethod method,
        UserLoginSession? login,
        object? body,
        HttpStatusCode expectedStatus,
        Action<T>? validate = null,
        CancellationToken cancellationToken = default,
        string? sessionContract = null)
    {
        // Every path is joined under user/v1/; HTTP/1.1 is required exactly, with no upgrade.
        using var request = new HttpRequestMessage(method, new Uri(origin, "user/v1/" + path))
        {
            Version = HttpVersion.Version11,
            VersionPolicy = HttpVersionPolicy.RequestVersionExact,
        };
        if (body is not null)
        {
            // body.GetType() is used so that anonymous-type bodies serialize with their actual
            // properties.
            request.Content = new ByteArrayContent(
                JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), UserWire.Options));
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }

        if (login is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", login.Token);
        }

        using var limit = RequestLimit();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, limit.Token);
        HttpStatusCode status;
        byte[] bytes;
        try
        {
            // ResponseContentRead buffers the body, and the status is recorded so both branches
            // below can use it after the response is disposed.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseContentRead, linked.Token)
                .ConfigureAwait(false);
            status = response.StatusCode;
            bytes = await response.Content.ReadAsByteArrayAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested && limit.IsCancellationRequested)
        {
            // Only a cancellation caused by the request limit, with the caller's token untouched,
            // becomes TaskCanceledException wrapping a TimeoutException; cancellation by the
            // caller propagates unchanged.
            throw new TaskCanceledException("Account request timed out.", new TimeoutException(null, exception));
        }

        // Only the exact expected code counts as success; for example, a 200 to a register call
        // that expects 201 is parsed as an error body.
        if (status == expectedStatus)
        {
            var result = UserWire.Deserialize<T>(bytes);
            // The contract is checked only when one is named and the result is a
            // UserCurrentSessionResponse.
            if (sessionContract is not null && result is UserCurrentSessionResponse current)
            {
                UserWire.Check(current.Contract == sessionContract);
            }

            validate?.Invoke(result);
            return result;
        }

        UserErrorResponse error;
        try
        {
            // Any status other than the expected one must carry a parsable error body; if it does
            // not, a ProductProtocolException with the status is thrown.
            error = UserWire.Deserialize<UserErrorResponse>(bytes);
        }
        catch (JsonException exception)
        {
            throw new ProductProtocolException("Account service returned an unreadable error.", exception)
            {
                ResponseStatus = status,
            };
        }

        if (error.Error == "UNAUTHENTICATED")
        {
            // The login is marked rejected only if there is one; calls made without a login simply
            // throw.
            login?.RejectAuthentication();
        }

        throw MapError(status, error, path);
    }

    /// <summary>Cancels once the request timeout has passed on the response clock; never without one.</summary>
    private CancellationTokenSource RequestLimit() => timeout is { } value
        ? new CancellationTokenSource(value, responseClock)
        : new CancellationTokenSource();

    /// <summary>
    /// Builds the exception for a failed call. outcomeUncertain is true for any Outcome other than
    /// NOT_APPLIED, including a missing one, or for COMMIT_UNKNOWN, and an uncertain outcome is
    /// always retryable.
    /// </summary>
    private static UserApiException MapError(
        HttpStatusCode status,
        UserErrorResponse error,
        string path)
    {
        var code = error.Error;
        var outcomeUncertain = error.Outcome != "NOT_APPLIED" || code == "COMMIT_UNKNOWN";
        // For example, "sessions/s1/mtu/finalize" returning 503 UNAVAILABLE with a NOT_APPLIED
        // outcome is retryable but certain; the same error on any other path is not retryable.
        var isMtuFinalize =
            path.StartsWith("sessions/", StringComparison.Ordinal) &&
            path.EndsWith("/mtu/finalize", StringComparison.Ordinal);
        var retryable =
            outcomeUncertain ||
            code == "RATE_LIMIT" ||
            code == "TERMINATION_PENDING" ||
            (isMtuFinalize && status == HttpStatusCode.ServiceUnavailable && code == "UNAVAILABLE");

        Dictionary<string, string>? readErrors = null;
        // A per-route read error is included only when both the route id and the error text are
        // present.
        if (error.RouteId is { } routeId && error.ReadError is { } readError)
        {
            readErrors = new Dictionary<string, string>
            {
                [routeId] = readError,
            };
        }

        // The HTTP status is only exposed for redeem failures; for every other path it is null.
        return new UserApiException(code, outcomeUncertain, retryable, readErrors)
        {
            ResponseStatus = path == "redeem" ? status : null,
        };
    }

    public void Dispose()
    {
        // The HttpClient disposes the handler only when it owns it, either because disposeHandler
        // was set or because the constructor created the handler.
        http.Dispose();
    }
}
