/*
 * Finds, updates, starts, stops and uninstalls the hub's child apps, and tracks the processes it
 * starts. LaunchAsync runs the external updater (first on itself, then on the target app),
 * resolves the installed exe, checks its integrity and repairs it with another update run, gets a
 * launch token from the account, then starts the app; if that start throws, it asks the updater to
 * roll back and tries once more. _running holds the processes started here, but IsRunning and
 * StopAsync also match any process by the exe's file name. Beat stamps a shared heartbeat that
 * SeemsAlive reads along with file, process and version signals. All user-facing errors go through
 * Inform, which prefers localized text and falls back to fixed English text.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using SolriRen.App.Localization;
using SolriRen.App.Views.Hub;
using LanneRel.Shared;

namespace SolriRen.App.Services;

public static class AppLaunchService
{
    /// <summary>
    /// Processes started by LaunchAsync, keyed case-insensitively by app id. An entry is removed
    /// when its process raises Exited, when IsRunning finds it has exited, or in StopAsync.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Process> _running = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One semaphore per lowercased target id, created on first use and kept for the process
    /// lifetime. Runs for the same target are serialized; runs for different targets can overlap.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> _updaterGates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the updater's exit code, or 20 when Process.Start returns null. Exceptions from
    /// starting the process propagate, but the gate is still released in the finally block.
    /// </summary>
    internal static async Task<int> RunUpdaterAsync(string exe, string targetAppId, string server)
    {
        SemaphoreSlim gate = _updaterGates.GetOrAdd(targetAppId.ToLowerInvariant(), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync();
        try
        {
            string staging = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "qualaza", "Apps", targetAppId, "_download");
            string updaterProcName = Path.GetFileNameWithoutExtension(exe);
            // While the target's staging folder exists and any process with the updater's file
            // name is running, this polls every 700 ms so that it does not start a second download
            // over one already in progress. A leftover folder with no updater process does not
            // block, and a failed process query counts as not busy.
            while (Directory.Exists(staging))
            {
                bool busy = false;
                try { busy = Process.GetProcessesByName(updaterProcName).Length > 0; } catch { }
                if (!busy) break;
                await Task.Delay(700);
            }

            string channel = AppChannelRegistry.ForApp(targetAppId, HubUpdater.ChannelName);
            string args = $"--app-id {targetAppId} --server-url {server} --channel {channel}";
            // A signature check is requested on every run, whatever the channel.
            args += " --require-signature";
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = Path.GetDirectoryName(exe)!,
                UseShellExecute = false,
                CreateNoWindow = true,
                Arguments = args
            };
            using var proc = Process.Start(psi);
            if (proc == null) return 20;
            await proc.WaitForExitAsync();
            return proc.ExitCode;
        }
        finally
        {
            gate.Release();
        }
    }

    public static event EventHandler? RunningChanged;

    /// <summary>
    /// A null process is ignored. A new entry replaces any earlier one for the same id.
    /// RunningChanged is raised now and again from Exited, which Process raises on a pool thread,
    /// so subscribers must marshal to the UI themselves.
    /// </summary>
    private static void RegisterRunning(string appId, Process? proc)
    {
        if (proc == null) return;
        try
        {
            _running[appId] = proc;
            // Exited only fires after EnableRaisingEvents is set.
            proc.EnableRaisingEvents = true;
            proc.Exited += (_, _) =>
            {
                _running.TryRemove(appId, out _);
                RunningChanged?.Invoke(null, EventArgs.Empty);
            };
            RunningChanged?.Invoke(null, EventArgs.Empty);
        }
        catch { }
    }

    /// <summary>
    /// Checks the tracked process first. If it has exited, or HasExited throws, the entry is
    /// dropped. The method then falls back to any process named like the installed exe, so copies
    /// started outside the hub also count. It returns false for an unknown id, an unresolved exe or
    /// any exception.
    /// </summary>
    public static bool IsRunning(string appId)
    {
        if (_running.TryGetValue(appId, out var p))
        {
            try { if (!p.HasExited) return true; } catch { }
            _running.TryRemove(appId, out _);
        }
        try
        {
            AppDescriptor? app = KnownApps.HubChildApps.FirstOrDefault(a =>
                string.Equals(a.AppId, appId, StringComparison.OrdinalIgnoreCase));
            if (app == null) return false;
            string? exe = AppResolver.ResolveInstalledExe(app);
            if (exe == null) return false;
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)).Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Collects the tracked process and every process named like the installed exe; the same
    /// process can appear twice. It asks each one to close its main window and always waits a full
    /// 3 seconds. It then kills whatever is still alive, with its child tree. Per-process errors
    /// are ignored.
    /// </summary>
    public static async Task StopAsync(string appId)
    {
        var procs = new List<Process>();
        if (_running.TryGetValue(appId, out var p)) procs.Add(p);
        try
        {
            AppDescriptor? app = KnownApps.HubChildApps.FirstOrDefault(a =>
                string.Equals(a.AppId, appId, StringComparison.OrdinalIgnoreCase));
            string? exe = app == null ? null : AppResolver.ResolveInstalledExe(app);
            if (exe != null)
                procs.AddRange(Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)));
        }
        catch { }

        foreach (var proc in procs)
        {
            try
            {
                if (proc.HasExited) continue;
                proc.CloseMainWindow();
            }
            catch { }
        }

        await Task.Delay(TimeSpan.FromSeconds(3));

        foreach (var proc in procs)
        {
            try
            {
                if (!proc.HasExited) proc.Kill(entireProcessTree: true);
            }
            catch { }
        }
        _running.TryRemove(appId, out _);
        RunningChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Returns false for an unknown id. A running app is stopped, then polled up to 10 times at 300
    /// ms intervals so that its files are released; deletion goes ahead even if the app is still
    /// up. Both directories are attempted even when the first fails, and the result is true only if
    /// both are gone.
    /// </summary>
    public static async Task<bool> UninstallAsync(string appId)
    {
        if (!KnownApps.TryGet(appId, out AppDescriptor? app))
            return false;

        if (IsRunning(appId))
        {
            await StopAsync(appId);
            for (int i = 0; i < 10 && IsRunning(appId); i++)
                await Task.Delay(300);
        }

        string appDir = Paths.AppDir(app!.AppFolderName);
        string dataDir = Path.Combine(Paths.Data, app.AppFolderName);

        bool removedApp = await DeleteDirectoryWithRetryAsync(appDir);
        bool removedData = await DeleteDirectoryWithRetryAsync(dataDir);
        bool ok = removedApp && removedData;

        ShortcutService.DeleteForApp(appId);

        RunningChanged?.Invoke(null, EventArgs.Empty);
        return ok;
    }

    /// <summary>
    /// Makes up to 4 attempts. Each one clears file attributes so that read-only files do not make
    /// Directory.Delete throw. After a failed attempt it waits 400, 800, 1200 and then 1600 ms (4 s
    /// in total). A missing directory counts as success, both up front and in the final check.
    /// </summary>
    private static async Task<bool> DeleteDirectoryWithRetryAsync(string path)
    {
        for (int attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                if (!Directory.Exists(path)) return true;
                foreach (string f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                    try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
                Directory.Delete(path, recursive: true);
                return true;
            }
            catch
            {
                await Task.Delay(400 * (attempt + 1));
            }
        }
        return !Directory.Exists(path);
    }

    /// <summary>
    /// Returns true when a process was started, or when one with the exe's name is already running.
    /// Every failure path shows a message first, except for the early return when the app is
    /// already running.
    /// </summary>
    public static async Task<bool> LaunchAsync(AccountService account, string appId, bool autoUpdate = true)
    {
        Beat();
        if (!KnownApps.TryGet(appId, out AppDescriptor? app))
        {
            Inform($"Unknown app '{appId}'.");
            return false;
        }

        // Recorded before the update and checks, so failed launches are counted as well.
        HubSettings.RecordAppLaunch(appId);

        bool updateTimedOut = false;
        if (autoUpdate)
            updateTimedOut = !await TryUpdateAsync(app, account.ServerUrl);

        string? exePath = ResolveExePath(app);

        if (exePath == null)
        {
            string? err = ReadLastInstallError(app.AppId);
            // Worked cases: the update failed and last_error.txt reads "selftest" gives
            // start_failed; the update failed with any other content, or with no file, gives
            // download_failed; an update that succeeded or was skipped gives not_installed.
            bool crashed = updateTimedOut && string.Equals(err, "selftest", StringComparison.OrdinalIgnoreCase);
            string key = crashed ? "apps.launch.start_failed"
                         : updateTimedOut ? "apps.launch.download_failed"
                         : "apps.launch.not_installed";
            string fallback = crashed
                ? $"{app.DisplayName} was downloaded and verified, but crashed while starting.\nThis is often caused by an antivirus — add an exclusion for the qualaza folder and try again."
                : updateTimedOut
                    ? $"Downloading {app.DisplayName} failed.\nCheck your internet connection and try again."
                    : $"{app.DisplayName} is not installed yet.\nInstall it from the updater, then try again.";
            // If the localized lookup throws, the same case's fixed English text is shown instead.
            try { Inform(LocalizationService.Instance[key].Replace("{app}", app.DisplayName)); }
            catch { Inform(fallback); }
            return false;
        }

        try
        {
            // A process already running under the exe's name counts as success. No second copy is
            // started, and nothing is added to _running.
            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath)).Length > 0)
                return true;
        }
        catch { }

        Beat();
        // A null result means the repair failed and the user has already been told.
        string? fixedExe = await VerifyOrRepairAsync(account, app, exePath);
        if (fixedExe == null) return false;
        exePath = fixedExe;

        Beat();
        string? launchToken = await account.IssueLaunchTokenAsync(appId);
        string args = $"--app-id {app.AppId} --parent-pid {Environment.ProcessId}";
        // Without a launch token the app is not started at all. The server URL is passed only
        // together with the token.
        if (!string.IsNullOrEmpty(launchToken))
            args += $" --launch-token {launchToken} --server-url {account.ServerUrl}";
        else
        {
            Inform($"Could not establish a session for {app.DisplayName}. Please try again.");
            return false;
        }

        try
        {
            // A null from Process.Start is ignored by RegisterRunning, and the launch still
            // reports true.
            RegisterRunning(app.AppId, Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = Path.GetDirectoryName(exePath)!,
                UseShellExecute = false,
                Arguments = args
            }));
            return true;
        }
        catch (Exception startEx)
        {
            // A rollback counts only if the updater succeeds and then resolves a different exe
            // path. That exe is started with the same arguments, including the same launch token.
            // If it also throws, the original exception is the one reported.
            string? rolledBack = await TryRollbackAndResolveAsync(app, account.ServerUrl, exePath);
            if (rolledBack != null)
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = rolledBack,
                        WorkingDirectory = Path.GetDirectoryName(rolledBack)!,
                        UseShellExecute = false,
                        Arguments = args
                    });
                    return true;
                }
                catch
                {
                }
            }

            Inform(BuildLaunchFailureMessage(app.DisplayName, startEx));
            return false;
        }
    }

    /// <summary>
    /// Looks for a Win32Exception in the exception or its inner exception. Native code 1260, or a
    /// message containing "application control policy", selects the blocked-policy text. Otherwise
    /// the reason is "Win32 &lt;code&gt;", for example "Win32 2", or the exception's type name.
    /// </summary>
    private static string BuildLaunchFailureMessage(string displayName, Exception ex)
    {
        var win = ex as System.ComponentModel.Win32Exception
                  ?? ex.InnerException as System.ComponentModel.Win32Exception;

        bool appControl = win?.NativeErrorCode == 1260
                          || (ex.Message?.IndexOf("application control policy",
                                  StringComparison.OrdinalIgnoreCase) >= 0);
        if (appControl)
        {
            return LocalizationService.Instance["apps.launch.blocked_policy"].Replace("{app}", displayName);
        }

        string reason = win != null ? $"Win32 {win.NativeErrorCode}" : ex.GetType().Name;
        return LocalizationService.Instance["apps.launch.start_error"].Replace("{app}", displayName).Replace("{reason}", reason);
    }

    /// <summary>
    /// Updates the updater itself first and ignores that exit code. It then resolves the updater
    /// again, since the self-update may have moved it, and updates the app. Exit codes 0 and 10
    /// count as success; any exception counts as failure.
    /// </summary>
    private static async Task<bool> TryUpdateAsync(AppDescriptor app, string serverUrl)
    {
        Beat();
        await HubUpdater.EnsureUpdaterInstalledAsync(serverUrl);

        string? updaterExe = ResolveUpdaterExe();
        if (updaterExe == null) return false;

        try
        {
            await RunUpdaterAsync(updaterExe, "updater", serverUrl);
            updaterExe = ResolveUpdaterExe() ?? updaterExe;
            int code = await RunUpdaterAsync(updaterExe, app.AppId, serverUrl);
            return code == 0 || code == 10;
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs the updater in rollback mode and waits for it. It returns null on a start failure, a
    /// non-zero exit, an unresolved exe, an exe path equal to the failed one (compared
    /// case-insensitively) or any exception.
    /// </summary>
    private static async Task<string?> TryRollbackAndResolveAsync(
        AppDescriptor app, string serverUrl, string failedExePath)
    {
        try
        {
            string? updaterExe = ResolveUpdaterExe();
            if (updaterExe == null) return null;

            var psi = new ProcessStartInfo
            {
                FileName = updaterExe,
                WorkingDirectory = Path.GetDirectoryName(updaterExe)!,
                UseShellExecute = false,
                CreateNoWindow = true,
                Arguments = $"--rollback {app.AppId} --server-url {serverUrl}"
            };
            using var proc = Process.Start(psi);
            if (proc == null) return null;
            await proc.WaitForExitAsync();
            if (proc.ExitCode != 0) return null;

            string? freshExe = ResolveExePath(app);
            if (freshExe == null) return null;

            return string.Equals(freshExe, failedExePath, StringComparison.OrdinalIgnoreCase)
                ? null
                : freshExe;
        }
        catch { return null; }
    }

    /// <summary>
    /// Verification runs on the thread pool. Only a Mismatch result triggers a repair; every other
    /// result keeps the current exe.
    /// </summary>
    private static async Task<string?> VerifyOrRepairAsync(AccountService account, AppDescriptor app, string exePath)
    {
        string? versionDir = Path.GetDirectoryName(exePath);
        (bool Ok, string Detail) check =
            await Task.Run(() => InstallIntegrity.Verify(versionDir!, out string detail) == InstallIntegrity.VerifyResult.Mismatch
                ? (false, detail)
                : (true, detail));

        if (check.Ok)
            return exePath;

        try
        {
            // Renaming to a tick-suffixed name frees the original path first, even if deleting the
            // renamed copy fails on locked files. If the rename itself fails, the folder is
            // deleted in place.
            string quarantine = versionDir + ".corrupt-" + DateTime.UtcNow.Ticks;
            Directory.Move(versionDir!, quarantine);
            try { Directory.Delete(quarantine, recursive: true); } catch { }
        }
        catch
        {
            try { Directory.Delete(versionDir!, recursive: true); } catch { }
        }

        try
        {
            // The current-version file and its .bak copy are removed as well; failures here are
            // ignored.
            string cur = Paths.AppCurrentJson(app.AppFolderName);
            if (File.Exists(cur)) File.Delete(cur);
            if (File.Exists(cur + ".bak")) File.Delete(cur + ".bak");
        }
        catch { }

        Beat();
        // The returned count includes this repair. Once it reaches 2 and the repair succeeds, the
        // warning below is shown as well as returning the exe.
        int repairCount = HubSettings.RecordIntegrityRepair(app.AppId);
        bool repaired = await TryUpdateAsync(app, account.ServerUrl);
        string? repairedExe = repaired ? AppResolver.ResolveInstalledExe(app) : null;
        if (repairedExe != null)
        {
            if (repairCount >= 2)
            {
                string warning;
                try { warning = LocalizationService.Instance["apps.launch.integrity_av_warning"].Replace("{app}", app.DisplayName); }
                catch { warning = $"{app.DisplayName} keeps losing files right after being repaired - this is usually an antivirus quarantining parts of the app.\nAdd an exclusion for the qualaza folder in your antivirus (or restore the files from its quarantine), then launch again."; }
                Inform(warning);
            }
            return repairedExe;
        }

        string message;
        try { message = LocalizationService.Instance["apps.launch.integrity_failed"].Replace("{app}", app.DisplayName); }
        catch
        {
            message = $"The {app.DisplayName} installation is damaged and could not be repaired automatically.\nCheck your internet connection and try again.";
        }
        Inform(message);
        return null;
    }

    /// <summary>
    /// Returns the trimmed contents of the app's last_error.txt, or null if the file is absent or
    /// can't be read.
    /// </summary>
    private static string? ReadLastInstallError(string appId)
    {
        try
        {
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "qualaza", "Apps", appId, "last_error.txt");
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch { return null; }
    }

    private static string? ResolveExePath(AppDescriptor app)
    {
        return AppResolver.ResolveInstalledExe(app);
    }

    private static string? ResolveUpdaterExe()
    {
        return AppResolver.ResolveInstalledExe(KnownApps.Updater);
    }

    /// <summary>
    /// With no WPF Application, a plain MessageBox is shown. Otherwise Dispatcher.Invoke shows the
    /// hub dialog on the UI thread and blocks the caller until the dialog returns. Any failure
    /// falls back to a MessageBox, and a failure there is swallowed.
    /// </summary>
    private static void Inform(string message)
    {
        try
        {
            Application? app = Application.Current;
            if (app == null) { MessageBox.Show(message, "qualaza"); return; }

            app.Dispatcher.Invoke(() => HubMessageDialog.Show(message, "qualaza Bridge"));
        }
        catch { try { MessageBox.Show(message, "qualaza"); } catch { } }
    }

    /// <summary>
    /// Matches processes by each app's exe file name, not by its resolved path. If CloseMainWindow
    /// returns false, or the process does not exit within 2 seconds, its tree is killed. This runs
    /// synchronously, so it can block for about 2 seconds per process. Each Process object is
    /// disposed.
    /// </summary>
    public static void CloseRunningApps()
    {
        foreach (AppDescriptor ad in KnownApps.HubChildApps)
        {
            try
            {
                string procName = Path.GetFileNameWithoutExtension(ad.ExeFileName);
                foreach (Process p in Process.GetProcessesByName(procName))
                {
                    try
                    {
                        try
                        {
                            if (!p.CloseMainWindow() || !p.WaitForExit(2000))
                                p.Kill(entireProcessTree: true);
                        }
                        catch
                        {
                            try { p.Kill(entireProcessTree: true); } catch { }
                        }
                    }
                    finally
                    {
                        p.Dispose();
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// UTC ticks of the last Beat; 0 means Beat has never run. It is read and written through
    /// Volatile because callers may be on different threads.
    /// </summary>
    private static long _heartbeatTicks;

    internal static void Beat() => Volatile.Write(ref _heartbeatTicks, DateTime.UtcNow.Ticks);

    /// <summary>
    /// True on any sign of progress: a Beat within 3 min, progress.txt written within 2 min, any
    /// qualaza.Updater process, or an installed version differing from versionAtStart. A failing
    /// check counts as no sign.
    /// </summary>
    public static bool SeemsAlive(string appId, string versionAtStart)
    {
        long ticks = Volatile.Read(ref _heartbeatTicks);
        // Example: a Beat 2 minutes ago returns true; one 4 minutes ago falls through to the file
        // check.
        if (ticks != 0 && DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc) < TimeSpan.FromMinutes(3))
            return true;

        try
        {
            string progressFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "qualaza", "Apps", appId, "_download", "progress.txt");
            if (File.Exists(progressFile) &&
                DateTime.UtcNow - File.GetLastWriteTimeUtc(progressFile) < TimeSpan.FromMinutes(2))
                return true;
        }
        catch { }

        try
        {
            // The process name is fixed here rather than resolved from the updater's path.
            if (Process.GetProcessesByName("qualaza.Updater").Length > 0)
                return true;
        }
        catch { }

        try
        {
            AppDescriptor? ad = KnownApps.UpdatableApps.FirstOrDefault(a =>
                string.Equals(a.AppId, appId, StringComparison.OrdinalIgnoreCase));
            // Looked up in UpdatableApps rather than HubChildApps. An id not found there skips
            // this check.
            if (ad != null && !string.Equals(
                    LanneRel.Shared.AppResolver.InstalledVersion(ad),
                    versionAtStart, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        catch { }

        return false;
    }
}
