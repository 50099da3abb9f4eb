/*
 * Installs catalog apps by running the updater program as a child process against the test server.
 * It then checks the result through AppResolver, Paths and InstallIntegrity. When no updater is
 * installed yet, RunUpdaterAsync first self-installs it from the solution's build output, then
 * runs the installed exe. RunAsync writes the child's output to the test log and returns its exit
 * code. The tests check the version folder layout, the manifest-based integrity check, and how the
 * current-version pointer falls back to its .bak copy.
 */
using System.Diagnostics;
using LanneRel.Shared;
using Xunit;

namespace SolriRen.Tests;

/// <summary>
/// The install layout the hub launches from, produced by the updater stand-in (a separate program)
/// from the stand-in server's packages, and read back through the shared code.
/// </summary>
public class LaunchPathTests
{
    internal static async Task<int> RunUpdaterAsync(params string[] args)
    {
        string? exe = AppResolver.ResolveInstalledExe(KnownApps.Updater);
        if (exe == null)
        {
            // Installs the built stand-in the way a developer does, then runs it from Apps/updater.
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "SolriRen.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'))!;
            // The output folder's parent is the build configuration: for bin/Debug/net10.0 this
            // yields "Debug". That picks the updater build made in the same configuration.
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
            string dll = Path.Combine(root, "stubs", "Updater", "bin", configuration, "net10.0", "qualaza.Updater.dll");
            Assert.Equal(0, await RunAsync("dotnet", [dll, "--self-install"]));
            exe = AppResolver.ResolveInstalledExe(KnownApps.Updater);
            Assert.NotNull(exe);
        }
        return await RunAsync(exe, args);
    }

    private static async Task<int> RunAsync(string file, string[] args)
    {
        var psi = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        using Process process = Process.Start(psi)!;
        // Both streams are read before waiting, so a child that fills an output pipe cannot block
        // on it while the test waits for exit.
        Task<string> output = process.StandardOutput.ReadToEndAsync(), errors = process.StandardError.ReadToEndAsync();
        // WaitAsync throws after one minute rather than letting a hung updater stall the test run.
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(1));
        Console.WriteLine(await output + await errors);
        return process.ExitCode;
    }

    /// <summary>
    /// Every install here must pass the signature check.
    /// </summary>
    private static Task<int> UpdateAsync(string appId) =>
        RunUpdaterAsync("--app-id", appId, "--server-url", TestEnv.ServerUrl, "--channel", "stable", "--require-signature");

    [Fact]
    public async Task InstalledApp_ResolvesAndVerifies_ChangedFileIsMismatch()
    {
        // Installs stay under the test home, not the real user folders.
        Assert.StartsWith(TestEnv.Home, Paths.Apps);
        Assert.True(KnownApps.TryGet("PAINT", out AppDescriptor? paint));
        Assert.Null(AppResolver.ResolveInstalledExe(paint));

        Assert.Equal(0, await UpdateAsync("paint"));
        string? exe = AppResolver.ResolveInstalledExe(paint);
        // The layout is Apps/paint/versions/<version>/<exe>.
        Assert.Equal(Path.Combine(Paths.AppDir("paint"), "versions", "1.0.0", "qualaza.Paint.exe"), exe);
        Assert.Equal("1.0.0", AppResolver.InstalledVersion(paint));
        // The updater's download working folder is removed after a successful install.
        Assert.False(Directory.Exists(Path.Combine(Paths.AppDir("paint"), "_download")));
        Assert.Equal(InstallIntegrity.VerifyResult.Ok, InstallIntegrity.Verify(Path.GetDirectoryName(exe)!, out _));

        File.AppendAllText(exe!, "# changed\n");
        // Changed bytes give Mismatch, and the detail names the file.
        Assert.Equal(InstallIntegrity.VerifyResult.Mismatch, InstallIntegrity.Verify(Path.GetDirectoryName(exe)!, out string detail));
        Assert.Contains("qualaza.Paint.exe", detail);
        File.Delete(exe!);
        // A missing exe makes the app unresolvable and shows as "missing:" in the integrity
        // detail.
        Assert.Null(AppResolver.ResolveInstalledExe(paint));
        Assert.Equal(InstallIntegrity.VerifyResult.Mismatch, InstallIntegrity.Verify(Path.GetDirectoryName(exe)!, out detail));
        Assert.Contains("missing: qualaza.Paint.exe", detail);
        File.Delete(Path.Combine(Path.GetDirectoryName(exe)!, "app.manifest.json"));
        // Without app.manifest.json there is nothing to verify against.
        Assert.Equal(InstallIntegrity.VerifyResult.NoManifest, InstallIntegrity.Verify(Path.GetDirectoryName(exe)!, out _));
    }

    [Fact]
    public async Task NewerVersion_Installs_DamagedPointerFallsBackToBak()
    {
        Assert.True(KnownApps.TryGet("notes", out AppDescriptor? notes));
        // Installs 1.0.0 first, so the later update replaces it and leaves 1.0.0 as the previous
        // pointer.
        Assert.Equal(0, await UpdateAsync("notes"));
        await TestEnv.StubAsync("/api/stub/update/notes", new
        {
            version = "1.1.0",
            exe = "qualaza.Notes.exe",
            files = new Dictionary<string, string> { ["qualaza.Notes.exe"] = "#!/bin/sh\necho notes 1.1.0\n" }
        });
        Assert.Equal(0, await UpdateAsync("notes"));
        Assert.Equal("1.1.0", AppResolver.InstalledVersion(notes));

        string current = Paths.AppCurrentJson("notes");
        File.WriteAllText(current, "{\"version\":");
        // With the pointer truncated, InstalledVersion reads the .bak copy, which still names
        // 1.0.0.
        Assert.Equal("1.0.0", AppResolver.InstalledVersion(notes));
    }
}
