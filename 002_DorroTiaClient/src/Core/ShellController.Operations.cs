using System.Buffers;
using System.Collections.Immutable;
using System.Net;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Product.GameAssistant;
using DorroTia.Client.Product.Recognition;
using DorroTia.Client.Product.Services;
using DorroTia.Rules.Core;

namespace DorroTia.Client.Core;

/// <summary>Interface-thread product controller. Network and file work are asynchronous; public view state is read only on this thread.</summary>
public sealed partial class ShellController : IUserSessionCredentialSource
{
    /// <summary>
    /// Captured at construction, so the controller must be created on the interface thread.
    /// </summary>
    private readonly Thread owner = Thread.CurrentThread;
    private readonly List<Notice> notices = [];
    /// <summary>
    /// Holds the latest notice per scope. Dismissing removes it here only; the notice stays in the
    /// list.
    /// </summary>
    private readonly Dictionary<string,Notice> lastNotice = new(StringComparer.Ordinal);
    private List<string> manualApplications = [];
    private List<CatalogItem> catalog = [];
    private readonly Dictionary<string,CatalogItem> catalogByScope = new(StringComparer.Ordinal);
    private Task imageSynchronization = Task.CompletedTask;
    private readonly HashSet<string> requestedImageIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> pendingImageIds = new(StringComparer.Ordinal);
    private readonly Queue<string> imageQueue = [];
    private readonly HashSet<string> searchImageIds = new(StringComparer.Ordinal);
    private IReadOnlyList<ProductRoute> routes = [];
    private bool automaticRoute = true;
    private ServiceSnapshot service = new(false,false,null,false,null);
    /// <summary>
    /// Admits one monitoring operation at a time.
    /// </summary>
    private readonly SemaphoreSlim monitoringLane = new(1,1);
    private GameMonitoringStatus monitoringStatus = GameMonitoringStatus.Off;
    private bool monitoringStartupCleanupPending = true;
    /// <summary>
    /// Admits one optimization operation at a time.
    /// </summary>
    private readonly SemaphoreSlim optimizationLane = new(1,1);
    private ImmutableDictionary<string,long> optimizationRemovalRevisions = ImmutableDictionary.Create<string,long>(StringComparer.Ordinal);
    private GameOptimizationStatus optimizationStatus = GameOptimizationStatus.Off;
    private readonly Dictionary<string,GameSessionQuery> sessionQueries = new(StringComparer.Ordinal);
    private readonly Dictionary<string,GameSessionSnapshot> gameSessions = new(StringComparer.Ordinal);
    private readonly Dictionary<string,long> sessionGenerations = new(StringComparer.Ordinal);
    private readonly Dictionary<string,SemaphoreSlim> sessionLanes = new(StringComparer.Ordinal);
    private readonly Dictionary<string,Dictionary<Guid,PendingGameLaunch>> pendingGameLaunches = new(StringComparer.Ordinal);
    private readonly Dictionary<string,Dictionary<Guid,GameLaunchStateReport>> localGameLaunches = new(StringComparer.Ordinal);
    private readonly Dictionary<string,string> explicitRecognitionRoots = new(StringComparer.Ordinal);
    private GameRuleIndex currentRuleIndex = new();
    private Dictionary<string,GameRuleIndexEntry> currentRuleEntries = new(StringComparer.Ordinal);
    private Dictionary<string,ProcessGameInfo> currentNetworkViews = new(StringComparer.Ordinal);
    private IReadOnlyList<CatalogItem> currentCatalogItems = [];
    private Dictionary<string,CatalogItem> currentCatalogByScope = new(StringComparer.Ordinal);
    /// <summary>Background projection stale until the next apply tick (UI reads current*).</summary>
    internal GameRuleCatalogProjection RecognitionProjection { get; private set; } = new(new GameRuleIndex(),[]);
    /// <summary>Observed version per rule id (catalog <c>rule_version</c>); drives idle GET cache invalidation.</summary>
    private readonly Dictionary<string,long> currentRuleBodyGenerations = new(StringComparer.Ordinal);
    /// <summary>Stable ids of every body this runtime has ever verified. Weak-link literals never qualify one.</summary>
    private readonly HashSet<string> knownRuleBodyIds = new(StringComparer.Ordinal);
    /// <summary>Verified bodies from the current catalog, keyed by <c>game_id</c>. Shared with both worker pipelines.</summary>
    private readonly Dictionary<string,GameRuleDocument> currentRuleDocuments = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource ruleContentCancellation = new();
    /// <summary>Two phases, one resource: offer only rules whose executable is actually on disk.</summary>
    private readonly Dictionary<string,GameSessionQuery> installedProducts = new(StringComparer.Ordinal);
    /// <summary>Whole-machine deduplicated Store packages behind each installed verified game.</summary>
    private readonly Dictionary<string, IReadOnlyList<string>> installedApplications = new(StringComparer.Ordinal);
    /// <summary>A catalog change voids earlier answers and gates every choice until the current walk lands.</summary>
    public long InstallChoicesRevision { get; private set; }
    /// <summary>Bumps when navigation should show the app (e.g. after the user confirms disabling monitoring).</summary>
    public long FocusRevision { get; private set; }
    private HashSet<string> acceptedApplicationScopes = new();
    private IReadOnlyList<ProcessGameSelection> acceptedApplications = [];
    public string NicknameStatus {get;private set;}="SIGNED_OUT";
    private readonly Dictionary<string,RuntimeRecognitionReport> runtimeRecognition = new(StringComparer.Ordinal);
    private readonly Dictionary<string,string> gameModes = new(StringComparer.Ordinal);
    private IReadOnlyList<MeasuredRouteCandidate> routeCandidates = [];
    private Dictionary<IPAddress,CompletedProbeWindow> routeEntryHistory = [];
    private HashSet<IPAddress> routeEntryMeasurements = [];
    private HashSet<string> routeEntryAddresses = [];
    /// <summary>Regional grouping of the shipped production route set, in catalog order; empty until catalog ingestion.</summary>
    public IReadOnlyList<RouteRegion> RouteRegions {get;private set;} = [];
    private Dictionary<IPAddress,MeasuredRouteCandidate> visibleRouteEntries = [];
    private readonly Dictionary<IPAddress,(CancellationTokenSource Cancellation,Task Task)> visibleRouteWorkers = [];
    private Task visibleRouteReconciliation = Task.CompletedTask;
    private readonly HashSet<string> visibleContentIds = new(StringComparer.Ordinal);
    private Task visibleRules = Task.CompletedTask;
    public string AutomaticPowerMessage {get;private set;}="已关闭";
    private readonly List<AssistantActionOutcome> assistantOutcomes = [];
    private readonly Dictionary<string,string> assistantActionTitles = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource assistantLifetime = new();

    public ShellController(IShellEnvironment environment,SynchronizationContext interfaceContext,CatalogPresentation? presentation = null, GameAssistantActions? assistantActions = null)
    {
        env=environment??throw new ArgumentNullException(nameof(environment));
        // Recognition starts with an empty rule catalog until one is ingested.
        recognition = new DorroTiaRecognitionAdapter(GameRuleCatalog.From(new GameRuleIndex(),[]));
        this.assistantActions = assistantActions;
        ui=interfaceContext??throw new ArgumentNullException(nameof(interfaceContext));
        this.presentation=presentation??CatalogPresentation.CreateCurrent(env.CurrentImagesDirectory,true);
        discovery=new DiscoveryRefreshController(env.DiscoveryScan);
        // A local store failure leaves empty records and recordsAvailable unset. Any other
        // exception escapes the constructor.
        try{records=env.Records.Load();recordsAvailable=true;}
        catch(Exception exception) when(IsLocalStoreFailure(exception)){records=new();}
    }

    public event Action? Changed;
    public event Action<Denial>? Denied;
    public event Action<Notice>? Noticed;
    public IShellEnvironment Environment=>env;
    public bool Busy=>busy;
    public bool Closed=>closed;
    public bool ShuttingDown=>closing||closed;
    public bool AccountWaitCancellable=>workflow?.IsBusy==true||nicknameCancellation!=null||accountReadCancellation!=null;
    public CatalogPresentation Presentation=>presentation;
    private void RequireOwner(){if(!ReferenceEquals(Thread.CurrentThread,owner))throw new InvalidOperationException("Shell operations must start on the interface thread.");}
    /// <summary>
    /// Both the thread check and the context swap must come first: the swap makes awaits inside the
    /// body resume on the interface thread even when the caller has no context. The old context is
    /// restored once the body returns at its first await; later continuations keep the interface
    /// context they captured.
    /// </summary>
    private Task<T> Enter<T>(Func<Task<T>> body)
    {
        RequireOwner();
        var context=SynchronizationContext.Current;
        if(ReferenceEquals(context,ui))return body();
        SynchronizationContext.SetSynchronizationContext(ui);
        try{return body();}finally{SynchronizationContext.SetSynchronizationContext(context);}
    }
    private Task Enter(Func<Task> body) => Enter(async()=>{await body();return true;});

    private InterfaceThread Resume=>new(ui,owner);
    /// <summary>
    /// No change events are raised after close.
    /// </summary>
    private void RaiseChanged(){if(!closed)Changed?.Invoke();}
    public IReadOnlyList<Notice> Notices => notices;
    public int UnreadNotices => unreadNotices;
    public Notice? LastNotice(string scope) => lastNotice.GetValueOrDefault(scope);
    /// <summary>
    /// Raises Changed only when something was actually unread.
    /// </summary>
    public void MarkNoticesRead(){if(unreadNotices!=0){unreadNotices=0;RaiseChanged();}}
    public void DismissNotice(string scope){if(lastNotice.Remove(scope))RaiseChanged();}
    private Notice Publish(string scope,string code,MessageText text)
    {
        // Only these session codes append route read errors to the detail, separated by a newline.
        if(scope=="session"&&(code=="START_FAILED"||code=="START_ACCEPTED"||code=="ACTIVE"||code=="RETURN_OBSERVED")){
            var unobservedRouteReads=Messages.RouteReadErrors(GetSession().RouteReadErrors);
            if(unobservedRouteReads.Length!=0)text=text with{Detail=text.Detail+System.Environment.NewLine+unobservedRouteReads};
        }
        var notice=new Notice(++noticeSequence,scope,code,text.Tone,text.Title,text.Detail,env.Clock(),text.ShowDialog);
        notices.Insert(0,notice);
        // Newest notices are kept at the front and the list is capped at 60. The 61st publish
        // drops the oldest.
        if(notices.Count>60)notices.RemoveRange(60,notices.Count-60);
        // Unread never exceeds the list length, so after 70 publishes the count is 60.
        lastNotice[scope]=notice;unreadNotices=Math.Min(unreadNotices+1,notices.Count);Noticed?.Invoke(notice);
        return notice;
    }
    /// <summary>
    /// Only one operation runs at a time. A call made while busy or closed returns Ignored without
    /// running its action.
    /// </summary>
    private async Task<OpResult> RunAsync(string scope,Func<Task<OpResult>> action,[System.Runtime.CompilerServices.CallerMemberName]string operation="")
    {
        if(busy||closed)return OpResult.Ignored;
        busy=true;RaiseChanged();
        LocalDiagnostics.Info(operation,$"Begin operation; area={scope}; session={GetSession().Phase}");
        try{
            var result=await action();
            LocalDiagnostics.Info(operation,$"Operation completed; area={scope}; result={result}");
            return result;
        }
        catch(Exception exception) when(exception is not OutOfMemoryException and not StackOverflowException){await Resume;return Explain(scope,exception);}
        finally{busy=false;RaiseChanged();}
    }
    private OpResult Explain(string scope,Exception exception,bool showDialog=false)
    {
        var nativeFailure=exception is ShellOperationException shellFailure
            ?$"code={shellFailure.Code}; stage={shellFailure.Stage}; detail={shellFailure.Detail}"
            :exception is ProductSessionException product
                ?(product.Error is {} error?$"code={error.Code}; outcome={error.Outcome}; retryable={error.Retryable}":exception.Message)
                :exception is LocalIpcRequestFailedException ipcFailure?$"ipc_code={ipcFailure.ErrorCode}":exception.Message;
        LocalDiagnostics.Error(scope,$"Operation failed; session={GetSession().Phase}; target={target?.GameId}; {nativeFailure}",exception);
        // A dialog is shown if either the message or the caller asks for one.
        void Report(string area,string code,MessageText text)=>Publish(area,code,text with{ShowDialog=text.ShowDialog || showDialog});
        switch(exception)
        {
            case LocalIpcRequestFailedException{Message:"PROCESS_INSTANCE_LIST_CHANGED"}:
                Report("library","PROCESS_INSTANCE_LIST_CHANGED",new(NoticeTone.Attention,"进程列表已变化","请重新打开。",false));
                return new(OpStatus.Failed,"PROCESS_INSTANCE_LIST_CHANGED");
            case LocalIpcRequestFailedException{Message:"PROCESS_INSTANCE_LIST_UNAVAILABLE"}:
                Report("library","PROCESS_INSTANCE_LIST_UNAVAILABLE",new(NoticeTone.Attention,"暂时读不到进程列表","请稍后重试。",false));
                return new(OpStatus.Failed,"PROCESS_INSTANCE_LIST_UNAVAILABLE");
            case LocalIpcRequestFailedException{Message:"PROCESS_RULE_MISSING"}:
            case InvalidOperationException{Message:"PROCESS_RULE_MISSING"}:
                Report("session","PROCESS_RULE_MISSING",Messages.Session("PROCESS_RULE_MISSING",null,null));
                return new(OpStatus.Failed,"PROCESS_RULE_MISSING");
            // This must precede the general ShellOperationException case, or account errors would
            // be reported under the caller's scope instead of "account".
            case ShellOperationException operation when Messages.IsSessionAccountError(operation.Detail??operation.Code):
            {
                var detail=operation.Detail??operation.Code;
                PublishSessionAccountFailure(detail,showDialog);
                return new(OpStatus.Failed,detail);
            }
            case ShellOperationException operation:
                Report(scope,operation.Code,scope=="account"?Messages.Account(operation.Code,false,false):Messages.Session(operation.Code,operation.Stage,operation.Detail));
                return new(OpStatus.Failed,operation.Code);
            // An exception whose Error is null falls through to the default case.
            case ProductSessionException{Error:not null and var detail}:
                // Handled before the authentication path, so a recovery authority mismatch never
                // marks the workflow as rejected.
                if(detail.Code=="RECOVERY_AUTHORITY_MISMATCH")
                {
                    Report("account","RECOVERY_AUTHORITY_MISMATCH",Messages.Account("RECOVERY_AUTHORITY_MISMATCH",false,false));
                    return new(OpStatus.Failed,"RECOVERY_AUTHORITY_MISMATCH");
                }
                NoteAccountAuthenticationFailure(detail,showDialog);
                return new(OpStatus.Failed,detail.Code);
#if ABSENT_API
            // This must stay after the message-specific transport cases. A connection failure,
            // timeout or disconnect is reported as START_FAILED even when its message is
            // SERVICE_STOPPING.
            case LocalIpcRequestFailedException transport when transport.ErrorCode is LocalIpcErrorCode.ConnectionFailed or LocalIpcErrorCode.Timeout or LocalIpcErrorCode.Disconnected:
                Report("session","START_FAILED",Messages.Session("START_FAILED",null,transport.ErrorCode.ToString()));
                return new(OpStatus.Failed,transport.ErrorCode.ToString());
#endif
            case LocalIpcRequestFailedException{Message:"SERVICE_STOPPING"}:
                Report(scope,"SERVICE_STOPPING",Messages.Session("SERVICE_STOPPING",null,null));
                return new(OpStatus.Failed,"SERVICE_STOPPING");
            case ClientServiceUnavailableException:
                // Records that the service was checked and found unreachable. Account-scope
                // failures are reported under "session".
                service=service with{Checked=true,Reachable=false};
                Report(scope=="account"?"session":scope,"SERVICE_UNREACHABLE",Messages.Session("SERVICE_UNREACHABLE",null,null));
                return new(OpStatus.Failed,"SERVICE_UNREACHABLE");
            default:
                Report(scope,"OPERATION_FAILED",Messages.Session("OPERATION_FAILED",null,exception.GetType().Name));
                return new(OpStatus.Failed,"OPERATION_FAILED");
        }
    }
    /// <summary>The service already serialized its tested product error; only the shell decides whether to read it now or later.</summary>
    private void NoteAccountAuthenticationFailure(ProductApiError detail,bool showDialog=false)
    {
        // Only UNAUTHENTICATED marks the workflow rejected here. An outcome of UNKNOWN is passed
        // to the message as a flag.
        if(detail.Code=="UNAUTHENTICATED")workflow?.MarkAuthenticationRejected();
        var text=Messages.Account(detail.Code,detail.Outcome=="UNKNOWN",false);
        Publish("account",detail.Code,text with{ShowDialog=text.ShowDialog || showDialog});
    }
    /// <summary>The immutable service-contract error names whether this account already ended.</summary>
    private bool PublishSessionAccountFailure(string code,bool showDialog)
    {
        // The tuple is compared by value, so a null operation key still matches an earlier null.
        var key=(controller?.OperationKey,code);
        if(sessionAccountNotice==key)return false;
        sessionAccountNotice=key;
        if(code=="UNAUTHENTICATED"||code=="LOGIN_REVOKED")workflow?.MarkAuthenticationRejected();
        Publish("account",code,Messages.Account(code,false,false) with{ShowDialog=showDialog});
        return true;
    }
    /// <summary>
    /// Any outcome other than Completed throws. A cleanup error code or stage becomes
    /// CLEANUP_INCOMPLETE, and everything else becomes START_FAILED. The stage defaults to
    /// LIFECYCLE and the detail to the state name.
    /// </summary>
    private void RequireSuccess(LocalConnectionOperationResult result)
    {
        if(result.Outcome!=LocalConnectionOperationOutcome.Succeeded)
        {
            var kind=result.ErrorCode=="CleanupIncomplete"||result.FailureStage=="CLEANUP"?"CLEANUP_INCOMPLETE":"START_FAILED";
            throw new ShellOperationException(kind,result.FailureStage??"LIFECYCLE",result.ErrorCode??result.State.ToString());
        }
    }
    public Task RefreshAutomaticGamePowerAsync() => Enter(async()=>
    {
        if(closing||closed||assistantBusy)return;
        var preferences=records.Preferences;
        var revision=powerPolicyRevision;
        // Does nothing when optimization is off, no startup recovery is pending and no power
        // controller exists yet. If one exists, a disabled policy still goes through UpdateAsync
        // with no snapshots.
        if(!preferences.GamePowerOptimizationEnabled&&!startupPowerRecovery&&automaticPower==null)return;
        var actions=AssistantActions;
        if(actions==null){AutomaticPowerMessage="当前环境不支持电源调整。";RaiseChanged();return;}
        assistantBusy=true;
        try{
            automaticPower??=new AutomaticGamePower(actions);
            using(var recoveryTimeout=CancellationTokenSource.CreateLinkedTokenSource(assistantLifetime.Token))
            {
                // Recovery gets its own ten-second budget, separate from the update. Both are also
                // cut short when the assistant lifetime is cancelled.
                recoveryTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                // The work runs with ConfigureAwait(false), so the next line returns to the
                // interface thread before any field is touched.
                var recovery=await Task.Run(()=>automaticPower.RecoverAsync(recoveryTimeout.Token),recoveryTimeout.Token).ConfigureAwait(false);
                await Resume;
                startupPowerRecovery=actions.HasPreviousPowerRecovery;
                if(recovery?.Outcomes is {Count:>0}){assistantResult=recovery;assistantOutcomes.AddRange(recovery.Outcomes);}
                // While an earlier power recovery is still pending, no new policy is applied;
                // returning here still runs the finally block.
                if(closing||closed||startupPowerRecovery){AutomaticPowerMessage=automaticPower.Message;return;}
            }
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(assistantLifetime.Token);
            // Fifteen seconds covers all session reads and the update together. Cancellation is
            // checked between reads.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            var snapshots=new List<GameSessionSnapshot>();
            if(preferences.GamePowerOptimizationEnabled)
            {
                foreach(var selection in OptimizationSelections)
                {
                    // Strips launch, release and catalog refresh so that reading a session for
                    // power purposes cannot start or end a game.
                    snapshots.Add(await ReadGameSessionCoreAsync(selection.Query with{Launch=null,Release=false,RefreshCatalogInstallations=false},null));
                    await Resume;
                    if(closing||closed)return;
                    timeout.Token.ThrowIfCancellationRequested();
                }
            }
            var policy=new AssistantPowerPolicy(preferences.GamePowerOptimizationEnabled,preferences.GameWindowsPerformance,preferences.GameOemPerformance);
            // The revision is captured before the session reads. If preferences changed meanwhile,
            // this run stops and does not apply a policy built from stale settings.
            if(revision!=powerPolicyRevision)return;
            var result=await Task.Run(()=>automaticPower.UpdateAsync(policy,snapshots,timeout.Token),timeout.Token).ConfigureAwait(false);
            await Resume;
            if(closing||closed)return;
            startupPowerRecovery=actions.HasPreviousPowerRecovery;
            AutomaticPowerMessage=automaticPower.Message;
            if(result?.Outcomes is {Count:>0})
            {
                assistantResult=result;assistantOutcomes.AddRange(result.Outcomes);
                // HasRecovery is updated only when a checkup already exists; none is created here.
                if(assistantCheckup!=null)assistantCheckup=assistantCheckup with{HasRecovery=result.HasRecovery};
            }
        }
        catch(Exception exception) when(AssistantFailure(exception)){await Resume;AutomaticPowerMessage="电源状态未确认。";}
        finally{await Resume;assistantBusy=false;RaiseChanged();}
    });
}
