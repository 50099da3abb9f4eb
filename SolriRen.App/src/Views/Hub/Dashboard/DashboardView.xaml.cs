using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LanneRel.Shared;
using SolriRen.App.Localization;
using SolriRen.App.Services;

namespace SolriRen.App.Views.Hub.Dashboard;

/// <summary>
/// The account snapshot (a DashboardSummary), the recently launched apps, the announcements (when
/// the settings allow them) and the recent top-ups. One watcher timer, running while the page is
/// visible, pushes every app card's launch label and busy state and keeps the top-ups' "ago" texts
/// current.
/// </summary>
public partial class DashboardView : UserControl
{
    private sealed record LaunchInFlight(string VersionAtStart);

    private readonly AccountService _account;
    private readonly DispatcherTimer _watcher = new() { Interval = TimeSpan.FromSeconds(2) };
    // App id -> its launch in flight. A launch that shows no sign of progress any more
    // (AppLaunchService.SeemsAlive) is dropped, so the card can be used again.
    private readonly Dictionary<string, LaunchInFlight> _launching = new(StringComparer.OrdinalIgnoreCase);
    private List<RecentAppItem> _recentApps = new();
    private List<RecentTopupRow> _topups = new();
    // Only the newest reload shows its result; an older one finishing later is dropped.
    private int _reloadSequence;
    private bool _watching;

    public DashboardView(AccountService account)
    {
        _account = account;
        InitializeComponent();
        _watcher.Tick += (_, _) => Watch();
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible) { _watcher.Stop(); return; }
            _watcher.Start();
            Watch();
        };
        // Both sources are static, so the handlers go away with the page.
        Loaded += (_, _) =>
        {
            LocalizationService.Instance.LanguageChanged += OnLanguageChanged;
            AppLaunchService.RunningChanged += OnRunningChanged;
        };
        Unloaded += (_, _) =>
        {
            _watcher.Stop();
            LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
            AppLaunchService.RunningChanged -= OnRunningChanged;
        };
    }

    /// <summary>Reloads the page each time it is shown.</summary>
    public void Activate() => Reload();

    // The announcements come in the page's language, so a switch reloads; a hidden page reloads when shown.
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => OnLanguageChanged(sender, e)); return; }
        if (IsVisible) Reload();
    }

    // Raised from the thread where a child process exited.
    private void OnRunningChanged(object? sender, EventArgs e) => Dispatcher.InvokeAsync(Watch);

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
        var announcementsTask = HubSettings.Current.AnnouncementsEnabled
            ? _account.GetAnnouncementsAsync(LocalizationService.Instance.CurrentLanguage)
            : Task.FromResult<List<Announcement>?>(null);
        var summary = await _account.GetAccountSummaryAsync();
        var announcements = await announcementsTask;
        var recentApps = await RecentAppsAsync();
        if (sequence != _reloadSequence) return;
        Refresh.MarkRefreshed();
        LoadingText.Visibility = Visibility.Collapsed;
        if (summary == null)
        {
            ContentRoot.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Visible;
            return;
        }
        ErrorPanel.Visibility = Visibility.Collapsed;
        ContentRoot.Visibility = Visibility.Visible;

        var loc = LocalizationService.Instance;
        Render(new DashboardSummary
        {
            UserEmail = summary.Email,
            LastLoginText = summary.LastLoginAt is { } last ? AccountFormat.DateAndTime(last) : null,
            RecentApps = recentApps,
            Announcements = (announcements ?? new()).Select(ToAnnouncement).ToList(),
            Balance = summary.Balance,
            ActiveSubscriptions = summary.ActiveSubscriptions,
            ExpiringSubscriptions = summary.ExpiringSubscriptions,
            PlanName = summary.PlanName,
            NextRenewalText = summary.NextRenewalAt is { } renewal ? AccountFormat.Date(renewal) : null,
            ReferralEarnings = summary.ReferralEarnings,
        });

        _topups = summary.RecentTopups.Select(t => new RecentTopupRow
        {
            AmountText = (t.Spent ? "−" : "+") + AccountFormat.Money(t.Amount),
            WhenText = AccountFormat.DateAndTime(t.CreditedAt ?? t.CreatedAt),
            CreditedAt = t.CreditedAt,
            IsSpent = t.Spent,
            AgoText = t.CreditedAt is { } at ? AccountFormat.Ago(at) : loc["dashboard.topups.pending"],
        }).ToList();
        TopupsList.ItemsSource = _topups;
        TopupsEmpty.Visibility = _topups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Render(DashboardSummary summary)
    {
        var loc = LocalizationService.Instance;
        NameText.Text = summary.DisplayName ?? summary.UserEmail ?? "";
        LastLoginLabel.Text = summary.LastLoginText is { } last
            ? loc["dashboard.last_login"].Replace("{time}", last)
            : loc["dashboard.first_login"];
        BalanceText.Text = AccountFormat.Money(summary.Balance);
        SubscriptionsText.Text = summary.ActiveSubscriptions.ToString(AccountFormat.Culture);
        ExpiringDot.Visibility = summary.ExpiringSubscriptions > 0 ? Visibility.Visible : Visibility.Collapsed;
        ExpiringText.Text = summary.ExpiringSubscriptions > 0
            ? loc["dashboard.subscriptions.expiring"].Replace("{n}", summary.ExpiringSubscriptions.ToString(AccountFormat.Culture))
            : loc["dashboard.subscriptions.none_expiring"];
        PlanText.Text = summary.PlanName ?? loc["dashboard.plan.none"];
        RenewalText.Text = summary.NextRenewalText is { } renewal ? loc["dashboard.plan.renews"].Replace("{date}", renewal) : "";
        EarningsText.Text = AccountFormat.Money(summary.ReferralEarnings);

        _recentApps = summary.RecentApps.ToList();
        RecentAppsList.ItemsSource = _recentApps;
        RecentAppsEmpty.Visibility = _recentApps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        AnnouncementsList.ItemsSource = summary.Announcements;
        AnnouncementsSection.Visibility = summary.Announcements.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------- recent apps ----------

    /// <summary>Cards for HubSettings.RecentAppIds (newest first) that name a known app.</summary>
    private async Task<List<RecentAppItem>> RecentAppsAsync()
    {
        var ids = HubSettings.Current.RecentAppIds?.ToList() ?? new();
        // Resolving installs reads the disk, so it runs off the UI thread.
        var apps = await Task.Run(() => ids
            .Select(id => KnownApps.TryGet(id, out var app) ? (App: app, Version: AppResolver.InstalledVersion(app)) : default)
            .Where(a => a.App != null)
            .ToList());
        return apps.Select(a => NewRecentApp(a.App!, a.Version)).ToList();
    }

    private RecentAppItem NewRecentApp(AppDescriptor app, string? version)
    {
        var logo = LoadLogo(app.AppId);
        var state = version == null ? AppLaunchState.Install : AppLaunchState.Launch;
        var item = new RecentAppItem
        {
            AppId = app.AppId,
            Name = app.DisplayName,
            Initials = string.Concat(app.DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Take(2).Select(word => char.ToUpperInvariant(word[0]))),
            Logo = logo,
            State = state,
            SubtitleKey = version == null ? "dashboard.app.not_installed" : "dashboard.app.version",
            Subtitle = version ?? "",
            LogoVisibility = logo != null ? Visibility.Visible : Visibility.Collapsed,
            InitialsVisibility = logo == null ? Visibility.Visible : Visibility.Collapsed,
            LaunchVisibility = state == AppLaunchState.Launch ? Visibility.Visible : Visibility.Collapsed,
            InstallVisibility = state == AppLaunchState.Install ? Visibility.Visible : Visibility.Collapsed,
        };
        Push(item, running: false);
        return item;
    }

    private static ImageSource? LoadLogo(string appId)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri($"pack://application:,,,/Assets/apps/{appId}.png", UriKind.Absolute);
            // OnLoad reads the image at EndInit, so a missing resource throws here and the card shows initials.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The shared watcher: keeps the top-ups' ago texts current, then pushes each card's launch state.</summary>
    private async void Watch()
    {
        foreach (var row in _topups)
            if (row.CreditedAt is { } at)
                row.AgoText = AccountFormat.Ago(at);
        if (_watching || _recentApps.Count == 0) return;
        _watching = true;
        var items = _recentApps;
        var launches = _launching.ToList();
        // Listing processes and reading install folders runs off the UI thread.
        var (running, stalled) = await Task.Run(() => (
            items.Where(i => AppLaunchService.IsRunning(i.AppId)).Select(i => i.AppId).ToHashSet(StringComparer.OrdinalIgnoreCase),
            launches.Where(l => !AppLaunchService.SeemsAlive(l.Key, l.Value.VersionAtStart)).ToList()));
        _watching = false;
        foreach (var (appId, launch) in stalled)
            if (_launching.TryGetValue(appId, out var current) && ReferenceEquals(current, launch))
                _launching.Remove(appId);
        foreach (var item in _recentApps)
            Push(item, running.Contains(item.AppId));
    }

    private void Push(RecentAppItem item, bool running)
    {
        var loc = LocalizationService.Instance;
        bool busy = _launching.ContainsKey(item.AppId);
        bool install = item.State == AppLaunchState.Install;
        item.IsBusy = busy;
        item.ActionText = busy ? loc[install ? "dashboard.app.installing" : "dashboard.app.starting"]
            : running ? loc["dashboard.app.running"]
            : loc[install ? "dashboard.app.install" : "dashboard.app.launch"];
    }

    /// <summary>AppLaunchService installs a missing app first and tells the user about its own failures.</summary>
    private async void Launch_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not RecentAppItem { IsBusy: false } item) return;
        var launch = new LaunchInFlight(
            KnownApps.TryGet(item.AppId, out var app) ? AppResolver.InstalledVersion(app) ?? "" : "");
        _launching[item.AppId] = launch;
        Push(item, running: false);
        try
        {
            await AppLaunchService.LaunchAsync(_account, item.AppId);
        }
        finally
        {
            if (_launching.TryGetValue(item.AppId, out var current) && ReferenceEquals(current, launch))
                _launching.Remove(item.AppId);
            // The launch moved the app to the front of the recent list and may have installed it.
            _recentApps = await RecentAppsAsync();
            RecentAppsList.ItemsSource = _recentApps;
            RecentAppsEmpty.Visibility = _recentApps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            Watch();
        }
    }

    // ---------- announcements ----------

    private static AnnouncementItem ToAnnouncement(Announcement announcement)
    {
        var loc = LocalizationService.Instance;
        return new AnnouncementItem
        {
            Title = announcement.Title,
            Body = announcement.Body,
            Type = announcement.Type,
            DateText = announcement.Date is { } date ? AccountFormat.Date(date) : "",
            DotBrush = TypeBrush(announcement.Type),
            // Set before binding: the item does not notify label changes.
            SeeMoreLabel = loc["dashboard.announcements.more"],
            SeeLessLabel = loc["dashboard.announcements.less"],
            ButtonLabel = announcement.ButtonText ?? "",
            ButtonUrl = announcement.ButtonUrl ?? "",
        };
    }

    private static Brush TypeBrush(string type)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(type switch
        {
            "success" => "#22C55E",
            "warning" => "#F59E0B",
            "danger" => "#EF4444",
            _ => "#3B82F6",
        }));
        brush.Freeze();
        return brush;
    }

    private void AnnouncementToggle_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is AnnouncementItem item)
            item.IsExpanded = !item.IsExpanded;
    }

    /// <summary>Opens the announcement's link in the browser; only web addresses are opened.</summary>
    private void AnnouncementButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not AnnouncementItem { HasButton: true } item) return;
        if (!Uri.TryCreate(item.ButtonUrl.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return;
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { HubUpdater.Log("opening an announcement link failed: " + ex.Message); }
    }
}

/// <summary>
/// A card's subtitle: its SubtitleKey's text with Subtitle in place of {0}, else RawSubtitle. The
/// dashboard rebuilds its cards on a language switch, which runs this again.
/// </summary>
public sealed class RecentAppSubtitleConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is not RecentAppItem item ? ""
        : item.SubtitleKey != null ? LocalizationService.Instance[item.SubtitleKey].Replace("{0}", item.Subtitle)
        : item.RawSubtitle ?? "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Money, dates and "ago" texts of the account pages, in the hub's language.</summary>
internal static class AccountFormat
{
    public static CultureInfo Culture =>
        CultureInfo.GetCultureInfo(LocalizationService.Instance.CurrentLanguage == "ro" ? "ro-RO" : "en-US");

    /// <summary>USD with two decimals; a negative amount gets a leading minus.</summary>
    public static string Money(decimal amount) => (amount < 0 ? "−" : "") + "$" + Math.Abs(amount).ToString("N2", Culture);

    /// <summary>Money with its sign: "+$5.00", "−$5.00".</summary>
    public static string SignedMoney(decimal amount) => (amount > 0 ? "+" : "") + Money(amount);

    public static string Date(DateTime utc) => utc.ToLocalTime().ToString("d MMM yyyy", Culture);

    public static string DateAndTime(DateTime utc) => utc.ToLocalTime().ToString("d MMM yyyy, HH:mm", Culture);

    /// <summary>"just now", "5 minutes ago"... from the time.* texts; minutes, hours and days are rounded.</summary>
    public static string Ago(DateTime utc)
    {
        var span = DateTime.UtcNow - utc.ToUniversalTime();
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        if (span.TotalSeconds < 45) return LocalizationService.Instance["time.now"];
        if (span.TotalMinutes < 60) return Count((int)Math.Round(span.TotalMinutes), "time.min");
        if (span.TotalHours < 24) return Count((int)Math.Round(span.TotalHours), "time.hour");
        if (span.TotalDays < 30) return Count((int)Math.Round(span.TotalDays), "time.day");
        if (span.TotalDays < 365) return Count((int)(span.TotalDays / 30), "time.month");
        return Count((int)(span.TotalDays / 365), "time.year");
    }

    private static string Count(int n, string key)
    {
        n = Math.Max(1, n);
        var loc = LocalizationService.Instance;
        return n == 1 ? loc[key + "_one"] : string.Format(Culture, loc[key + "_other"], n);
    }
}
