using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SolriRen.App.Localization;

namespace SolriRen.App.Services
{
    /// <summary>
    /// Own-update path for the Hub. It is self-contained and does not depend on
    /// the Updater that it installs.
    ///
    /// At startup it asks the update backend
    /// (<c>GET /api/update/manifest/hub</c>). When a newer version exists, it
    /// downloads the package to the <em>local</em> temp dir and verifies the size,
    /// the SHA-256 and the RSA-SHA256 signature. It then extracts the package there
    /// and announces it. On RESTART NOW, a copy of the Hub is launched as a detached
    /// apply relay that runs the staged installer, and the running Hub shuts down.
    /// </summary>
    public static class HubUpdater
    {
        private const string AppId = "hub";

        // PUBLIC half of the build server's RSA key. The private key lives only on
        // the build server; this is an asymmetric pair, not a secret, so shipping it
        // in code is correct and matches the Updater's copy.
        private const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAmU5OJNwP9P5e0E5lMqPR\nyXTyKifOdZFXbpKCpTqJefJKFajQqyfLDUfRMV/AMju49WHCOcYcxKpoOjSY+RbE\njg6r1qG0Hm6XTdWZligmi3vD9oWN/1AJl8aMVa7ycGFyTdxbelm9DygI5OM6djOV\n5pvvJfK/9sLHaaDf2npbYJMsct/34jmOZq8ahV6FSs4oWc6xRaE6tRWR6ATdainQ\nEuGRojtaBj0FplO/gEFG5syNlsSQwIwHLFzwbJwAjI3naFhmMPhE2ZECTDtubNAL\nE+TlVh9DYz4lBSwq4G6kM/UpkcfjaEvye4pXTuoSjXSRqzFTayVa5oz3r3qDxgC7\ndQ2ERWhqVkORL6hFp696pBz+zFCQ3FALUCKoc4RMdmHgeGpeWA4Ondso6bLofPA6\nYUHdkDFpqtGwDqtdCy4QH0eNeyj9QpNQUwuQz9A3H7om0O9I3TDiJoqtRbh7HNSe\nKboeaVACAbT3xqp90X0r3HeoN7th/yjuwvpUb1DjfLEfAgMBAAE=\n-----END PUBLIC KEY-----";

        private const int LogRetentionDays = 2;

        /// <summary>
        /// A single shared client serves manifest and package downloads. The 30-minute timeout
        /// covers the whole large package transfer.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        private static DateTime _updaterCheckedAt = DateTime.MinValue;
        private static volatile string _channel = "stable";
        private static volatile string? _redactUrl;
        private static volatile string? _redactHost;

        /// <summary>Sends one redacted update-run event to the central log. Fire-and-forget.</summary>
        private static void Report(string serverUrl, string eventName, string? stage, string? from, string? to, string? message)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // A separate short-lived client with an 8-second timeout keeps telemetry from
                    // queuing behind the shared client, whose timeout is 30 minutes for large
                    // downloads.
                    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                    var body = JsonSerializer.Serialize(new
                    {
                        appId = AppId,
                        @event = eventName,
                        stage,
                        fromVersion = from,
                        toVersion = to,
                        installedVersion = from,
                        windowsVersion = "Windows " + Environment.OSVersion.Version,
                        machineName = Environment.MachineName,
                        message = message is { Length: > 3900 } ? message[..3900] : message
                    });
                    await client.PostAsync(serverUrl.TrimEnd('/') + "/api/update/telemetry",
                        new StringContent(body, Encoding.UTF8, "application/json"));
                }
                catch { /* telemetry must never affect an update */ }
            });
        }

        /// <summary>
        /// Fires when an update has been staged. If nothing is subscribed, the
        /// staged update waits in <see cref="PendingReady"/> until someone asks,
        /// so the choice stays "when it is done: restart now or later?".
        /// </summary>
        public static event Action<StagedHubUpdate>? UpdateReady;

        /// <summary>Pending staged update, kept so a subscriber that attaches late does not lose it.</summary>
        public static StagedHubUpdate? PendingReady { get; private set; }

        public static void ConsumePendingReady() => PendingReady = null;

        /// <summary>
        /// Always re-fetches the manifest and (re)stages the Hub's own installer,
        /// regardless of whether the version is newer. Used for a manually deleted or
        /// corrupt install: if the Hub cannot even launch to update itself, repair is
        /// this silent path instead of dialogs or a terminal.
        /// </summary>
        public static async Task<StagedHubUpdate?> StageLatestAsync(string serverUrl)
        {
            try
            {
                SetRedaction(serverUrl);
                var baseUrl = serverUrl.TrimEnd('/');
                var json = await _http.GetStringAsync($"{baseUrl}/api/update/manifest/{AppId}?lang={SafeLang()}{ChannelParam()}");
                var info = JsonSerializer.Deserialize<HubReleaseInfo>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (info == null || !info.Available || string.IsNullOrWhiteSpace(info.Version)) return null;

                // Forced stage: download + verify + extract even if the version already
                // matches (an identical/corrupt install must still be re-laid-down).
                var setupPath = await DownloadAndStageAsync(serverUrl, info);
                // Unlike CheckOnStartupAsync, this path skips both the version comparison and the
                // recent-attempt guard, and it always marks the result Mandatory.
                if (setupPath is null) return null;
                return new StagedHubUpdate { Version = info.Version, Mandatory = true, SetupPath = setupPath, ServerUrl = serverUrl };
            }
            catch (Exception ex)
            {
                Log("repair staging failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the already pending staged update. If there is none, this checks
        /// for a newer Hub and stages it now.
        /// </summary>
        public static async Task<StagedHubUpdate?> EnsureStagedAsync(string serverUrl)
        {
            try
            {
                SetRedaction(serverUrl);
                var pending = PendingReady;
                // A pending update is returned as it stands. The server is not asked again, so the
                // version that was already announced is the one that gets installed.
                if (pending != null) return pending;

                var info = await CheckAsync(serverUrl);
                if (info == null) return null;

                var setupPath = await DownloadAndStageAsync(serverUrl, info);
                if (setupPath is null) return null;
                return new StagedHubUpdate { Version = info.Version, Mandatory = true, SetupPath = setupPath, ServerUrl = serverUrl };
            }
            catch (Exception ex)
            {
                Log("forced staging failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Small unconditional Updater self-bootstrap. On every update run, the Hub
        /// checks the immutable <c>/api/update/manifest/updater</c>. It does this at
        /// most once per 10 min while an Updater is installed, and always while none
        /// is. A changed version is installed into its own version folder, so no
        /// manual installer is ever needed. This is independent of any Hub version
        /// change. On no internet or a failed check, no pointer is changed and the
        /// existing installation keeps running. Verification is exact SHA-256 plus
        /// RSA-SHA256.
        /// </summary>
        public static async Task EnsureUpdaterInstalledAsync(string serverUrl)
        {
            try
            {
                SetRedaction(serverUrl);
                var installedExe = LanneRel.Shared.AppResolver.ResolveInstalledExe(LanneRel.Shared.KnownApps.Updater);
                var installedVersion = LanneRel.Shared.AppResolver.InstalledVersion(LanneRel.Shared.KnownApps.Updater);
                // With an Updater installed, the check is throttled to once per 10 minutes. With
                // none installed, every call goes to the server, so a missing Updater is restored
                // as soon as possible.
                if (installedExe != null && DateTime.UtcNow - _updaterCheckedAt < TimeSpan.FromMinutes(10)) return;
                var json = await _http.GetStringAsync(serverUrl.TrimEnd('/') + "/api/update/manifest/updater?v=1" + ChannelParam());
                var o = JsonSerializer.Deserialize<HubReleaseInfo>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (o == null || !o.Available || string.IsNullOrWhiteSpace(o.Url)) return;
                // The throttle stamp is set only after a usable manifest has been read. A failed
                // or empty response leaves the next call free to retry.
                _updaterCheckedAt = DateTime.UtcNow;
                // Versions are compared by exact string match, not IsNewer, so the server can also
                // move the Updater to an older version.
                if (installedExe != null && string.Equals(installedVersion, o.Version, StringComparison.OrdinalIgnoreCase)) return;

                Log(installedExe == null
                    ? $"updater bootstrap: not installed, installing {o.Version}"
                    : $"updater bootstrap: upgrading {installedVersion ?? "?"} -> {o.Version}");
                var tmp = Path.Combine(Path.GetTempPath(), "1605updater-" + o.Version + ".zip");
                using (var resp = await _http.GetAsync(o.Url, HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();
                    await using var fs = File.Create(tmp);
                    await resp.Content.CopyToAsync(fs);
                }
                if (!VerifySha256(tmp, o.Sha256) || !VerifySignature(o))
                {
                    Report(serverUrl, "failed", "bootstrap", null, o.Version, "updater bootstrap: package verification failed");
                    try { File.Delete(tmp); } catch { }
                    return;
                }

                var appRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "qualaza", "Apps", "updater");
                var versionDir = Path.Combine(appRoot, "versions", o.Version);
                // An existing folder for the same version is removed before extraction, because
                // ZipFile.ExtractToDirectory throws if a file already exists.
                if (Directory.Exists(versionDir)) Directory.Delete(versionDir, true);
                Directory.CreateDirectory(versionDir);
                ZipFile.ExtractToDirectory(tmp, versionDir);
                try { File.Delete(tmp); } catch { }

                // exe name from app.manifest.json, with a default when it declares none.
                var exe = "qualaza.Updater.exe";
                var manifestPath = Path.Combine(versionDir, "app.manifest.json");
                if (File.Exists(manifestPath))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
                    if (doc.RootElement.TryGetProperty("exe", out var exeProp) && !string.IsNullOrWhiteSpace(exeProp.GetString())) exe = exeProp.GetString()!;
                }
                // This check runs before current.json is switched. A package without its exe is
                // reported and left unreferenced, and the pointer keeps naming the working
                // version.
                if (!File.Exists(Path.Combine(versionDir, exe)))
                {
                    Report(serverUrl, "failed", "bootstrap", null, o.Version, "updater bootstrap: exe missing in package");
                    return;
                }

                // THE ONE COMMIT POINT: atomically switch current.json. Nothing else
                // (shortcuts/registry) is touched from the Hub.
                var currentJson = Path.Combine(appRoot, "current.json");
                var tmpCurrentJson = currentJson + ".tmp";
                File.WriteAllText(tmpCurrentJson, JsonSerializer.Serialize(new CurrentPointer { Version = o.Version, Exe = exe }, HubUpdaterJson.Default.CurrentPointer));
                // The pointer is written to a temp file first and then moved over current.json. A
                // reader sees either the old or the new pointer, never a half-written one.
                File.Move(tmpCurrentJson, currentJson, true);
                Report(serverUrl, "updated", "bootstrap", null, o.Version, "updater reinstalled by hub bootstrap");
            }
            catch (Exception ex)
            {
                Log("updater bootstrap failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Startup check: ask the update backend; when a newer Hub exists, download +
        /// verify + extract to local temp, then surface RESTART NOW / LATER to the UI.
        /// </summary>
        public static async Task CheckOnStartupAsync(string serverUrl)
        {
            try
            {
                SetRedaction(serverUrl);
                var info = await CheckAsync(serverUrl);
                if (info == null) return;

                // Loop guard: if an install of this version was just attempted and the
                // running version is still the old one, the installer likely failed
                // silently — retrying every start would loop forever.
                if (WasRecentlyAttempted(info.Version))
                {
                    Log($"install of {info.Version} was attempted recently and we are still on {CurrentVersion()}; skipping this start.");
                    return;
                }

                var setupPath = await DownloadAndStageAsync(serverUrl, info);
                if (setupPath is null) return;

                var staged = new StagedHubUpdate
                {
                    Version = info.Version,
                    Mandatory = info.Mandatory,
                    SetupPath = setupPath,
                    ServerUrl = serverUrl
                };
                // Only AVAILABILITY is announced. If no listener is attached yet, the
                // staged update waits in PendingReady until someone asks.
                await OnUiAsync(() =>
                {
                    // The event is read once on the UI thread, so a handler that attaches or
                    // detaches during the call cannot cause a lost or double announcement.
                    var handlers = UpdateReady;
                    // With no subscriber the update is parked rather than dropped. A late listener
                    // picks it up through PendingReady and clears it with ConsumePendingReady.
                    if (handlers is null) PendingReady = staged;
                    else handlers(staged);
                    return true;
                });
            }
            catch (Exception ex)
            {
                Log("startup check failed: " + ex.Message);
            }
        }

        /// <summary>Fetches the manifest and returns it only when it offers a version newer than the running one.</summary>
        private static async Task<HubReleaseInfo?> CheckAsync(string serverUrl)
        {
            try
            {
                var baseUrl = serverUrl.TrimEnd('/');
                var json = await _http.GetStringAsync($"{baseUrl}/api/update/manifest/{AppId}?lang={SafeLang()}{ChannelParam()}");
                var info = JsonSerializer.Deserialize<HubReleaseInfo>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (info == null || !info.Available || string.IsNullOrWhiteSpace(info.Version)) return null;

                if (!IsNewer(info.Version, CurrentVersion()))
                {
                    Log($"up to date (current {CurrentVersion()}, latest {info.Version}).");
                    return null;
                }
                Log($"update available: {CurrentVersion()} -> {info.Version}.");
                return info;
            }
            catch (Exception ex)
            {
                Log("manifest check failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Downloads the package to the local temp dir, checks size, SHA-256 and
        /// signature, extracts it and returns the installer exe. Null on any failure.
        /// An already staged, hash-matching copy is reused.
        /// </summary>
        private static async Task<string?> DownloadAndStageAsync(string serverUrl, HubReleaseInfo info)
        {
            var stageRoot = Path.Combine(Path.GetTempPath(), "1605hubupdate");
            var zipPath = Path.Combine(stageRoot, info.Version + ".zip");
            var extractDir = Path.Combine(stageRoot, info.Version);
            try
            {
                // The staged copy is only reused when both the extracted installer and the zip
                // still exist and the zip's SHA-256 still matches the manifest. Any other leftover
                // is wiped and fetched again.
                var existing = Directory.Exists(extractDir) ? ResolveSetupExe(extractDir) : null;
                if (existing != null && File.Exists(zipPath) && VerifySha256(zipPath, info.Sha256))
                {
                    Log($"update {info.Version} already staged; reusing.");
                    return existing;
                }

                Directory.CreateDirectory(stageRoot);
                if (File.Exists(zipPath)) File.Delete(zipPath);
                if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);

                using (var resp = await _http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();
                    await using var fs = File.Create(zipPath);
                    await resp.Content.CopyToAsync(fs);
                }

                // A SizeBytes of zero or less skips the length check. The SHA-256 and the
                // signature below still have to pass.
                if (info.SizeBytes > 0 && new FileInfo(zipPath).Length != info.SizeBytes)
                {
                    Log("size mismatch; aborting.");
                    Report(serverUrl, "failed", "size", CurrentVersion(), info.Version, "hub package size mismatch");
                    return null;
                }
                if (!VerifySha256(zipPath, info.Sha256))
                {
                    Log("SHA-256 mismatch; aborting.");
                    Report(serverUrl, "failed", "sha256", CurrentVersion(), info.Version, "hub package SHA-256 mismatch");
                    return null;
                }
                // The signature covers app, version, hash and size, while the hash check above
                // binds those fields to the bytes. Both are needed before the package may be
                // extracted or run.
                if (!VerifySignature(info))
                {
                    Log("signature missing/invalid; aborting (refusing to run an unverified installer).");
                    Report(serverUrl, "failed", "signature", CurrentVersion(), info.Version, "hub package RSA signature missing/invalid");
                    return null;
                }

                // Notes are recorded only after all three checks pass, so text from a rejected
                // package never reaches the post-update dialog.
                RecordPendingNotes(info);
                Directory.CreateDirectory(extractDir);
                ZipFile.ExtractToDirectory(zipPath, extractDir);
                var setupExe = ResolveSetupExe(extractDir);
                if (setupExe == null)
                {
                    Log("no installer exe found in package; aborting.");
                    Report(serverUrl, "failed", "package", CurrentVersion(), info.Version, "no installer exe found in hub package");
                    return null;
                }
                return setupExe;
            }
            catch (Exception ex)
            {
                Log("stage failed: " + ex.Message);
                Report(serverUrl, "failed", "download", CurrentVersion(), info.Version, "hub package staging failed: " + ex.Message);
                try { File.Delete(zipPath); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Fetches the changelog for the version CURRENTLY running (to show a
        /// post-update notification on first start after an update). Null when the
        /// server has nothing for it (fresh install, no changelog yet) or is
        /// unreachable.
        /// </summary>
        public static async Task<string?> FetchNotesForCurrentAsync(string serverUrl)
        {
            try
            {
                SetRedaction(serverUrl);
                var baseUrl = serverUrl.TrimEnd('/');
                var json = await _http.GetStringAsync($"{baseUrl}/api/update/manifest/{AppId}?lang={SafeLang()}{ChannelParam()}");
                var info = JsonSerializer.Deserialize<HubReleaseInfo>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (info == null || !info.Available) return null;
                // Notes are returned only when the server's current version equals the running
                // one, so notes are never shown for a different version.
                if (!string.Equals(info.Version, CurrentVersion(), StringComparison.OrdinalIgnoreCase)) return null;
                return string.IsNullOrWhiteSpace(info.ReleaseNotes) ? null : info.ReleaseNotes;
            }
            catch { return null; }
        }

        /// <summary>Sets the release channel (&quot;stable&quot; or &quot;beta&quot;); defaults to stable on unknown values.</summary>
        public static void SetChannel(string? channel)
        {
            // Any value other than "beta", including null, resets the channel to stable.
            _channel = string.Equals(channel, "beta", StringComparison.OrdinalIgnoreCase) ? "beta" : "stable";
        }

        /// <summary>URL suffix carrying the active channel to the update backend.</summary>
        private static string ChannelParam() => _channel == "beta" ? "&channel=beta" : "";

        /// <summary>The release channel the client currently checks.</summary>
        internal static string ChannelName => _channel;

        /// <summary>
        /// UI language for checks. Never throws — falls back to English.
        /// </summary>
        private static string SafeLang()
        {
            // Lang is also fetched on pool threads. Any failure there, or a null language, falls
            // back to "en".
            try { return SolriRen.App.Localization.LocalizationService.Instance.CurrentLanguage ?? "en"; }
            catch { return "en"; }
        }

        /// <summary>
        /// Remembers the verified release notes of a newer version until the
        /// update runs, so the post-update dialog can show them after the restart.
        /// </summary>
        private static void RecordPendingNotes(HubReleaseInfo info)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(info.ReleaseNotes))
                    HubSettings.SetPendingNotes(info.Version, info.ReleaseNotes);
            }
            catch { /* notes are nice to have */ }
        }

        private static string CurrentVersion()
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            // Only three parts are compared, so the assembly revision number never affects update
            // decisions.
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }

        private static bool IsNewer(string candidate, string current)
        {
            // If either version fails to parse, the result is false, so an unreadable manifest
            // version is never treated as an update.
            return Version.TryParse(Normalize(candidate), out var a)
                && Version.TryParse(Normalize(current), out var b) && a > b;
        }

        private static string Normalize(string v)
        {
            var core = v.Trim().Split(new[] { '.', '-', '+' });
            var nums = new System.Collections.Generic.List<string>();
            foreach (var part in core)
            {
                if (int.TryParse(part, out _)) nums.Add(part);
                else break;
            }
            while (nums.Count < 3) nums.Add("0");
            return string.Join('.', nums.GetRange(0, 3));
        }

        private static bool VerifySha256(string file, string expectedHex)
        {
            // An empty expected hash always fails, so a manifest without a hash can never pass
            // verification.
            if (string.IsNullOrWhiteSpace(expectedHex)) return false;
            using var fs = File.OpenRead(file);
            var hash = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
            // Both sides are lowercased, so a hex digest from the server is accepted in either
            // case.
            return string.Equals(hash, expectedHex.Trim().ToLowerInvariant(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Verifies the manifest's RSA-SHA256 signature over
        /// "<c>{app}|{version}|{sha}|{size}</c>" with <see cref="PublicKeyPem"/>.
        /// </summary>
        private static bool VerifySignature(HubReleaseInfo info)
        {
            if (string.IsNullOrWhiteSpace(PublicKeyPem) || string.IsNullOrWhiteSpace(info.Signature)) return false;
            try
            {
                // This string must match the one the build server signs byte for byte. For
                // example, "hub|1.4.0|abc…|123456" includes SizeBytes as written in decimal.
                var canonical = Encoding.UTF8.GetBytes($"{info.AppId}|{info.Version}|{info.Sha256}|{info.SizeBytes}");
                using var rsa = RSA.Create();
                rsa.ImportFromPem(PublicKeyPem.AsSpan());
                return rsa.VerifyData(canonical, Convert.FromBase64String(info.Signature),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch { return false; }
        }

        private static string AttemptStateFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "qualaza", "Data", AppId, "hubupdate.state");

        private static bool WasRecentlyAttempted(string version)
        {
            try
            {
                if (!File.Exists(AttemptStateFile)) return false;
                // The file format is "version|utcTicks". Any other shape, or an unparseable tick
                // count, counts as no recent attempt.
                var parts = File.ReadAllText(AttemptStateFile).Split('|');
                return parts.Length == 2 && parts[0] == version
                    && long.TryParse(parts[1], out var ticks)
                    && DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc) < TimeSpan.FromHours(6);
            }
            catch { return false; }
        }

        private static void MarkAttempt(string version)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(AttemptStateFile)!);
                File.WriteAllText(AttemptStateFile, version + "|" + DateTime.UtcNow.Ticks);
            }
            catch { /* advisory */ }
        }

        /// <summary>
        /// Forced install of the already-staged verified build (the user confirmed
        /// RESTART NOW). A copy of the own exe is launched as a detached apply relay.
        /// The relay is given the installer, this process id and the own exe path,
        /// and then the Hub shuts down.
        /// </summary>
        public static async Task RunStagedInstallerAsync(StagedHubUpdate staged)
        {
            try
            {
                // The attempt is recorded before the relay starts. If the installer then fails
                // silently, the next start sees the mark and does not loop.
                MarkAttempt(staged.Version);
                var selfExe = Environment.ProcessPath ?? Assembly.GetEntryAssembly()?.Location
                    ?? throw new InvalidOperationException("cannot resolve own exe path");
                var stageRoot = Path.Combine(Path.GetTempPath(), "1605hubupdate");
                Directory.CreateDirectory(stageRoot);
                var relayExe = Path.Combine(stageRoot, "qualaza-apply.exe");
                // The relay runs from a copy in temp, not from the installed exe, so the installer
                // can overwrite the original files while the relay waits on this process id.
                File.Copy(selfExe, relayExe, true);
                // Paths are quoted because the temp and install folders may contain spaces. The
                // process id lets the relay wait for this Hub to exit.
                var args = $"--apply-hub-update \"{staged.SetupPath}\" {Environment.ProcessId} \"{selfExe}\"";
                Process.Start(new ProcessStartInfo
                {
                    FileName = relayExe,
                    Arguments = args,
                    UseShellExecute = true,
                    WorkingDirectory = stageRoot
                });
                Log("apply relay launched; shutting down so the installer can replace us.");
                await OnUiAsync(() =>
                {
                    System.Windows.Application.Current.Shutdown();
                    return true;
                });
            }
            catch (Exception ex)
            {
                Log("apply relay failed to start: " + ex.Message);
                Report(staged.ServerUrl, "failed", "launch", CurrentVersion(), staged.Version, "apply relay failed to start: " + ex.Message);
            }
        }

        /// <summary>Returns the installer exe per the staged package's app.manifest.json "exe" (first *.exe as fallback).</summary>
        private static string? ResolveSetupExe(string dir)
        {
            try
            {
                var manifestPath = Path.Combine(dir, "app.manifest.json");
                if (File.Exists(manifestPath))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
                    if (doc.RootElement.TryGetProperty("exe", out var exeProp) && !string.IsNullOrWhiteSpace(exeProp.GetString()))
                    {
                        var declared = Path.Combine(dir, exeProp.GetString()!);
                        if (File.Exists(declared)) return declared;
                    }
                }
            }
            catch { }
            // This fallback returns the first exe found anywhere in the tree. Enumeration order is
            // not guaranteed, so a package with several exes should declare one in its manifest.
            foreach (var f in Directory.EnumerateFiles(dir, "*.exe", SearchOption.AllDirectories))
                return f;
            return null;
        }

        /// <summary>
        /// Runs <paramref name="f"/> on the UI dispatcher. The callers run on pool
        /// threads, so touching any WPF/Window state directly would throw.
        /// </summary>
        private static async Task<T> OnUiAsync<T>(Func<T> f)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Without a dispatcher, or when already on the UI thread, the delegate runs inline.
            // Calling InvokeAsync from the UI thread and awaiting it is avoided.
            if (dispatcher is null || dispatcher.CheckAccess()) return f();
            return await dispatcher.InvokeAsync(f, System.Windows.Threading.DispatcherPriority.Normal);
        }

        // The update server's hostname/IP may only ever end up in the log through
        // this scrub. SetRedaction is what every entry point calls first; Log
        // applies it.

        /// <summary>Derives the literal+host substrings to scrub from a configured server URL.</summary>
        private static void SetRedaction(string serverUrl)
        {
            try
            {
                // serverUrl is bare user input. If it does not parse as a URI, the
                // whole-URL scrub (no host) is kept, and this never throws.
                var raw = (serverUrl ?? "").Trim().TrimEnd('/');
                // Empty input keeps whatever redaction was set by an earlier call.
                if (raw.Length == 0) return;
                _redactUrl = raw;
                // The Uri constructor throws on a bare host or other non-absolute input. The catch
                // then keeps the whole-string scrub set just above and drops only the host scrub.
                _redactHost = new Uri(raw).Host;
            }
            catch { _redactHost = null; }
        }

        // Logs are daily files; the log folder only needs the recent days.
        private static int _logsPruned = 0;
        private static void PruneOldLogs(string dir)
        {
            // Pruning runs at most once per process. Interlocked makes sure concurrent first log
            // calls prune only once.
            if (Interlocked.Exchange(ref _logsPruned, 1) == 1) return;
            try
            {
                // Files are compared by last write time, not by the date in their name. A file
                // last written more than two days ago is deleted.
                var cutoff = DateTime.UtcNow.AddDays(-LogRetentionDays);
                foreach (var f in Directory.EnumerateFiles(dir, "*.log"))
                {
                    try { if (File.GetLastWriteTimeUtc(f) < cutoff) File.Delete(f); } catch { /* best-effort */ }
                }
            }
            catch { /* best-effort */ }
        }

        internal static void Log(string msg)
        {
            try
            {
                // The full URL is replaced before the bare host, so a logged URL collapses to a
                // single "[server]" rather than being left with its scheme and path around a
                // scrubbed host.
                var u = _redactUrl; if (!string.IsNullOrEmpty(u)) msg = msg.Replace(u, "[server]", StringComparison.OrdinalIgnoreCase);
                var h = _redactHost; if (!string.IsNullOrEmpty(h)) msg = msg.Replace(h, "[server]", StringComparison.OrdinalIgnoreCase);
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "qualaza", "Data", "logs");
                Directory.CreateDirectory(dir);
                PruneOldLogs(dir);
                // Daily rotation so the whole file is never rewritten.
                var file = Path.Combine(dir, $"hub-update-{DateTime.UtcNow:yyyyMMdd}.log");
                File.AppendAllText(file, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z [HUB-UPDATE] {msg}{Environment.NewLine}");
            }
            catch { }
        }

        /// <summary>A downloaded, verified and extracted Hub update waiting to be applied.</summary>
        public sealed class StagedHubUpdate
        {
            public bool Mandatory { get; init; }
            public string Version { get; init; } = "";
            public string SetupPath { get; init; } = "";
            public string ServerUrl { get; init; } = "";
        }
    }
}
