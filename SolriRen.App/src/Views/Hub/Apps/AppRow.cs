using System.Windows;
using LanneRel.Shared;
using SolriRen.App.Localization;

namespace SolriRen.App.Views.Hub.Apps;

/// <summary>
/// One app on the apps page, as AppsView's AppRowTemplate binds it. BusyKey is the loc key of the
/// action in progress (null when idle); while busy only the disabled primary button shows it.
/// </summary>
public sealed class AppRow
{
    public AppRow(AppDescriptor app, string? version, bool running, string? busyKey)
    {
        var loc = LocalizationService.Instance;
        AppId = app.AppId;
        DisplayName = app.DisplayName;
        // "qualaza Paint" -> "P": the last word names the app.
        string lastWord = app.DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "?";
        Initial = lastWord[..1].ToUpperInvariant();
        Installed = version != null;
        IsIdle = busyKey == null;

        StatusText = version == null
            ? loc["appspage.status.not_installed"]
            : loc["appspage.status.installed"].Replace("{version}", version);
        RunningText = loc["appspage.status.running"];
        RunningVisibility = running ? Visibility.Visible : Visibility.Collapsed;

        PrimaryText = busyKey != null ? loc[busyKey]
                    : loc[Installed ? "appspage.action.launch" : "appspage.action.install"];
        PrimaryVisibility = busyKey != null || !running ? Visibility.Visible : Visibility.Collapsed;
        StopText = loc["appspage.action.stop"];
        StopVisibility = IsIdle && running ? Visibility.Visible : Visibility.Collapsed;
        DeleteText = loc["appspage.action.delete"];
        DeleteVisibility = IsIdle && Installed ? Visibility.Visible : Visibility.Collapsed;
    }

    public string AppId { get; }
    public string DisplayName { get; }
    public string Initial { get; }
    public bool Installed { get; }
    public bool IsIdle { get; }
    public string StatusText { get; }
    public string RunningText { get; }
    public Visibility RunningVisibility { get; }
    public string PrimaryText { get; }
    public Visibility PrimaryVisibility { get; }
    public string StopText { get; }
    public Visibility StopVisibility { get; }
    public string DeleteText { get; }
    public Visibility DeleteVisibility { get; }
}
