/*
 * Checks that AppLaunchService.UninstallAsync removes a catalog app's install folder and its data
 * folder. The test builds the install by hand: a version folder holding the exe, the
 * current-version JSON pointing at it, and a presets file under the data folder. It then expects
 * AppResolver to report no installed version and RunningChanged to fire once.
 */
using LanneRel.Shared;
using SolriRen.App.Services;
using Xunit;

namespace SolriRen.Tests;

/// <summary>
/// Runs after the parallel tests: LaunchPathTests installs the same catalog apps into the same
/// folders.
/// </summary>
[CollectionDefinition("app folders", DisableParallelization = true)]
public class AppFoldersCollection { }

[Collection("app folders")]
public class AppServicesTests
{
    [Fact]
    public async Task UninstallAsync_RemovesInstalledAppAndItsData()
    {
        Assert.True(KnownApps.TryGet("paint", out AppDescriptor? paint));
        string versionDir = Path.Combine(Paths.AppDir(paint.AppFolderName), "versions", "1.0.0");
        Directory.CreateDirectory(versionDir);
        File.WriteAllText(Path.Combine(versionDir, paint.ExeFileName), "exe");
        // The pointer file that AppResolver.InstalledVersion reads; the check below confirms the
        // install is seen as 1.0.0 before uninstalling.
        File.WriteAllText(Paths.AppCurrentJson(paint.AppFolderName),
            $$"""{"version":"1.0.0","exe":"{{paint.ExeFileName}}"}""");
        string dataDir = Path.Combine(Paths.Data, paint.AppFolderName);
        Directory.CreateDirectory(Path.Combine(dataDir, "presets"));
        File.WriteAllText(Path.Combine(dataDir, "presets", "default.json"), "{}");
        Assert.Equal("1.0.0", AppResolver.InstalledVersion(paint));

        int raised = 0;
        // The handler counts every RaisingChanged call, so the later asserts can tell one event
        // from none or two.
        EventHandler onRunningChanged = (_, _) => Interlocked.Increment(ref raised);
        AppLaunchService.RunningChanged += onRunningChanged;
        try
        {
            // The id is given in upper case, so the catalog lookup must ignore case.
            Assert.True(await AppLaunchService.UninstallAsync("PAINT"));
            Assert.False(Directory.Exists(Paths.AppDir(paint.AppFolderName)));
            Assert.False(Directory.Exists(dataDir));
            Assert.Null(AppResolver.InstalledVersion(paint));
            Assert.Equal(1, raised);

            // An unknown id returns false and raises no event, so the count stays at 1.
            Assert.False(await AppLaunchService.UninstallAsync("no-such-app"));
            Assert.Equal(1, raised);
        }
        finally
        {
            // RunningChanged is static, so the handler is removed even when an assert fails,
            // keeping it out of later tests.
            AppLaunchService.RunningChanged -= onRunningChanged;
        }
    }
}
