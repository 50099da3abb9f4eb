/*
 * Tests HubSettings, the process-wide settings file, along with DiskSpaceGuard's pre-download
 * space check and HubUpdater's self-update check against the test server. Settings tests write
 * through the static HubSettings methods, then call Reload to read the values back from
 * settings.json. When that file is damaged, the values come from settings.json.bak. The updater
 * tests seed update manifests through the server's stub endpoints. They then read the dated update
 * log and the server's telemetry list to see what the updater decided.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolriRen.App.Services;
using Xunit;

namespace SolriRen.Tests;

/// <summary>
/// HubSettings is process-wide state, and LaunchTests install the same catalog apps as
/// LaunchPathTests: the classes of this collection run one at a time, after the parallel tests.
/// </summary>
[CollectionDefinition("hub-settings", DisableParallelization = true)]
public class HubSettingsCollection { }

/// <summary>The hub's settings file, the disk-space check before a download and the hub's own update check.</summary>
[Collection("hub-settings")]
public class HubServicesTests
{
    /// <summary>
    /// One client shared by the update test's telemetry polling and cleanup calls.
    /// </summary>
    private static readonly HttpClient Http = new();
    private static string SettingsFile => Path.Combine(AppPaths.EnsureDataFor("hub"), "settings.json");

    // HubSettings.Current loads the file once per process and caches it in the private static
    // _current; clearing it makes the next read load from disk, as a new hub process does.
    private static HubSettings Reload()
    {
        typeof(HubSettings).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        return HubSettings.Current;
    }

    [Fact]
    public void Settings_AreSavedAndReadBack_BackupServesADamagedFile()
    {
        // The language is trimmed and lowercased, and the theme is stored in its capitalised form.
        HubSettings.SetLanguage(" RO ");
        HubSettings.SetTheme("dark");
        HubSettings.SetStartMinimized(true);
        HubSettings read = Reload();
        Assert.Equal(("ro", "Dark", true), (read.Language, read.Theme, read.StartMinimized));

        // Truncated JSON in the main file; the values still read back, from the .bak copy.
        File.WriteAllText(SettingsFile, "{ \"language\": ");
        read = Reload();
        Assert.Equal(("ro", "Dark", true), (read.Language, read.Theme, read.StartMinimized));

        // With both files unreadable, the defaults are "en", "System" and not minimized.
        File.WriteAllText(SettingsFile + ".bak", "damaged");
        read = Reload();
        Assert.Equal(("en", "System", false), (read.Language, read.Theme, read.StartMinimized));
    }

    [Fact]
    public void RecordAppLaunch_KeepsTheSixMostRecent()
    {
        // Seven launches keep the six most recent, newest first: a7, a6, a5, a4, a3, a2, with a1
        // dropped. Relaunching " A3 " normalises to a3 and moves it to the front: a3, a7, a6, a5,
        // a4, a2.
        foreach (string id in new[] { "a1", "a2", "a3", "a4", "a5", "a6", "a7" })
            HubSettings.RecordAppLaunch(id);
        HubSettings.RecordAppLaunch(" A3 ");
        Assert.Equal(["a3", "a7", "a6", "a5", "a4", "a2"], Reload().RecentAppIds);
    }

    [Fact]
    public void RecordIntegrityRepair_CountsTheLastSevenDays()
    {
        // The first repair recorded for a key returns a count of 1.
        Assert.Equal(1, HubSettings.RecordIntegrityRepair("Repair-Test"));
        long now = DateTime.UtcNow.Ticks;
        JsonNode root = JsonNode.Parse(File.ReadAllText(SettingsFile))!;
        // Replaces the key's stamps (UTC DateTime ticks) with one 8 days old and one 6 days old.
        // Reload then makes HubSettings read them.
        root["integrityRepairs"]!["repair-test"] = new JsonArray(now - TimeSpan.FromDays(8).Ticks, now - TimeSpan.FromDays(6).Ticks);
        File.WriteAllText(SettingsFile, root.ToJsonString());
        Reload();

        // The 8-day stamp falls outside the seven days; the 6-day stamp and the new one give 2.
        Assert.Equal(2, HubSettings.RecordIntegrityRepair("repair-test"));
        // The old stamp is dropped from the saved file as well, not just left out of the count.
        List<long> stamps = Reload().IntegrityRepairs!["repair-test"];
        Assert.Equal(2, stamps.Count);
        Assert.All(stamps, stamp => Assert.True(stamp > now - TimeSpan.FromDays(7).Ticks));
    }

    [Fact]
    public void TakePendingNotes_ForAnotherVersionGivesNullAndClears()
    {
        HubSettings.SetPendingNotes("1.4.0", "Notes of 1.4.0");
        // Notes stored for another version are not returned, and they are cleared too.
        Assert.Null(HubSettings.TakePendingNotes("1.5.0"));
        HubSettings read = Reload();
        Assert.Equal((null, null), (read.PendingNotesVersion, read.PendingNotes));

        HubSettings.SetPendingNotes("1.5.0", "Notes of 1.5.0");
        Assert.Equal("Notes of 1.5.0", HubSettings.TakePendingNotes("1.5.0"));
        // Matching notes are handed out once, then cleared.
        Assert.Null(HubSettings.TakePendingNotes("1.5.0"));
    }

    [Fact]
    public async Task DiskSpaceGuard_RefusesATooLargeRelease_UnknownSizeOrServerDownIsEnough()
    {
        // 2^50 bytes, far beyond any disk.
        long size = 1L << 50;
        await TestEnv.StubAsync("/api/stub/update/disk-test", new
        {
            version = "1.0.0", exe = "app.txt", sizeBytes = size, files = new Dictionary<string, string> { ["app.txt"] = "app" }
        });
        DiskSpaceCheck tooLarge = await DiskSpaceGuard.CheckAsync("disk-test", TestEnv.ServerUrl);
        Assert.False(tooLarge.HasEnoughSpace);
        // The required space is three times the release size plus 150 MiB.
        Assert.Equal(size * 3 + 150L * 1024 * 1024, tooLarge.RequiredBytes);
        Assert.True(tooLarge.FreeBytes > 0);

        // An app with nothing published has an unknown size, which counts as enough space with
        // zero bytes reported.
        Assert.Equal(new DiskSpaceCheck(true, 0, 0), await DiskSpaceGuard.CheckAsync("disk-nothing", TestEnv.ServerUrl));

        // Binding to port 0 gets a free port; stopping the listener leaves nothing on it, so the
        // request fails to connect. An unreachable server is also treated as enough space.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Assert.Equal(new DiskSpaceCheck(true, 0, 0), await DiskSpaceGuard.CheckAsync("disk-test", $"http://127.0.0.1:{closedPort}"));
    }

    [Fact]
    public async Task HubUpdater_UpToDate_NewerRefusedAtSignature_NothingAnnounced()
    {
        string log = Path.Combine(AppPaths.EnsureDataFor("logs"), $"hub-update-{DateTime.UtcNow:yyyyMMdd}.log");
        // The test assembly must be 1.5.0, matching the latest version the server publishes, for
        // the up-to-date log line below.
        Assert.Equal(new Version(1, 5, 0, 0), typeof(HubUpdater).Assembly.GetName().Version);
        Assert.Null(await HubUpdater.EnsureStagedAsync(TestEnv.ServerUrl));
        Assert.Contains("up to date (current 1.5.0, latest 1.5.0)", File.ReadAllText(log));

        await TestEnv.StubAsync("/api/stub/update/hub", new
        {
            version = "9.9.9", exe = "setup.exe", files = new Dictionary<string, string> { ["setup.exe"] = "installer" }
        });
        // An unsigned 9.9.9 is refused, so nothing is staged and the call still returns null.
        Assert.Null(await HubUpdater.EnsureStagedAsync(TestEnv.ServerUrl));
        // The refusal is reported without waiting (fire-and-forget).
        JsonElement refusal = default;
        // Polls up to 50 times, 100 ms apart, for about five seconds. The delay is awaited in the
        // loop's increment clause.
        for (int i = 0; i < 50 && refusal.ValueKind == JsonValueKind.Undefined; i++, await Task.Delay(100))
        {
            JsonElement telemetry = JsonDocument.Parse(await Http.GetStringAsync(TestEnv.ServerUrl + "/api/stub/telemetry")).RootElement;
            refusal = telemetry.GetProperty("items").EnumerateArray().FirstOrDefault(e =>
                e.GetProperty("appId").GetString() == "hub" && e.GetProperty("toVersion").GetString() == "9.9.9");
        }
        Assert.Equal(("failed", "signature"), (refusal.GetProperty("event").GetString(), refusal.GetProperty("stage").GetString()));
        // The refused version leaves no staging folder behind in the temp directory.
        Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "1605hubupdate", "9.9.9")));

        (await Http.DeleteAsync(TestEnv.ServerUrl + "/api/stub/update/hub")).EnsureSuccessStatusCode();
        // After the seeded hub release is deleted, the check is back to up to date.
        Assert.Null(await HubUpdater.EnsureStagedAsync(TestEnv.ServerUrl));
    }
}
