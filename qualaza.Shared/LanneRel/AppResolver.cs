using System.Text.Json;

namespace LanneRel.Shared;

/// <summary>
/// Reads an app's current.json ({version, exe}) and finds Apps/&lt;id&gt;/versions/&lt;version&gt;/&lt;exe&gt;.
/// A damaged current.json falls back to current.json.bak; a missing one means not installed.
/// </summary>
public static class AppResolver
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private sealed class Pointer
    {
        public string Version { get; set; } = "";
        public string Exe { get; set; } = "";
    }

    /// <summary>The installed exe, or null when the app is not installed or its exe is missing.</summary>
    public static string? ResolveInstalledExe(AppDescriptor app) => Resolve(app).Exe;

    /// <summary>The version whose exe <see cref="ResolveInstalledExe"/> finds, else null.</summary>
    public static string? InstalledVersion(AppDescriptor app) => Resolve(app).Version;

    private static (string? Exe, string? Version) Resolve(AppDescriptor app)
    {
        string current = Paths.AppCurrentJson(app.AppFolderName);
        if (!File.Exists(current)) return (null, null);
        Pointer? pointer = ReadPointer(current) ?? ReadPointer(current + ".bak");
        if (pointer == null) return (null, null);

        string versionsDir = Path.GetFullPath(Path.Combine(Paths.AppDir(app.AppFolderName), "versions"));
        string versionDir = Path.GetFullPath(Path.Combine(versionsDir, pointer.Version));
        string exe = Path.GetFullPath(Path.Combine(versionDir, pointer.Exe));
        // The pointer is data on disk: it must not lead out of its own version folder.
        bool inside = Path.GetDirectoryName(versionDir) == versionsDir
                      && exe.StartsWith(versionDir + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        return inside && File.Exists(exe) ? (exe, pointer.Version) : (null, null);
    }

    /// <summary>Null when the file is missing, unreadable, not JSON or lacks version or exe.</summary>
    private static Pointer? ReadPointer(string path)
    {
        try
        {
            Pointer? p = JsonSerializer.Deserialize<Pointer>(File.ReadAllText(path), JsonOpts);
            return p is { Version.Length: > 0, Exe.Length: > 0 } ? p : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
