/*
 * Exercises the client's account flows against a scripted account API: sign-in, refused sign-ins,
 * registration, email verification, password reset, sign-out, remembered sign-in, CDK redemption,
 * nickname saves and membership state. Every test starts its own Shell and disposes it when the
 * test ends. Each test acts through Run, checks state through Read, and reaches the fake API,
 * service and clock through shell.Env. It uses Env to set up cases before acting and to inspect
 * which requests were sent.
 */
using DorroTia.Client.Core;
using DorroTia.Client.Product.Services;

namespace DorroTia.Client.Tests;

public class AccountTests
{
    [Fact]
    public async Task SignInActivatesTheAccountAndLoadsRoutesAndNickname()
    {
        await using var shell = await Shell.StartAsync();
        await shell.SignInAsync();
        var account = await shell.Read(c => c.GetAccount());
        Assert.True(account.SignedIn);
        Assert.True(account.CanStartSession);
        Assert.Equal(MembershipState.Active, account.Membership);
        // The signed-in account's routes come back with "r1" selected in manual mode.
        Assert.Equal("r1", await shell.Read(c => c.GetRoutes(TargetMode.Manual).Single(r => r.Selected).Route.RouteId));
        Assert.Equal("Pilot", await shell.Read(c => c.NicknameOf(TestAccountApi.Email)));
    }

    [Fact]
    public async Task ARefusedSignInIsDeniedAndCounted()
    {
        await using var shell = await Shell.StartAsync();
        var denials = new List<Denial>();
        await shell.Run(c => { c.Denied += denials.Add; return Task.CompletedTask; });
        await shell.Run(c => c.LoginAsync("player", TestAccountApi.Password));
        await shell.Run(c => c.LoginAsync("player", TestAccountApi.Password));
        await shell.Run(c => c.LoginAsync(TestAccountApi.Email, "wrong password"));
        Assert.False((await shell.Read(c => c.GetAccount())).SignedIn);
        // Two refusals with the name "player" and one with a wrong password count 1, 2, 3. The
        // consecutive count keeps rising across refusals with different inputs.
        Assert.Equal([1, 2, 3], denials.Select(d => d.ConsecutiveCount));
        Assert.Equal(("UNAUTHENTICATED", "登录未通过"), (denials[2].Code, denials[2].Title));
    }

    [Fact]
    public async Task RegistrationCreatesTheAccountAndAsksForASignIn()
    {
        await using var shell = await Shell.StartAsync();
        var result = await shell.Run(c => c.RegisterAsync("new@example.test", "a long password"));
        Assert.Equal(OpStatus.Done, result.Status);
        // The API's request log shows that registration reached the server. The notice then asks
        // for a separate sign-in rather than signing the new account in.
        Assert.Contains("register", shell.Env.Api.Requests);
        Assert.Equal("REGISTERED_LOGIN_REQUIRED", (await shell.Read(c => c.LastNotice("account")))!.Code);
    }

    [Fact]
    public async Task EmailVerificationTakesOnlyTheMailedToken()
    {
        await using var shell = await Shell.StartAsync();
        // The account starts unverified, so the verification flow below has something to change.
        shell.Env.Api.Account = shell.Env.Api.Account with { EmailVerified = false };
        await shell.SignInAsync();
        Assert.Equal(OpStatus.Done, (await shell.Run(c => c.SendAccountEmailAsync())).Status);
        // A token other than the mailed one is refused with EMAIL_TOKEN_INVALID. Only the mailed
        // token then verifies the account.
        Assert.Equal("EMAIL_TOKEN_INVALID", (await shell.Run(c => c.VerifyAccountEmailAsync("other"))).Code);
        Assert.Equal(OpStatus.Done, (await shell.Run(c => c.VerifyAccountEmailAsync(TestAccountApi.EmailToken))).Status);
        Assert.True((await shell.Read(c => c.GetAccount())).EmailVerified);
    }

    [Fact]
    public async Task PasswordResetLetsTheNewPasswordSignIn()
    {
        await using var shell = await Shell.StartAsync();
        await shell.Run(c => c.SendPasswordResetEmailAsync(TestAccountApi.Email));
        Assert.Contains("password-email", shell.Env.Api.Requests);
        Assert.Equal(OpStatus.Done, (await shell.Run(c => c.ResetPasswordAsync(TestAccountApi.Email, TestAccountApi.EmailToken, "another password"))).Status);
        Assert.Equal(OpStatus.Done, (await shell.Run(c => c.LoginAsync(TestAccountApi.Email, "another password"))).Status);
    }

    [Fact]
    public async Task SignOutRevokesTheLoginAndTurnsAutomaticSignInOff()
    {
        await using var shell = await Shell.StartAsync();
        await shell.Run(c => c.LoginAsync(TestAccountApi.Email, TestAccountApi.Password, remember: true, autoLogin: true));
        Assert.Equal(OpStatus.Done, (await shell.Run(c => c.LogoutAsync())).Status);
        Assert.True(shell.Env.Api.LoggedOut);
        Assert.False((await shell.Read(c => c.GetAccount())).SignedIn);
        var remembered = await shell.Read(c => c.Remembered);
        // After sign-out, the remembered entry keeps its password but has automatic sign-in
        // switched off.
        Assert.True(remembered!.HasPassword);
        Assert.False(remembered.AutoLogin);
    }

    [Fact]
    public async Task ASignInWhoseLocalStopFailsIsNotActivated()
    {
        await using var shell = await Shell.StartAsync();
        await shell.SignInAsync();
        // A running session is left behind by the sign-out. The service is then made unreachable,
        // so the local stop can't complete.
        await shell.Run(c => c.StartAsync(new SessionTarget(TargetMode.Signed, TestData.Scope, "game-a", [])));
        Assert.Equal(OpStatus.Done, (await shell.Run(c => c.LogoutAsync())).Status);
        shell.Env.Service.Reachable = false;
        // While that cleanup is pending, sign-in is refused with CLEANUP_REQUIRED and the account
        // stays signed out.
        Assert.Equal("CLEANUP_REQUIRED", (await shell.Run(c => c.LoginAsync(TestAccountApi.Email, TestAccountApi.Password))).Code);
        Assert.False((await shell.Read(c => c.GetAccount())).SignedIn);
    }

    [Fact]
    public async Task RememberedSignInRunsAtStartupOnce()
    {
        var saved = new MemorySignInStore(new SavedSignIn(TestAccountApi.Email, TestAccountApi.Password, AutoLogin: true));
        await using var shell = await Shell.StartAsync(env => env.SignIns = saved);
        Assert.Equal(OpStatus.Done, (await shell.Run(c => c.AutoSignInAsync())).Status);
        Assert.True((await shell.Read(c => c.GetAccount())).SignedIn);
        Assert.Equal("AUTO_SIGNED_IN", (await shell.Read(c => c.LastNotice("account")))!.Code);
        // A second automatic sign-in in the same run is Ignored. An explicit remembered sign-in
        // still succeeds afterward.
        Assert.Equal(OpResult.Ignored, await shell.Run(c => c.AutoSignInAsync()));
        Assert.Equal(OpStatus.Done, (await shell.Run(c => c.LoginRememberedAsync(remember: true, autoLogin: false))).Status);
    }

    [Fact]
    public async Task ACdkRedeemsOnlyWhenTheServerAppliesIt()
    {
        await using var shell = await Shell.StartAsync();
        await shell.SignInAsync();
        var before = (await shell.Read(c => c.GetAccount())).PaidUntil;
        // A 43-character code that the server doesn't apply fails and leaves PaidUntil unchanged.
        // Only the accepted CDK adds its 30 days.
        Assert.Equal(OpStatus.Failed, (await shell.Run(c => c.RedeemAsync(new string('B', 43)))).Status);
        Assert.Equal(before, (await shell.Read(c => c.GetAccount())).PaidUntil);
        Assert.Equal(OpStatus.Done, (await shell.Run(c => c.RedeemAsync(TestAccountApi.Cdk))).Status);
        Assert.Equal(before.AddDays(30), (await shell.Read(c => c.GetAccount())).PaidUntil);
    }

    [Fact]
    public async Task ANicknameSavesAgainstTheRevisionLastRead()
    {
        await using var shell = await Shell.StartAsync();
        await shell.SignInAsync();
        // Surrounding spaces are trimmed, so "  Navigator " is saved as "Navigator".
        Assert.Equal(OpStatus.Done, (await shell.Run(c => c.SetNicknameAsync("  Navigator "))).Status);
        Assert.Equal("Navigator", await shell.Read(c => c.NicknameOf(TestAccountApi.Email)));
        // Changed elsewhere meanwhile: the save names a stale revision and is refused.
        shell.Env.Api.Nickname = shell.Env.Api.Nickname with { Revision = 9 };
        await shell.Run(c => c.SetNicknameAsync("Other"));
        Assert.Equal("NICKNAME_CONFLICT", (await shell.Read(c => c.LastNotice("account")))!.Code);
    }

    /// <summary>
    /// Grace always ends 72 hours after PaidUntil. At 240 hours left the account is Active, and at
    /// 71 hours it is ExpiringSoon. At -1 hours it is past paid with grace left until +71, so
    /// Grace. At -120 hours grace ended at -48, so Expired.
    /// </summary>
    [Theory]
    [InlineData(24 * 10, MembershipState.Active)]
    [InlineData(71, MembershipState.ExpiringSoon)]
    [InlineData(-1, MembershipState.Grace)]
    [InlineData(-24 * 5, MembershipState.Expired)]
    public async Task MembershipFollowsPaidAndGraceDates(int hoursLeft, MembershipState expected)
    {
        await using var shell = await Shell.StartAsync();
        // Both dates are set relative to the environment's clock before sign-in, so the membership
        // read at sign-in uses them.
        shell.Env.Api.Account = shell.Env.Api.Account with
        {
            PaidUntil = shell.Env.Now.AddHours(hoursLeft), GraceUntil = shell.Env.Now.AddHours(hoursLeft + 72),
        };
        await shell.SignInAsync();
        Assert.Equal(expected, (await shell.Read(c => c.GetAccount())).Membership);
    }
}
