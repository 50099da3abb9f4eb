// Stand-in for the backend server (not the real server): the update endpoints.
//
// Announcements come from content/update/<appId>[.<channel>].json:
//   {"version":"1.0.0","mandatory":false,"exe":"name","releaseNotes":{"en":"...","ro":"..."}}
// The package of <appId> <version> is built in memory at start from the files in
// content/apps/<appId>/<version>/, with an app.manifest.json ({exe, files:[{path, sha256, size}]})
// computed from them, so no binary is committed. The child apps' "exe" files there are small shell
// scripts: enough for the Linux tests, not runnable on Windows.
//
// The stand-in cannot sign with the maker's key, so "signature" is always null: the hub refuses the
// hub and updater packages it serves at its signature check.
//
// Stand-in-only endpoints (tests):
//   POST   /api/stub/update/{appId}?channel=c   announce a release, replacing the current one; body
//          {"version":"1.1.0","notes":{"en":"..."},"mandatory":false,"sizeBytes":n,
//           "files":{"rel/path":"text"},"exe":"name"}
//          "files" builds a package like the content folder does; "sizeBytes" overrides the announced
//          size (a "too large" release). Answers the manifest as GET does.
//   DELETE /api/stub/update/{appId}?channel=c   nothing announced any more.
//   GET    /api/stub/telemetry                  the telemetry events received, oldest first.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public static class UpdateEndpoints
{
    private const int TelemetryLimit = 1000;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private sealed record Release(string Version, bool Mandatory, Dictionary<string, string> Notes, long? SizeOverride);

    private sealed class Announcement
    {
        public string Version { get; set; } = "";
        public bool Mandatory { get; set; }
        public string? Exe { get; set; }
        public Dictionary<string, string>? ReleaseNotes { get; set; }
        // Only in POST /api/stub/update bodies:
        public Dictionary<string, string>? Notes { get; set; }
        public long? SizeBytes { get; set; }
        public Dictionary<string, string>? Files { get; set; }
    }

    /// <summary>Maps the update endpoints; <paramref name="contentRoot"/> is the stand-in's content folder.</summary>
    public static void MapUpdate(this WebApplication app, string contentRoot)
    {
        // Keyed by "<appId>" (default channel) or "<appId>.<channel>"; packages by "<appId>/<version>".
        var releases = new ConcurrentDictionary<string, Release>(StringComparer.OrdinalIgnoreCase);
        var packages = new ConcurrentDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var telemetry = new ConcurrentQueue<JsonElement>();

        string updateDir = Path.Combine(contentRoot, "update");
        if (Directory.Exists(updateDir))
        {
            foreach (string file in Directory.EnumerateFiles(updateDir, "*.json"))
            {
                string key = Path.GetFileNameWithoutExtension(file);
                string appId = key.Split('.')[0];
                var announcement = JsonSerializer.Deserialize<Announcement>(File.ReadAllText(file), JsonOptions)!;
                string folder = Path.Combine(contentRoot, "apps", appId, announcement.Version);
                byte[] package = Directory.Exists(folder) ? BuildPackage(ReadFolder(folder), announcement.Exe)
                    : throw new InvalidOperationException($"{file}: no folder {folder}");
                packages[$"{appId}/{announcement.Version}"] = package;
                releases[key] = new Release(announcement.Version, announcement.Mandatory,
                    announcement.ReleaseNotes ?? new Dictionary<string, string>(), null);
            }
        }

        app.MapGet("/api/update/manifest/{appId}", (HttpRequest request, string appId, string? lang, string? channel) =>
            Results.Json(Manifest(request, appId, lang, channel), JsonOptions));

        app.MapGet("/api/update/package/{appId}/{version}", (string appId, string version) =>
            packages.TryGetValue($"{appId}/{version}", out byte[]? package)
                ? Results.File(package, "application/zip", $"{appId}-{version}.zip")
                : Results.Json(new { error = "not_found", detail = $"no package {appId} {version}" }, JsonOptions, statusCode: 404));

        app.MapPost("/api/update/telemetry", (JsonElement body) =>
        {
            telemetry.Enqueue(body.Clone());
            while (telemetry.Count > TelemetryLimit) telemetry.TryDequeue(out _);
            return Results.Json(new { ok = true }, JsonOptions);
        });

        app.MapGet("/api/stub/telemetry", () => Results.Json(new { items = telemetry.ToArray() }, JsonOptions));

        app.MapPost("/api/stub/update/{appId}", (HttpRequest request, string appId, string? channel, Announcement body) =>
        {
            byte[]? package = body.Files is { Count: > 0 }
                ? BuildPackage(body.Files.ToDictionary(f => f.Key, f => Encoding.UTF8.GetBytes(f.Value)), body.Exe)
                : null;
            if (string.IsNullOrWhiteSpace(body.Version) || body.Version.IndexOfAny(['/', '\\']) >= 0 || package == null)
                return Results.Json(new { error = "invalid", detail = "version and files are required" },
                    JsonOptions, statusCode: 400);

            packages[$"{appId}/{body.Version}"] = package;
            releases[Key(appId, channel)] = new Release(body.Version, body.Mandatory,
                body.Notes ?? new Dictionary<string, string>(), body.SizeBytes);
            return Results.Json(Manifest(request, appId, "en", channel), JsonOptions);
        });

        app.MapDelete("/api/stub/update/{appId}", (string appId, string? channel) =>
            Results.Json(new { removed = releases.TryRemove(Key(appId, channel), out _) }, JsonOptions));

        object Manifest(HttpRequest request, string appId, string? lang, string? channel)
        {
            // A channel without its own announcement gets the default one.
            if (!releases.TryGetValue(Key(appId, channel), out Release? release)
                && !releases.TryGetValue(Key(appId, null), out release))
                return new { available = false, appId };
            if (!packages.TryGetValue($"{appId}/{release.Version}", out byte[]? package))
                return new { available = false, appId };

            string? notes = release.Notes.GetValueOrDefault(lang ?? "en")
                            ?? release.Notes.GetValueOrDefault("en")
                            ?? release.Notes.Values.FirstOrDefault();
            return new
            {
                available = true,
                appId,
                version = release.Version,
                url = $"{request.Scheme}://{request.Host}/api/update/package/{Uri.EscapeDataString(appId)}/{Uri.EscapeDataString(release.Version)}",
                sha256 = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant(),
                sizeBytes = release.SizeOverride ?? package.LongLength,
                signature = (string?)null,
                mandatory = release.Mandatory,
                releaseNotes = notes
            };
        }
    }

    private static string Key(string appId, string? channel) =>
        string.IsNullOrWhiteSpace(channel) || channel.Equals("stable", StringComparison.OrdinalIgnoreCase)
            ? appId.ToLowerInvariant()
            : $"{appId}.{channel}".ToLowerInvariant();

    private static Dictionary<string, byte[]> ReadFolder(string folder) =>
        Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .ToDictionary(f => Path.GetRelativePath(folder, f).Replace('\\', '/'), File.ReadAllBytes);

    /// <summary>A zip of the files plus their app.manifest.json; fixed timestamps keep the bytes (and hash) stable.</summary>
    private static byte[] BuildPackage(Dictionary<string, byte[]> files, string? exe)
    {
        var manifest = new
        {
            exe,
            files = files.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => new
            {
                path = f.Key,
                sha256 = Convert.ToHexString(SHA256.HashData(f.Value)).ToLowerInvariant(),
                size = f.Value.LongLength
            })
        };
        var all = new SortedDictionary<string, byte[]>(files, StringComparer.Ordinal)
        {
            ["app.manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions { WriteIndented = true })
        };
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (path, bytes) in all)
            {
                ZipArchiveEntry entry = zip.CreateEntry(path, CompressionLevel.Optimal);
                entry.LastWriteTime = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using Stream stream = entry.Open();
                stream.Write(bytes);
            }
        }
        return buffer.ToArray();
    }
}
