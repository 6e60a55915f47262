/*
 * Tests the shell controller's session flow against the fake service in the test environment. This
 * covers signed game starts and manual application starts, following the service's phase on each
 * tick, cancelling a start at each stage, choosing routes by latency, by refresh or by hand, and
 * the notices published. The fake service records what it was asked (Started, Bound, Stops, Calls)
 * and takes the phase a start reports from StartPhase. Each test sets those before acting and
 * reads them afterwards.
 */
using System.Net;
using DorroTia.Client.Contracts;
using DorroTia.Client.Core;

namespace DorroTia.Client.Tests;

public class SessionTests
{
    /// <summary>
    /// A new signed target for TestData.Scope, with recognition id game-a and an empty list, built
    /// on each use.
    /// </summary>
    static SessionTarget Game => new(TargetMode.Signed, TestData.Scope, "game-a", []);

    [Fact]
    public async Task StartBindsTheGameAndOpensTheSessionThenStopEndsIt()
    {
        await using var shell = await Shell.StartAsync();
        await shell.SignInAsync();
        Assert.Equal(OpStatus.Done, (await shell.Run(c => c.StartAsync(Game))).Status);
        // The start request carries route r1 chosen automatically, the game's scope and policy
        // binding, and managed access at protection version 4. The game's scope is bound in the
        // service as well.
        var started = shell.Env.Service.Started!;
        Assert.Equal("r1", started.RouteId);
        Assert.True(started.AutomaticRoute);
        Assert.Equal(TestData.Scope, started.SelectedScopeId);
        Assert.Equal("policy-" + TestData.Scope, started.PolicyBindingRef);
        Assert.Equal(("managed", 4), (started.AccessMode, started.AccessProtectionVersion));
        Assert.Equal(TestData.Scope, shell.Env.Service.Bound!.ScopeId);
        var session = await shell.Read(c => c.GetSession());
        Assert.Equal(SessionPhase.Active, session.Phase);
        Assert.Equal("127.0.0.1:443", session.EntryEndpoint);
        // The session's entry address is the last address handed to the observer to watch.
        Assert.Equal("127.0.0.1", shell.Env.Observer.Watched[^1]);
        Assert.Contains(await shell.Read(c => c.Notices), n => n is { Code: "START_ACCEPTED", Title: "正在开始加速" });

        Assert.Equal(OpStatus.Done, (await shell.Run(c => c.StopAsync())).Status);
        Assert.Equal(1, shell.Env.Service.Stops);
        Assert.Equal(SessionPhase.Idle, (await shell.Read(c => c.GetSession())).Phase);
        Assert.Equal("STOPPED", (await shell.Read(c => c.LastNotice("session")))!.Code);
    }

    [Fact]
    public async Task ATickFollowsTheServiceIntoActiveAndPublishesIt()
    {
        await using var shell = await Shell.StartAsync();
        await shell.SignInAsync();
        // With StartPhase StartingTunnel, the start leaves the session in that phase. Once the
        // service reports Connected, a tick moves it to Active and publishes ACTIVE.
        shell.Env.Service.StartPhase = "StartingTunnel";
        await shell.Run(c => c.StartAsync(Game));
        Assert.Equal(SessionPhase.StartingTunnel, (await shell.Read(c => c.GetSession())).Phase);
        shell.Env.Service.Phase = "Connected";
        await shell.Run(c => c.TickAsync());
        Assert.Equal(SessionPhase.Active, (await shell.Read(c => c.GetSession())).Phase);
        Assert.Equal("ACTIVE", (await shell.Read(c => c.LastNotice("session")))!.Code);
    }

    [Fact]
    public async Task CancellingAPendingStartStopsTheSession()
    {
        await using var shell = await Shell.StartAsync();
        await shell.SignInAsync();
        shell.Env.Service.StartPhase = "AwaitingSession";
        await shell.Run(c => c.StartAsync(Game));
        Assert.True(await shell.Read(c => c.StartCancellable));
        // After the cancel and one tick, the service has been stopped once and the session is
        // Idle.
        await shell.Run(c => { c.CancelStart(); return Task.CompletedTask; });
        await shell.Run(c => c.TickAsync());
        Assert.Equal(1, shell.Env.Service.Stops);
        Assert.Equal(SessionPhase.Idle, (await shell.Read(c => c.GetSession())).Phase);
    }

    [Fact]
    public async Task EveryStartCanBeCancelledWhileItOpensOrPrepares()
    {
        await using var shell = await Shell.StartAsync();
        await shell.SignInAsync();
        // While the session opens, the cancel stops it in the service.
        var reply = new TaskCompletionSource();
        // Holding the StartUserSession reply keeps StartAsync waiting, so the cancel lands while
        // the session shows AwaitingSession. Releasing the reply lets the start finish, after
        // which one stop has been sent.
        shell.Env.Service.Holds[LocalIpcOperation.StartUserSession] = reply.Task;
        var opening = shell.Run(c => c.StartAsync(Game));
        await shell.UntilAsync(c => c.GetSession().Phase == SessionPhase.AwaitingSession && c.StartCancellable);
        await shell.Run(c => { c.CancelStart(); return Task.CompletedTask; });
        reply.SetResult();
        await opening;
        Assert.Equal(1, shell.Env.Service.Stops);
        // The next start reads Preparing while its game is bound, and its cancel ends it before the service is asked.
        var bind = new TaskCompletionSource();
        shell.Env.Service.Holds[LocalIpcOperation.BindProcessGame] = bind.Task;
        // Started is cleared so the null check below shows the second start never sent its start
        // request to the service.
        shell.Env.Service.Started = null;
        var preparing = shell.Run(c => c.StartAsync(Game));
        await shell.UntilAsync(c => c.GetSession().Phase == SessionPhase.Preparing && c.StartCancellable);
        await shell.Run(c => { c.CancelStart(); return Task.CompletedTask; });
        bind.SetResult();
        Assert.Equal("START_CANCELLED", (await preparing).Code);
        Assert.Null(shell.Env.Service.Started);
        Assert.Equal(SessionPhase.Idle, (await shell.Read(c => c.GetSession())).Phase);
    }

    [Fact]
    public async Task AnAutomaticStartTakesTheRouteWhoseEntryAnswersFastest()
    {
        await using var shell = await Shell.StartAsync(env =>
        {
            env.Candidates = TestData.Candidates() with
            {
                DefaultRouteStrategy = "nearest_single_hop", EntryAddresses = ["127.0.0.1", "127.0.0.2"],
                Routes = [TestData.Route("r1", 0, 0, "127.0.0.1"), TestData.Route("r2", 0, 0, "127.0.0.2")],
            };
            env.EntryLatency = entry => entry.Equals(IPAddress.Parse("127.0.0.2")) ? 20 : 90;
        });
        await shell.SignInAsync();
        await shell.Run(c => c.StartAsync(Game));
        Assert.Equal("r2", shell.Env.Service.Started!.RouteId);
    }

    [Fact]
    public async Task AManualStartWithoutARouteRefreshesTheRoutesOnce()
    {
        await using var shell = await Shell.StartAsync();
        var routes = shell.Env.Routes.ToArray();
        // Routes are emptied before sign-in and restored afterwards, so the manual start finds no
        // route from sign-in and must refresh to reach r1.
        shell.Env.Routes.Clear();
        await shell.SignInAsync();
        await shell.Run(c => { c.AddManualApplication("foo.exe"); return Task.CompletedTask; });
        // The route was added on the server after sign-in.
        shell.Env.Routes.AddRange(routes);
        Assert.Equal(OpStatus.Done, (await shell.Run(c => c.StartAsync(new SessionTarget(TargetMode.Manual, null!, null!, [])))).Status);
        Assert.Equal("r1", shell.Env.Service.Started!.RouteId);
    }

    [Fact]
    public async Task AFailedStartIsPublishedOnceAndLeavesNoTarget()
    {
        await using var shell = await Shell.StartAsync();
        await shell.SignInAsync();
        // The fake service fails the start with ENTRY_UNREACHABLE. After the start and a tick,
        // START_FAILED has been published exactly once, and the session keeps no target.
        shell.Env.Service.StartPhase = "Failed";
        shell.Env.Service.ErrorCode = "ENTRY_UNREACHABLE";
        await shell.Run(c => c.StartAsync(Game));
        await shell.Run(c => c.TickAsync());
        var failures = await shell.Read(c => c.Notices.Count(n => n.Code == "START_FAILED"));
        Assert.Equal(1, failures);
        Assert.Null((await shell.Read(c => c.GetSession())).Target);
    }

    [Fact]
    public async Task AManualStartSendsTheCompatibilityList()
    {
        await using var shell = await Shell.StartAsync();
        await shell.SignInAsync();
        await shell.Run(c => { c.AddManualApplication(@"C:\Games\Foo\Foo.EXE"); return Task.CompletedTask; });
        var result = await shell.Run(c => c.StartAsync(new SessionTarget(TargetMode.Manual, null!, null!, [])));
        Assert.Equal(OpStatus.Done, result.Status);
        // The application added as a full path with an upper-case name is sent as foo.exe, and a
        // manual start carries no policy binding.
        Assert.Equal(["foo.exe"], shell.Env.Service.Started!.SelectedApplications);
        Assert.Null(shell.Env.Service.Started.PolicyBindingRef);
    }

    [Fact]
    public async Task MyApplicationsJoinAnActiveGameSessionWithoutANewOne()
    {
        await using var shell = await Shell.StartAsync();
        await shell.SignInAsync();
        // Adding app-b to the library means toggling applications adds scope-b to the binding next
        // to the game's scope. StartUserSession is still called only once, so no second session
        // opens.
        await shell.Run(c => { c.AddToLibrary(c.BrowseCatalog.Single(i => i.GameId == "app-b")); return Task.CompletedTask; });
        await shell.Run(c => c.StartAsync(Game));
        Assert.Equal(OpStatus.Done, (await shell.Run(c => c.ToggleApplicationsAsync())).Status);
        Assert.Equal(["scope-a", "scope-b"], shell.Env.Service.Bound!.Selections!.Select(s => s.ScopeId));
        Assert.True(await shell.Read(c => c.AppIsAccelerating("scope-b")));
        Assert.Equal(1, shell.Env.Service.Calls.Count(call => call == Contracts.LocalIpcOperation.StartUserSession));
        // Turning them off keeps the game's session.
        await shell.Run(c => c.ToggleApplicationsAsync());
        Assert.False(await shell.Read(c => c.ApplicationsAccelerating));
        Assert.Equal(SessionPhase.Active, (await shell.Read(c => c.GetSession())).Phase);
    }

    [Fact]
    public async Task RouteCandidatesLoadForTheGameAndAChoiceIsKept()
    {
        await using var shell = await Shell.StartAsync();
        await shell.SignInAsync();
        await shell.Run(c => { c.SelectGameMode(TestData.Scope, "ROUTE"); return Task.CompletedTask; });
        Assert.Equal("ROUTE", await shell.Read(c => c.GetGameMode(TestData.Scope)));
        Assert.Equal(OpStatus.Done, (await shell.Run(c => c.RefreshRouteCandidatesAsync(TestData.Scope))).Status);
        var choices = await shell.Read(c => c.GetRoutes(TargetMode.Signed, TestData.Scope));
        Assert.Equal(["r1", "r2"], choices.Select(r => r.Route.RouteId));
        await shell.Run(c => { c.SelectRouteCandidate(choices[1].Candidate!); return Task.CompletedTask; });
        // The chosen candidate is named as route/path/version. The start then sends r2 as a
        // non-automatic route with path p-r2 and version 1.
        Assert.Equal("r2/p-r2/1", await shell.Read(c => c.SelectedRouteId));
        await shell.Run(c => c.StartAsync(Game));
        Assert.Equal(("r2", false, "p-r2", 1UL), (shell.Env.Service.Started!.RouteId, shell.Env.Service.Started.AutomaticRoute,
            shell.Env.Service.Started.ExpectedPathId, shell.Env.Service.Started.ExpectedPathVersion));
    }
}
