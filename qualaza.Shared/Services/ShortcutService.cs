using System.Runtime.InteropServices;
using LanneRel.Shared;

namespace SolriRen.App.Services;

/// <summary>
/// The hub's and its child apps' Windows shortcuts (.lnk) on the desktop and in the Start menu.
/// A child app's shortcut goes through the hub, which relays the launch (`--launch=&lt;id&gt;`) so the app
/// gets a session token; the shortcuts are named after the app's DisplayName. Shortcuts are
/// written with the WScript.Shell COM object. On other systems every method does nothing.
/// </summary>
public static class ShortcutService
{
    private const string HubShortcutName = "qualaza Bridge";

    /// <summary>
    /// Makes sure the Start-menu shortcut of the relay, the running hub, exists and points at this
    /// hub's exe (created when missing, retargeted when its target is gone).
    /// </summary>
    public static void EnsureHubShortcut()
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } hubExe) return;
        string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), HubShortcutName + ".lnk");
        UpdateShortcut(link, hubExe, "", onlyIfStale: File.Exists(link));
    }

    /// <summary>
    /// Retargets existing child-app shortcuts whose target no longer exists (the hub moved, or the
    /// shortcut named an old version folder) to the running hub with `--launch=&lt;id&gt;`. Creates none.
    /// </summary>
    public static void RepairExistingShortcuts()
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } hubExe) return;
        foreach (AppDescriptor app in KnownApps.HubChildApps)
            foreach (string link in ShortcutFiles(app).Where(File.Exists))
                UpdateShortcut(link, hubExe, "--launch=" + app.AppId, onlyIfStale: true);
    }

    /// <summary>Deletes the app's desktop and Start-menu shortcuts.</summary>
    public static void DeleteForApp(string appId)
    {
        if (!OperatingSystem.IsWindows() || !KnownApps.TryGet(appId, out AppDescriptor? app)) return;
        foreach (string link in ShortcutFiles(app))
        {
            try { File.Delete(link); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log($"shortcut not deleted: {link}: {ex.Message}");
            }
        }
    }

    private static IEnumerable<string> ShortcutFiles(AppDescriptor app)
    {
        string name = app.DisplayName + ".lnk";
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name);
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), name);
    }

    /// <summary>Writes target and arguments into the shortcut; with onlyIfStale, only when its target is missing.</summary>
    private static void UpdateShortcut(string link, string target, string arguments, bool onlyIfStale)
    {
        if (!OperatingSystem.IsWindows()) return;
        object? shell = null;
        try
        {
            Type shellType = Type.GetTypeFromProgID("WScript.Shell")
                ?? throw new COMException("WScript.Shell is not registered");
            shell = Activator.CreateInstance(shellType)!;
            dynamic shortcut = ((dynamic)shell).CreateShortcut(link);
            string current = shortcut.TargetPath;
            if (onlyIfStale && !string.IsNullOrEmpty(current) && File.Exists(current)) return;
            shortcut.TargetPath = target;
            shortcut.Arguments = arguments;
            shortcut.WorkingDirectory = Path.GetDirectoryName(target);
            shortcut.Save();
        }
        catch (Exception ex)
        {
            Log($"shortcut not updated: {link}: {ex.Message}");
        }
        finally
        {
            if (shell != null) Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>Appends to Paths.Data/logs/shortcuts.log; a shortcut problem never stops the hub.</summary>
    private static void Log(string message)
    {
        try
        {
            string dir = Path.Combine(Paths.Data, "logs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "shortcuts.log"), $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z {message}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Logging is best effort; the shortcut itself was already handled above.
        }
    }
}
