/*
 * Loads the account's activity through AccountService and turns each of its four lists into
 * display rows, showing an empty-state marker for any list with no entries. Each reload is stamped
 * with a sequence number, so only the latest request updates the view. A null result hides the
 * tabs and shows the error panel, whose retry button brings back the loading text and reloads. The
 * last loaded activity is kept, so a language switch re-renders it without fetching again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LanneRel.Shared;
using SolriRen.App.Localization;
using SolriRen.App.Services;
using SolriRen.App.Views.Hub.Dashboard;

namespace SolriRen.App.Views.Hub.Activity;

/// <summary>The account's sign-ins (this device's one marked), transactions, purchases and reviews, one tab each.</summary>
public partial class AccountActivityView : UserControl
{
    /// <summary>
    /// Parsed and frozen once, so every login row shares these same immutable geometries.
    /// </summary>
    private static readonly Geometry ActiveIcon = Frozen("M1,8 L3,6 L6,9 L13,2 L15,4 L6,13 Z");
    private static readonly Geometry EndedIcon = Frozen("M3,1 L8,6 L13,1 L15,3 L10,8 L15,13 L13,15 L8,10 L3,15 L1,13 L6,8 L1,3 Z");

    private readonly AccountService _account;
    private AccountActivity? _activity;
    // Only the newest reload shows its result; an older one finishing later is dropped.
    private int _reloadSequence;

    public AccountActivityView(AccountService account)
    {
        _account = account;
        InitializeComponent();
        // LocalizationService is a singleton, so unsubscribing on Unloaded stops it from keeping a
        // removed view alive.
        Loaded += (_, _) => LocalizationService.Instance.LanguageChanged += OnLanguageChanged;
        Unloaded += (_, _) => LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
    }

    /// <summary>Reloads the lists each time the page is shown.</summary>
    public void Activate() => Reload();

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // LanguageChanged may be raised off the UI thread, so the handler re-enters itself through
        // the dispatcher before touching any control.
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => OnLanguageChanged(sender, e)); return; }
        // Nothing is rendered before the first successful load or after a failed one, because a
        // failed reload stores null in _activity.
        if (_activity != null) Render(_activity);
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
        var activity = await _account.GetAccountActivityAsync();
        // Example: if reloads 1 and 2 are both running and reload 1 finishes last, it sees the
        // counter at 2 and returns without touching the view.
        if (sequence != _reloadSequence) return;
        // The refresh mark is set even when the load failed, because it runs before the null
        // check.
        Refresh.MarkRefreshed();
        LoadingText.Visibility = Visibility.Collapsed;
        _activity = activity;
        // The tabs and the error panel always have opposite visibility.
        Tabs.Visibility = activity != null ? Visibility.Visible : Visibility.Collapsed;
        ErrorPanel.Visibility = activity == null ? Visibility.Visible : Visibility.Collapsed;
        if (activity != null) Render(activity);
    }

    private void Render(AccountActivity activity)
    {
        var loc = LocalizationService.Instance;
        LoginList.ItemsSource = activity.Logins.Select(ToRow).ToList();
        // The transaction type selects the localization key; for example, a type of "refund" is
        // looked up as "activity.transaction.refund".
        TransactionList.ItemsSource = activity.Transactions.Select(t => new TxnRow
        {
            AmountText = AccountFormat.SignedMoney(t.Amount),
            TypeText = loc["activity.transaction." + t.Type],
            WhenText = AccountFormat.DateAndTime(t.At),
            AgoText = AccountFormat.Ago(t.At),
        }).ToList();
        SpentList.ItemsSource = activity.Spent.Select(s => new SpentRow
        {
            AmountText = AccountFormat.Money(s.Amount),
            TypeText = s.Item,
            WhenText = AccountFormat.DateAndTime(s.At),
            AgoText = AccountFormat.Ago(s.At),
        }).ToList();
        ReviewList.ItemsSource = activity.Reviews.Select(ToReview).ToList();

        LoginEmpty.Visibility = EmptyWhen(activity.Logins.Count);
        TransactionEmpty.Visibility = EmptyWhen(activity.Transactions.Count);
        SpentEmpty.Visibility = EmptyWhen(activity.Spent.Count);
        ReviewEmpty.Visibility = EmptyWhen(activity.Reviews.Count);
    }

    private static Visibility EmptyWhen(int count) => count == 0 ? Visibility.Visible : Visibility.Collapsed;

    private static LoginRow ToRow(SignInEntry entry)
    {
        var loc = LocalizationService.Instance;
        // A null Ended means the sign-in is still active, and the status string also picks the
        // status text's key. Any status other than the three named ones gets the fallback colour.
        string status = entry.Ended ?? "active";
        var color = (Color)ColorConverter.ConvertFromString(status switch
        {
            "active" => "#22C55E",
            "kicked" => "#F59E0B",
            "banned" => "#EF4444",
            _ => "#94A3B8",
        });
        return new LoginRow
        {
            Device = string.IsNullOrWhiteSpace(entry.Device) ? loc["activity.login.unknown_device"] : entry.Device,
            StatusLine = loc["activity.login.status." + status] + (entry.Ip != null ? " · " + entry.Ip : ""),
            TimeText = AccountFormat.DateAndTime(entry.At),
            AgoText = AccountFormat.Ago(entry.At),
            StatusIcon = entry.Ended == null ? ActiveIcon : EndedIcon,
            StatusBrush = FrozenBrush(color),
            // The same hue at about 15% opacity behind the icon.
            StatusBgBrush = FrozenBrush(Color.FromArgb(38, color.R, color.G, color.B)),
            CurrentDeviceVisibility = entry.Current ? Visibility.Visible : Visibility.Collapsed,
            CurrentDeviceLabel = loc["activity.login.this_device"],
        };
    }

    private static ReviewDisplayItem ToReview(ReviewEntry review)
    {
        var loc = LocalizationService.Instance;
        // Clamping keeps both star counts in range. A rating of 7 gives five filled stars and no
        // empty ones, while -1 gives five empty stars. A negative count would make the string
        // constructor throw.
        int rating = Math.Clamp(review.Rating, 0, 5);
        string ratingText = loc["activity.review.rating"].Replace("{n}", rating.ToString(AccountFormat.Culture));
        // The text that names the app is used only for a known app id. A null or unknown id keeps
        // the plain rating text.
        if (review.AppId != null && KnownApps.TryGet(review.AppId, out var app))
            ratingText = loc["activity.review.rating_app"].Replace("{n}", rating.ToString(AccountFormat.Culture))
                .Replace("{app}", app.DisplayName);
        return new ReviewDisplayItem
        {
            StarsText = new string('★', rating) + new string('☆', 5 - rating),
            RatingText = ratingText,
            DateText = AccountFormat.Date(review.At),
            UserEmail = review.Email,
            Comment = review.Comment ?? "",
            CommentVisibility = string.IsNullOrWhiteSpace(review.Comment) ? Visibility.Collapsed : Visibility.Visible,
        };
    }

    private static Geometry Frozen(string data)
    {
        var geometry = Geometry.Parse(data);
        geometry.Freeze();
        return geometry;
    }

    private static Brush FrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Frozen, like the geometries, because the brush is never changed after it is created.
        brush.Freeze();
        return brush;
    }
}
