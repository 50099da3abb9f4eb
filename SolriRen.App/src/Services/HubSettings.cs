/*
 * Keeps hub preferences in one cached instance that is read lazily from a JSON file in the hub
 * data folder. Each public setter takes the shared lock, changes that instance and saves it at
 * once. Saving writes the same JSON to the main file and then to a .bak copy. Loading tries the
 * main file, then the .bak copy, then defaults, and normalizes language and theme on the way in.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolriRen.App.Services;

public sealed class HubSettings
{
    /// <summary>
    /// Guards both the lazy load of _current and every read-modify-save sequence. Monitor locks are
    /// reentrant, so setters that already hold it can still read Current.
    /// </summary>
    private static readonly object _gate = new();
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// Recomputed on every access, so each Load and Save calls AppPaths.EnsureDataFor again.
    /// </summary>
    private static string FilePath => Path.Combine(AppPaths.EnsureDataFor("hub"), "settings.json");

    private static HubSettings? _current;
    public static HubSettings Current
    {
        get
        {
            lock (_gate)
            {
                // Loaded at most once per process. After that the cached instance is
                // authoritative, and the next Save overwrites any outside edits to the file.
                return _current ??= Load();
            }
        }
    }

    [JsonPropertyName("language")]
    public string Language { get; set; } = "en";

    [JsonPropertyName("theme")]
    public string Theme { get; set; } = "System";

    [JsonPropertyName("minimizeToTray")]
    public bool MinimizeToTray { get; set; } = true;

    [JsonPropertyName("sidebarCollapsed")]
    public bool SidebarCollapsed { get; set; }

    [JsonPropertyName("startMinimized")]
    public bool StartMinimized { get; set; }

    [JsonPropertyName("announcementsEnabled")]
    public bool AnnouncementsEnabled { get; set; } = true;

    [JsonPropertyName("hardwareAcceleration")]
    public bool HardwareAcceleration { get; set; } = true;

    [JsonPropertyName("lastWhatsNewVersion")]
    public string? LastWhatsNewVersion { get; set; }

    // Release notes for a just-installed version, shown on first launch of that version.
    [JsonPropertyName("pendingNotesVersion")]
    public string? PendingNotesVersion { get; set; }

    [JsonPropertyName("pendingNotes")]
    public string? PendingNotes { get; set; }

    // appId -> UTC ticks of each integrity-failure auto-repair within the last 7 days.
    [JsonPropertyName("integrityRepairs")]
    public Dictionary<string, List<long>>? IntegrityRepairs { get; set; }

    // MRU list of app ids the user launched from the hub (capped at 6).
    [JsonPropertyName("recentAppIds")]
    public List<string>? RecentAppIds { get; set; }

    public static void SetLanguage(string code)
    {
        // Blank codes are ignored rather than reset. Other codes are trimmed and lower-cased, so "
        // EN-us " is stored as "en-us".
        if (string.IsNullOrWhiteSpace(code)) return;
        lock (_gate) { var s = Current; s.Language = NormalizeLang(code); s.Save(); }
    }

    public static void SetTheme(string theme)
    {
        // There is no blank guard here: null, empty or unknown values all become "System".
        lock (_gate) { var s = Current; s.Theme = NormalizeTheme(theme); s.Save(); }
    }

    public static void MarkWhatsNewSeen(string version)
    {
        lock (_gate) { var s = Current; s.LastWhatsNewVersion = version; s.Save(); }
    }

    public static void SetPendingNotes(string version, string notes)
    {
        lock (_gate) { var s = Current; s.PendingNotesVersion = version; s.PendingNotes = notes; s.Save(); }
    }

    // Returns notes for the given (current) version and clears the pending state; null if none.
    public static string? TakePendingNotes(string currentVersion)
    {
        lock (_gate)
        {
            var s = Current;
            if (string.IsNullOrWhiteSpace(s.PendingNotesVersion)) return null;
            // The version match ignores case, so a stored "V1.2" matches "v1.2".
            var notes = string.Equals(s.PendingNotesVersion, currentVersion, System.StringComparison.OrdinalIgnoreCase)
                ? s.PendingNotes
                : null;
            // Pending state is cleared even on a version mismatch, so notes saved for another
            // version are thrown away.
            s.PendingNotesVersion = null;
            s.PendingNotes = null;
            s.Save();
            return string.IsNullOrWhiteSpace(notes) ? null : notes;
        }
    }

    // Records an integrity-failure auto-repair and
    // returns how many repairs this app has had in the last 7 days.
    public static int RecordIntegrityRepair(string appId)
    {
        // A null or blank id returns 0 without touching or saving the settings.
        var key = (appId ?? "").Trim().ToLowerInvariant();
        if (key.Length == 0) return 0;
        lock (_gate)
        {
            var s = Current;
            // Keys are lower-cased before lookup, so matching still works when the dictionary came
            // from JSON with the default comparer.
            s.IntegrityRepairs ??= new Dictionary<string, List<long>>(System.StringComparer.OrdinalIgnoreCase);
            if (!s.IntegrityRepairs.TryGetValue(key, out var stamps) || stamps == null)
            {
                stamps = new List<long>();
                s.IntegrityRepairs[key] = stamps;
            }
            var now = System.DateTime.UtcNow.Ticks;
            // A stamp exactly 7 days old equals the cutoff and is kept. Only this app's list is
            // pruned. The count includes the new stamp, so the first repair in a week returns 1.
            var cutoff = now - System.TimeSpan.FromDays(7).Ticks;
            stamps.RemoveAll(t => t < cutoff); // prune the rolling window
            stamps.Add(now);
            s.Save();
            return stamps.Count;
        }
    }

    public static void RecordAppLaunch(string appId)
    {
        if (string.IsNullOrWhiteSpace(appId)) return;
        var id = appId.Trim().ToLowerInvariant();
        lock (_gate)
        {
            var s = Current;
            s.RecentAppIds ??= new List<string>();
            // Removing any existing copy first moves a relaunched id to the front. Launching c on
            // [a,b,c] gives [c,a,b].
            s.RecentAppIds.RemoveAll(x => string.Equals(x, id, System.StringComparison.OrdinalIgnoreCase));
            s.RecentAppIds.Insert(0, id);
            // Adding g to six entries [a..f] gives [g,a,b,c,d,e], and f is dropped.
            if (s.RecentAppIds.Count > 6) s.RecentAppIds.RemoveRange(6, s.RecentAppIds.Count - 6);
            s.Save();
        }
    }

    public static void SetStartMinimized(bool enabled)
    {
        lock (_gate) { var s = Current; s.StartMinimized = enabled; s.Save(); }
    }

    public static void SetAnnouncementsEnabled(bool enabled)
    {
        lock (_gate) { var s = Current; s.AnnouncementsEnabled = enabled; s.Save(); }
    }

    public static void SetHardwareAcceleration(bool enabled)
    {
        lock (_gate) { var s = Current; s.HardwareAcceleration = enabled; s.Save(); }
    }

    public static void SetMinimizeToTray(bool enabled)
    {
        lock (_gate) { var s = Current; s.MinimizeToTray = enabled; s.Save(); }
    }

    public static void SetSidebarCollapsed(bool collapsed)
    {
        lock (_gate) { var s = Current; s.SidebarCollapsed = collapsed; s.Save(); }
    }

    private static HubSettings Load()
    {
        var path = FilePath;
        // A missing, unreadable or malformed main file falls back to the .bak copy, then to a
        // fresh instance with the property defaults.
        return TryRead(path) ?? TryRead(path + ".bak") ?? new HubSettings();
    }

    private static HubSettings? TryRead(string path)
    {
        try
        {
            // Any exception, whether from IO or bad JSON, becomes null so the next candidate is
            // tried.
            if (!File.Exists(path)) return null;
            // Properties missing from the JSON keep their initializer defaults, and a literal null
            // document yields null.
            var s = JsonSerializer.Deserialize<HubSettings>(File.ReadAllText(path));
            if (s == null) return null;
            s.Language = NormalizeLang(s.Language);
            s.Theme = NormalizeTheme(s.Theme);
            return s;
        }
        catch { return null; }
    }

    // Saves through AtomicFile with a .bak twin.
    private void Save()
    {
        var path = FilePath;
        try
        {
            // The JSON is serialized once and written to both files. If the main write throws,
            // .bak keeps the previous contents.
            var json = JsonSerializer.Serialize(this, JsonOpts);
            AtomicFile.WriteText(path, json);
            AtomicFile.WriteText(path + ".bak", json);
        }
        catch
        {
            // Errors are swallowed, so the in-memory change stays even though it was not
            // persisted.
            AtomicFile.TryCleanTemp(path);
            AtomicFile.TryCleanTemp(path + ".bak");
        }
    }

    private static string NormalizeLang(string? code)
        => string.IsNullOrWhiteSpace(code) ? "en" : code.Trim().ToLowerInvariant();

    /// <summary>
    /// Maps any casing of light or dark to its capitalized name. Everything else, including null,
    /// becomes "System".
    /// </summary>
    private static string NormalizeTheme(string? theme) =>
        (theme ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "light" => "Light",
            "dark" => "Dark",
            _ => "System"
        };
}
