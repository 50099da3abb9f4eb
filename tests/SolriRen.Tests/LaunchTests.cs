/*
 * Tests that drive AppLaunchService.LaunchAsync from an uninstalled app through install, integrity
 * checking, repair of a changed file and rollback after a failed start. Each test installs the
 * updater if needed, uninstalls the app, announces a version to the server, registers an account
 * and then launches. The child apps are shell scripts that append their pid and arguments to a
 * record file, so the tests learn when and how a child started by reading that file. The
 * "hub-settings" collection keeps xUnit from running these tests in parallel with others in that
 * collection, which share HubSettings.Current.
 */
using System.Diagnostics;
using LanneRel.Shared;
using SolriRen.App.Services;
using Xunit;

namespace SolriRen.Tests;

/// <summary>
/// AppLaunchService.LaunchAsync end to end: the updater stand-in installs from the stand-in
/// server, the install is checked, a launch token is issued and the child app (a shell script) starts.
/// Only paths that don't reach Inform (a WPF dialog) are driven.
/// </summary>
[Collection("hub-settings")]
public class LaunchTests
{
    /// <summary>Installs the updater stand-in under Apps/updater when missing.</summary>
    private static async Task EnsureUpdaterAsync() => Assert.Equal(0, await LaunchPathTests.RunUpdaterAsync("--self-install"));

    /// <summary>
    /// Announces a version whose only file is exe with the given script as content; the next
    /// LaunchAsync for appId installs that version.
    /// </summary>
    private static Task AnnounceAsync(string appId, string version, string exe, string content) =>
        TestEnv.StubAsync($"/api/stub/update/{appId}", new { version, exe, files = new Dictionary<string, string> { [exe] = content } });

    /// <summary>A child app that appends "pid args" to <paramref name="record"/>, then runs <paramref name="then"/>.</summary>
    private static string Recorder(string record, string then = "") => $"#!/bin/sh\necho \"$$ $*\" >> '{record}'\n{then}";

    /// <summary>
    /// Polls up to 100 times at 100 ms, about ten seconds, until the file exists and has at least
    /// count lines. The final assert requires exactly count lines, so an extra unexpected start
    /// also fails the test.
    /// </summary>
    private static async Task<string[]> WaitForLinesAsync(string file, int count)
    {
        for (int i = 0; i < 100 && (!File.Exists(file) || File.ReadAllLines(file).Length < count); i++)
            await Task.Delay(100);
        string[] lines = File.ReadAllLines(file);
        Assert.Equal(count, lines.Length);
        return lines;
    }

    [Fact]
    public async Task NotInstalled_IsInstalledVerifiedStartedWithAToken_AndStopped()
    {
        await EnsureUpdaterAsync();
        // Uninstalling first makes the launch start from a missing install, whatever earlier tests
        // left behind.
        Assert.True(await AppLaunchService.UninstallAsync("paint"));
        string record = Path.Combine(TestEnv.Home, "paint-started.txt");
        // exec replaces the shell with sleep under the same pid, so the recorded pid stays alive
        // for IsRunning and StopAsync to act on.
        await AnnounceAsync("paint", "1.2.0", "qualaza.Paint.exe", Recorder(record, "exec sleep 60\n"));
        var (account, _) = await TestEnv.RegisteredAsync();

        Assert.True(await AppLaunchService.LaunchAsync(account, "paint"));
        Assert.True(KnownApps.TryGet("paint", out AppDescriptor? paint));
        string? exe = AppResolver.ResolveInstalledExe(paint);
        // The installed layout is the app directory, then versions, then the version number, then
        // the executable.
        Assert.Equal(Path.Combine(Paths.AppDir("paint"), "versions", "1.2.0", "qualaza.Paint.exe"), exe);
        Assert.Equal(InstallIntegrity.VerifyResult.Ok, InstallIntegrity.Verify(Path.GetDirectoryName(exe)!, out _));
        Assert.Equal("paint", HubSettings.Current.RecentAppIds![0]);
        Assert.True(AppLaunchService.IsRunning("paint"));

        // "<pid> --app-id paint --parent-pid <hub> --launch-token <token> --server-url <url>"
        string[] started = (await WaitForLinesAsync(record, 1))[0].Split(' ');
        // started[0] is the child's pid. The range 1..6 covers indices 1 to 5, and started[6] is
        // the token itself.
        Assert.Equal(["--app-id", "paint", "--parent-pid", Environment.ProcessId.ToString(), "--launch-token"], started[1..6]);
        Assert.Equal(["--server-url", TestEnv.ServerUrl], started[7..]);
        // Redeeming the token at the server shows that it was issued for this app and this
        // account's email.
        var redeemed = await TestEnv.StubAsync("/api/launch/redeem", new { token = started[6] });
        Assert.Equal(("paint", account.Email), (redeemed.GetProperty("appId").GetString(), redeemed.GetProperty("email").GetString()));

        using Process child = Process.GetProcessById(int.Parse(started[0]));
        await AppLaunchService.StopAsync("paint");
        Assert.True(child.WaitForExit(10_000));
        Assert.False(AppLaunchService.IsRunning("paint"));
    }

    [Fact]
    public async Task DamagedInstall_IsMovedAsideCountedAndReinstalled()
    {
        await EnsureUpdaterAsync();
        Assert.True(await AppLaunchService.UninstallAsync("notes"));
        string record = Path.Combine(TestEnv.Home, "notes-started.txt");
        string script = Recorder(record);
        await AnnounceAsync("notes", "1.2.0", "qualaza.Notes.exe", script);
        var (account, _) = await TestEnv.RegisteredAsync();
        Assert.True(await AppLaunchService.LaunchAsync(account, "notes"));
        Assert.True(KnownApps.TryGet("notes", out AppDescriptor? notes));
        string exe = AppResolver.ResolveInstalledExe(notes)!;
        await WaitForLinesAsync(record, 1);

        // Appending a line changes the executable's content, so the next launch must find the
        // install damaged.
        File.AppendAllText(exe, "# changed\n");
        Assert.True(await AppLaunchService.LaunchAsync(account, "notes"));
        // One repair entry is recorded for "notes".
        Assert.Single(HubSettings.Current.IntegrityRepairs!["notes"]);
        Assert.Equal(exe, AppResolver.ResolveInstalledExe(notes));
        // The reinstalled file again matches the announced script exactly.
        Assert.Equal(script, File.ReadAllText(exe));
        Assert.Equal(InstallIntegrity.VerifyResult.Ok, InstallIntegrity.Verify(Path.GetDirectoryName(exe)!, out _));
        // Only "1.2.0" is left under versions, so the damaged copy is not kept there.
        Assert.Equal(["1.2.0"], Directory.GetDirectories(Path.Combine(Paths.AppDir("notes"), "versions")).Select(Path.GetFileName));
        // A second recorded line shows that the repaired app was started.
        await WaitForLinesAsync(record, 2);
    }

    [Fact]
    public async Task StartFailsAfterAnUpdate_RollsBackAndStartsThePreviousVersion()
    {
        await EnsureUpdaterAsync();
        Assert.True(await AppLaunchService.UninstallAsync("paint"));
        string record = Path.Combine(TestEnv.Home, "paint-rollback.txt");
        await AnnounceAsync("paint", "1.3.0", "qualaza.Paint.exe", Recorder(record));
        var (account, _) = await TestEnv.RegisteredAsync();
        Assert.True(await AppLaunchService.LaunchAsync(account, "paint"));
        // Waiting for the first line ensures that 1.3.0 installed and started before the update is
        // announced.
        await WaitForLinesAsync(record, 1);

        // The updater makes it executable, but with no "#!" line and no binary header the OS refuses to run it.
        await AnnounceAsync("paint", "1.4.0", "qualaza.Paint.exe", "not a program\n");
        // LaunchAsync still reports success because the previous version starts in place of 1.4.0.
        Assert.True(await AppLaunchService.LaunchAsync(account, "paint"));
        Assert.True(KnownApps.TryGet("paint", out AppDescriptor? paint));
        // The failed 1.4.0 files stay on disk, while the resolver points back at 1.3.0.
        Assert.True(File.Exists(Path.Combine(Paths.AppDir("paint"), "versions", "1.4.0", "qualaza.Paint.exe")));
        Assert.Equal("1.3.0", AppResolver.InstalledVersion(paint));
        Assert.Equal(Path.Combine(Paths.AppDir("paint"), "versions", "1.3.0", "qualaza.Paint.exe"), AppResolver.ResolveInstalledExe(paint));
        // The second start comes from the 1.3.0 script and again carries a launch token.
        Assert.Contains("--launch-token", (await WaitForLinesAsync(record, 2))[1]);
    }
}
