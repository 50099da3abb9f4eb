using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using SolriRen.App.Localization;
using SolriRen.App.Services;
using SolriRen.App.Views.Hub.Dashboard;

namespace SolriRen.App.Views;

// Notifications, the session check (displaced / kicked / banned), server broadcasts, the hub's own
// update offer, the recovery code after a registration or reset, and the tray.
public partial class AppHubWindow
{
    private static readonly TimeSpan SessionCheckInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Starts only in OnOverlaysLoaded. A displaced or ended session stops it, and only a
    /// successful device block starts it again.
    /// </summary>
    private readonly DispatcherTimer _sessionTimer = new() { Interval = SessionCheckInterval };
    /// <summary>
    /// Keeps a tick from starting a second heartbeat while one is still awaited.
    /// </summary>
    private bool _sessionChecking;
    // Set while the displaced modal is up, so a language change can rebuild its detail.
    private SessionStatus? _displacedStatus;
    // "kicked", "banned" or "locked" (this user blocked the account) while the ended modal is up.
    private string? _endedKind;
    private string? _endedReason;
    /// <summary>
    /// Shared by both block buttons, so only one block request is in flight at a time.
    /// </summary>
    private bool _blockBusy;

    // Bumped by every first-page load and by closing the popup, so a late answer is dropped.
    private int _notificationLoad;
    private string? _notificationCursor;

    // Broadcast ids already shown in this run of the hub.
    private readonly HashSet<string> _shownBroadcasts = new(StringComparer.Ordinal);

    /// <summary>
    /// Set once an update has been offered. ApplyOverlayTexts writes the offer texts only while
    /// this is set.
    /// </summary>
    private HubUpdater.StagedHubUpdate? _stagedUpdate;
    /// <summary>
    /// True from Restart until the installer call returns without a shutdown. While true, Later and
    /// a second Restart are ignored.
    /// </summary>
    private bool _updateStarting;

    /// <summary>
    /// Kept only until Done, so the code can be copied and re-rendered after a language change.
    /// </summary>
    private string? _recoveryCode;

    private System.Windows.Forms.NotifyIcon? _tray;
    private System.Windows.Forms.ToolStripMenuItem? _trayOpenItem;
    private System.Windows.Forms.ToolStripMenuItem? _trayExitItem;
    /// <summary>
    /// Set by the tray's Exit item so that OnHubClosing lets the close through instead of hiding
    /// the window.
    /// </summary>
    private bool _exitRequested;
    /// <summary>
    /// Read once in OnOverlaysLoaded to send the window to the tray.
    /// </summary>
    private bool _startHidden;

    partial void AttachOverlays()
    {
        NotificationsPanel.RetryRequested += LoadNotifications;
        NotificationsPanel.LoadMoreRequested += LoadMoreNotifications;
        NotificationsPanel.DeleteAllRequested += DeleteAllNotifications;

        SessionDisplacedDialog.BlockDeviceRequested += () => BlockDisplacingSignIn(account: false);
        SessionDisplacedDialog.BlockAccountRequested += () => BlockDisplacingSignIn(account: true);
        SessionDisplacedDialog.SupportRequested += OpenSupportSite;
        // The session here is over either way: back to the sign-in window.
        SessionDisplacedDialog.Dismissed += ConfirmLogout;
        SessionEndedDialog.Acknowledged += ConfirmLogout;

        BroadcastDialog.CtaRequested += OpenOverlayLink;
        NoticeBar.CtaRequested += OpenOverlayLink;
        NoticeBar.Dismissed += NoticeBar.Hide;

        _sessionTimer.Tick += (_, _) => CheckSession();

        HubUpdater.UpdateReady += OnHubUpdateReady;
        // An update staged before this window subscribed waits in PendingReady.
        if (HubUpdater.PendingReady is { } pending)
        {
            HubUpdater.ConsumePendingReady();
            OnHubUpdateReady(pending);
        }

        // The code is moved out of the account and both flags are cleared, so it is offered once.
        // From here on it lives only in _recoveryCode.
        if (_account.JustRegistered && !string.IsNullOrEmpty(_account.PendingRecoveryCode))
        {
            _recoveryCode = _account.PendingRecoveryCode;
            _account.PendingRecoveryCode = null;
            _account.JustRegistered = false;
            RecoveryCodeOverlay.Visibility = Visibility.Visible;
        }

        // Started by Windows at logon with "start minimized": the hub waits in the tray.
        _startHidden = App.LaunchedAtStartup && HubSettings.Current.StartMinimized;
        if (_startHidden)
        {
            // Minimized and kept off the taskbar until Loaded, where HideToTray runs and both
            // settings are restored.
            ShowInTaskbar = false;
            WindowState = WindowState.Minimized;
        }

        Closing += OnHubClosing;
        // Whenever the window is shown again, from the tray or by a session modal, the tray icon
        // goes away.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible && _tray != null) _tray.Visible = false;
        };
        Loaded += OnOverlaysLoaded;
        LocalizationService.Instance.LanguageChanged += OnOverlaysLanguageChanged;
        // The static services would otherwise keep calling into the closed window.
        Closed += (_, _) =>
        {
            LocalizationService.Instance.LanguageChanged -= OnOverlaysLanguageChanged;
            HubUpdater.UpdateReady -= OnHubUpdateReady;
            _sessionTimer.Stop();
            _tray?.Dispose();
        };
        ApplyOverlayTexts();
    }

    private void OnOverlaysLoaded(object sender, RoutedEventArgs e)
    {
        // Detached so that start-hidden handling and the first session check run once.
        Loaded -= OnOverlaysLoaded;
        if (_startHidden)
        {
            // Hidden first, then the normal state and taskbar entry are restored, so the window
            // comes back from the tray as a normal window.
            HideToTray();
            ShowInTaskbar = true;
            WindowState = WindowState.Normal;
        }
        _sessionTimer.Start();
        // The first check runs right away instead of after the first 60-second interval.
        CheckSession();
    }

    private void OnOverlaysLanguageChanged(object? sender, EventArgs e)
    {
        // LanguageChanged may be raised off the UI thread, so the handler re-runs itself
        // synchronously on the dispatcher.
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => OnOverlaysLanguageChanged(sender, e)); return; }
        ApplyOverlayTexts();
    }

    private void ApplyOverlayTexts()
    {
        var loc = LocalizationService.Instance;
        BellButton.ToolTip = loc["overlays.notifications.title"];
        NotificationsPanel.SetTexts(loc["overlays.notifications.title"], loc["overlays.notifications.delete_all"],
            loc["overlays.notifications.empty_title"], loc["overlays.notifications.empty_body"],
            loc["overlays.notifications.error_title"], loc["overlays.notifications.error_body"],
            loc["overlays.notifications.retry"]);
        NotificationsPanel.SetLoadMoreTexts(loc["overlays.notifications.load_more"],
            loc["overlays.notifications.load_more_error"], loc["overlays.notifications.retry"]);
        NotificationsPanel.SetDeleteAllConfirmTexts(loc["overlays.notifications.confirm_title"],
            loc["overlays.notifications.confirm_body"], loc["overlays.notifications.confirm_cancel"],
            loc["overlays.notifications.confirm_delete"]);

        SessionDisplacedDialog.SetTexts(loc["overlays.displaced.title"], loc["overlays.displaced.body"],
            loc["overlays.displaced.new_sign_in"], loc["overlays.displaced.block_device"],
            loc["overlays.displaced.block_account"], loc["overlays.displaced.support"], loc["overlays.displaced.dismiss"]);
        // The displaced detail and the ended dialog are rebuilt from the kept status, kind and
        // reason, since their texts depend on the language.
        if (_displacedStatus != null) SessionDisplacedDialog.SetDetail(DisplacedDetail(_displacedStatus.NewSignIn));
        if (_endedKind != null) ConfigureSessionEnded();

        // The restart label follows _updateStarting, so switching language mid-restart keeps the
        // "restarting" text.
        if (_stagedUpdate != null)
        {
            UpdateOfferTitle.Text = loc["overlays.update.title"];
            UpdateOfferBody.Text = loc[_stagedUpdate.Mandatory ? "overlays.update.body_required" : "overlays.update.body"]
                .Replace("{version}", _stagedUpdate.Version);
            UpdateOfferError.Text = loc["overlays.update.failed"];
            UpdateLaterText.Text = loc["overlays.update.later"];
            UpdateRestartText.Text = loc[_updateStarting ? "overlays.update.restarting" : "overlays.update.restart"];
        }

        RecoveryCodeTitle.Text = loc["overlays.recovery.title"];
        RecoveryCodeBody.Text = loc["overlays.recovery.body"];
        RecoveryCodeText.Text = _recoveryCode ?? "";
        RecoveryCodeCopyText.Text = loc["overlays.recovery.copy"];
        RecoveryCodeDoneText.Text = loc["overlays.recovery.done"];

        // The tray items exist only after the first HideToTray, which calls this method again to
        // label them.
        if (_trayOpenItem != null) _trayOpenItem.Text = loc["overlays.tray.open"];
        if (_trayExitItem != null) _trayExitItem.Text = loc["overlays.tray.exit"];
    }

    /// <summary>
    /// Only network and timeout errors and session_changed get their own messages. Any other code,
    /// null included, gets the generic text.
    /// </summary>
    private static string OverlayError(string? code) => LocalizationService.Instance[code switch
    {
        "network" or "timeout" => "overlays.error.network",
        "session_changed" => "overlays.error.session_changed",
        _ => "overlays.error.generic"
    }];

    private static void OpenOverlayLink(string url)
    {
        // A link that fails to open is only logged.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { HubUpdater.Log("opening a link failed: " + ex.Message); }
    }

    // ---- notifications --------------------------------------------------------------------

    private void Bell_Click(object sender, RoutedEventArgs e)
    {
        // The bell toggles the panel. Closing it also drops any load still in flight.
        if (NotificationsLayer.Visibility == Visibility.Visible)
        {
            CloseNotifications();
            return;
        }
        NotificationsLayer.Visibility = Visibility.Visible;
        LoadNotifications();
    }

    /// <summary>
    /// A click on the backdrop closes the panel. Marking it handled stops the event from bubbling
    /// further.
    /// </summary>
    private void NotificationsLayer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        CloseNotifications();
    }

    private void CloseNotifications()
    {
        // Bumping the counter makes any pending load see a mismatch and discard its page.
        _notificationLoad++;
        NotificationsLayer.Visibility = Visibility.Collapsed;
    }

    /// <summary>Loads the newest page into an empty list (on opening and on Retry).</summary>
    private async void LoadNotifications()
    {
        // Takes a new load number and resets the cursor and rows, so this page starts the list.
        int load = ++_notificationLoad;
        _notificationCursor = null;
        NotificationsPanel.Rows.Clear();
        NotificationsPanel.SetHasMore(false);
        NotificationsPanel.EndLoadMore();
        NotificationsPanel.ShowLoading();
        var page = await _account.GetNotificationsAsync(null);
        // Dropped if the panel was closed, reloaded or emptied by delete-all meanwhile.
        if (load != _notificationLoad) return;
        if (!page.Ok)
        {
            NotificationsPanel.ShowError();
            return;
        }
        if (page.Items.Count == 0)
        {
            NotificationsPanel.ShowEmpty();
            return;
        }
        AddNotificationRows(page);
        NotificationsPanel.ShowList();
        NotificationsPanel.SetCount(page.Total);
        NotificationsPanel.ResetScroll();
    }

    private async void LoadMoreNotifications()
    {
        // Reads the current number without bumping it. Closing, reloading or deleting all
        // therefore drops this page, but an earlier first-page load is not cancelled.
        int load = _notificationLoad;
        var page = await _account.GetNotificationsAsync(_notificationCursor);
        if (load != _notificationLoad) return;
        if (!page.Ok)
        {
            NotificationsPanel.LoadMoreFailed();
            return;
        }
        AddNotificationRows(page);
        NotificationsPanel.SetCount(page.Total);
        NotificationsPanel.EndLoadMore();
    }

    private void AddNotificationRows(NotificationPage page)
    {
        foreach (var notification in page.Items)
            NotificationsPanel.Rows.Add(BuildNotificationRow(notification));
        // Every added page replaces the cursor. A null NextCursor hides "load more" even when
        // HasMore is true.
        _notificationCursor = page.NextCursor;
        NotificationsPanel.SetHasMore(page.HasMore && page.NextCursor != null);
    }

    private async void DeleteAllNotifications()
    {
        var (ok, code) = await _account.DeleteAllNotificationsAsync();
        if (!ok)
        {
            NotificationsPanel.DeleteAllFailed(OverlayError(code));
            return;
        }
        // Bumped so that a load still in flight cannot add rows back into the cleared list.
        _notificationLoad++;
        _notificationCursor = null;
        NotificationsPanel.DeleteAllSucceeded();
        NotificationsPanel.Rows.Clear();
        NotificationsPanel.SetHasMore(false);
        NotificationsPanel.EndLoadMore();
        NotificationsPanel.ShowEmpty();
    }

    private static UIElement BuildNotificationRow(AppNotification notification)
    {
        // The dot colour comes from the notification type. Any type other than the three listed
        // gets the fourth, default colour.
        var dot = new Ellipse
        {
            Width = 10,
            Height = 10,
            Margin = new Thickness(0, 5, 12, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Fill = new SolidColorBrush(notification.Type switch
            {
                "success" => Color.FromRgb(0x22, 0xC5, 0x5E),
                "warning" => Color.FromRgb(0xF5, 0x9E, 0x0B),
                "danger" => Color.FromRgb(0xEF, 0x44, 0x44),
                _ => Color.FromRgb(0x8B, 0x5C, 0xF6),
            }),
        };
        var title = new TextBlock { Text = notification.Title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        // Resource references make already-built rows follow a later change of these brushes.
        title.SetResourceReference(TextBlock.ForegroundProperty, "HubTextBrush");
        var body = new TextBlock { Text = notification.Body, Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap };
        body.SetResourceReference(TextBlock.ForegroundProperty, "HubTextMutedBrush");
        var age = new TextBlock { Text = AccountFormat.Ago(notification.CreatedAt), FontSize = 11, Margin = new Thickness(0, 5, 0, 0) };
        age.SetResourceReference(TextBlock.ForegroundProperty, "HubTextMutedBrush");

        var text = new StackPanel();
        text.Children.Add(title);
        text.Children.Add(body);
        text.Children.Add(age);
        // The dot sits in the auto-width column 0. The text takes the star column 1 and wraps
        // within it.
        Grid.SetColumn(text, 1);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(dot);
        grid.Children.Add(text);

        var row = new Border { Child = grid, Padding = new Thickness(18, 12, 18, 12), BorderThickness = new Thickness(0, 0, 0, 1) };
        row.SetResourceReference(Border.BorderBrushProperty, "HubBorderSoftBrush");
        return row;
    }

    // ---- session ---------------------------------------------------------------------------

    /// <summary>Keeps the session alive; an ended session shows its modal, a live one gets the broadcasts.</summary>
    private async void CheckSession()
    {
        // Skipped while a check is awaited, during logout, or when signed out.
        if (_sessionChecking || _loggingOut || !_account.IsLoggedIn) return;
        _sessionChecking = true;
        try
        {
            var status = await _account.HeartbeatAsync();
            // No answer (offline): the next tick asks again.
            if (status == null || _loggingOut) return;
            // Only "ok" keeps the session here. Every other state ends it in this window.
            if (status.State == "ok")
            {
                await ShowBroadcastsAsync();
                return;
            }
            // Checks stop, notifications close, and a window hidden in the tray is shown so the
            // modal is seen.
            _sessionTimer.Stop();
            CloseNotifications();
            if (!IsVisible) Show();
            if (status.State == "displaced")
            {
                _displacedStatus = status;
                SessionDisplacedDialog.SetDetail(DisplacedDetail(status.NewSignIn));
                SessionDisplacedDialog.Show();
            }
            else
            {
                // Any state other than "ok", "displaced" or "banned" is shown as kicked.
                ShowSessionEnded(status.State == "banned" ? "banned" : "kicked", status.Reason);
            }
        }
        finally
        {
            // Reset in finally so that a throwing heartbeat or broadcast fetch does not block
            // every later tick.
            _sessionChecking = false;
        }
    }

    private static string? DisplacedDetail(SignInDetail? signIn)
    {
        // Returns null when there are no sign-in details. Otherwise it returns one line per field
        // present, or "" when none are present.
        if (signIn == null) return null;
        var loc = LocalizationService.Instance;
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(signIn.Device)) lines.Add(loc["overlays.displaced.device"].Replace("{device}", signIn.Device));
        if (!string.IsNullOrWhiteSpace(signIn.Ip)) lines.Add(loc["overlays.displaced.ip"].Replace("{ip}", signIn.Ip));
        if (signIn.Time is { } time)
            lines.Add(loc["overlays.displaced.time"].Replace("{time}", time.ToLocalTime().ToString("yyyy-MM-dd HH:mm")));
        return string.Join("\n", lines);
    }

    private async void BlockDisplacingSignIn(bool account)
    {
        if (_blockBusy) return;
        _blockBusy = true;
        SessionDisplacedDialog.SetError(null);
        SessionDisplacedDialog.SetBusy(true);
        // On failure the dialog stays open with an error, so the user can try either button again.
        var (ok, code) = account ? await _account.BlockAccountAsync() : await _account.BlockDeviceAsync();
        _blockBusy = false;
        SessionDisplacedDialog.SetBusy(false);
        if (!ok)
        {
            SessionDisplacedDialog.SetError(OverlayError(code));
            return;
        }
        SessionDisplacedDialog.Visibility = Visibility.Collapsed;
        _displacedStatus = null;
        if (account)
        {
            // Every session of the account ended, this one too: sign in again after a password reset.
            ShowSessionEnded("locked", null);
            return;
        }
        // The server gave this session back.
        _sessionTimer.Start();
        CheckSession();
    }

    private async void OpenSupportSite()
    {
        var links = await _account.GetLinksAsync();
        // A missing links answer and an empty support link both show as a network error in the
        // displaced dialog.
        if (string.IsNullOrWhiteSpace(links?.Support))
        {
            SessionDisplacedDialog.SetError(OverlayError("network"));
            return;
        }
        OpenOverlayLink(links.Support);
    }

    private void ShowSessionEnded(string kind, string? reason)
    {
        // Kept so that ConfigureSessionEnded can rebuild the texts after a language change.
        _endedKind = kind;
        _endedReason = reason;
        ConfigureSessionEnded();
        SessionEndedDialog.Show();
    }

    private void ConfigureSessionEnded()
    {
        var loc = LocalizationService.Instance;
        // The "device_blocked" reason changes only the kicked text. The banned and locked bodies
        // do not depend on the reason.
        string body = _endedKind switch
        {
            "banned" => "overlays.ended.body_banned",
            "locked" => "overlays.ended.body_locked",
            _ => _endedReason == "device_blocked" ? "overlays.ended.body_device_blocked" : "overlays.ended.body_kicked",
        };
        // The title key is "overlays.ended.title_" plus the kind, so every kind passed to
        // ShowSessionEnded needs that string.
        SessionEndedDialog.Configure(_endedKind == "banned", loc["overlays.ended.title_" + _endedKind], loc[body],
            loc["overlays.ended.ok"], loc["overlays.ended.reason"], _endedReason ?? "");
    }

    // ---- broadcasts ------------------------------------------------------------------------

    /// <summary>Shows each broadcast once in this run: a "modal" one in the card, a "banner" one in the
    /// strip above the page, each while its place is free.</summary>
    private async Task ShowBroadcastsAsync()
    {
        // A failed fetch shows nothing this time. The next "ok" heartbeat fetches again.
        var broadcasts = await _account.GetBroadcastsAsync(LocalizationService.Instance.CurrentLanguage);
        if (broadcasts == null) return;
        var loc = LocalizationService.Instance;
        foreach (var broadcast in broadcasts)
        {
            // Broadcasts with an empty message, and ids already shown, are skipped.
            if (string.IsNullOrWhiteSpace(broadcast.Message) || _shownBroadcasts.Contains(broadcast.Id)) continue;
            // At most one modal and one banner per pass. A broadcast whose place is taken stays
            // unmarked and is tried on a later tick. Kinds other than "modal" and "banner" are
            // never shown.
            if (broadcast.Kind == "modal" && BroadcastDialog.Visibility != Visibility.Visible)
            {
                // Marked when displayed, not when dismissed, so it does not come back after being
                // closed.
                _shownBroadcasts.Add(broadcast.Id);
                BroadcastDialog.SetContent(string.IsNullOrWhiteSpace(broadcast.Title) ? loc["overlays.broadcast.title"] : broadcast.Title,
                    broadcast.Message, broadcast.Type, loc["overlays.broadcast.got_it"], broadcast.CtaLabel, broadcast.CtaUrl);
                BroadcastDialog.Show();
            }
            else if (broadcast.Kind == "banner" && NoticeBar.Visibility != Visibility.Visible)
            {
                _shownBroadcasts.Add(broadcast.Id);
                NoticeBar.Show(broadcast.Message, broadcast.Type, broadcast.CtaLabel, broadcast.CtaUrl);
            }
        }
    }

    // ---- hub self-update -------------------------------------------------------------------

    private void OnHubUpdateReady(HubUpdater.StagedHubUpdate staged)
    {
        // A newer staged update replaces the earlier offer and clears the restarting state.
        _stagedUpdate = staged;
        _updateStarting = false;
        // A required update has no "later".
        UpdateLaterButton.Visibility = staged.Mandatory ? Visibility.Collapsed : Visibility.Visible;
        UpdateOfferError.Visibility = Visibility.Collapsed;
        ApplyOverlayTexts();
        UpdateOffer.Visibility = Visibility.Visible;
    }

    private void UpdateLater_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Later is ignored while the installer is being started.
        if (_updateStarting) return;
        UpdateOffer.Visibility = Visibility.Collapsed;
    }

    private async void UpdateRestart_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_updateStarting || _stagedUpdate == null) return;
        _updateStarting = true;
        UpdateOfferError.Visibility = Visibility.Collapsed;
        UpdateRestartText.Text = LocalizationService.Instance["overlays.update.restarting"];
        await HubUpdater.RunStagedInstallerAsync(_stagedUpdate);
        // On success the installer relay is running and the app is shutting down; this runs only if
        // the hub is still here once that shutdown would have happened, i.e. the relay did not start.
        _ = Dispatcher.InvokeAsync(() =>
        {
            _updateStarting = false;
            UpdateRestartText.Text = LocalizationService.Instance["overlays.update.restart"];
            UpdateOfferError.Visibility = Visibility.Visible;
        }, DispatcherPriority.ApplicationIdle);
    }

    // ---- recovery code ---------------------------------------------------------------------

    private void RecoveryCodeCopy_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        try
        {
            Clipboard.SetText(_recoveryCode ?? "");
            RecoveryCodeCopyText.Text = LocalizationService.Instance["overlays.recovery.copied"];
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // Another program holds the clipboard; the code stays on screen to copy by hand.
            RecoveryCodeCopyText.Text = LocalizationService.Instance["overlays.recovery.copy_failed"];
        }
    }

    private void RecoveryCodeDone_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Cleared on Done. This window has no other copy, and AttachOverlays already removed it
        // from the account.
        _recoveryCode = null;
        RecoveryCodeText.Text = "";
        RecoveryCodeOverlay.Visibility = Visibility.Collapsed;
    }

    // ---- tray ------------------------------------------------------------------------------

    private void OnHubClosing(object? sender, CancelEventArgs e)
    {
        // The window really closes on tray Exit, during logout, or when minimize-to-tray is off.
        // Otherwise the close becomes a hide.
        if (_exitRequested || _loggingOut || !HubSettings.Current.MinimizeToTray) return;
        e.Cancel = true;
        HideToTray();
    }

    private void HideToTray()
    {
        // The icon and menu are built on the first hide and then reused. Their labels come from
        // ApplyOverlayTexts.
        if (_tray == null)
        {
            _trayOpenItem = new System.Windows.Forms.ToolStripMenuItem();
            _trayOpenItem.Click += (_, _) => ShowFromTray();
            _trayExitItem = new System.Windows.Forms.ToolStripMenuItem();
            _trayExitItem.Click += (_, _) => ExitFromTray();
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add(_trayOpenItem);
            menu.Items.Add(_trayExitItem);
            _tray = new System.Windows.Forms.NotifyIcon { Icon = TrayIcon(), Text = Title, ContextMenuStrip = menu };
            _tray.DoubleClick += (_, _) => ShowFromTray();
            ApplyOverlayTexts();
        }
        // Closed so that a pending notification load is dropped while the window is hidden.
        CloseNotifications();
        _tray.Visible = true;
        Hide();
    }

    private void ShowFromTray()
    {
        Show();
        // A window that was minimized before hiding comes back in its normal state.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void ExitFromTray()
    {
        // Set before Close so that OnHubClosing lets the close through.
        _exitRequested = true;
        Close();
    }

    private static System.Drawing.Icon TrayIcon()
    {
        try
        {
            // Uses the running exe's icon. It falls back to the generic application icon when
            // there is no path, no icon, or extraction throws.
            if (Environment.ProcessPath is { } exe && System.Drawing.Icon.ExtractAssociatedIcon(exe) is { } icon)
                return icon;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException)
        {
            HubUpdater.Log("tray icon from the exe failed: " + ex.Message);
        }
        return System.Drawing.SystemIcons.Application;
    }
}
