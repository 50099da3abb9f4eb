/*
 * Lists the account's subscriptions. Activate, the refresh control and Retry all call Reload,
 * which fetches through AccountService and keeps only the newest reply in _subscriptions. ShowRows
 * turns that list into SubscriptionRow items, with dates and labels in the current language, and
 * runs again on a language change so the rows follow it.
 */
using System.Windows;
using System.Windows.Controls;
using LanneRel.Shared;
using SolriRen.App.Localization;
using SolriRen.App.Services;
using SolriRen.App.Views.Hub.Dashboard;

namespace SolriRen.App.Views.Hub.Subscriptions;

/// <summary>The account's subscriptions: plan, app, renewal date, and whether it ends soon.</summary>
public partial class SubscriptionsView : UserControl
{
    private readonly AccountService _account;
    // Null until a load succeeded (and after a failed one).
    private List<Subscription>? _subscriptions;
    // Only the newest reload shows its result; an older one finishing later is dropped.
    private int _reloadSequence;

    public SubscriptionsView(AccountService account)
    {
        _account = account;
        InitializeComponent();
        // The handler is attached only while the view is in the tree, so an unloaded page holds no
        // handler on the shared localization service.
        Loaded += (_, _) => LocalizationService.Instance.LanguageChanged += OnLanguageChanged;
        Unloaded += (_, _) => LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
    }

    /// <summary>Reloads the list each time the page is shown.</summary>
    public void Activate() => Reload();

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // The event may be raised on another thread; Invoke reruns the handler on the UI thread
        // and waits for it.
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => OnLanguageChanged(sender, e)); return; }
        ShowRows();
    }

    private void Refresh_RefreshRequested(object? sender, EventArgs e) => Reload();

    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        ErrorPanel.Visibility = Visibility.Collapsed;
        LoadingText.Visibility = Visibility.Visible;
        Reload();
    }

    private async void Reload()
    {
        int sequence = ++_reloadSequence;
        var subscriptions = await _account.GetSubscriptionsAsync();
        // A reload started in the meantime owns the display, so this older result is dropped.
        if (sequence != _reloadSequence) return;
        Refresh.MarkRefreshed();
        LoadingText.Visibility = Visibility.Collapsed;
        // A null list means the fetch failed, so the error panel shows and the list stays empty.
        ErrorPanel.Visibility = subscriptions == null ? Visibility.Visible : Visibility.Collapsed;
        _subscriptions = subscriptions;
        // Runs on failure too: with _subscriptions now null, rows from an earlier success are
        // cleared.
        ShowRows();
    }

    private void ShowRows()
    {
        var loc = LocalizationService.Instance;
        // A null _subscriptions gives a null ItemsSource, so the list shows no rows.
        SubscriptionList.ItemsSource = _subscriptions?.Select(s => new SubscriptionRow
        {
            Plan = s.Plan,
            AppName = s.AppId != null && KnownApps.TryGet(s.AppId, out var app) ? app.DisplayName : "",
            RenewalText = loc[s.Active ? "subscriptions.renews_on" : "subscriptions.ended_on"]
                .Replace("{date}", AccountFormat.Date(s.RenewsAt)),
            StatusText = loc[s.Active ? "subscriptions.active" : "subscriptions.ended"],
            Active = s.Active,
            ExpiringSoon = s.ExpiringSoon,
        }).ToList();
        // The empty text needs a successful load with zero items; a failed load shows the error
        // panel instead.
        EmptyText.Visibility = _subscriptions is { Count: 0 } ? Visibility.Visible : Visibility.Collapsed;
    }
}
