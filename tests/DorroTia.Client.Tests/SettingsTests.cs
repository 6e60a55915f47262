/*
 * Checks that the shell controller saves preferences and the start-with-Windows choice through the
 * environment's doubles. It also checks that the controller will not save over records whose load
 * failed, and that tray state and notice counts follow a started session. Each test starts a
 * Shell, drives the controller on its UI thread through Run, then checks either the doubles
 * directly or controller state through Read.
 */
using DorroTia.Client.Core;

namespace DorroTia.Client.Tests;

public class SettingsTests
{
    [Fact]
    public async Task PreferencesAndStartWithWindowsAreSaved()
    {
        await using var shell = await Shell.StartAsync();
        await shell.Run(c =>
        {
            c.UpdatePreferences(p => p with { ReduceMotion = true });
            c.SetClientStartup(true);
            return Task.CompletedTask;
        });
        // The cast holds because no arrange step replaced Records, so it is still the default
        // MemoryRecords, whose Saved is the last LocalRecords passed to Save.
        Assert.True(((MemoryRecords)shell.Env.Records).Saved.Preferences.ReduceMotion);
        Assert.True(shell.Env.StartWithWindows);
        await shell.Run(c => { c.ReadClientStartup(); return Task.CompletedTask; });
        Assert.True(await shell.Read(c => c.StartClientWithWindows));
    }

    [Fact]
    public async Task RecordsThatCouldNotBeReadAreNeverOverwritten()
    {
        await using var shell = await Shell.StartAsync(env => env.Records = new UnreadableRecords());
        await shell.Run(c => { c.UpdatePreferences(p => p with { ReduceMotion = true }); return Task.CompletedTask; });
        // UnreadableRecords throws on every Load, so a save count of zero shows the preference
        // update did not write over the records it could not read; the library notice carries the
        // reason code.
        Assert.Equal(0, ((UnreadableRecords)shell.Env.Records).Saves);
        Assert.Equal("RECORDS_NOT_SAVED", (await shell.Read(c => c.LastNotice("library")))!.Code);
    }

    sealed class UnreadableRecords : ILocalRecordStore
    {
        public int Saves;
        public LocalRecords Load() => throw new InvalidDataException("damaged");
        public void Save(LocalRecords records) => Saves++;
    }

    [Fact]
    public async Task NoticesCountUnreadAndTheTrayFollowsTheSession()
    {
        await using var shell = await Shell.StartAsync();
        Assert.Equal(("未加速", NoticeTone.Info), await shell.Read(c => (c.GetTrayState().Acceleration, c.GetTrayState().AccelerationTone)));
        await shell.SignInAsync();
        await shell.Run(c => c.StartAsync(new SessionTarget(TargetMode.Signed, TestData.Scope, "game-a", [])));
        Assert.Equal(("加速中", NoticeTone.Success), await shell.Read(c => (c.GetTrayState().Acceleration, c.GetTrayState().AccelerationTone)));
        Assert.True(await shell.Read(c => c.UnreadNotices) > 0);
        await shell.Run(c => { c.MarkNoticesRead(); c.DismissNotice("session"); return Task.CompletedTask; });
        Assert.Equal(0, await shell.Read(c => c.UnreadNotices));
        Assert.Null(await shell.Read(c => c.LastNotice("session")));
    }
}
