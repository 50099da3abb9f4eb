using System.Windows;
using System.Windows.Controls;
using LanneRel.Shared;
using SolriRen.App.Localization;
using SolriRen.App.Services;
using SolriRen.App.Views.Hub.Modals;

namespace SolriRen.App.Views.Hub.Apps;

/// <summary>
/// The hub's child apps with their installed version and running state: launch (installing first
/// when needed, after a disk-space check), stop and delete. The two modals live in the window so
/// their scrim covers it; this page drives them.
/// </summary>
public partial class AppsView : UserControl
{
    private readonly AccountService _account;
    private readonly DeleteAppModal _deleteModal;
    private readonly InsufficientDiskSpaceModal _diskModal;
    private List<(AppDescriptor App, string? Version, bool Running)> _states = new();
    // App id -> loc key of the action running for it; such a row shows only that label, disabled.
    private readonly Dictionary<string, string> _busy = new(StringComparer.OrdinalIgnoreCase);
    // Only the newest reload shows its result; an older one finishing later is dropped.
    private int _reloadSequence;

    public AppsView(AccountService account, DeleteAppModal deleteModal, InsufficientDiskSpaceModal diskModal)
    {
        _account = account;
        _deleteModal = deleteModal;
        _diskModal = diskModal;
        InitializeComponent();

        _deleteModal.Confirmed += OnDeleteConfirmed;
        _deleteModal.Cancelled += _deleteModal.Hide;
        _diskModal.Acknowledged += _diskModal.Hide;

        // Both sources are static, so the handlers go away with the page.
        Loaded += (_, _) =>
        {
            LocalizationService.Instance.LanguageChanged += OnLanguageChanged;
            AppLaunchService.RunningChanged += OnRunningChanged;
        };
        Unloaded += (_, _) =>
        {
            LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
            AppLaunchService.RunningChanged -= OnRunningChanged;
        };
        ApplyTexts();
    }

    /// <summary>Reloads the list each time the page is shown.</summary>
    public void Activate() => Reload();

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => OnLanguageChanged(sender, e)); return; }
        ApplyTexts();
        ShowRows();
    }

    // Raised from the thread where a child process exited.
    private void OnRunningChanged(object? sender, EventArgs e) => Dispatcher.InvokeAsync(Reload);

    private void ApplyTexts()
    {
        var loc = LocalizationService.Instance;
        HeaderText.Text = loc["appspage.header"];
        SubtitleText.Text = loc["appspage.subtitle"];
    }

    private void Refresh_RefreshRequested(object? sender, EventArgs e) => Reload();

    private async void Reload()
    {
        int sequence = ++_reloadSequence;
        // Resolving installs and listing processes touches the disk, so it runs off the UI thread.
        var states = await Task.Run(() => KnownApps.HubChildApps
            .Select(app => (app, AppResolver.InstalledVersion(app), AppLaunchService.IsRunning(app.AppId)))
            .ToList());
        if (sequence != _reloadSequence) return;
        _states = states;
        ShowRows();
        Refresh.MarkRefreshed();
    }

    private void ShowRows() =>
        AppList.ItemsSource = _states
            .Select(s => new AppRow(s.App, s.Version, s.Running, _busy.GetValueOrDefault(s.App.AppId)))
            .ToList();

    private void SetBusy(string appId, string labelKey)
    {
        _busy[appId] = labelKey;
        ShowRows();
    }

    private void EndBusy(string appId)
    {
        _busy.Remove(appId);
        Reload();
    }

    private static AppRow? RowOf(object sender) => (sender as FrameworkElement)?.DataContext as AppRow;

    /// <summary>
    /// Launch, or install then launch. A missing app is downloaded by the updater, so the disk is
    /// checked first and a refusal shows the disk-space modal instead of starting the download.
    /// AppLaunchService tells the user about its own failures.
    /// </summary>
    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { IsIdle: true } row) return;
        SetBusy(row.AppId, row.Installed ? "appspage.busy.starting" : "appspage.busy.installing");
        try
        {
            if (!row.Installed)
            {
                DiskSpaceCheck check = await DiskSpaceGuard.CheckAsync(row.AppId, _account.ServerUrl);
                if (!check.HasEnoughSpace)
                {
                    _diskModal.ShowFor(check);
                    return;
                }
            }
            await AppLaunchService.LaunchAsync(_account, row.AppId);
        }
        finally
        {
            EndBusy(row.AppId);
        }
    }

    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { IsIdle: true } row) return;
        SetBusy(row.AppId, "appspage.busy.stopping");
        try { await AppLaunchService.StopAsync(row.AppId); }
        finally { EndBusy(row.AppId); }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { IsIdle: true } row) return;
        _deleteModal.ShowFor(row.AppId, row.DisplayName);
    }

    private async void OnDeleteConfirmed(string appId)
    {
        _deleteModal.Hide();
        if (_busy.ContainsKey(appId) || !KnownApps.TryGet(appId, out AppDescriptor? app)) return;
        SetBusy(appId, "appspage.busy.removing");
        bool removed;
        // Deleting a large install folder would stall the window, so it runs on the pool.
        try { removed = await Task.Run(() => AppLaunchService.UninstallAsync(appId)); }
        finally { EndBusy(appId); }
        if (!removed)
            HubMessageDialog.Show(LocalizationService.Instance["appspage.delete_failed"].Replace("{app}", app.DisplayName));
    }
}
