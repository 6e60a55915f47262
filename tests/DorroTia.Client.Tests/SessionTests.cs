using DorroTia.Client.Core;

namespace DorroTia.Client.Tests;

public class SessionTests
{
    static SessionTarget Game => new(TargetMode.Signed, TestData.Scope, "game-a", []);

    [Fact]
    public async Task StartBindsTheGameAndOpensTheSessionThenStopEndsIt()
    {
        await using var shell = await Shell.StartAsync();
        await shell.SignInAsync();
        Assert.Equal(OpStatus.Done, (await shell.Run(c => c.StartAsync(Game))).Status);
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
        Assert.Equal("127.0.0.1", shell.Env.Observer.Watched[^1]);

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
        await shell.Run(c => { c.CancelStart(); return Task.CompletedTask; });
        await shell.Run(c => c.TickAsync());
        Assert.Equal(1, shell.Env.Service.Stops);
        Assert.Equal(SessionPhase.Idle, (await shell.Read(c => c.GetSession())).Phase);
    }

    [Fact]
    public async Task AFailedStartIsPublishedOnceAndLeavesNoTarget()
    {
        await using var shell = await Shell.StartAsync();
        await shell.SignInAsync();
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
        Assert.Equal(["foo.exe"], shell.Env.Service.Started!.SelectedApplications);
        Assert.Null(shell.Env.Service.Started.PolicyBindingRef);
    }

    [Fact]
    public async Task MyApplicationsJoinAnActiveGameSessionWithoutANewOne()
    {
        await using var shell = await Shell.StartAsync();
        await shell.SignInAsync();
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
        Assert.Equal("r2/p-r2/1", await shell.Read(c => c.SelectedRouteId));
        await shell.Run(c => c.StartAsync(Game));
        Assert.Equal(("r2", false, "p-r2", 1UL), (shell.Env.Service.Started!.RouteId, shell.Env.Service.Started.AutomaticRoute,
            shell.Env.Service.Started.ExpectedPathId, shell.Env.Service.Started.ExpectedPathVersion));
    }
}
