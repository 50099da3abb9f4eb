using System.ComponentModel;
using System.Reflection;
using System.Text.Json;

namespace SolriRen.App.Localization;

/// <summary>
/// Strings come from the entry assembly's resources named <c>Localization.&lt;area&gt;.&lt;lang&gt;.json</c>,
/// each a flat JSON object. The area named after the app id is merged last, so its keys win over
/// the shared areas.
/// </summary>
public sealed class LocalizationService : INotifyPropertyChanged
{
    private const string ResourcePrefix = "Localization.";

    public static LocalizationService Instance { get; } = new();

    private readonly object _gate = new();
    // Replaced as a whole by Initialize, never changed in place, so readers need no lock.
    private IReadOnlyDictionary<string, Dictionary<string, string>> _strings =
        new Dictionary<string, Dictionary<string, string>>();
    private string _fallbackLanguage = "en";

    private LocalizationService() { }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised after the language changed, on the thread that changed it.</summary>
    public event EventHandler? LanguageChanged;

    public string CurrentLanguage { get; private set; } = "en";

    public IReadOnlyList<string> AvailableLanguages { get; private set; } = Array.Empty<string>();

    public string this[string key]
    {
        get
        {
            var strings = _strings;
            if (strings.TryGetValue(CurrentLanguage, out var current) && current.TryGetValue(key, out var value))
                return value;
            if (strings.TryGetValue(_fallbackLanguage, out var fallback) && fallback.TryGetValue(key, out value))
                return value;
            return "[" + key + "]";
        }
    }

    public void Initialize(string appId, string language, string fallbackLanguage)
    {
        var assembly = Assembly.GetEntryAssembly();
        var strings = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var names = assembly?.GetManifestResourceNames()
            .Where(n => n.StartsWith(ResourcePrefix, StringComparison.OrdinalIgnoreCase)
                        && n.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            // false sorts before true: the app's own area is merged after the shared ones.
            .OrderBy(n => string.Equals(AreaOf(n), appId, StringComparison.OrdinalIgnoreCase))
            .ThenBy(n => n, StringComparer.Ordinal)
            ?? Enumerable.Empty<string>();

        foreach (var name in names)
        {
            var parts = name.Split('.');
            // Localization.<area>.<lang>.json has at least four segments; the language is the
            // second-to-last one.
            if (parts.Length < 4) continue;
            var lang = parts[^2].ToLowerInvariant();
            using var stream = assembly!.GetManifestResourceStream(name);
            if (stream is null) continue;
            var entries = JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
            if (entries is null) continue;
            if (!strings.TryGetValue(lang, out var table))
                strings[lang] = table = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (key, value) in entries)
                table[key] = value;
        }

        lock (_gate)
        {
            _strings = strings;
            _fallbackLanguage = fallbackLanguage.ToLowerInvariant();
            AvailableLanguages = strings.Keys.OrderBy(l => l, StringComparer.Ordinal).ToArray();
        }
        // The strings themselves may have changed even when the language did not.
        if (!SwitchLanguage(language))
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    public void SetLanguage(string language) => SwitchLanguage(language);

    private bool SwitchLanguage(string language)
    {
        lock (_gate)
        {
            var resolved = string.IsNullOrWhiteSpace(language) ? _fallbackLanguage : language.Trim().ToLowerInvariant();
            // A language without any strings would only ever show fallback text under its own
            // name, so the fallback language is used instead.
            if (!_strings.ContainsKey(resolved)) resolved = _fallbackLanguage;
            if (resolved == CurrentLanguage) return false;
            CurrentLanguage = resolved;
        }
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguage)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        LanguageChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private static string AreaOf(string resourceName)
    {
        // "Localization.auth.en.json" -> "auth".
        var parts = resourceName.Split('.');
        return parts.Length >= 4 ? string.Join('.', parts[1..^2]) : "";
    }
}
