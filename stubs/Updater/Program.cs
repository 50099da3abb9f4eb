// Stand-in for the separate updater program that the hub runs; it is not the real updater.
//
// Signatures: the real updater checks every package against the maker's public key. The matching
// private key is not available here, so the stand-in server sends no signature and this stand-in
// verifies none: --require-signature is accepted and ignored. Size and SHA-256 are checked.
//
//   --app-id <id> --server-url <url> --channel <c> [--require-signature]
//       installs the announced version into Apps/<id>/versions/<version>/ (staging in Apps/<id>/_download,
//       with _download/progress.txt while downloading) and switches current.json, keeping the previous
//       one as current.json.bak. Exit 0 = updated, 10 = already current, others = failed (see Exit);
//       a failure also writes Apps/<id>/last_error.txt (first line: the stage).
//   --rollback <id> --server-url <url>
//       points current.json at the previous installed version (current.json.bak, else the newest older
//       version folder). Exit 0 when switched. The server is not needed for this.
//   --self-install
//       copies this program into Apps/updater/versions/<its version>/ and points current.json at it.
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using LanneRel.Shared;
using SolriRen.App.Services;

return await UpdaterProgram.RunAsync(args);

internal static class UpdaterProgram
{
    private static class Exit
    {
        public const int Updated = 0, Usage = 1, Manifest = 2, NotAvailable = 3, Download = 4, Verify = 5, Install = 6,
            NoPreviousVersion = 7, AlreadyCurrent = 10;
    }

    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    private sealed record Release(bool Available, string? Version, string? Url, string? Sha256, long SizeBytes);

    private sealed record Pointer(string Version, string Exe);

    public static async Task<int> RunAsync(string[] args)
    {
        string? Arg(string name)
        {
            int i = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        if (args.Contains("--self-install", StringComparer.OrdinalIgnoreCase)) return SelfInstall();

        string? rollbackId = Arg("--rollback"), appId = Arg("--app-id"), server = Arg("--server-url");
        AppDescriptor? app = KnownApps.UpdatableApps.FirstOrDefault(a =>
            string.Equals(a.AppId, rollbackId ?? appId, StringComparison.OrdinalIgnoreCase));
        if (app == null || (rollbackId == null && server == null))
        {
            Console.Error.WriteLine("usage: --app-id <id> --server-url <url> --channel <c> [--require-signature]"
                                    + " | --rollback <id> --server-url <url> | --self-install");
            return Exit.Usage;
        }
        return rollbackId != null ? Rollback(app) : await UpdateAsync(app, server!.TrimEnd('/'), Arg("--channel") ?? "stable");
    }

    private static async Task<int> UpdateAsync(AppDescriptor app, string server, string channel)
    {
        string appDir = Paths.AppDir(app.AppFolderName);
        string staging = Path.Combine(appDir, "_download");
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        Release? release;
        try
        {
            release = await http.GetFromJsonAsync<Release>(
                $"{server}/api/update/manifest/{Uri.EscapeDataString(app.AppId)}?lang=en&channel={Uri.EscapeDataString(channel)}", JsonOpts);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return Fail(app, Exit.Manifest, "manifest", ex.Message);
        }

        string? installedExe = AppResolver.ResolveInstalledExe(app);
        if (release is not { Available: true, Version: { } version, Url: { } url })
            return installedExe != null ? Done(Exit.AlreadyCurrent, $"{app.AppId}: nothing announced")
                : Fail(app, Exit.NotAvailable, "not_available", "the server announces no version");
        if (installedExe != null && string.Equals(AppResolver.InstalledVersion(app), version, StringComparison.OrdinalIgnoreCase))
            return Done(Exit.AlreadyCurrent, $"{app.AppId} {version} is current");
        if (version is "." or ".." || Path.GetFileName(version) != version || version.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return Fail(app, Exit.Manifest, "manifest", $"unusable version '{version}'");

        try
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            Directory.CreateDirectory(staging);
            string zip = Path.Combine(staging, "package.zip");
            try { await DownloadAsync(http, url, zip, Path.Combine(staging, "progress.txt"), release.SizeBytes); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            {
                return Fail(app, Exit.Download, "download", ex.Message);
            }

            long size = new FileInfo(zip).Length;
            if (release.SizeBytes > 0 && size != release.SizeBytes)
                return Fail(app, Exit.Verify, "size", $"{size} bytes, announced {release.SizeBytes}");
            string hash;
            await using (FileStream stream = File.OpenRead(zip))
                hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream));
            if (string.IsNullOrWhiteSpace(release.Sha256) || !hash.Equals(release.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                return Fail(app, Exit.Verify, "sha256", "package hash differs from the announced one");

            string files = Path.Combine(staging, "files");
            try { ZipFile.ExtractToDirectory(zip, files); }
            catch (InvalidDataException ex) { return Fail(app, Exit.Verify, "package", ex.Message); }
            if (InstallIntegrity.Verify(files, out string detail) != InstallIntegrity.VerifyResult.Ok)
                return Fail(app, Exit.Verify, "package", detail);
            string? exe = ReadManifestExe(files);
            if (exe == null)
                return Fail(app, Exit.Verify, "package", "app.manifest.json names no exe that the package holds");

            string target = Path.Combine(appDir, "versions", version);
            if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            Directory.Move(files, target);
            MakeExecutable(Path.Combine(target, exe));
            SwitchCurrent(app, new Pointer(version, exe));
            File.Delete(Path.Combine(appDir, "last_error.txt"));
            return Done(Exit.Updated, $"{app.AppId} {version} installed");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Fail(app, Exit.Install, "install", ex.Message);
        }
        finally
        {
            try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Console.Error.WriteLine("staging folder left behind: " + ex.Message);
            }
        }
    }

    private static async Task DownloadAsync(HttpClient http, string url, string zip, string progressFile, long announced)
    {
        using HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        long total = response.Content.Headers.ContentLength ?? announced;
        await using Stream source = await response.Content.ReadAsStreamAsync();
        await using FileStream target = File.Create(zip);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        File.WriteAllText(progressFile, $"0/{total}");
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read));
            received += read;
            File.WriteAllText(progressFile, $"{received}/{total}");
        }
    }

    /// <summary>The "exe" of the folder's app.manifest.json when that file exists inside the folder.</summary>
    private static string? ReadManifestExe(string folder)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "app.manifest.json")));
            if (!doc.RootElement.TryGetProperty("exe", out JsonElement e) || e.GetString() is not { Length: > 0 } exe) return null;
            string root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, exe));
            return full.StartsWith(root, StringComparison.Ordinal) && File.Exists(full) ? exe : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    private static int Rollback(AppDescriptor app)
    {
        string current = Paths.AppCurrentJson(app.AppFolderName);
        string versionsDir = Path.Combine(Paths.AppDir(app.AppFolderName), "versions");
        Pointer? now = ReadPointer(current);
        bool Usable(Pointer? p) => p != null && !string.Equals(p.Version, now?.Version, StringComparison.OrdinalIgnoreCase)
                                   && File.Exists(Path.Combine(versionsDir, p.Version, p.Exe));

        Pointer? previous = ReadPointer(current + ".bak");
        if (!Usable(previous))
        {
            Version? nowVersion = System.Version.TryParse(now?.Version, out Version? v) ? v : null;
            previous = (Directory.Exists(versionsDir) ? Directory.GetDirectories(versionsDir) : [])
                .Select(dir => (Dir: dir, Version: System.Version.TryParse(Path.GetFileName(dir), out Version? d) ? d : null))
                .Where(x => x.Version != null && (nowVersion == null || x.Version < nowVersion))
                .OrderByDescending(x => x.Version)
                .Select(x => ReadManifestExe(x.Dir) is { } exe ? new Pointer(Path.GetFileName(x.Dir), exe) : null)
                .FirstOrDefault(Usable);
        }
        if (previous == null)
            return Fail(app, Exit.NoPreviousVersion, "rollback", "no previous installed version");

        AtomicFile.WriteText(current, JsonSerializer.Serialize(previous));
        // The version rolled away from is not offered as a rollback target again.
        File.Delete(current + ".bak");
        return Done(Exit.Updated, $"{app.AppId} rolled back to {previous.Version}");
    }

    private static int SelfInstall()
    {
        AppDescriptor app = KnownApps.Updater;
        Version v = typeof(UpdaterProgram).Assembly.GetName().Version!;
        string version = $"{v.Major}.{v.Minor}.{v.Build}";
        string exe = OperatingSystem.IsWindows() ? "qualaza.Updater.exe" : "qualaza.Updater";
        string source = Path.GetFullPath(AppContext.BaseDirectory);
        string target = Path.GetFullPath(Path.Combine(Paths.AppDir(app.AppFolderName), "versions", version));
        if (!string.Equals(source.TrimEnd(Path.DirectorySeparatorChar), target, StringComparison.OrdinalIgnoreCase))
        {
            if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
            foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(file, copy);
            }
        }
        if (!File.Exists(Path.Combine(target, exe)))
            return Fail(app, Exit.Install, "install", $"{exe} is not in {source}");
        MakeExecutable(Path.Combine(target, exe));
        SwitchCurrent(app, new Pointer(version, exe));
        return Done(Exit.Updated, $"updater {version} installed in {target}");
    }

    /// <summary>Writes current.json (through .tmp), keeping a readable previous one as current.json.bak.</summary>
    private static void SwitchCurrent(AppDescriptor app, Pointer pointer)
    {
        string current = Paths.AppCurrentJson(app.AppFolderName);
        Pointer? previous = ReadPointer(current);
        if (previous != null && !string.Equals(previous.Version, pointer.Version, StringComparison.OrdinalIgnoreCase))
            AtomicFile.WriteText(current + ".bak", JsonSerializer.Serialize(previous));
        AtomicFile.WriteText(current, JsonSerializer.Serialize(pointer));
    }

    private static Pointer? ReadPointer(string path)
    {
        try
        {
            Pointer? p = JsonSerializer.Deserialize<Pointer>(File.ReadAllText(path), JsonOpts);
            return p is { Version.Length: > 0, Exe.Length: > 0 } ? p : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    private static void MakeExecutable(string file)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(file, File.GetUnixFileMode(file)
                | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
    }

    private static int Done(int code, string message)
    {
        Console.WriteLine(message);
        return code;
    }

    private static int Fail(AppDescriptor app, int code, string stage, string detail)
    {
        Console.Error.WriteLine($"{app.AppId}: {stage}: {detail}");
        try
        {
            string dir = Paths.AppDir(app.AppFolderName);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "last_error.txt"), stage + Environment.NewLine + detail + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("last_error.txt not written: " + ex.Message);
        }
        return code;
    }
}
