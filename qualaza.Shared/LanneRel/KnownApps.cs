using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace LanneRel.Shared;

/// <summary>
/// The hub's child apps come from the catalog embedded in this assembly (Data/apps.catalog.json);
/// the updater is fixed.
/// </summary>
public static class KnownApps
{
    private static readonly Lazy<IReadOnlyList<AppDescriptor>> _childApps = new(LoadCatalog);

    public static IEnumerable<AppDescriptor> HubChildApps => _childApps.Value;

    public static AppDescriptor Updater { get; } = new()
    {
        AppId = "updater",
        DisplayName = "qualaza Updater",
        ExeFileName = "qualaza.Updater.exe"
    };

    /// <summary>Every app installed through the updater: the child apps and the updater itself.</summary>
    public static IEnumerable<AppDescriptor> UpdatableApps => HubChildApps.Append(Updater);

    /// <summary>Finds a child app by id (case-insensitive).</summary>
    public static bool TryGet(string appId, [NotNullWhen(true)] out AppDescriptor? app)
    {
        app = HubChildApps.FirstOrDefault(a => string.Equals(a.AppId, appId, StringComparison.OrdinalIgnoreCase));
        return app != null;
    }

    private static IReadOnlyList<AppDescriptor> LoadCatalog()
    {
        using Stream stream = typeof(KnownApps).Assembly.GetManifestResourceStream("apps.catalog.json")
            ?? throw new InvalidOperationException("apps.catalog.json is not embedded");
        var apps = JsonSerializer.Deserialize<List<AppDescriptor>>(stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
        return apps.Where(a => a.AppId.Length > 0 && a.ExeFileName.Length > 0).ToList();
    }
}
