/*
 * A test harness that runs a ShellController on one dedicated thread with its own synchronization
 * context, and backs every IShellEnvironment member with in-memory doubles. Shell.StartAsync
 * builds the environment, lets a test adjust it, then constructs and optionally initializes the
 * controller on the UiThread. Every later Run or Read is queued to that same thread, so tests
 * reach the controller only from there, as a window would. The doubles record what the controller
 * asked of them (Calls, Requests, Launched, CandidateReads, Watched, Saves), and fields such as
 * Reachable, Holds, Phase and EntryLatency let a test change their answers. Disposal stops the
 * controller on the UI thread, then ends the queue and deletes the temporary folder.
 */
using System.Collections.Concurrent;
using System.Net;
using DorroTia.Client.Contracts;
using DorroTia.Client.Core;
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Product.Services;
using DorroTia.Rules.Core;

namespace DorroTia.Client.Tests;

/// <summary>One thread with its own synchronization context, as the window's dispatcher is.</summary>
sealed class UiThread : SynchronizationContext, IDisposable
{
    /// <summary>
    /// Work posted to this context; the thread's loop runs items one at a time in post order, which
    /// gives the single-threaded behaviour a dispatcher has.
    /// </summary>
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> queue = new();

    public UiThread()
    {
        // The thread installs this context on itself before draining, so awaits inside posted
        // callbacks resume on this same thread; as a background thread it does not keep the
        // process alive.
        new Thread(() =>
        {
            SetSynchronizationContext(this);
            // GetConsumingEnumerable blocks while the queue is empty and finishes only after
            // CompleteAdding, once any remaining items have run.
            foreach (var (callback, state) in queue.GetConsumingEnumerable()) callback(state);
        }) { IsBackground = true }.Start();
    }

    public override void Post(SendOrPostCallback d, object? state)
    {
        // After Dispose has called CompleteAdding, Add throws InvalidOperationException; the post
        // is then dropped instead of throwing back to the poster.
        try { queue.Add((d, state)); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Wraps a plain body as Task&lt;bool&gt; so both overloads share one posting and completion
    /// path; the true result is never read.
    /// </summary>
    public Task Run(Func<Task> body) => Run(async () => { await body(); return true; });

    public Task<T> Run<T>(Func<Task<T>> body)
    {
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // UI thread when SetResult is called there, which would hold up the queue.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The async lambda is async void as a SendOrPostCallback, so every exception is caught and
        // handed to the completion source; otherwise it would surface on the UI thread instead of
        // at the caller's await.
        Post(async _ =>
        {
            try { done.SetResult(await body()); }
            catch (Exception error) { done.SetException(error); }
        }, null);
        return done.Task;
    }

    public void Dispose() => queue.CompleteAdding();
}

/// <summary>A shell controller over test doubles, built and driven on its own interface thread.</summary>
sealed class Shell : IAsyncDisposable
{
    public UiThread Ui { get; } = new();
    public TestEnvironment Env { get; } = new();
    /// <summary>
    /// Assigned inside StartAsync on the UI thread; it is null until then, so Run and Read are
    /// usable only after StartAsync returns.
    /// </summary>
    public ShellController Controller { get; set; } = null!;

    /// <summary>
    /// arrange runs before the controller is built, so a test can swap Records, SignIns, candidates
    /// and similar members first; initialize false leaves InitializeAsync for the test to call.
    /// </summary>
    public static async Task<Shell> StartAsync(Action<TestEnvironment>? arrange = null, bool initialize = true)
    {
        var shell = new Shell();
        arrange?.Invoke(shell.Env);
        await shell.Ui.Run(async () =>
        {
            shell.Controller = new ShellController(shell.Env, shell.Ui);
            if (initialize) await shell.Controller.InitializeAsync();
        });
        return shell;
    }

    public Task<T> Run<T>(Func<ShellController, Task<T>> body) => Ui.Run(() => body(Controller));
    public Task Run(Func<ShellController, Task> body) => Ui.Run(() => body(Controller));
    /// <summary>
    /// Read wraps a synchronous accessor in a completed task so property reads also happen on the
    /// UI thread that changes controller state.
    /// </summary>
    public Task<T> Read<T>(Func<ShellController, T> read) => Ui.Run(() => Task.FromResult(read(Controller)));

    /// <summary>Waits for background work the controller started, such as loading rule bodies in view.</summary>
    public async Task UntilAsync(Func<ShellController, bool> done)
    {
        // Polls done on the UI thread with a 10 ms delay between tries; after 500 failed polls the
        // assert fails, so the wait lasts roughly five seconds plus scheduling time.
        for (var wait = 0; !await Read(done); wait++)
        {
            Assert.True(wait < 500, "timed out");
            await Task.Delay(10);
        }
    }

    /// <summary>Shows the catalog's titles, which loads their rule bodies.</summary>
    public async Task ShowTitlesAsync(params string[] gameIds)
    {
        await Run(c => { c.SetVisibleCatalogItems(gameIds); return Task.CompletedTask; });
        // Done only when every requested id has a recognition product that is Matchable; an id
        // that never gets one ends in the timeout assert.
        await UntilAsync(c => gameIds.All(id => c.RecognitionProducts.Any(p => p.RecognitionId == id && p.Matchable)));
    }

    /// <summary>Signs in with the double's account; routes and nickname load with it.</summary>
    public async Task SignInAsync()
    {
        // LoginAsync on the account double accepts only these exact constants while
        // CurrentPassword is unchanged.
        var result = await Run(c => c.LoginAsync(TestAccountApi.Email, TestAccountApi.Password));
        Assert.Equal(OpStatus.Done, result.Status);
    }

    public async ValueTask DisposeAsync()
    {
        // The stop runs first, while the queue still accepts work; only then is the queue
        // completed and the folder removed recursively.
        await Ui.Run(() => Controller.StopAllAsync());
        Ui.Dispose();
        Directory.Delete(Env.Directory, true);
    }
}

/// <summary>The environment with every outside part replaced: service, account server, files, clock.</summary>
sealed class TestEnvironment : IShellEnvironment
{
    /// <summary>
    /// A new folder for each environment so tests do not share files; Shell.DisposeAsync deletes
    /// it.
    /// </summary>
    public string Directory { get; } = Path.Combine(Path.GetTempPath(), "dorrotia-client-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A public field so tests can move the fixed clock; Clock reads it on every call.
    /// </summary>
    public DateTimeOffset Now = new(2026, 3, 1, 10, 0, 0, TimeSpan.Zero);
    public TestService Service { get; } = new();
    public TestAccountApi Api { get; } = new();
    public TestAuthority? Authority { get; private set; }
    /// <summary>
    /// GetRoutesAsync copies this list on each call, so a test may edit it between reads.
    /// </summary>
    public List<ProductRoute> Routes { get; } = [new() { RouteId = "r1", DisplayName = "Route 1", Availability = "AVAILABLE" }];
    public RouteCandidatesResult Candidates { get; set; } = TestData.Candidates();
    /// <summary>
    /// An empty scan result; DiscoveryScan returns whatever report is here when it is called.
    /// </summary>
    public DiscoveryReport Discovery { get; set; } = new([], false, false, [], 0, 0, 0, TimeSpan.Zero);
    public List<string> Launched { get; } = [];
    /// <summary>
    /// Null means never set, which the Startup double reads as false.
    /// </summary>
    public bool? StartWithWindows;
    /// <summary>
    /// Gives each entry address its probe latency; a test can replace it to make entries differ.
    /// </summary>
    public Func<IPAddress, double?> EntryLatency = _ => 20;

    /// <summary>The diagnostics log is one per process, so all tests share one folder for it.</summary>
    static TestEnvironment() => LocalDiagnostics.Initialize("client-tests", Path.Combine(Path.GetTempPath(), "dorrotia-client-tests"));

    /// <summary>
    /// Creates the folder as soon as the environment exists, before arrange or the controller can
    /// use it.
    /// </summary>
    public TestEnvironment() => System.IO.Directory.CreateDirectory(Directory);

    /// <summary>
    /// A new wrapper on every access, but each one reads and writes the same StartWithWindows
    /// field, so no state lives in the wrapper.
    /// </summary>
    public IClientStartupRegistration? ClientStartup => new Startup(this);
    public Func<DateTimeOffset> Clock => () => Now;
    public ILocalService Local => Service;
    public IGameRuleClient? Media => null;
    public string CurrentImagesDirectory => Path.Combine(Directory, "current-images");
    public IReadOnlyList<string> PackageFamilies { get; private set; } = [];
    /// <summary>
    /// Keeps the families the controller passes so tests can read them from PackageFamilies.
    /// </summary>
    public void SetRulePackageFamilies(IReadOnlyList<string> families) => PackageFamilies = families;
    public IUserAccountWorkflowApi? AccountApi => Api;
    public string? AccountUnavailableCode => null;
    public Uri? AccountOrigin { get; } = new("https://control.test/");
    public IUserAccountStateStore AccountStateStore { get; } = new MemoryAccountStateStore();
    public IManualApplicationStore ManualApplications { get; } = new MemoryManualApplications();
    /// <summary>
    /// Settable so an arrange step can install a store whose Load fails, as
    /// RecordsThatCouldNotBeReadAreNeverOverwritten does.
    /// </summary>
    public ILocalRecordStore Records { get; set; } = new MemoryRecords();
    public ISignInStore SignIns { get; set; } = new MemorySignInStore();
    public TestNetwork Observer { get; } = new();
    public INetworkObserver Network => Observer;
    public long LocalNetworkRevision => 0;
    public Task<string> LookupClientCountryAsync(CancellationToken cancellationToken) => Task.FromResult("CN");
    public Func<CancellationToken, DiscoveryReport> DiscoveryScan => _ => Discovery;
    public TestFiles Files { get; } = new();
    public IDiscoveryFileSystem DiscoveryFiles => Files;
    /// <summary>
    /// Returns the password unchanged, so the account double compares against exactly what the test
    /// passed.
    /// </summary>
    public string TransportPassword(string password) => password;
    /// <summary>
    /// Remembers the last authority built so tests can inspect its CandidateReads.
    /// </summary>
    public IAccountAuthority CreateAuthority(UserLoginSession login, UserAccountView account) =>
        Authority = new TestAuthority(this, login, account);
    public Task<ClientVersionSnapshot> StartupClientVersion => Task.FromResult(new ClientVersionSnapshot());
    /// <summary>
    /// A new Launcher per access; launched paths collect on the environment's Launched list.
    /// </summary>
    public IGameLauncher GameLauncher => new Launcher(this);

    /// <summary>Each entry answers its TCP probe in its EntryLatency (20 ms unless a test says otherwise).</summary>
    Func<IPAddress, CompletedProbeWindow, CancellationToken, Task> IShellEnvironment.RouteEntryMeasurement => (entry, window, _) =>
    {
        // The lock serializes writes into the shared window in case probes run concurrently; each
        // entry records one TCP sample at once, with the value EntryLatency gives.
        lock (window) window.Record(ClientEntryMeasurementStream.TransportKind.Tcp, EntryLatency(entry));
        return Task.CompletedTask;
    };

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private sealed class Startup(TestEnvironment env) : IClientStartupRegistration
    {
        public bool Read() => env.StartWithWindows ?? false;
        public void Set(bool enabled) => env.StartWithWindows = enabled;
    }

    private sealed class Launcher(TestEnvironment env) : IGameLauncher
    {
        public Task<ProcessInstanceIdentity?> LaunchObservedAsync(string executablePath)
        {
            env.Launched.Add(executablePath);
            // Returns a fixed process id paired with the environment clock's UTC ticks, so the
            // identity changes only when a test moves Now.
            return Task.FromResult<ProcessInstanceIdentity?>(new ProcessInstanceIdentity(4242, env.Now.UtcTicks));
        }
    }
}

/// <summary>The local service as it answers: identity, sessions, bindings, rules, monitoring, optimization.</summary>
sealed class TestService : ILocalService
{
    /// <summary>
    /// The single local identity id that status, identity preparation and identity status all
    /// report.
    /// </summary>
    public const string Identity = "0123456789abcdef0123456789abcdef";
    /// <summary>
    /// When false, Answer still records the call, but every operation throws SERVICE_UNREACHABLE
    /// before applying anything.
    /// </summary>
    public bool Reachable = true;
    /// <summary>
    /// The phase a session enters when StartUserSessionAsync runs; a test can set another value for
    /// a start that does not reach Connected.
    /// </summary>
    public string StartPhase = "Connected";
    public string Phase = "Idle";
    /// <summary>
    /// While this is null, Status reports no user session at all.
    /// </summary>
    public string? OperationKey;
    public string? ErrorCode;
    public UserSessionStartRequest? Started;
    public ProcessGameSelection? Bound;
    public int Stops;
    public GameRuleIndex Index = TestData.Index();
    /// <summary>
    /// Keyed by game id; rule content and process inspection look bodies up here, so a missing key
    /// makes those reads fail.
    /// </summary>
    public Dictionary<string, GameRuleDocument> Bodies = TestData.Bodies().ToDictionary(body => body.GameId);
    public GameMonitoringConfiguration? Monitoring;
    public GameOptimizationConfiguration? Optimization;
    public GameGpuCheckResult? GpuCheck;
    /// <summary>
    /// Every operation attempted, in order, including calls made while the service was unreachable.
    /// </summary>
    public List<LocalIpcOperation> Calls = [];
    /// <summary>The next reply to an operation waits for its task; the request is applied at once.</summary>
    public Dictionary<LocalIpcOperation, Task> Holds = [];

    /// <summary>
    /// The value is computed before any hold is awaited, so changes such as Phase or Bound apply at
    /// once while only the reply waits. Remove makes each hold cover one call. An exception from
    /// value surfaces as a faulted task.
    /// </summary>
    private async Task<T> Answer<T>(LocalIpcOperation operation, Func<T> value)
    {
        Calls.Add(operation);
        if (!Reachable) throw new ClientServiceUnavailableException("SERVICE_UNREACHABLE");
        var answer = value();
        if (Holds.Remove(operation, out var reply)) await reply;
        return answer;
    }

    /// <summary>
    /// RuntimeState follows Phase: Connected gives Active, Stopping gives Stopping, anything else
    /// Idle. A binding exists only while Connected, and TerminationReason is USER_STOP only in
    /// Idle. After a default start the phase is Connected, so status shows Active with a binding
    /// and no termination reason.
    /// </summary>
    public ManagedTunnelStatus Status() => new()
    {
        RuntimeState = Phase is "Connected" ? "Active" : Phase is "Stopping" ? "Stopping" : "Idle",
        SelectedApplications = Started?.SelectedApplications ?? [],
        OperationLocalIdentityId = Identity,
        PolicyBindingRef = Bound is null ? null : "policy-" + Bound.ScopeId,
        Binding = Phase == "Connected" ? new ManagedTunnelBindingSnapshot
            { SessionId = "s-1", ClientIPv4 = "10.8.0.2", PeerPublicKey = "peer", EndpointIPv4 = "127.0.0.1", EndpointPort = 443 } : null,
        UserSession = OperationKey is null ? null : new UserSessionStatus
        {
            OperationKey = OperationKey, Phase = Phase, SessionId = "s-1", RouteId = Started?.RouteId, ErrorCode = ErrorCode,
            FailureStage = ErrorCode is null ? null : "StartTunnel", TerminationReason = Phase == "Idle" ? "USER_STOP" : null,
        },
    };

    public Task<LocalIpcResponse> GetServiceStatusAsync(CancellationToken cancellationToken = default) =>
        Answer(LocalIpcOperation.GetServiceStatus, () => new LocalIpcResponse
        {
            Operation = LocalIpcOperation.GetServiceStatus, Success = true, ErrorCode = LocalIpcErrorCode.None, Message = "OK",
            ServiceStatus = new ServiceStatus { ServiceVersion = "1.0.0", ServiceState = "Running", IsPrivilegedProcess = true,
                ManagedNetworkingSupported = true, EphemeralManagedIdentitySupported = true },
        });

    public Task<LocalIpcResponse> GetDiagnosticsAsync(CancellationToken cancellationToken = default) =>
        Answer(LocalIpcOperation.GetDiagnostics, () => new LocalIpcResponse
        {
            Operation = LocalIpcOperation.GetDiagnostics, Success = true, ErrorCode = LocalIpcErrorCode.None, Message = "OK",
            Diagnostics = new DiagnosticsSnapshot { Events = [] },
        });

    /// <summary>
    /// Resets only Phase; OperationKey stays, so Status still reports the user session, now Idle
    /// with USER_STOP.
    /// </summary>
    public Task StopManagedTunnelAsync(string localIdentityId, CancellationToken cancellationToken = default) =>
        Answer(LocalIpcOperation.StopManagedTunnel, () => Phase = "Idle");
    public Task SetSelectedApplicationsAsync(IReadOnlyList<string> executableNames, CancellationToken cancellationToken = default) =>
        Answer(LocalIpcOperation.SetSelectedApplications, () => true);
    public Task<ManagedTunnelStatus> GetManagedTunnelStatusAsync(CancellationToken cancellationToken = default) =>
        Answer(LocalIpcOperation.GetManagedTunnelStatus, Status);

    public Task StartUserSessionAsync(UserSessionStartRequest request, CancellationToken cancellationToken = default) =>
        Answer(LocalIpcOperation.StartUserSession, () =>
        {
            Started = request; OperationKey = request.OperationKey; Phase = StartPhase;
            return true;
        });

    /// <summary>
    /// Counts stops and clears any error, so the next Status shows an Idle session without a
    /// failure stage.
    /// </summary>
    public Task StopUserSessionAsync(string operationKey, string localIdentityId, CancellationToken cancellationToken = default) =>
        Answer(LocalIpcOperation.StopUserSession, () => { Stops++; Phase = "Idle"; ErrorCode = null; return true; });

    public Task RefreshUserSessionCredentialsAsync(string operationKey, UserSessionCredentials credentials, CancellationToken cancellationToken = default) =>
        Answer(LocalIpcOperation.RefreshUserSessionCredentials, () => true);
    public Task ClearMtuCacheAsync(CancellationToken cancellationToken = default) => Answer(LocalIpcOperation.ClearMtuCache, () => true);

    public Task<ConnectionIdentityPreparation> PrepareConnectionIdentityAsync(CancellationToken cancellationToken = default) =>
        Answer(LocalIpcOperation.PrepareConnectionIdentity, () => new ConnectionIdentityPreparation
            { LocalIdentityId = Identity, PublicKey = "key", ReusedExisting = true });
    public Task DestroyConnectionIdentityAsync(string localIdentityId, CancellationToken cancellationToken = default) =>
        Answer(LocalIpcOperation.DestroyConnectionIdentity, () => true);
    public Task<ConnectionIdentityStatus> GetConnectionIdentityStatusAsync(CancellationToken cancellationToken = default) =>
        Answer(LocalIpcOperation.GetConnectionIdentityStatus, () => new ConnectionIdentityStatus
            { HasPreparedIdentity = true, LocalIdentityId = Identity, PublicKey = "key" });

    /// <summary>
    /// Stores the selection; Status then reports a policy reference built from its scope id.
    /// </summary>
    public Task BindProcessGameAsync(ProcessGameSelection selection, CancellationToken cancellationToken = default) =>
        Answer(LocalIpcOperation.BindProcessGame, () => Bound = selection);
    /// <summary>
    /// Single throws unless the index holds exactly one network view for the scope; the discovery
    /// hints are the relative process paths of that game's body.
    /// </summary>
    public Task<ProcessGameCandidate> InspectProcessGameAsync(string scopeId, CancellationToken cancellationToken = default) =>
        Answer(LocalIpcOperation.InspectProcessGame, () => Index.NetworkViews().Where(v => v.ScopeId == scopeId)
            .Select(v => new ProcessGameCandidate(v.ScopeId, v.GameId)
                { DiscoveryHints = new([.. Bodies[v.GameId].Recognition.Processes.Select(p => p.RelativePath)]) }).Single());
    public Task<IReadOnlyList<ProcessGameInstance>> GetProcessGameInstancesAsync(string scopeId, CancellationToken cancellationToken = default) =>
        Answer<IReadOnlyList<ProcessGameInstance>>(LocalIpcOperation.GetProcessGameInstances, () => []);
    public Task<ProcessRulesSynchronizationStatus> SynchronizeProcessGamesAsync(CancellationToken cancellationToken = default) =>
        Answer(LocalIpcOperation.SynchronizeProcessGames, () => new ProcessRulesSynchronizationStatus("COMPLETE", false));
    public Task<ProcessRulesSynchronizationStatus> GetProcessRulesSynchronizationAsync(CancellationToken cancellationToken = default) =>
        Answer(LocalIpcOperation.GetProcessRulesSynchronization, () => new ProcessRulesSynchronizationStatus("COMPLETE", false));
    /// <summary>
    /// A null game id asks for the serialized index; an id not in Bodies fails as InvalidRequest
    /// with GAME_RULE_NOT_CACHED.
    /// </summary>
    public Task<byte[]> ReadGameRuleContentAsync(string? gameId, CancellationToken cancellationToken = default) =>
        Answer(LocalIpcOperation.GetGameRuleContent, () => gameId is null ? GameRuleParser.Serialize(Index)
            : Bodies.TryGetValue(gameId, out var body) ? GameRuleParser.Serialize(body) : throw new LocalIpcRequestFailedException(LocalIpcErrorCode.InvalidRequest, "GAME_RULE_NOT_CACHED"));
    public Task<GameSessionSnapshot> GetGameSessionsAsync(GameSessionQuery query, CancellationToken cancellationToken = default) =>
        Answer(LocalIpcOperation.GetGameSessions, () => new GameSessionSnapshot(query.RecognitionId, true, [], [], []));
    public Task<GameOptimizationStatus> ConfigureGameOptimizationAsync(GameOptimizationConfiguration configuration, CancellationToken cancellationToken = default) =>
        Answer(LocalIpcOperation.ConfigureGameOptimization, () =>
        {
            Optimization = configuration;
            // Reports the selection count back, with zeros for the other two figures.
            return new GameOptimizationStatus(configuration.Enabled, configuration.Selections.Count, 0, 0, []);
        });
    public Task<GameOptimizationStatus> GetGameOptimizationAsync(CancellationToken cancellationToken = default) =>
        Answer(LocalIpcOperation.GetGameOptimization, () => Optimization is { } current
            ? new GameOptimizationStatus(current.Enabled, current.Selections.Count, 0, 0, []) : GameOptimizationStatus.Off);
    public Task<GameMonitoringStatus> ConfigureGameMonitoringAsync(GameMonitoringConfiguration configuration, CancellationToken cancellationToken = default) =>
        Answer(LocalIpcOperation.ConfigureGameMonitoring, () =>
        {
            Monitoring = configuration;
            // MonitoringActive is true in every reply; only Enabled follows the stored
            // configuration.
            return GameMonitoringStatus.Off with { Enabled = configuration.Enabled, MonitoringActive = true };
        });
    public Task<GameMonitoringStatus> GetGameMonitoringAsync(CancellationToken cancellationToken = default) =>
        Answer(LocalIpcOperation.GetGameMonitoring, () => GameMonitoringStatus.Off with { Enabled = Monitoring?.Enabled == true, MonitoringActive = true });
    /// <summary>
    /// Every report request fails with REPORT_NOT_FOUND.
    /// </summary>
    public Task<GameMonitoringReport> GetGameMonitoringReportAsync(GameMonitoringReportRequest request, CancellationToken cancellationToken = default) =>
        Answer<GameMonitoringReport>(LocalIpcOperation.GetGameMonitoringReport, () => throw new LocalIpcRequestFailedException(LocalIpcErrorCode.InvalidRequest, "REPORT_NOT_FOUND"));
    public Task<GameMonitoringHistoryPage> GetGameMonitoringHistoryAsync(GameMonitoringHistoryRequest request, CancellationToken cancellationToken = default) =>
        Answer(LocalIpcOperation.GetGameMonitoringHistory, () => new GameMonitoringHistoryPage([], null, 0));
    /// <summary>
    /// Without a preset GpuCheck the reply names the request's recognition id with Unknown
    /// evidence, so Selection must be non-null.
    /// </summary>
    public Task<GameGpuCheckResult> CheckGameGpuAsync(GameGpuCheckRequest request, CancellationToken cancellationToken = default) =>
        Answer(LocalIpcOperation.CheckGameGpu, () => GpuCheck ?? new GameGpuCheckResult(request.Selection!.RecognitionId, null, DateTimeOffset.UnixEpoch, GameGpuEvidence.Unknown("none")));

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>The account server: one account, its password, email token, CDK and nickname.</summary>
sealed class TestAccountApi : IUserAccountWorkflowApi
{
    public const string Email = "player@example.test";
    public const string Password = "correct horse";
    public const string EmailToken = "token-1";
    /// <summary>
    /// A fixed 43-character code; RedeemAsync accepts only this exact string.
    /// </summary>
    public static readonly string Cdk = new('A', 43);
    /// <summary>
    /// Replaced by verification and redemption, so tests read the updated view here.
    /// </summary>
    public UserAccountView Account = new()
    {
        ID = "acc-1", Email = Email, EmailVerified = true, Status = "ACTIVE", Group = "standard", BaseGroup = "standard",
        PaidUntil = new(2026, 4, 1, 0, 0, 0, TimeSpan.Zero), Balances = [], GroupUntil = default, GraceUntil = new(2026, 4, 4, 0, 0, 0, TimeSpan.Zero), Version = 1,
    };
    /// <summary>
    /// ResetPasswordAsync replaces this, so later logins must use the new password.
    /// </summary>
    public string CurrentPassword = Password;
    public UserNicknameView Nickname = new() { Nickname = "Pilot", Revision = 1 };
    /// <summary>
    /// Names of calls in order; LoginAsync also uses the count to make tokens distinct.
    /// </summary>
    public List<string> Requests = [];
    public bool LoggedOut;

    /// <summary>A refusal as UserAccountClient reports it: not applied.</summary>
    private static UserApiException Refused(string code) => new(code, unknown: false);

    /// <summary>
    /// An email without @ is refused as INVALID_REQUEST before credentials are checked; otherwise
    /// both must match or UNAUTHENTICATED is returned. A null device id falls back to device-1. A
    /// successful login as the very first request yields token-1, and a second login yields
    /// token-2.
    /// </summary>
    public Task<UserLoginSession> LoginAsync(string email, string password, string deviceId, CancellationToken ct)
    {
        Requests.Add("login");
        return !email.Contains('@') ? Task.FromException<UserLoginSession>(Refused("INVALID_REQUEST"))
            : password == CurrentPassword && email == Email
            ? Task.FromResult(new UserLoginSession("token-" + Requests.Count, deviceId ?? "device-1"))
            : Task.FromException<UserLoginSession>(Refused("UNAUTHENTICATED"));
    }
    /// <summary>
    /// Passes a null device id, so recovery logins get the device-1 fallback.
    /// </summary>
    public Task<UserLoginSession> LoginWithRecoveryAsync(string email, string password, string operationId, CancellationToken ct) =>
        LoginAsync(email, password, null!, ct);
    public Task<UserLoginSession> LoginAfterLogoutAsync(string email, string password, string deviceId, string operationId, CancellationToken ct) =>
        LoginAsync(email, password, deviceId, ct);
    public Task<UserAccountView> RegisterAsync(string email, string password, CancellationToken ct)
    {
        Requests.Add("register");
        return Task.FromResult(Account with { ID = "acc-2", Email = email, EmailVerified = false });
    }
    public Task SendAccountEmailAsync(UserLoginSession login, CancellationToken ct) { Requests.Add("account-email"); return Task.CompletedTask; }
    /// <summary>
    /// A correct token marks the stored account verified and returns it; any other token is refused
    /// with EMAIL_TOKEN_INVALID.
    /// </summary>
    public Task<UserAccountView> VerifyAccountEmailAsync(UserLoginSession login, string emailToken, CancellationToken ct) =>
        emailToken == EmailToken ? Task.FromResult(Account = Account with { EmailVerified = true }) : Task.FromException<UserAccountView>(Refused("EMAIL_TOKEN_INVALID"));
    public Task SendPasswordResetEmailAsync(string email, CancellationToken ct) { Requests.Add("password-email"); return Task.CompletedTask; }
    public Task ResetPasswordAsync(string email, string emailToken, string password, CancellationToken ct)
    {
        if (emailToken != EmailToken) return Task.FromException(Refused("EMAIL_TOKEN_INVALID"));
        CurrentPassword = password;
        return Task.CompletedTask;
    }
    public Task<UserAccountView> AccountAsync(UserLoginSession login, CancellationToken ct) { Requests.Add("account"); return Task.FromResult(Account); }
    public Task<UserLogoutReceipt> LogoutAsync(UserLoginSession login, string operationId, CancellationToken ct)
    {
        LoggedOut = true;
        return Task.FromResult(new UserLogoutReceipt { TokenState = "REVOKED", SessionState = "NONE", TerminationConfirmed = true });
    }
    public Task<UserNicknameView> NicknameAsync(UserLoginSession login, CancellationToken ct) => Task.FromResult(Nickname);
    /// <summary>
    /// The expected revision must equal the current one or CONFLICT is returned; success raises it
    /// by one, so expected 1 yields revision 2.
    /// </summary>
    public Task<UserNicknameView> SetNicknameAsync(UserLoginSession login, string nickname, ulong expectedRevision, CancellationToken ct) =>
        expectedRevision != Nickname.Revision ? Task.FromException<UserNicknameView>(Refused("CONFLICT"))
            : Task.FromResult(Nickname = new UserNicknameView { Nickname = nickname, Revision = expectedRevision + 1 });
    /// <summary>
    /// Only the fixed code redeems; each redemption extends PaidUntil by 30 days, and the receipt
    /// reports the new end.
    /// </summary>
    public Task<UserRedemptionReceipt> RedeemAsync(UserLoginSession login, string operationId, string code, CancellationToken ct)
    {
        if (code != Cdk) return Task.FromException<UserRedemptionReceipt>(Refused("NOT_FOUND"));
        Account = Account with { PaidUntil = Account.PaidUntil.AddDays(30) };
        return Task.FromResult(new UserRedemptionReceipt { CodeId = "c-1", Until = Account.PaidUntil });
    }
}

/// <summary>The signed-in account's routes and route candidates.</summary>
sealed class TestAuthority(TestEnvironment env, UserLoginSession login, UserAccountView account) : IAccountAuthority
{
    /// <summary>
    /// The scope and continent flag of each candidate read, in call order.
    /// </summary>
    public List<(string Scope, bool ContinentOnly)> CandidateReads { get; } = [];
    public UserSessionCredentials GetSessionCredentials() => new("https://control.test", account.ID, login.DeviceId, login.Token);
    /// <summary>
    /// Does nothing, so this authority keeps the login and account it was built with.
    /// </summary>
    public void RefreshFrom(IAccountAuthority next) { }
    public Task<IReadOnlyList<ProductRoute>> GetRoutesAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<ProductRoute>>(env.Routes.ToArray());
    /// <summary>
    /// Returns the environment's candidates with SelectedScopeId replaced by the requested scope,
    /// so any scope appears answered.
    /// </summary>
    public Task<RouteCandidatesResult> GetRouteCandidatesAsync(string scopeId, CancellationToken cancellationToken, bool continentOnly, string continentCode, string exitRegionId)
    {
        CandidateReads.Add((scopeId, continentOnly));
        return Task.FromResult(env.Candidates with { SelectedScopeId = scopeId });
    }
    /// <summary>
    /// Both shorter overloads forward to the full one, so CandidateReads sees every read; this one
    /// records continentOnly as false.
    /// </summary>
    public Task<RouteCandidatesResult> GetRouteCandidatesAsync(string scopeId, CancellationToken cancellationToken) =>
        GetRouteCandidatesAsync(scopeId, cancellationToken, false, "", null!);
    public Task<RouteCandidatesResult> GetRouteCandidatesAsync(string scopeId, CancellationToken cancellationToken, bool continentOnly, string continentCode = "") =>
        GetRouteCandidatesAsync(scopeId, cancellationToken, continentOnly, continentCode, null!);
}

sealed class TestNetwork : INetworkObserver
{
    /// <summary>
    /// Entry addresses passed to Watch, in order; route and session ids are not kept.
    /// </summary>
    public List<string?> Watched { get; } = [];
    public void Watch(string? entryAddress, string? routeId, string? sessionId = null) => Watched.Add(entryAddress);
    public NetworkReading Read() => NetworkReading.None;
    public void Dispose() { }
}

/// <summary>A file system of a few known paths, for discovery and launch choices.</summary>
sealed class TestFiles : IDiscoveryFileSystem
{
    public HashSet<string> Files { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A directory exists when any known file lies beneath it. Trailing backslashes are trimmed and
    /// one is appended, so C:\Games and C:\Games\ both match C:\Games\a.exe but not
    /// C:\GamesX\a.exe. Case is ignored.
    /// </summary>
    public bool Exists(string path, bool directory, DiscoveryBudget budget) =>
        directory ? Files.Any(file => file.StartsWith(path.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) : Files.Contains(path);
    /// <summary>
    /// Every read fails as not found, and EnumerateNames returns nothing, so discovery can only use
    /// Exists.
    /// </summary>
    public string ReadText(string path, DiscoveryBudget budget) => throw new FileNotFoundException(path);
    public IEnumerable<string> EnumerateNames(string directory, DiscoveryBudget budget) => [];
}

sealed class MemoryRecords : ILocalRecordStore
{
    /// <summary>
    /// Load returns this same object, so a save is visible to the next load; Saves counts writes.
    /// </summary>
    public LocalRecords Saved = new();
    public int Saves;
    public LocalRecords Load() => Saved;
    public void Save(LocalRecords records) { Saved = records; Saves++; }
}

sealed class MemoryManualApplications : IManualApplicationStore
{
    public IReadOnlyList<string> Saved = [];
    public IReadOnlyList<string> Load() => Saved;
    public void Save(IReadOnlyList<string> applications) => Saved = applications;
}

sealed class MemoryAccountStateStore : IUserAccountStateStore
{
    public Dictionary<string, UserAccountLocalState> States { get; } = [];
    /// <summary>
    /// An unknown scope gets a new empty state that is not stored until Save is called.
    /// </summary>
    public UserAccountLocalState Load(string scope) => States.GetValueOrDefault(scope) ?? new UserAccountLocalState { Scope = scope };
    public void Save(UserAccountLocalState state) => States[state.Scope] = state;
}

static class TestData
{
    public const string Scope = "scope-a";

    /// <summary>One game (Steam 100) and one application (Steam 200), both with network acceleration.</summary>
    public static GameRuleDocument[] Bodies() =>
    [
        Body("game-a", "Game A", "game", Scope, "100", routes: true),
        Body("app-b", "App B", "app", "scope-b", "200", routes: false),
    ];

    /// <summary>
    /// Built from freshly created bodies, so index entries match Bodies() on every call.
    /// </summary>
    public static GameRuleIndex Index() => new() { Games = Bodies().Select(body => body.ToIndex()).ToArray() };

    /// <summary>
    /// Each body has one store identity and one exact-path process named after the id plus .exe;
    /// routes false leaves the scope's last JSON value null instead of an empty object.
    /// </summary>
    private static GameRuleDocument Body(string id, string name, string kind, string scope, string steamId, bool routes) => new()
    {
        GameId = id, DisplayName = name, DisplayKind = kind, SupportsNetworkAcceleration = true, RulesUpdatedAt = "2026-01-01T00:00:00Z",
        Recognition = new GameRuleRecognition
        {
            Stores = [new GameRuleStoreIdentity("Steam", steamId)],
            Processes = [new GameRuleProcess(id + ".exe", "Gameplay", "ExactRelativePath")],
        },
        Scopes = [new GameRuleScope(scope, "v1", "", "", "ACTIVE", "", "", Empty, routes ? Empty : null)],
    };

    /// <summary>
    /// One parsed empty JSON object reused for every scope's JSON fields.
    /// </summary>
    private static readonly System.Text.Json.JsonElement Empty = System.Text.Json.JsonDocument.Parse("{}").RootElement;

    public static RouteSelectionCandidate Route(string id, int hops, double priority, string entry) => new()
    {
        RouteId = id, Name = "Route " + id, PathId = "p-" + id, PathVersion = "1", HopCount = hops, PriorityScore = priority,
        EntryAddress = entry, ExitRegionId = "hk",
    };

    /// <summary>
    /// Two routes share the loopback entry and region: r1 with zero hops and r2 with one hop, both
    /// with priority zero.
    /// </summary>
    public static RouteCandidatesResult Candidates() => new()
    {
        Status = "OK", SelectedScopeId = Scope, EntryAddresses = ["127.0.0.1"],
        Routes = [Route("r1", 0, 0, "127.0.0.1"), Route("r2", 1, 0, "127.0.0.1")],
        Regions = [new RouteRegion("hk", "Hong Kong")],
    };
}
