namespace LanneRel.Shared;

/// <summary>An app the hub installs through the updater. Its folder under Paths.Apps is its AppId.</summary>
public sealed class AppDescriptor
{
    public string AppId { get; init; } = "";
    public string AppFolderName => AppId;
    public string DisplayName { get; init; } = "";
    /// <summary>The exe name the app is known by (process name); the installed exe comes from current.json.</summary>
    public string ExeFileName { get; init; } = "";
}
