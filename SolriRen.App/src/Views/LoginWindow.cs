/*
 * Runs the sign-in window shown before the hub: it signs in or registers through AccountService,
 * and adds screens for unlocking a saved account, a two-factor code, a recovery-code password
 * reset, a mandatory update, what's-new notes and a rotating banner panel. One form serves most
 * screens: flags such as _isLoginMode, _recoveryMode, _autoLockMode and _totpMode decide what
 * ApplyFormMode and ReapplyRecoveryChrome show, and ApplyTexts relabels everything from the
 * current language. After Loaded the update check runs; a successful sign-in goes through
 * CompleteLoginSuccessAsync, which raises HandOffReady, fades the window and closes it with a
 * result. Generation counters let the newest banner load or fade win over older ones, and
 * _windowClosed stops late async work from touching a closed window.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SolriRen.App.Services;
using SolriRen.App.Theming;
using SolriRen.Shared.Localization;

namespace SolriRen.App.Views;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Used for both the window title and the brand label in ApplyTexts, so it stays the same in
    /// every language.
    /// </summary>
    private const string BrandText = "qualaza Bridge";
    /// <summary>
    /// Checked in ValidatePassword only for a new password, on the register tab or during recovery;
    /// sign-in accepts any non-empty password.
    /// </summary>
    private const int MinPasswordLength = 8;
    /// <summary>
    /// ReferralCodeBox_TextChanged stops appending once this many characters are kept, so a longer
    /// paste is cut to its first 32 allowed characters.
    /// </summary>
    private const int ReferralMaxLength = 32;

    /// <summary>
    /// Shown while the password is in plain text; TogglePasswordVisibility swaps this and the
    /// closed shape.
    /// </summary>
    private static readonly Geometry EyeOpenGeometry = Geometry.Parse(
        "M1,12 C3.5,7 7.5,5 12,5 C16.5,5 20.5,7 23,12 C20.5,17 16.5,19 12,19 C7.5,19 3.5,17 1,12 Z " +
        "M9,12 A3,3 0 1 0 15,12 A3,3 0 1 0 9,12 Z");
    /// <summary>
    /// The masked-state shape; StyleToggle sets it at start, when the masked box is the one
    /// showing.
    /// </summary>
    private static readonly Geometry EyeClosedGeometry = Geometry.Parse(
        "M1,12 C3.5,7 7.5,5 12,5 C16.5,5 20.5,7 23,12 C20.5,17 16.5,19 12,19 C7.5,19 3.5,17 1,12 Z " +
        "M9,12 A3,3 0 1 0 15,12 A3,3 0 1 0 9,12 Z M3,3 L21,21");
    /// <summary>
    /// The toast's icon shape, drawn once in ApplyLayout with the accent brush.
    /// </summary>
    private static readonly Geometry InfoGeometry = Geometry.Parse(
        "F0 M12,2 A10,10 0 1 0 12,22 A10,10 0 1 0 12,2 Z M11,10 H13 V17 H11 Z M11,6.5 H13 V8.5 H11 Z");

    /// <summary>Banner images come from the server's absolute URLs; one client serves them all.</summary>
    private static readonly HttpClient BannerHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// True for the sign-in tab and false for registration; ApplyFormMode, ApplyTexts and the
    /// validators branch on it, and leaving recovery or auto-lock sets it back to true.
    /// </summary>
    private bool _isLoginMode = true;
    /// <summary>
    /// Holds a code that passed verification for the new-password step; cleared when recovery opens
    /// and when it closes.
    /// </summary>
    private string _recoveryVerifiedCode = "";
    private string _totpEmail = "";
    private string _totpPassword = "";
    /// <summary>
    /// One entry per recovery cell: BuildRecoveryCells adds to the three recovery lists together,
    /// so a cell, its text and its border brush share an index that RenderRecoveryCells and the
    /// animations rely on.
    /// </summary>
    private readonly List<SolidColorBrush> _recoveryCellBrushes = new();
    private readonly List<Border> _recoveryCells = new();
    private readonly List<TextBlock> _recoveryCellTexts = new();
    private readonly List<Border> _totpCells = new();
    private readonly List<TextBlock> _totpCellTexts = new();
    private readonly List<SolidColorBrush> _totpCellBrushes = new();

    /// <summary>
    /// Read from SavedAccountsStore in the constructor; the first entry, if any, opens the
    /// auto-lock screen, and the whole list feeds the saved-accounts popup.
    /// </summary>
    private List<SavedAccountsStore.SavedAccount> _savedAccounts = new();
    /// <summary>
    /// The saved account the auto-lock screen unlocks; set by OpenAutoLock and left in place by
    /// LeaveAutoLock, so ApplyTexts and SetSubmitting keep relabelling the unlock button with its
    /// email.
    /// </summary>
    private SavedAccountsStore.SavedAccount? _autoLockAccount;
    /// <summary>
    /// Only banners with an image URL or a title; an empty list after a failed fetch or an empty
    /// answer.
    /// </summary>
    private List<Banner> _banners = new();
    /// <summary>
    /// Decoded images by URL, including null for a URL that failed or is not http or https, so each
    /// URL is fetched at most once per window unless two loads of it overlap.
    /// </summary>
    private readonly Dictionary<string, BitmapImage?> _bannerImages = new();
    /// <summary>
    /// The site-links fetch, shared by StartAsync and every link click; OpenSiteLinkAsync sets it
    /// back to null after a failed result so the next click fetches again.
    /// </summary>
    private Task<SiteLinks?>? _linksFetch;
    /// <summary>
    /// The sidebar's intended state: the slide-out's completion reads it, so reopening during the
    /// slide keeps the sidebar visible.
    /// </summary>
    private bool _langSidebarOpen;
    /// <summary>
    /// Set in OnWindowClosed; the awaited paths of start-up, updates, banners and the hand-off
    /// check it before touching controls.
    /// </summary>
    private bool _windowClosed;
    /// <summary>
    /// The last update status key and whether it was an error, kept so ApplyTexts can redraw the
    /// status line after a language switch.
    /// </summary>
    private string? _updateStatusKey;
    private bool _updateStatusError;

    // Text holders for elements that InitializeComponent builds without one.
    private readonly TextBlock _bannerButtonText = new();
    /// <summary>
    /// ApplyLayout makes these holders the children of the unlock, legal and banner buttons;
    /// ApplyTexts, SetSubmitting and ShowBannerAsync write their text.
    /// </summary>
    private readonly TextBlock _autoLockUnlockText = new();
    private readonly TextBlock _legalCloseText = new();
    private readonly TextBlock _legalAgreeText = new();
    /// <summary>
    /// Found by position among the panel's children in ApplyLayout; null when that layout does not
    /// match, and ApplyTexts then skips it.
    /// </summary>
    private TextBlock? _autoLockBackText;
    private TextBlock? _totpBackText;

    /// <summary>
    /// Raised once per window, by CompleteLoginSuccessAsync after _handOffDone is set and before
    /// the window fades out.
    /// </summary>
    public event Action? HandOffReady;

    public bool IsRomanian => Loc.CurrentLanguage == "ro";

    /// <summary>
    /// The order of steps matters: strings and theme load before ApplyTexts and RefreshThemeVisuals
    /// read them, ApplyLayout styles the bare tree before ApplyFormMode sets visibilities, and
    /// auto-lock opens last so it replaces the just-built sign-in form.
    /// </summary>
    public LoginWindow(AccountService accountService)
    {
        _accountService = accountService;
        InitializeComponent();

        var settings = HubSettings.Current;
        // App.OnStartup loads the strings only in its repair and apply modes, so on the normal
        // path the window does it.
        if (Loc.AvailableLanguages.Count == 0)
            Loc.Initialize("hub", settings.Language, "en");
        // An unknown or empty theme name falls back to System; the name match ignores case, so
        // "dark" and "Dark" both parse.
        if (!Enum.TryParse(settings.Theme, true, out AppTheme theme)) theme = AppTheme.System;
        ThemeService.Instance.Apply(theme);

        ApplyLayout();
        WireInputs();
        // Both handlers, and the recovery language handler, are removed in OnWindowClosed.
        Loc.LanguageChanged += OnLanguageChanged;
        ThemeService.Instance.ThemeChanged += OnThemeChanged;
        Closed += OnWindowClosed;
        // Start-up waits for Loaded, so the email field can take focus and the banner panel
        // already has a measured width for the shimmer.
        Loaded += async (_, _) => await StartAsync();

        ApplyFormMode(animate: false);
        ApplyTexts();
        RefreshThemeVisuals();

        // The newest saved account is first in the file, as SaveAccount writes it, so the window
        // opens unlocked to the account used last.
        _savedAccounts = SavedAccountsStore.Load();
        if (_savedAccounts.Count > 0)
            OpenAutoLock(_savedAccounts[0]);
    }

    // ---- start-up ----------------------------------------------------------

    private async Task StartAsync()
    {
        // Starts the link fetch early so a link click usually finds it done; ??= keeps a fetch a
        // click already started.
        _linksFetch ??= _accountService.GetLinksAsync();
        // Not awaited, so a slow banner fetch never holds up the update check that follows.
        _ = LoadBannersAsync();
        if (!_autoLockMode) EmailBox.Focus();
        await RunStartupChecksAsync();
    }

    private async Task RunStartupChecksAsync()
    {
        // A mandatory newer hub blocks the form until it is installed; the what's-new notes of
        // this version are then moot. EnsureStagedAsync marks whatever it stages as mandatory, so
        // the check runs through CheckOnStartupAsync, which keeps the manifest's flag; an optional
        // update stays in PendingReady for the hub's offer.
        await HubUpdater.CheckOnStartupAsync(_accountService.ServerUrl);
        // The window may have closed, or a sign-in finished, during the check; neither case needs
        // the update screen.
        if (_windowClosed || _handOffDone) return;
        // Only a mandatory staged update blocks the form here; an optional one stays pending for
        // the hub.
        if (HubUpdater.PendingReady is { Mandatory: true } staged)
        {
            // Taken out of PendingReady before the modal shows; from here on _forcedStaged holds
            // it.
            HubUpdater.ConsumePendingReady();
            ShowForcedUpdate(staged);
            return;
        }
        // What's-new notes come only when no mandatory update blocks the form.
        await ShowWhatsNewIfNeededAsync();
    }

    /// <summary>
    /// Shows release notes once per version: notes saved for this version are used first, else the
    /// server's notes. Empty notes mark the version seen at once, while shown notes are marked only
    /// by the OK button.
    /// </summary>
    private async Task ShowWhatsNewIfNeededAsync()
    {
        if (HubSettings.Current.LastWhatsNewVersion == APP_VERSION) return;
        // TakePendingNotes returns null when nothing is saved for this version, and then the notes
        // come from the server.
        string? notes = HubSettings.TakePendingNotes(APP_VERSION)
            ?? await HubUpdater.FetchNotesForCurrentAsync(_accountService.ServerUrl);
        if (string.IsNullOrWhiteSpace(notes))
        {
            HubSettings.MarkWhatsNewSeen(APP_VERSION);
            return;
        }
        // Not marked as seen: the next start fetches the notes again.
        if (_windowClosed || _handOffDone) return;

        WhatsNewText.Inlines.Clear();
        // Line endings are unified before splitting, so "\r\n", "\r" and "\n" all end a line.
        // Blank lines are dropped, a line starting with '#' becomes a bold heading, "- " or "* "
        // becomes a bullet, and the rest of each line goes through MarkdownInlines. For example
        // "## Fixes" becomes a bold "Fixes", and "- Faster start" becomes "•  " followed by
        // "Faster start".
        var lines = notes.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
        bool first = true;
        foreach (var raw in lines)
        {
            var line = raw.TrimEnd();
            if (line.Length == 0) continue;
            // A break goes before each kept line except the first, so no empty line leads or
            // trails the notes.
            if (!first) WhatsNewText.Inlines.Add(new LineBreak());
            first = false;
            if (line.StartsWith("#"))
            {
                WhatsNewText.Inlines.Add(new Run(line.TrimStart('#').Trim()) { FontWeight = FontWeights.Bold });
                continue;
            }
            if (line.StartsWith("- ") || line.StartsWith("* "))
            {
                WhatsNewText.Inlines.Add(new Run("•  "));
                line = line.Substring(2);
            }
            foreach (var inline in MarkdownInlines(line))
                WhatsNewText.Inlines.Add(inline);
        }
        // ApplyTexts fills the modal's title with this version before the modal shows.
        ApplyTexts();
        WhatsNewModal.Visibility = Visibility.Visible;
        FadeIn(WhatsNewModal, 220);
    }

    /// <summary>
    /// Only here are shown notes marked as seen; closing the window without OK leaves them to show
    /// at the next start.
    /// </summary>
    private void WhatsNewOk_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        HubSettings.MarkWhatsNewSeen(APP_VERSION);
        WhatsNewModal.Visibility = Visibility.Collapsed;
    }

    // ---- forced update -----------------------------------------------------

    private void ShowForcedUpdate(HubUpdater.StagedHubUpdate staged)
    {
        // A non-null _forcedStaged blocks CompleteLoginSuccessAsync and lets ApplyTexts fill the
        // modal's version lines.
        _forcedStaged = staged;
        // The popup is a separate window and would otherwise stay on top of the modal.
        SavedAccountsPopup.IsOpen = false;
        UpdRestartBtn.Visibility = Visibility.Visible;
        UpdRetryBtn.Visibility = Visibility.Collapsed;
        SetUpdateBusy(false);
        SetUpdateStatus("login.update.body", false);
        ApplyTexts();
        // A second call, after a successful retry, refreshes the modal's buttons and texts without
        // fading it in again.
        if (UpdateModal.Visibility != Visibility.Visible)
        {
            UpdateModal.Visibility = Visibility.Visible;
            FadeIn(UpdateModal, 220);
        }
    }

    private async void UpdForcedRestart_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // IsEnabled doubles as the busy flag SetUpdateBusy sets, so a click while installing or
        // staging does nothing.
        if (_forcedStaged == null || !UpdRestartBtn.IsEnabled) return;
        SetUpdateBusy(true);
        SetUpdateStatus("login.update.installing", false);
        // On success this shuts the application down so the installer can replace the files.
        await HubUpdater.RunStagedInstallerAsync(_forcedStaged);
        // A closed window means the application is shutting down for the installer, so nothing is
        // left to update.
        if (_windowClosed) return;
        // Still running: the installer relay did not start.
        SetUpdateBusy(false);
        SetUpdateStatus("login.update.install_failed", true);
        UpdRetryBtn.Visibility = Visibility.Visible;
    }

    private async void UpdForcedRetry_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (!UpdRetryBtn.IsEnabled) return;
        SetUpdateBusy(true);
        SetUpdateStatus("login.update.staging", false);
        // Stages the update again: a null result leaves only Retry with an error, while a staged
        // one goes back to the Restart offer through ShowForcedUpdate.
        var staged = await HubUpdater.EnsureStagedAsync(_accountService.ServerUrl);
        if (_windowClosed) return;
        SetUpdateBusy(false);
        if (staged == null)
        {
            UpdRestartBtn.Visibility = Visibility.Collapsed;
            UpdRetryBtn.Visibility = Visibility.Visible;
            SetUpdateStatus("login.update.stage_failed", true);
            return;
        }
        ShowForcedUpdate(staged);
    }

    /// <summary>
    /// Both buttons disable and dim together; the click handlers also test IsEnabled before acting.
    /// </summary>
    private void SetUpdateBusy(bool busy)
    {
        UpdRestartBtn.IsEnabled = !busy;
        UpdRetryBtn.IsEnabled = !busy;
        UpdRestartBtn.Opacity = busy ? 0.6 : 1;
        UpdRetryBtn.Opacity = busy ? 0.6 : 1;
    }

    /// <summary>
    /// The key and the error flag are stored first so ApplyTexts can call this again after a
    /// language switch; the colour is a resource reference, so a theme change recolours it.
    /// </summary>
    private void SetUpdateStatus(string key, bool isError)
    {
        _updateStatusKey = key;
        _updateStatusError = isError;
        UpdStatusText.Text = Loc[key];
        if (isError) UpdStatusText.SetResourceReference(TextBlock.ForegroundProperty, "ErrorTextBrush");
        else UpdStatusText.SetResourceReference(TextBlock.ForegroundProperty, "LoginTextMutedBrush");
    }

    // ---- texts -------------------------------------------------------------

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Language changes may be raised off the UI thread; InvokeAsync queues the handler on it
        // without blocking the caller.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(() => OnLanguageChanged(sender, e));
            return;
        }
        ApplyTexts();
        // The open sidebar is rebuilt so its check mark and highlight follow the new language.
        if (LanguageSidebar.Visibility == Visibility.Visible) RenderLanguageList();
        // The server localizes the banners, so they are fetched again in the new language.
        _ = LoadBannersAsync();
    }

    /// <summary>Sets every text of the window from the current language.</summary>
    private void ApplyTexts()
    {
        Title = BrandText;
        BrandName.Text = BrandText;
        LangCode.Text = Loc.CurrentLanguage.ToUpperInvariant();
        LangButton.ToolTip = Loc["login.lang.title"];
        ThemeLightBtn.ToolTip = Loc["login.theme.light"];
        ThemeDarkBtn.ToolTip = Loc["login.theme.dark"];
        ThemeSystemBtn.ToolTip = Loc["login.theme.system"];
        LoginWebsitePill.Content = Loc["login.links.website"];
        LoginWebsiteTip.Content = Loc["login.links.website_tip"];
        LoginTelegramPill.Content = Loc["login.links.telegram"];
        LoginTelegramTip.Content = Loc["login.links.telegram_tip"];
        // The heading and the submit label depend on the tab, so SwitchMode calls this after
        // changing _isLoginMode.
        AppSubtitle.Text = Loc[_isLoginMode ? "auth.heading.login" : "login.heading.register"];
        AppVersion.Text = "v" + APP_VERSION;

        LoginTabText.Text = Loc["login.tab.login"];
        RegisterTabText.Text = Loc["login.tab.register"];
        EmailFloatLabel.Text = Loc["login.field.email"];
        PasswordFloatLabel.Text = Loc["login.field.password"];
        ConfirmFloatLabel.Text = Loc["login.field.confirm"];
        ReferralFloatLabel.Text = Loc["login.field.referral"];
        ForgotPasswordLink.Text = Loc["login.forgot"];
        RememberMeText.Text = Loc["login.remember"];
        BuildConsent();
        SubmitButtonText.Text = Loc[_isLoginMode ? "login.submit.login" : "login.submit.register"];
        // A visible field error is re-read from the key ShowFieldError stored in its Tag, so it
        // switches language with the rest.
        foreach (var error in new[] { EmailError, PasswordError, ConfirmError })
            if (error.Visibility == Visibility.Visible && error.Tag is string key)
                error.Text = Loc[key];
        if (ConsentError.Visibility == Visibility.Visible)
            ConsentError.Text = Loc["auth.error.consent_required"];

        RecoveryCodeLabel.Text = Loc["login.recover.code_label"];
        RecoveryContinueText.Text = Loc["login.recover.continue"];
        RecoveryVerifyText.Text = Loc["login.recover.verifying"];
        RecoveryBackLink.Text = Loc["login.recover.back"];
        RecoveryBackLink2.Text = Loc["login.recover.back"];
        // While a reset is being submitted the button keeps its busy label, which this leaves
        // alone.
        if (!_recoverySubmitting) RecoverySubmitText.Text = Loc["recover.change_password"];

        // During a request the unlock button keeps the working text SetSubmitting gave it.
        if (_autoLockAccount is { } account && !_isSubmitting)
            _autoLockUnlockText.Text = Loc["login.autolock.unlock"].Replace("{email}", account.Email);
        if (_autoLockBackText != null) _autoLockBackText.Text = Loc["login.autolock.other"];
        if (_totpBackText != null) _totpBackText.Text = Loc["login.totp.back"];

        // Only a toast still showing is redrawn, since HideToast clears the key.
        if (_toastKey != null) RenderToast();
        // The update modal's texts need the staged version, so they are set only once an update is
        // staged.
        if (_forcedStaged != null)
        {
            UpdateCurrentVersion.Text = Loc["login.update.current"].Replace("{version}", APP_VERSION);
            UpdateLatestVersion.Text = Loc["login.update.latest"].Replace("{version}", _forcedStaged.Version);
            UpdRestartText.Text = Loc["login.update.restart"];
            UpdRetryText.Text = Loc["login.update.retry"];
            UpdFallbackLink.Text = Loc["login.update.fallback"];
            if (_updateStatusKey != null) SetUpdateStatus(_updateStatusKey, _updateStatusError);
        }
        WhatsNewTitle.Text = Loc["login.whatsnew.title"].Replace("{version}", APP_VERSION);
        WhatsNewOkText.Text = Loc["common.ok"];
        _legalCloseText.Text = Loc["login.legal.close"];
        _legalAgreeText.Text = Loc["login.legal.agree"];
        // ShowBannerEmpty sets the empty-state texts; here only a visible one is relabelled.
        if (BannerEmptyState.Visibility == Visibility.Visible)
        {
            BannerEmptyText.Text = Loc["login.banner.empty_title"];
            BannerEmptySub.Text = Loc["login.banner.empty_sub"];
        }

        // The TOTP, auto-lock and recovery screens relabel parts of the form for themselves.
        if (_totpMode || _autoLockMode || _recoveryMode)
            ReapplyRecoveryChrome();
    }

    // ---- form mode (login / register) --------------------------------------

    private void ApplyFormMode(bool animate)
    {
        // Returns the form to plain sign-in or registration: registration adds the confirm,
        // referral and consent parts and hides the forgot link and login consent. Every recovery,
        // auto-lock and TOTP panel is collapsed, so the exits from those screens rely on this.
        bool login = _isLoginMode;
        TabBarBorder.Visibility = Visibility.Visible;
        EmailFieldBorder.Visibility = Visibility.Visible;
        PasswordFieldBorder.Visibility = Visibility.Visible;
        // The password field sits closer to the email field on the sign-in tab than on the
        // register tab.
        PasswordFieldBorder.Margin = new Thickness(0, login ? 6 : 12, 0, 0);
        ForgotPasswordLink.Visibility = login ? Visibility.Visible : Visibility.Collapsed;
        RememberMePanel.Visibility = Visibility.Visible;
        LoginConsentText.Visibility = login ? Visibility.Visible : Visibility.Collapsed;
        ConfirmPanel.Visibility = login ? Visibility.Collapsed : Visibility.Visible;
        ReferralPanel.Visibility = login ? Visibility.Collapsed : Visibility.Visible;
        ConsentPanel.Visibility = login ? Visibility.Collapsed : Visibility.Visible;
        SubmitArea.Visibility = Visibility.Visible;
        // The recovery's new-password part lies outside RecoveryPanel, so it is collapsed on its
        // own.
        RecoveryPanel.Visibility = Visibility.Collapsed;
        RecoveryStepPassword.Visibility = Visibility.Collapsed;
        AutoLockPanel.Visibility = Visibility.Collapsed;
        TotpPanel.Visibility = Visibility.Collapsed;
        // A register lock from too_many_attempts shows as a dimmed button, and only on the
        // register tab.
        SubmitButtonBorder.Opacity = !login && _registerLock ? 0.6 : 1;
        MoveTabIndicator(animate);
        RefreshTabVisuals();
    }

    private void LoginTab_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        SwitchMode(login: true);
    }

    private void RegisterTab_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        SwitchMode(login: false);
    }

    private void SwitchMode(bool login)
    {
        // No switch while a request runs, so its reply lands on the form that sent it.
        if (_isLoginMode == login || _isSubmitting) return;
        _isLoginMode = login;
        SavedAccountsPopup.IsOpen = false;
        ClearFieldErrors();
        ApplyFormMode(animate: true);
        ApplyTexts();
        UpdateFloatLabels();
        // The confirm panel fades in after ApplyFormMode made it visible.
        if (!login) FadeIn(ConfirmPanel, 180);
    }

    private void MoveTabIndicator(bool animate)
    {
        // The indicator moves by the login tab's width, so it lines up only after layout;
        // TabBarBorder.SizeChanged calls this again without animation.
        double x = _isLoginMode ? 0 : LoginTabButton.ActualWidth;
        if (animate)
        {
            TabIndicatorTransform.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(x, new Duration(TimeSpan.FromMilliseconds(220))) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }
        else
        {
            // The running animation is cleared first; a held animation value would otherwise
            // override the local X.
            TabIndicatorTransform.BeginAnimation(TranslateTransform.XProperty, null);
            TabIndicatorTransform.X = x;
        }
    }

    private void RefreshTabVisuals()
    {
        // The selected tab's icon and text are white over the violet indicator; the other tab uses
        // the theme's muted colour.
        var muted = ResBrush("LoginTextMuted", "#64748b");
        SetIcon(LoginTabIconBrush, LoginArrowGeometry, _isLoginMode ? Brushes.White : muted);
        SetIcon(RegisterTabIconBrush, PlusGeometry, _isLoginMode ? muted : Brushes.White);
        if (_isLoginMode)
        {
            LoginTabText.Foreground = Brushes.White;
            // A resource reference, unlike the fixed white brush, follows later theme changes.
            RegisterTabText.SetResourceReference(TextBlock.ForegroundProperty, "LoginTextMutedBrush");
        }
        else
        {
            RegisterTabText.Foreground = Brushes.White;
            LoginTabText.SetResourceReference(TextBlock.ForegroundProperty, "LoginTextMutedBrush");
        }
    }

    // ---- validation --------------------------------------------------------

    private string CurrentPassword() => (_passwordVisible ? PasswordVisible.Text : PasswordBox.Password) ?? "";

    /// <summary>
    /// Reads whichever of the masked and plain boxes is showing; the two are copied into each other
    /// only when visibility toggles, so the hidden one may be stale.
    /// </summary>
    private string CurrentConfirmPassword() => (_confirmPasswordVisible ? ConfirmPasswordVisible.Text : ConfirmPasswordBox.Password) ?? "";

    private bool ValidateEmail()
    {
        // Surrounding spaces are ignored; the sign-in and register paths trim the same way before
        // sending.
        string email = EmailBox.Text?.Trim() ?? "";
        if (email.Length == 0) { ShowFieldError(EmailError, "login.error.email_required"); return false; }
        if (!EmailRx.IsMatch(email)) { ShowFieldError(EmailError, "login.error.email_invalid"); return false; }
        ClearFieldError(EmailError);
        return true;
    }

    private bool ValidatePassword()
    {
        string password = CurrentPassword();
        if (password.Length == 0) { ShowFieldError(PasswordError, "login.error.password_required"); return false; }
        // Only a new password (registration or reset) has to meet the length rule.
        if ((!_isLoginMode || _recoveryMode) && password.Length < MinPasswordLength)
        {
            ShowFieldError(PasswordError, "login.error.password_short");
            return false;
        }
        ClearFieldError(PasswordError);
        return true;
    }

    private bool ValidateConfirm()
    {
        string confirm = CurrentConfirmPassword();
        if (confirm.Length == 0) { ShowFieldError(ConfirmError, "login.error.confirm_required"); return false; }
        // An exact, case-sensitive match against the password as typed, with nothing trimmed.
        if (confirm != CurrentPassword()) { ShowFieldError(ConfirmError, "login.error.confirm_mismatch"); return false; }
        ClearFieldError(ConfirmError);
        return true;
    }

    private void ShowFieldError(TextBlock errorBlock, string locKey)
    {
        // The key is kept on the block so a language switch can re-resolve the message.
        errorBlock.Tag = locKey;
        errorBlock.Text = Loc[locKey];
        errorBlock.Visibility = Visibility.Visible;
        // Only the email, password and confirm errors have a field; any other error block changes
        // no border.
        var field = FieldFor(errorBlock);
        if (field != null) field.BorderBrush = ErrorRed;
    }

    private void ClearFieldError(TextBlock errorBlock)
    {
        errorBlock.Tag = null;
        errorBlock.Visibility = Visibility.Collapsed;
        // All borders are redrawn, since the field may still need the focus colour rather than the
        // plain one.
        RefreshFieldBorders();
    }

    private void ClearFieldErrors()
    {
        ClearFieldError(EmailError);
        ClearFieldError(PasswordError);
        ClearFieldError(ConfirmError);
        ClearConsentError();
        // Errors re-check on typing only after a submit; this turns that off until the next
        // submit.
        _validationActive = false;
    }

    /// <summary>
    /// Wrong credentials mark the email field red too, while the message shows under the password.
    /// </summary>
    private void MarkEmailInvalid() => EmailFieldBorder.BorderBrush = ErrorRed;

    private Border? FieldFor(TextBlock errorBlock) =>
        errorBlock == EmailError ? EmailFieldBorder
        : errorBlock == PasswordError ? PasswordFieldBorder
        : errorBlock == ConfirmError ? ConfirmFieldBorder
        : null;

    /// <summary>Red while the field's error shows, accent while it has focus, else the theme border.</summary>
    private void RefreshFieldBorders()
    {
        SetFieldBorder(EmailFieldBorder, EmailError, EmailBox.IsKeyboardFocused);
        // A password field counts as focused when either its masked or its plain box has focus.
        SetFieldBorder(PasswordFieldBorder, PasswordError, PasswordBox.IsKeyboardFocused || PasswordVisible.IsKeyboardFocused);
        SetFieldBorder(ConfirmFieldBorder, ConfirmError, ConfirmPasswordBox.IsKeyboardFocused || ConfirmPasswordVisible.IsKeyboardFocused);
        SetFieldBorder(ReferralFieldBorder, null, ReferralCodeBox.IsKeyboardFocused);
    }

    private static void SetFieldBorder(Border field, TextBlock? error, bool focused)
    {
        // Error wins over focus: a focused field with a visible error stays red.
        if (error?.Visibility == Visibility.Visible) field.BorderBrush = ErrorRed;
        else if (focused) field.BorderBrush = AccentBlue;
        else field.SetResourceReference(Border.BorderBrushProperty, "LoginBorderBrush");
    }

    // ---- submit: sign in / register ----------------------------------------

    private async void Submit_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        await SubmitAsync();
    }

    private async Task SubmitAsync()
    {
        // _handOffDone stops a late Enter or click from signing in again once the hub is opening.
        if (_isSubmitting || _handOffDone) return;
        // From this submit on, visible field errors re-check as the user types.
        _validationActive = true;
        SavedAccountsPopup.IsOpen = false;
        if (_isLoginMode) await SubmitLoginAsync();
        else await SubmitRegisterAsync();
    }

    private async Task SubmitLoginAsync()
    {
        // Single & so both fields are checked and marked at once.
        if (!(ValidateEmail() & ValidatePassword())) return;
        // The email is trimmed; the password goes as typed, spaces included.
        await SignInAsync(EmailBox.Text.Trim(), CurrentPassword());
    }

    private async Task SignInAsync(string email, string password)
    {
        // The busy state blocks Enter, tab switches, the auto-lock back link and new submits until
        // the reply arrives.
        SetSubmitting(true, "login.working.login");
        var (ok, detail, code, totpRequired, retryAfter) =
            await _accountService.LoginAsync(email, password, Loc.CurrentLanguage, null);
        SetSubmitting(false, null);

        if (ok)
        {
            // The account is saved only after the server accepted it, so a refused password is not
            // stored here.
            if (_rememberMe) SaveAccount(email, password);
            await CompleteLoginSuccessAsync();
            return;
        }
        // Either the flag or the code asks for a second factor.
        if (totpRequired || code == "totp_required")
        {
            // The TOTP step saves the account and completes the sign-in once the code passes.
            ShowTotpStep(email, password);
            return;
        }
        // Any other failure leaves auto-lock for the form UnlockAsync filled, where the error can
        // show.
        if (_autoLockMode) LeaveAutoLock();
        switch (code)
        {
            case "invalid_credentials":
                ShowFieldError(PasswordError, "login.error.invalid_credentials");
                MarkEmailInvalid();
                break;
            case "banned":
                // With a reason, the server's text goes into {reason}; the 0 passed as number is
                // unused because RenderToast prefers raw text.
                if (string.IsNullOrWhiteSpace(detail)) ShowToastKey("auth.error.banned", true);
                else ShowToast("login.error.banned_reason", true, "{reason}", 0, detail);
                break;
            case "too_many_attempts":
                // RetryMinutes rounds the server's seconds up to whole minutes: 61 seconds shows
                // as 2 minutes, 0 as 1.
                ShowToast("login.error.too_many", false, "{minutes}", RetryMinutes(retryAfter), null);
                break;
            case "net_error":
                ShowToastKey("login.error.network", false);
                break;
            default:
                ShowToastKey("login.error.generic", true);
                break;
        }
    }

    private async Task SubmitRegisterAsync()
    {
        // Checked before validation, so no field errors show while the lock holds.
        if (_registerLock)
        {
            ShowToastKey("login.error.too_many_wait", false);
            return;
        }
        // Every check runs so all problems are marked together.
        bool valid = ValidateEmail() & ValidatePassword() & ValidateConfirm();
        // &= still runs ValidateConsent when earlier checks failed, so the consent error shows
        // with the others.
        valid &= ValidateConsent();
        if (!valid) return;

        string email = EmailBox.Text.Trim();
        string password = CurrentPassword();
        // An empty referral is sent as null rather than as an empty code.
        string referral = ReferralCodeBox.Text.Trim();
        SetSubmitting(true, "login.working.register");
        var (ok, code, retryAfter) = await _accountService.RegisterAsync(
            email, password, referral.Length == 0 ? null : referral, Loc.CurrentLanguage);
        SetSubmitting(false, null);

        if (ok)
        {
            // RegisterAsync signed the new account in and kept its recovery code for the hub.
            if (_rememberMe) SaveAccount(email, password);
            await CompleteLoginSuccessAsync();
            return;
        }
        switch (code)
        {
            case "email_taken":
                ShowFieldError(EmailError, "login.error.email_taken");
                break;
            case "weak_password":
                ShowFieldError(PasswordError, "auth.error.weak_password");
                break;
            case "invalid":
                ShowToastKey("login.error.register_invalid", false);
                break;
            case "too_many_attempts":
                // Besides telling the user the wait, the register button is locked for it so
                // repeated clicks stay local.
                StartRegisterLock(retryAfter);
                ShowToast("login.error.too_many", false, "{minutes}", RetryMinutes(retryAfter), null);
                break;
            case "net_error":
                ShowToastKey("login.error.network", false);
                break;
            default:
                ShowToastKey("login.error.generic", true);
                break;
        }
    }

    /// <summary>Seconds to whole minutes, rounded up, at least one.</summary>
    private static int RetryMinutes(int seconds) => Math.Max(1, (int)Math.Ceiling(seconds / 60.0));

    /// <summary>
    /// After too_many_attempts the register button stays locked for the server's wait, so repeated
    /// clicks do not keep hitting the limit.
    /// </summary>
    private void StartRegisterLock(int seconds)
    {
        _registerLock = true;
        // The timer is made once and reused; each new lock restarts it with the new interval.
        if (_registerLockTimer == null)
        {
            _registerLockTimer = new DispatcherTimer();
            _registerLockTimer.Tick += (_, _) =>
            {
                _registerLockTimer.Stop();
                _registerLock = false;
                SubmitButtonBorder.Opacity = 1;
            };
        }
        _registerLockTimer.Stop();
        // At least five seconds, so a zero or missing wait still holds the button: 0 gives 5
        // seconds, 90 gives 90.
        _registerLockTimer.Interval = TimeSpan.FromSeconds(Math.Max(5, seconds));
        _registerLockTimer.Start();
        // On the sign-in tab the button stays bright; ApplyFormMode dims it when the user switches
        // to register.
        if (!_isLoginMode) SubmitButtonBorder.Opacity = 0.6;
    }

    private void SetSubmitting(bool on, string? actionKey)
    {
        // _isSubmitting is the gate that SubmitAsync, SwitchMode, UnlockAsync, AutoLockBack_Click,
        // ForgotPassword_Click and the Enter key test.
        _isSubmitting = on;
        if (on)
        {
            SubmitContent.Visibility = Visibility.Collapsed;
            LoadingActionText.Text = actionKey == null ? "" : Loc[actionKey];
            LoadingSpinner.Visibility = Visibility.Visible;
            SubmitButtonBorder.Background = SubmitViolet;
            AutoLockUnlockBtn.Opacity = 0.7;
            // On the auto-lock screen the unlock button shows the working text as well.
            if (_autoLockMode && actionKey != null) _autoLockUnlockText.Text = Loc[actionKey];
            // The dots restart from the first each time a request begins.
            _loadingDotState = 0;
            RenderDots(Dot1, Dot2, Dot3, _loadingDotState);
            if (_loadingTimer == null)
            {
                _loadingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
                _loadingTimer.Tick += (_, _) =>
                {
                    // Cycles 0, 1, 2, 0 …, one step every 300 ms, lighting one dot at a time.
                    _loadingDotState = (_loadingDotState + 1) % 3;
                    RenderDots(Dot1, Dot2, Dot3, _loadingDotState);
                };
            }
            _loadingTimer.Start();
        }
        else
        {
            _loadingTimer?.Stop();
            LoadingSpinner.Visibility = Visibility.Collapsed;
            SubmitContent.Visibility = Visibility.Visible;
            AutoLockUnlockBtn.Opacity = 1;
            // The unlock label returns to its email text once the request ends.
            if (_autoLockAccount is { } account)
                _autoLockUnlockText.Text = Loc["login.autolock.unlock"].Replace("{email}", account.Email);
        }
    }

    /// <summary>
    /// The active dot is fully opaque and the other two at 0.35; any value other than 0 to 2 dims
    /// all three.
    /// </summary>
    private static void RenderDots(Border dot1, Border dot2, Border dot3, int active)
    {
        dot1.Opacity = active == 0 ? 1 : 0.35;
        dot2.Opacity = active == 1 ? 1 : 0.35;
        dot3.Opacity = active == 2 ? 1 : 0.35;
    }

    private async Task CompleteLoginSuccessAsync()
    {
        // A sign-in that was on its way when the mandatory update came up does not pass it.
        if (_handOffDone || _windowClosed || _forcedStaged != null) return;
        // Set before anything is awaited, so a second success, Enter or Close in the meantime
        // finds the hand-off done.
        _handOffDone = true;
        // Timers stop so nothing redraws or rotates the fading window.
        _bannerTimer?.Stop();
        _toastTimer?.Stop();
        SavedAccountsPopup.IsOpen = false;
        // App opens the hub behind this window here; the short fade lets it appear first.
        HandOffReady?.Invoke();
        // The whole window content fades from opaque to transparent over 200 ms.
        RootHost.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(200))));
        // A little longer than the 200 ms fade, so the content is transparent when the window
        // closes.
        await Task.Delay(220);
        if (_windowClosed) return;
        // Setting DialogResult throws unless the window was shown with ShowDialog; Close then ends
        // it instead.
        try { DialogResult = true; }
        catch (InvalidOperationException) { Close(); }
    }

    // ---- remember me / saved accounts --------------------------------------

    private void RememberMe_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Only the flag and the check mark change here; SaveAccount reads the flag after a
        // successful sign-in or registration.
        _rememberMe = !_rememberMe;
        RememberMeCheck.Text = _rememberMe ? "✓" : "";
        // Stays blue while the pointer is over the box; MouseLeave settles it.
        SetCheckBorder(RememberMeCheckBorder, blue: true);
    }

    private void RememberMe_MouseEnter(object sender, MouseEventArgs e) => SetCheckBorder(RememberMeCheckBorder, blue: true);

    /// <summary>
    /// Once the pointer leaves, the box stays blue only while remember me is on.
    /// </summary>
    private void RememberMe_MouseLeave(object sender, MouseEventArgs e) => SetCheckBorder(RememberMeCheckBorder, _rememberMe);

    /// <summary>
    /// Writes the account in SavedAccountsStore's format: one line per account,
    /// "base64(DPAPI(email))|base64(DPAPI(password))". The line for the same email is replaced and
    /// the newest account comes first; the others are the ones SavedAccountsStore.Load() reads.
    /// </summary>
    private void SaveAccount(string email, string password)
    {
        try
        {
            // The new entry goes first, so the constructor's auto-lock opens this account at the
            // next start.
            var lines = new List<string> { ProtectText(email) + "|" + ProtectText(password) };
            // Other accounts are written back from their loaded values; an entry with the same
            // email in any letter case is dropped, so the new password replaces the old.
            foreach (var saved in SavedAccountsStore.Load())
                if (!string.Equals(saved.Email, email, StringComparison.OrdinalIgnoreCase))
                    lines.Add(ProtectText(saved.Email) + "|" + ProtectText(saved.Password));
            string text = string.Join(Environment.NewLine, lines) + Environment.NewLine;
            AtomicFile.WriteText(SavedAccountsFile, text);
            AtomicFile.WriteText(SavedAccountsFile + ".bak", text);
        }
        catch
        {
            // Remembering is a convenience: a failed write leaves sign-in unaffected.
            AtomicFile.TryCleanTemp(SavedAccountsFile);
            AtomicFile.TryCleanTemp(SavedAccountsFile + ".bak");
        }
    }

    /// <summary>
    /// DPAPI with the current-user scope ties the data to this Windows user; Base64 has no '|' or
    /// line breaks, which the format uses as separators.
    /// </summary>
    private static string ProtectText(string value) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));

    private void OpenSavedAccountsPopup()
    {
        // The popup belongs to the sign-in form alone, while the email field has focus and some
        // account is saved; otherwise it closes.
        if (!_isLoginMode || _recoveryMode || _autoLockMode || _totpMode || _savedAccounts.Count == 0
            || !EmailBox.IsKeyboardFocused)
        {
            SavedAccountsPopup.IsOpen = false;
            return;
        }
        // Typed text filters by case-insensitive substring, so empty text lists every saved
        // account.
        string filter = EmailBox.Text?.Trim() ?? "";
        SavedAccountsHost.Children.Clear();
        foreach (var account in _savedAccounts)
        {
            if (filter.Length > 0 && !account.Email.Contains(filter, StringComparison.OrdinalIgnoreCase)) continue;
            // Once the field holds exactly a saved address there is nothing left to pick.
            if (string.Equals(account.Email, filter, StringComparison.OrdinalIgnoreCase)) continue;
            var text = new TextBlock { Text = account.Email, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
            text.SetResourceReference(TextBlock.ForegroundProperty, "LoginTextBrush");
            var row = new Border
            {
                Padding = new Thickness(10, 8, 10, 8),
                CornerRadius = new CornerRadius(8),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Child = text
            };
            row.MouseEnter += (_, _) => row.SetResourceReference(Border.BackgroundProperty, "LoginInputBrush");
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
            // A copy per row, so each click handler fills its own account rather than the loop's
            // last.
            var picked = account;
            row.MouseLeftButtonDown += (_, args) =>
            {
                args.Handled = true;
                FillFromSaved(picked);
            };
            SavedAccountsHost.Children.Add(row);
        }
        // No matching rows, as when the field already holds a saved address exactly, closes the
        // popup.
        if (SavedAccountsHost.Children.Count == 0)
        {
            SavedAccountsPopup.IsOpen = false;
            return;
        }
        // As wide as the email field, but never under 200.
        SavedAccountsPopup.Width = Math.Max(200, EmailFieldBorder.ActualWidth);
        SavedAccountsPopup.IsOpen = true;
    }

    private void FillFromSaved(SavedAccountsStore.SavedAccount account)
    {
        SavedAccountsPopup.IsOpen = false;
        EmailBox.Text = account.Email;
        // The saved password goes into the masked box, so a plain view switches back first.
        if (_passwordVisible) TogglePasswordVisibility();
        PasswordBox.Password = account.Password;
        // Set after the password: PasswordChanged clears the flag for a typed password.
        _filledFromSaved = true;
        // Picking a saved account keeps it remembered, so a successful sign-in writes it to the
        // front of the file again.
        _rememberMe = true;
        RememberMeCheck.Text = "✓";
        SetCheckBorder(RememberMeCheckBorder, blue: true);
        ClearFieldErrors();
        UpdateFloatLabels();
        PasswordBox.Focus();
    }

    // ---- auto-lock ---------------------------------------------------------

    private void OpenAutoLock(SavedAccountsStore.SavedAccount account)
    {
        _autoLockAccount = account;
        _autoLockMode = true;
        // Remember me is forced on, so unlocking saves the account again at the front.
        _rememberMe = true;
        RememberMeCheck.Text = "✓";
        SetCheckBorder(RememberMeCheckBorder, blue: true);
        // The TOTP panel is hidden so only the unlock screen shows.
        TotpPanel.Visibility = Visibility.Collapsed;
        AutoLockPanel.Visibility = Visibility.Visible;
        ApplyTexts();
    }

    private void LeaveAutoLock()
    {
        _autoLockMode = false;
        AutoLockPanel.Visibility = Visibility.Collapsed;
        // Restores the version text's size to the 11 ApplyLayout gives it.
        AppVersion.FontSize = 11;
        // Auto-lock always returns to the sign-in tab.
        _isLoginMode = true;
        ApplyFormMode(animate: false);
        ApplyTexts();
        UpdateFloatLabels();
    }

    private async void AutoLockUnlock_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        await UnlockAsync();
    }

    private async Task UnlockAsync()
    {
        // Besides the busy and hand-off guards, there must be an account to unlock.
        if (_isSubmitting || _handOffDone || _autoLockAccount is not { } account) return;
        // The form holds the account too, so a failure or the TOTP back link returns to a filled form.
        EmailBox.Text = account.Email;
        // The saved password goes into the masked box, so a plain view switches back first.
        if (_passwordVisible) TogglePasswordVisibility();
        PasswordBox.Password = account.Password;
        _filledFromSaved = true;
        await SignInAsync(account.Email, account.Password);
    }

    private void AutoLockBack_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // No leaving while the unlock request runs.
        if (_isSubmitting) return;
        LeaveAutoLock();
        // The form starts empty for another account; the saved account stays in the store.
        EmailBox.Text = "";
        PasswordBox.Password = "";
        PasswordVisible.Text = "";
        _filledFromSaved = false;
        UpdateFloatLabels();
        EmailBox.Focus();
    }

    // ---- password visibility -----------------------------------------------

    private void TogglePassword_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // A password filled from the saved accounts is never shown in plain text: revealing
        // clears it, and the user types it instead.
        if (_filledFromSaved && !_passwordVisible)
        {
            PasswordBox.Password = "";
            _filledFromSaved = false;
        }
        TogglePasswordVisibility();
        if (_passwordVisible)
        {
            PasswordVisible.Focus();
            // The caret goes to the end so typing continues the password.
            PasswordVisible.CaretIndex = PasswordVisible.Text.Length;
        }
        else PasswordBox.Focus();
    }

    private void TogglePasswordVisibility()
    {
        // On each switch the box about to show takes the other's text, so CurrentPassword reads
        // the same value from either.
        _passwordVisible = !_passwordVisible;
        if (_passwordVisible) PasswordVisible.Text = PasswordBox.Password;
        else PasswordBox.Password = PasswordVisible.Text;
        PasswordVisible.Visibility = _passwordVisible ? Visibility.Visible : Visibility.Collapsed;
        PasswordBox.Visibility = _passwordVisible ? Visibility.Collapsed : Visibility.Visible;
        EyeSlash.Data = _passwordVisible ? EyeOpenGeometry : EyeClosedGeometry;
    }

    private void ToggleConfirmPassword_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The same swap as TogglePasswordVisibility, for the confirm field, followed by focus and
        // caret at the end.
        _confirmPasswordVisible = !_confirmPasswordVisible;
        if (_confirmPasswordVisible) ConfirmPasswordVisible.Text = ConfirmPasswordBox.Password;
        else ConfirmPasswordBox.Password = ConfirmPasswordVisible.Text;
        ConfirmPasswordVisible.Visibility = _confirmPasswordVisible ? Visibility.Visible : Visibility.Collapsed;
        ConfirmPasswordBox.Visibility = _confirmPasswordVisible ? Visibility.Collapsed : Visibility.Visible;
        ConfirmEyeSlash.Data = _confirmPasswordVisible ? EyeOpenGeometry : EyeClosedGeometry;
        if (_confirmPasswordVisible)
        {
            ConfirmPasswordVisible.Focus();
            ConfirmPasswordVisible.CaretIndex = ConfirmPasswordVisible.Text.Length;
        }
        else ConfirmPasswordBox.Focus();
    }

    // ---- referral ----------------------------------------------------------

    private void ReferralCodeBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Codes are upper-case letters, digits, '-' and '_': spaces and other characters from a
        // paste are dropped and letters are upper-cased.
        var raw = ReferralCodeBox.Text ?? "";
        var clean = new StringBuilder();
        foreach (var c in raw.ToUpperInvariant())
            if ((char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_') && clean.Length < ReferralMaxLength)
                clean.Append(c);
        // Example: pasting "ab c-12!" upper-cases to "AB C-12!", drops the space and '!' and keeps
        // "ABC-12".
        if (clean.ToString() != raw)
        {
            // Assigning raises TextChanged again, which then finds the text clean.
            int caret = Math.Min(clean.Length, ReferralCodeBox.CaretIndex);
            ReferralCodeBox.Text = clean.ToString();
            // The caret keeps its place, capped at the new length, since assigning Text would move
            // it.
            ReferralCodeBox.CaretIndex = caret;
            return;
        }
        UpdateFloatLabels();
    }

    // ---- forgot password / recovery ----------------------------------------

    private void ForgotPassword_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_isSubmitting) return;
        // Recovery mode makes ValidatePassword apply the length rule and keeps Enter from
        // submitting the sign-in form.
        _recoveryMode = true;
        SavedAccountsPopup.IsOpen = false;
        ClearFieldErrors();
        // Status from an earlier attempt is cleared, and the code starts empty.
        HideRecoveryStatus();
        _recoveryVerifiedCode = "";
        RecoveryCodeInput.Text = "";
        // Also draws (and on first use builds) the code cells.
        SetRecoveryStep(false);
        FadeIn(RecoveryPanel, 220);
        // The code is checked against the email, so an empty or bad email is asked for first.
        string email = EmailBox.Text?.Trim() ?? "";
        if (email.Length > 0 && EmailRx.IsMatch(email)) RecoveryCodeInput.Focus();
        else EmailBox.Focus();
    }

    private void SetRecoveryStep(bool passwordStep)
    {
        // On the password step the whole code panel hides and the separate new-password part
        // shows.
        RecoveryPanel.Visibility = passwordStep ? Visibility.Collapsed : Visibility.Visible;
        RecoveryStepCode.Visibility = passwordStep ? Visibility.Collapsed : Visibility.Visible;
        RecoveryStepPassword.Visibility = passwordStep ? Visibility.Visible : Visibility.Collapsed;
        // The verified code belongs to this email, so it cannot change on the password step.
        EmailBox.IsReadOnly = passwordStep;
        if (passwordStep)
        {
            // The new password starts empty rather than reusing what the sign-in form held.
            PasswordBox.Password = "";
            PasswordVisible.Text = "";
            ConfirmPasswordBox.Password = "";
            ConfirmPasswordVisible.Text = "";
            _filledFromSaved = false;
        }
        // Reads the step from RecoveryStepPassword's visibility, so it runs after it is set.
        ReapplyRecoveryChrome();
        UpdateFloatLabels();
    }

    private void ClearRecoveryFieldErrors()
    {
        ClearFieldError(EmailError);
        ClearFieldError(PasswordError);
        ClearFieldError(ConfirmError);
        RecoveryPasswordError.Visibility = Visibility.Collapsed;
        // ClearValue drops the local red border AnimateCellsError set, so the card's own styling
        // shows again.
        RecoveryCodeCard.ClearValue(Border.BorderBrushProperty);
    }

    private void RecoveryBack_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // No leaving while a code check or a reset request runs.
        if (_recoveryVerifying || _recoverySubmitting) return;
        CloseRecovery();
    }

    /// <summary>
    /// Leaves the recovery screen, and restores the form after the TOTP step, which closes
    /// through here too.
    /// </summary>
    private void CloseRecovery()
    {
        // Read before clearing: only a real recovery wipes the password fields, while leaving the
        // TOTP step keeps the sign-in password.
        bool wasRecovery = _recoveryMode;
        _recoveryMode = false;
        _recoveryVerifiedCode = "";
        StopRecoveryVerifyUi();
        HideRecoveryStatus();
        RecoveryCodeInput.Text = "";
        // The code step is made visible again so the next recovery starts there.
        RecoveryStepCode.Visibility = Visibility.Visible;
        // Unlocks the email field the password step made read-only.
        EmailBox.IsReadOnly = false;
        ClearRecoveryFieldErrors();
        if (wasRecovery)
        {
            // The new-password fields of the recovery are not the sign-in password.
            PasswordBox.Password = "";
            PasswordVisible.Text = "";
            ConfirmPasswordBox.Password = "";
            ConfirmPasswordVisible.Text = "";
        }
        AppVersion.FontSize = 11;
        _isLoginMode = true;
        ApplyFormMode(animate: false);
        ApplyTexts();
        UpdateFloatLabels();
        FadeIn(EmailFieldBorder, 180);
    }

    private void RecoveryCells_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // The cells are only drawings; focus goes to the hidden input that takes the keys.
        RecoveryCodeInput.Focus();
    }

    private async void RecoveryCodeInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Keeps only characters of the code alphabet, upper-cased, so a pasted "abcd-efgh-..."
        // lands as "ABCDEFGH...".
        var raw = RecoveryCodeInput.Text ?? "";
        var clean = new StringBuilder();
        foreach (var c in raw.ToUpperInvariant())
            if (RecoveryAlphabet.IndexOf(c) >= 0 && clean.Length < RecoveryCodeLength)
                clean.Append(c);
        // Assigning the cleaned text raises this handler again, which then passes this check; the
        // caret goes to the end.
        if (clean.ToString() != raw)
        {
            RecoveryCodeInput.Text = clean.ToString();
            RecoveryCodeInput.CaretIndex = clean.Length;
            return;
        }
        // While a code is being checked the cells show the pulse, so typing does not redraw them.
        if (_recoveryVerifying) return;
        if (_recoveryStatusError)
        {
            // Editing the code clears the last attempt's error.
            HideRecoveryStatus();
            RecoveryCodeCard.ClearValue(Border.BorderBrushProperty);
        }
        RenderRecoveryCells();
        // A full code starts the check at once, without the Continue button.
        if (_recoveryMode && clean.Length == RecoveryCodeLength)
            await VerifyRecoveryCodeAsync(clean.ToString());
    }

    private async void RecoveryContinue_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_recoveryVerifying) return;
        string clean = RecoveryCodeInput.Text ?? "";
        // A short code shakes the cells and asks for the rest instead of being sent.
        if (clean.Length < RecoveryCodeLength)
        {
            AnimateCellsError();
            ShowRecoveryStatusKey("login.recover.code_incomplete", true);
            RecoveryCodeInput.Focus();
            return;
        }
        await VerifyRecoveryCodeAsync(clean);
    }

    /// <summary>
    /// The theme's border colour when that resource is a solid brush; else a fixed dark or light
    /// colour by theme.
    /// </summary>
    private Color RecoveryIdleBorderColor() =>
        TryFindResource("LoginBorderBrush") is SolidColorBrush brush
            ? brush.Color
            : ParseColor(ThemeService.Instance.IsDark ? "#2A3550" : "#CBD5E1");

    /// <summary>
    /// Mirrors RecoveryCodeInput in the cells: its character, the caret in the first empty cell
    /// while the input has focus, blank otherwise. Builds the cells on first use.
    /// </summary>
    private void RenderRecoveryCells()
    {
        // The cells are built and the input's focus handlers attached once, the first time this
        // runs.
        if (!_recoveryCellsHooked)
        {
            _recoveryCellsHooked = true;
            BuildRecoveryCells();
            RecoveryCodeInput.GotFocus += (_, _) => { if (!_recoveryVerifying) RenderRecoveryCells(); };
            RecoveryCodeInput.LostFocus += (_, _) => { if (!_recoveryVerifying) RenderRecoveryCells(); };
        }
        string text = RecoveryCodeInput.Text ?? "";
        var idle = RecoveryIdleBorderColor();
        var caretBrush = new SolidColorBrush(RecoveryAccent);
        for (int i = 0; i < _recoveryCells.Count; i++)
        {
            bool filled = i < text.Length;
            // The caret cell is the first empty one, and only while the input has focus: with 5
            // characters typed, cells 0 to 4 show them and cell 5 blinks '|'.
            bool caret = i == text.Length && RecoveryCodeInput.IsFocused;
            var tx = _recoveryCellTexts[i];
            // Any blink from an earlier render is cleared and opacity set to 1, so a filled cell
            // is not left fading.
            tx.BeginAnimation(UIElement.OpacityProperty, null);
            tx.Opacity = 1;
            if (filled)
            {
                tx.Text = text[i].ToString();
                tx.SetResourceReference(TextBlock.ForegroundProperty, "LoginTextBrush");
            }
            else if (caret)
            {
                tx.Text = "|";
                tx.Foreground = caretBrush;
                tx.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(430)))
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever
                    });
            }
            else tx.Text = "";
            // A running pulse or error animation would hide the local colour.
            _recoveryCellBrushes[i].BeginAnimation(SolidColorBrush.ColorProperty, null);
            // Filled cells and the caret cell take the accent border; empty ones the idle colour.
            _recoveryCellBrushes[i].Color = (filled || caret) ? RecoveryAccent : idle;
            // The caret cell gets a 2-pixel border, the others 1.5.
            _recoveryCells[i].BorderThickness = new Thickness(caret ? 2 : 1.5);
        }
    }

    /// <summary>Two rows of three groups of four cells, a dash between the groups.</summary>
    private void BuildRecoveryCells()
    {
        // Groups are split over two rows, the first taking the extra one when the count is odd: 6
        // groups give 3 per row, 5 give 3 then 2.
        int groups = RecoveryCodeLength / RecoveryGroupSize;
        int groupsPerRow = (groups + 1) / 2;
        StackPanel? row = null;
        for (int g = 0; g < groups; g++)
        {
            // A group that starts a row opens a new row, with an 8-pixel gap above all but the
            // first; any other group is preceded by a dash.
            if (g % groupsPerRow == 0)
            {
                row = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, g == 0 ? 0 : 8, 0, 0)
                };
                RecoveryCellsHost.Children.Add(row);
            }
            else
            {
                var dash = new TextBlock
                {
                    Text = "–",
                    Width = 14,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                dash.SetResourceReference(TextBlock.ForegroundProperty, "LoginTextMutedBrush");
                row!.Children.Add(dash);
            }
            for (int c = 0; c < RecoveryGroupSize; c++)
            {
                var text = new TextBlock
                {
                    FontSize = 15,
                    FontWeight = FontWeights.Bold,
                    FontFamily = new FontFamily("Consolas"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                text.SetResourceReference(TextBlock.ForegroundProperty, "LoginTextBrush");
                // Each cell has its own brush, so the pulse and error animations can colour the
                // cells one by one.
                var brush = new SolidColorBrush(RecoveryIdleBorderColor());
                var cell = new Border
                {
                    Width = 22,
                    Height = 34,
                    Margin = new Thickness(c == 0 ? 0 : 3, 0, 0, 0),
                    BorderBrush = brush,
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(6),
                    Child = text
                };
                cell.SetResourceReference(Border.BackgroundProperty, "LoginInputBrush");
                // The three lists grow together, keeping one index for a cell, its text and its
                // brush.
                _recoveryCells.Add(cell);
                _recoveryCellTexts.Add(text);
                _recoveryCellBrushes.Add(brush);
                row!.Children.Add(cell);
            }
        }
    }

    private void StartRecoveryVerifyUi()
    {
        // The Continue button gives way to the animated dots; StopRecoveryVerifyUi swaps them
        // back.
        RecoveryContinueBtn.Visibility = Visibility.Collapsed;
        RecoveryVerifyText.Text = Loc["login.recover.verifying"];
        RecoveryVerifyPanel.Visibility = Visibility.Visible;
        _recoveryDotState = 0;
        RenderDots(RecDot1, RecDot2, RecDot3, _recoveryDotState);
        if (_recoveryDotTimer == null)
        {
            // Made once on first use, stepping the dots every 320 ms.
            _recoveryDotTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(320) };
            _recoveryDotTimer.Tick += (_, _) =>
            {
                _recoveryDotState = (_recoveryDotState + 1) % 3;
                RenderDots(RecDot1, RecDot2, RecDot3, _recoveryDotState);
            };
        }
        _recoveryDotTimer.Start();
    }

    private void StopRecoveryVerifyUi()
    {
        _recoveryDotTimer?.Stop();
        RecoveryVerifyPanel.Visibility = Visibility.Collapsed;
        RecoveryContinueBtn.Visibility = Visibility.Visible;
    }

    /// <summary>A wave of accent colour runs over the cells while the code is being checked.</summary>
    private void AnimateCellsPulse(bool on)
    {
        var idle = RecoveryIdleBorderColor();
        for (int i = 0; i < _recoveryCellBrushes.Count; i++)
        {
            var brush = _recoveryCellBrushes[i];
            if (!on)
            {
                // Off removes the animation so the plain idle colour applies again.
                brush.BeginAnimation(SolidColorBrush.ColorProperty, null);
                brush.Color = idle;
                continue;
            }
            // Each cell starts 35 ms after the previous one, so the colour runs along the cells as
            // a wave; cell 10 begins at 350 ms.
            brush.BeginAnimation(SolidColorBrush.ColorProperty,
                new ColorAnimation(idle, RecoveryAccent, new Duration(TimeSpan.FromMilliseconds(520)))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = TimeSpan.FromMilliseconds(i * 35)
                });
        }
    }

    private void AnimateCellsError()
    {
        var bad = ((SolidColorBrush)ErrorRed).Color;
        for (int i = 0; i < _recoveryCellBrushes.Count; i++)
        {
            // Cells turn red 15 ms apart; with the default fill each holds red until
            // RenderRecoveryCells or the pulse replaces the animation.
            _recoveryCellBrushes[i].BeginAnimation(SolidColorBrush.ColorProperty,
                new ColorAnimation(bad, new Duration(TimeSpan.FromMilliseconds(140)))
                { BeginTime = TimeSpan.FromMilliseconds(i * 15) });
        }
        RecoveryCodeCard.BorderBrush = ErrorRed;
        // A short horizontal shake of the card.
        var shake = new TranslateTransform();
        // A fresh transform each time, so a new shake starts from rest.
        RecoveryCodeCard.RenderTransform = shake;
        // Five key frames 72 ms apart: -8, 7, -5 and 3 pixels, then back to 0 at 360 ms.
        var keys = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(360) };
        double[] offsets = { -8, 7, -5, 3, 0 };
        for (int k = 0; k < offsets.Length; k++)
            keys.KeyFrames.Add(new LinearDoubleKeyFrame(offsets[k], KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(72 * (k + 1)))));
        shake.BeginAnimation(TranslateTransform.XProperty, keys);
    }

    private void AnimateCellsSuccess()
    {
        // The cells turn the success colour 12 ms apart and hold it until they are redrawn.
        for (int i = 0; i < _recoveryCellBrushes.Count; i++)
        {
            _recoveryCellBrushes[i].BeginAnimation(SolidColorBrush.ColorProperty,
                new ColorAnimation(RecoverySuccess, new Duration(TimeSpan.FromMilliseconds(180)))
                { BeginTime = TimeSpan.FromMilliseconds(i * 12) });
        }
    }

    // ---- toast -------------------------------------------------------------

    private void ShowToastKey(string locKey, bool hasLink) => ShowToast(locKey, hasLink, null, 0, null);

    /// <summary>
    /// The toast keeps its key (and the value for a placeholder: a number or the server's raw
    /// text), so a language switch redraws it.
    /// </summary>
    private void ShowToast(string locKey, bool hasLink, string? argToken, int argValue, string? raw)
    {
        // Everything RenderToast needs is stored before drawing, so ApplyTexts can redraw the same
        // toast in a new language.
        _toastKey = locKey;
        _toastHasLink = hasLink;
        _toastArgToken = argToken;
        _toastArgValue = argValue;
        _toastRaw = raw;
        RenderToast();
        ToastPanel.Visibility = Visibility.Visible;
        // Fades in from transparent each time, even over a toast already showing.
        ToastPanel.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(180))));
        ToastTransform.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(16, 0, new Duration(TimeSpan.FromMilliseconds(220))) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        // Made once; each tick closes the toast.
        if (_toastTimer == null)
        {
            _toastTimer = new DispatcherTimer();
            _toastTimer.Tick += (_, _) => HideToast();
        }
        _toastTimer.Stop();
        // A toast with the support link stays 8 seconds and others 5; a new toast restarts the
        // count.
        _toastTimer.Interval = TimeSpan.FromSeconds(hasLink ? 8 : 5);
        _toastTimer.Start();
    }

    private void RenderToast()
    {
        if (_toastKey == null) return;
        string text = Loc[_toastKey];
        if (_toastArgToken != null)
            text = text.Replace(_toastArgToken, _toastRaw ?? _toastArgValue.ToString());
        ToastText.Text = text;
        ToastLink.Text = Loc["login.toast.support"];
        // The support link shows only for toasts that asked for it.
        ToastLink.Visibility = _toastHasLink ? Visibility.Visible : Visibility.Collapsed;
    }

    private void HideToast()
    {
        _toastTimer?.Stop();
        // Clearing the key marks the toast as leaving; a ShowToast during the fade sets a key
        // again, which the fade's end checks.
        _toastKey = null;
        var fade = new DoubleAnimation(0, new Duration(TimeSpan.FromMilliseconds(160)));
        fade.Completed += (_, _) =>
        {
            // A toast shown during the fade set a key again and stays.
            if (_toastKey == null) ToastPanel.Visibility = Visibility.Collapsed;
        };
        ToastPanel.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    // ---- links -------------------------------------------------------------

    private async void SupportLink_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // The toast carrying the link closes before the link opens.
        HideToast();
        await OpenSiteLinkAsync(links => links.Support);
    }

    private async void LoginWebsite_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        await OpenSiteLinkAsync(links => links.Website);
    }

    private async void LoginTelegram_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        await OpenSiteLinkAsync(links => links.Telegram);
    }

    private async void OpenTelegram_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        await OpenSiteLinkAsync(links => links.Telegram);
    }

    /// <summary>The links come from the server; a failed fetch is retried on the next click.</summary>
    private async Task OpenSiteLinkAsync(Func<SiteLinks, string> pick)
    {
        _linksFetch ??= _accountService.GetLinksAsync();
        // Clicks made before the fetch finishes all await the same task.
        var links = await _linksFetch;
        if (links == null)
        {
            // Dropping the failed task lets the next click fetch again.
            _linksFetch = null;
            ShowToastKey("login.error.links_unavailable", false);
            return;
        }
        if (!OpenUrl(pick(links))) ShowToastKey("login.error.open_link", false);
    }

    /// <summary>Opens web, mail and Telegram links in the shell; anything else is refused.</summary>
    private static bool OpenUrl(string? url)
    {
        // Only an absolute URI passes, after surrounding spaces are trimmed.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps
            && uri.Scheme != Uri.UriSchemeMailto && uri.Scheme != "tg") return false;
        try
        {
            // AbsoluteUri, the normalized form of the checked URI, goes to the shell, which opens
            // it in the default program for its scheme.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }

    // ---- markdown ----------------------------------------------------------

    private void AddInlines(Paragraph p, string mdLine)
    {
        // Adds the same inlines MarkdownInlines builds to a paragraph.
        foreach (var inline in MarkdownInlines(mdLine))
            p.Inlines.Add(inline);
    }

    /// <summary>Plain text, **bold**, *italic* and [text](url) links of one markdown line.</summary>
    private IEnumerable<Inline> MarkdownInlines(string mdLine)
    {
        var inlines = new List<Inline>();
        int pos = 0;
        foreach (Match m in MdInline.Matches(mdLine))
        {
            // Text between matches becomes a plain run; each match becomes a bold, italic or link
            // inline depending on which named group matched.
            if (m.Index > pos) inlines.Add(new Run(mdLine.Substring(pos, m.Index - pos)));
            if (m.Groups["b"].Success)
                inlines.Add(new Run(m.Groups["b"].Value) { FontWeight = FontWeights.Bold });
            else if (m.Groups["i"].Success)
                inlines.Add(new Run(m.Groups["i"].Value) { FontStyle = FontStyles.Italic });
            else
            {
                // A match with neither the b nor the i group is taken as a link, its text in group
                // t and its address in group u.
                string url = m.Groups["u"].Value;
                var link = new Hyperlink(new Run(m.Groups["t"].Value)) { Foreground = AccentBlue };
                // The address goes through OpenUrl, so only web, mail and tg links open.
                link.Click += (_, _) =>
                {
                    if (!OpenUrl(url)) ShowToastKey("login.error.open_link", false);
                };
                inlines.Add(link);
            }
            // pos moves past the match, so the next gap starts after it.
            pos = m.Index + m.Length;
        }
        if (pos < mdLine.Length) inlines.Add(new Run(mdLine.Substring(pos)));
        return inlines;
    }

    private static void FadeIn(UIElement el, int ms)
    {
        // FillBehavior.Stop hands the opacity back to the element's own value (1) at the end, so
        // later local changes are not hidden under a held animation.
        el.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(ms)))
            {
                FillBehavior = FillBehavior.Stop,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
    }

    // ---- banners -----------------------------------------------------------

    private async Task LoadBannersAsync()
    {
        // A newer load (a language switch) supersedes this one.
        int loadGen = ++_bannerLoadGen;
        // Rotation stops and the loading shimmer shows while the list is fetched.
        _bannerTimer?.Stop();
        // With _bannersLoaded false, leaving the banner area does not restart the timer during the
        // load.
        _bannersLoaded = false;
        BannerEmptyState.Visibility = Visibility.Collapsed;
        // Stops the empty state's float from a previous load.
        BannerEmptyFloat.BeginAnimation(TranslateTransform.YProperty, null);
        BannerLoading.Visibility = Visibility.Visible;
        // The shimmer sweeps from -200 to the panel's width, at least 400, every 1.4 seconds.
        BannerShimmerSlide.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(-200, Math.Max(400, BannerPanel.ActualWidth), new Duration(TimeSpan.FromSeconds(1.4)))
            { RepeatBehavior = RepeatBehavior.Forever });

        // The server localizes banners, so the current language goes with the request.
        var list = await _accountService.GetBannersAsync(Loc.CurrentLanguage);
        // A newer load or a closed window drops this result.
        if (loadGen != _bannerLoadGen || _windowClosed) return;

        // A banner needs an image URL or a title to be kept; a null list from the fetch counts as
        // no banners.
        _banners = list?.Where(b => !string.IsNullOrWhiteSpace(b.ImageUrl) || !string.IsNullOrWhiteSpace(b.Title)).ToList()
                   ?? new List<Banner>();
        _bannersLoaded = true;
        BannerShimmerSlide.BeginAnimation(TranslateTransform.XProperty, null);
        BannerLoading.Visibility = Visibility.Collapsed;

        // A failed fetch and an empty list both end in the animated empty state.
        if (_banners.Count == 0)
        {
            ShowBannerEmpty();
            return;
        }
        _bannerIndex = 0;
        RenderBannerDots();
        // The first banner is awaited, so rotation starts only after it appears.
        await ShowBannerAsync(0);
        // Rotation needs at least two banners and is not set up after the hand-off.
        if (_banners.Count > 1 && !_handOffDone)
        {
            if (_bannerTimer == null)
            {
                _bannerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
                _bannerTimer.Tick += (_, _) =>
                {
                    // Wraps after the last banner: with 3 banners, index 2 goes to 0.
                    if (_banners.Count > 1) GoToBanner((_bannerIndex + 1) % _banners.Count);
                };
            }
            // With the pointer over the banner, BannerArea_MouseLeave starts it.
            if (!BannerPanel.IsMouseOver) _bannerTimer.Start();
        }
    }

    private void ShowBannerEmpty()
    {
        // No link stays active and both image layers go transparent, so the fallback gradient
        // shows under the empty state.
        _currentBannerLink = null;
        BannerTextPanel.Visibility = Visibility.Collapsed;
        BannerDotsPanel.Visibility = Visibility.Collapsed;
        BannerLayerA.BeginAnimation(UIElement.OpacityProperty, null);
        BannerLayerA.Opacity = 0;
        BannerLayerB.BeginAnimation(UIElement.OpacityProperty, null);
        BannerLayerB.Opacity = 0;
        BannerEmptyText.Text = Loc["login.banner.empty_title"];
        BannerEmptySub.Text = Loc["login.banner.empty_sub"];
        BannerEmptyState.Visibility = Visibility.Visible;
        FadeIn(BannerEmptyState, 300);
        // A slow float from -6 to 6 pixels and back, 2.4 seconds each way.
        BannerEmptyFloat.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(-6, 6, new Duration(TimeSpan.FromSeconds(2.4)))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            });
    }

    private void GoToBanner(int index)
    {
        // The current index and any out-of-range index are ignored, so clicking the shown banner's
        // dot does nothing.
        if (index == _bannerIndex || index < 0 || index >= _banners.Count) return;
        _bannerIndex = index;
        RenderBannerDots();
        // Not awaited; ShowBannerAsync's generation check drops it if another switch follows
        // before its image loads.
        _ = ShowBannerAsync(index);
        // A running timer starts its interval over, so a picked banner gets its full time.
        if (_bannerTimer is { IsEnabled: true })
        {
            _bannerTimer.Stop();
            _bannerTimer.Start();
        }
    }

    /// <summary>
    /// Layer B fades in over layer A with the new image; when the fade ends A takes the image and B
    /// is hidden again, so the next switch starts from the same arrangement.
    /// </summary>
    private async Task ShowBannerAsync(int index)
    {
        // Each call takes a new generation, and only the newest applies once its image has loaded.
        int fadeGen = ++_bannerFadeGen;
        var banner = _banners[index];
        var img = await LoadBannerImageAsync(banner.ImageUrl);
        // A later switch started while this image loaded.
        if (fadeGen != _bannerFadeGen || _windowClosed) return;

        _currentBannerLink = banner.Link;
        BannerTitle.Text = banner.Title;
        BannerSubtitle.Text = banner.Subtitle;
        BannerSubtitle.Visibility = string.IsNullOrWhiteSpace(banner.Subtitle) ? Visibility.Collapsed : Visibility.Visible;
        _bannerButtonText.Text = banner.ButtonText;
        // The button shows only with both a link and a label.
        BannerButton.Visibility = string.IsNullOrWhiteSpace(banner.Link) || string.IsNullOrWhiteSpace(banner.ButtonText)
            ? Visibility.Collapsed : Visibility.Visible;
        BannerTextPanel.Visibility = Visibility.Visible;
        FadeIn(BannerTextPanel, 320);

        _bannerCurrentImg = img;
        // A second counter guards the fade's end, since a newer fade can start while this one
        // runs.
        int opGen = ++_bannerOpGen;
        if (img == null)
        {
            // No picture: the fallback gradient shows through.
            BannerLayerB.BeginAnimation(UIElement.OpacityProperty, null);
            BannerLayerB.Opacity = 0;
            // Layer A fades out from whatever it showed, leaving the gradient behind the text.
            BannerLayerA.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, new Duration(TimeSpan.FromMilliseconds(400))));
            return;
        }
        // The new image goes on layer B, which fades in over A.
        BannerBrushB.ImageSource = img;
        var fade = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(450)));
        fade.Completed += (_, _) =>
        {
            // A newer fade has begun, so its own completion sets the layers.
            if (opGen != _bannerOpGen) return;
            // _bannerCurrentImg holds the image of the newest switch, which layer A takes.
            BannerBrushA.ImageSource = _bannerCurrentImg;
            BannerLayerA.BeginAnimation(UIElement.OpacityProperty, null);
            BannerLayerA.Opacity = 1;
            BannerLayerB.BeginAnimation(UIElement.OpacityProperty, null);
            BannerLayerB.Opacity = 0;
        };
        BannerLayerB.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    private async Task<BitmapImage?> LoadBannerImageAsync(string? url)
    {
        // A banner without a picture arrives as null or "".
        url ??= "";
        // A cached null counts as a hit, so a failed or unusable URL is not fetched again.
        if (_bannerImages.TryGetValue(url, out var cached)) return cached;
        BitmapImage? bmp = null;
        // Only http and https are fetched; anything else, including an empty URL, is cached as
        // null.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            try
            {
                // The shared client gives up after 15 seconds, and the catch below turns that into
                // null.
                var bytes = await BannerHttp.GetByteArrayAsync(uri);
                using var stream = new MemoryStream(bytes);
                bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes everything now, so the stream can be disposed when the method
                // returns.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = stream;
                bmp.EndInit();
                // Frozen, so the image is read-only and can be used from the cache by any brush.
                bmp.Freeze();
            }
            catch { bmp = null; }
        }
        _bannerImages[url] = bmp;
        return bmp;
    }

    private void RenderBannerDots()
    {
        BannerDots.Children.Clear();
        // Dots show only with more than one banner.
        BannerDotsPanel.Visibility = _banners.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        for (int i = 0; i < _banners.Count; i++)
        {
            // A copy per dot, so each handler goes to its own index.
            int index = i;
            // The active dot is a 22-wide pill and the others 8-wide circles.
            bool active = i == _bannerIndex;
            var dot = new Border
            {
                Width = active ? 22 : 8,
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 6, 0),
                Background = active ? Brushes.White : MakeBrush("#66FFFFFF"),
                Cursor = Cursors.Hand
            };
            dot.MouseLeftButtonDown += (_, args) =>
            {
                args.Handled = true;
                GoToBanner(index);
            };
            BannerDots.Children.Add(dot);
        }
    }

    private void BannerButton_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // _currentBannerLink is null while no banner shows; OpenUrl refuses it and a toast reports
        // it.
        if (!OpenUrl(_currentBannerLink)) ShowToastKey("login.error.open_link", false);
    }

    /// <summary>
    /// Rotation pauses while the pointer is over the banner.
    /// </summary>
    private void BannerArea_MouseEnter(object sender, MouseEventArgs e) => _bannerTimer?.Stop();

    private void BannerArea_MouseLeave(object sender, MouseEventArgs e)
    {
        // Resumes only once banners have loaded, there are two or more, and no hand-off is under
        // way.
        if (_bannersLoaded && _banners.Count > 1 && !_handOffDone) _bannerTimer?.Start();
    }

    // ---- language sidebar --------------------------------------------------

    private void ChangeLang_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The list is rebuilt on each open, so the check mark follows the current language.
        RenderLanguageList();
        _langSidebarOpen = true;
        LanguageSidebar.Visibility = Visibility.Visible;
        // The sheet slides in from one sheet width off the right edge.
        LangSidebarTransform.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(LangSidebarWidth, 0, new Duration(TimeSpan.FromMilliseconds(220))) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        FadeIn(LanguageSidebar, 180);
    }

    private void CloseLangSidebar_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        CloseLangSidebar();
    }

    private void CloseLangSidebar()
    {
        // A second close does nothing.
        if (!_langSidebarOpen) return;
        _langSidebarOpen = false;
        // Slides back out by the sheet's width; only at the end is the sidebar collapsed.
        var slide = new DoubleAnimation(LangSidebarWidth, new Duration(TimeSpan.FromMilliseconds(180)));
        slide.Completed += (_, _) =>
        {
            // Opened again during the slide: stays.
            if (!_langSidebarOpen) LanguageSidebar.Visibility = Visibility.Collapsed;
        };
        LangSidebarTransform.BeginAnimation(TranslateTransform.XProperty, slide);
    }

    private void RenderLanguageList()
    {
        LanguageList.Items.Clear();
        foreach (var (code, nativeName) in Languages.Supported)
        {
            // Language codes compare without case.
            bool current = string.Equals(code, Loc.CurrentLanguage, StringComparison.OrdinalIgnoreCase);
            var name = new TextBlock { Text = nativeName, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
            name.SetResourceReference(TextBlock.ForegroundProperty, "LoginTextBrush");
            var check = new TextBlock
            {
                Text = current ? "✓" : "",
                Foreground = AccentBlue,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            var content = new Grid();
            content.Children.Add(name);
            content.Children.Add(check);
            var row = new Border
            {
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 6),
                CornerRadius = new CornerRadius(10),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Child = content
            };
            if (current) row.SetResourceReference(Border.BackgroundProperty, "LoginInputBrush");
            string picked = code;
            row.MouseLeftButtonDown += (_, args) =>
            {
                args.Handled = true;
                PickLanguage(picked);
            };
            LanguageList.Items.Add(row);
        }
    }

    private void PickLanguage(string code)
    {
        CloseLangSidebar();
        // Picking the language already in use only closes the sidebar.
        if (string.Equals(code, Loc.CurrentLanguage, StringComparison.OrdinalIgnoreCase)) return;
        // The choice is stored for the next start before it is applied.
        HubSettings.SetLanguage(code);
        // Raises LanguageChanged, which re-applies the texts and reloads the banners.
        Loc.SetLanguage(code);
    }

    // ---- theme -------------------------------------------------------------

    private void ThemeLight_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        ApplyTheme(AppTheme.Light);
    }

    private void ThemeDark_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        ApplyTheme(AppTheme.Dark);
    }

    private void ThemeSystem_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        ApplyTheme(AppTheme.System);
    }

    private static void ApplyTheme(AppTheme theme)
    {
        // ThemeChanged redraws the window.
        ThemeService.Instance.Apply(theme);
        // Stored as the enum's name, the form the constructor parses back.
        HubSettings.SetTheme(theme.ToString());
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        // Theme changes may be raised off the UI thread; InvokeAsync queues the handler on it.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(() => OnThemeChanged(sender, e));
            return;
        }
        RefreshThemeVisuals();
    }

    /// <summary>Redraws what holds fixed colours rather than theme references.</summary>
    private void RefreshThemeVisuals()
    {
        // Icons are images drawn with a fixed brush, so they are rebuilt in the new theme's muted
        // colour.
        var muted = ResBrush("LoginTextMuted", "#64748b");
        SetIcon(LangIconBrush, GlobeGeometry, muted);
        SetIcon(LangTitleIconBrush, GlobeGeometry, muted);
        SetIcon(EmailIconBrush, EnvelopeGeometry, muted);
        SetIcon(PasswordIconBrush, LockGeometry, muted);
        SetIcon(ConfirmIconBrush, LockGeometry, muted);
        SetIcon(ReferralIconBrush, ReferralGeometry, muted);
        SetIcon(SavedAccountsIconBrush, PersonGeometry, muted);
        EyeSlash.Stroke = muted;
        ConfirmEyeSlash.Stroke = muted;

        var current = ThemeService.Instance.Current;
        // The active theme's button gets the accent icon and the input background; the others are
        // transparent and muted.
        SetThemeButton(ThemeLightBtn, ThemeLightBrush, SunGeometry, current == AppTheme.Light, muted);
        SetThemeButton(ThemeDarkBtn, ThemeDarkBrush, MoonGeometry, current == AppTheme.Dark, muted);
        SetThemeButton(ThemeSystemBtn, ThemeSystemBrush, MonitorGeometry, current == AppTheme.System, muted);
        RefreshTabVisuals();

        bool dark = ThemeService.Instance.IsDark;
        // The banner skeleton colours are fixed per theme rather than resource references.
        BannerSkelTop.Color = ParseColor(dark ? "#1E2235" : "#E4E7EE");
        BannerSkelBottom.Color = ParseColor(dark ? "#151827" : "#F1F3F8");
        BannerSkelShine.Color = dark ? Color.FromArgb(36, 255, 255, 255) : Color.FromArgb(110, 255, 255, 255);
        // The legal skeleton is repainted only while it shows.
        if (LegalLoading.Visibility == Visibility.Visible) ApplyLegalSkeletonTheme();
        // Built recovery cells are redrawn, except during a check, when the pulse owns their
        // colours.
        if (_recoveryCellsHooked && !_recoveryVerifying) RenderRecoveryCells();
        RenderTotpCells();
    }

    private static void SetThemeButton(Border button, ImageBrush icon, Geometry geometry, bool active, Brush muted)
    {
        SetIcon(icon, geometry, active ? AccentBlue : muted);
        if (active) button.SetResourceReference(Border.BackgroundProperty, "LoginInputBrush");
        else button.Background = Brushes.Transparent;
    }

    private static void SetIcon(ImageBrush target, Geometry geometry, Brush fill)
    {
        // The geometry becomes an image filled with the given brush; freezing it, when allowed,
        // makes it read-only and shareable.
        var image = new DrawingImage(new GeometryDrawing(fill, null, geometry));
        if (image.CanFreeze) image.Freeze();
        target.ImageSource = image;
        target.Stretch = Stretch.Uniform;
    }

    // ---- window chrome -----------------------------------------------------

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a pressed button starts a drag.
        if (e.ButtonState != MouseButtonState.Pressed) return;
        // DragMove throws when the button is already released.
        try { DragMove(); } catch (InvalidOperationException) { }
    }

    private void Minimize_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        WindowState = WindowState.Minimized;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // After the hand-off the window closes itself with a sign-in result.
        if (_handOffDone) return;
        // A false result tells the caller no sign-in happened; Close is the fallback when the
        // window is not modal.
        try { DialogResult = false; }
        catch (InvalidOperationException) { Close(); }
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // Set first, so async work finishing later finds the window closed.
        _windowClosed = true;
        Loc.LanguageChanged -= OnLanguageChanged;
        // Removing a handler that was never added does nothing, so this is harmless when no
        // recovery handler was attached.
        Loc.LanguageChanged -= OnRecoveryLanguageChanged;
        ThemeService.Instance.ThemeChanged -= OnThemeChanged;
        _bannerTimer?.Stop();
        _toastTimer?.Stop();
        _loadingTimer?.Stop();
        _recoveryDotTimer?.Stop();
        _registerLockTimer?.Stop();
        SavedAccountsPopup.IsOpen = false;
    }

    // ---- input wiring ------------------------------------------------------

    private void WireInputs()
    {
        // Focus moving into or out of any field redraws the float labels and borders.
        foreach (var box in new Control[] { EmailBox, PasswordBox, PasswordVisible, ConfirmPasswordBox, ConfirmPasswordVisible, ReferralCodeBox })
        {
            box.GotKeyboardFocus += (_, _) => OnFieldFocusChanged();
            box.LostKeyboardFocus += (_, _) => OnFieldFocusChanged();
        }
        // The popup has StaysOpen set to true in ApplyLayout, so these handlers, deactivation and
        // window moves are what close it.
        EmailBox.GotKeyboardFocus += (_, _) => OpenSavedAccountsPopup();
        EmailBox.LostKeyboardFocus += (_, _) => SavedAccountsPopup.IsOpen = false;
        Deactivated += (_, _) => SavedAccountsPopup.IsOpen = false;
        // A popup does not follow its window when the window moves, so moving closes it.
        LocationChanged += (_, _) => SavedAccountsPopup.IsOpen = false;
        EmailBox.TextChanged += (_, _) =>
        {
            UpdateFloatLabels();
            // After a submit, a shown email error re-checks on each keystroke and goes away once
            // the address is valid.
            if (_validationActive && EmailError.Visibility == Visibility.Visible) ValidateEmail();
            // Typing refilters the popup.
            OpenSavedAccountsPopup();
        };
        // Both password boxes share a handler, so any edit clears the saved flag and may recheck
        // the confirm match.
        PasswordBox.PasswordChanged += (_, _) => OnPasswordEdited();
        PasswordVisible.TextChanged += (_, _) => OnPasswordEdited();
        ConfirmPasswordBox.PasswordChanged += (_, _) => OnConfirmEdited();
        ConfirmPasswordVisible.TextChanged += (_, _) => OnConfirmEdited();

        // No hover colour while submitting, so the busy violet stays.
        SubmitButtonBorder.MouseEnter += (_, _) => { if (!_isSubmitting) SubmitButtonBorder.Background = SubmitVioletHover; };
        SubmitButtonBorder.MouseLeave += (_, _) => SubmitButtonBorder.Background = SubmitViolet;
        // Tab widths change with layout, so the indicator is placed again without animation.
        TabBarBorder.SizeChanged += (_, _) => MoveTabIndicator(animate: false);
        // A preview handler sees Enter and Escape before the focused field does.
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void OnFieldFocusChanged()
    {
        UpdateFloatLabels();
        RefreshFieldBorders();
    }

    private void OnPasswordEdited()
    {
        // A changed password is no longer the saved one, so showing it in plain text is allowed
        // again.
        _filledFromSaved = false;
        UpdateFloatLabels();
        if (_validationActive && PasswordError.Visibility == Visibility.Visible) ValidatePassword();
        // A password change can fix or break the confirm match.
        if (_validationActive && ConfirmError.Visibility == Visibility.Visible) ValidateConfirm();
    }

    private void OnConfirmEdited()
    {
        UpdateFloatLabels();
        if (_validationActive && ConfirmError.Visibility == Visibility.Visible) ValidateConfirm();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the saved-accounts popup first and goes no further.
        if (e.Key == Key.Escape && SavedAccountsPopup.IsOpen)
        {
            e.Handled = true;
            SavedAccountsPopup.IsOpen = false;
            return;
        }
        if (e.Key != Key.Enter || _isSubmitting || _handOffDone) return;
        // Enter does nothing while a modal or the language sidebar is open.
        if (UpdateModal.Visibility == Visibility.Visible || WhatsNewModal.Visibility == Visibility.Visible
            || LegalModal.Visibility == Visibility.Visible || LanguageSidebar.Visibility == Visibility.Visible) return;
        // On the auto-lock screen Enter unlocks instead of submitting the form.
        if (_autoLockMode)
        {
            e.Handled = true;
            _ = UnlockAsync();
            return;
        }
        // Enter does not submit the form on the recovery or TOTP screens.
        if (_recoveryMode || _totpMode) return;
        e.Handled = true;
        _ = SubmitAsync();
    }

    /// <summary>A field's label sits in the field while it is empty and unfocused, and above the text otherwise.</summary>
    private void UpdateFloatLabels()
    {
        // A label floats when its field has focus or holds text; the password fields count both
        // their masked and plain boxes.
        FloatLabel(EmailFloatScale, EmailFloatTrans,
            EmailBox.IsKeyboardFocused || !string.IsNullOrEmpty(EmailBox.Text));
        FloatLabel(PasswordFloatScale, PasswordFloatTrans,
            PasswordBox.IsKeyboardFocused || PasswordVisible.IsKeyboardFocused || CurrentPassword().Length > 0);
        FloatLabel(ConfirmFloatScale, ConfirmFloatTrans,
            ConfirmPasswordBox.IsKeyboardFocused || ConfirmPasswordVisible.IsKeyboardFocused || CurrentConfirmPassword().Length > 0);
        FloatLabel(ReferralFloatScale, ReferralFloatTrans,
            ReferralCodeBox.IsKeyboardFocused || !string.IsNullOrEmpty(ReferralCodeBox.Text));
    }

    private static void FloatLabel(ScaleTransform scale, TranslateTransform trans, bool up)
    {
        var duration = new Duration(TimeSpan.FromMilliseconds(140));
        // Up means 78% size and 11 pixels higher, over 140 ms.
        double size = up ? 0.78 : 1;
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(size, duration));
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(size, duration));
        trans.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(up ? -11 : 0, duration));
    }

    // ---- layout ------------------------------------------------------------

    /// <summary>
    /// Sizes, colours and first visibilities of the tree InitializeComponent builds bare. Colours
    /// that follow the theme are resource references.
    /// </summary>
    private void ApplyLayout()
    {
        // A fixed 1000 by 680 window, borderless and only minimizable.
        Width = 1000;
        Height = 680;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;
        // Resource references make the window follow theme changes without code.
        SetResourceReference(BackgroundProperty, "LoginBackgroundBrush");
        SetResourceReference(ForegroundProperty, "LoginTextBrush");
        RootHost.BorderThickness = new Thickness(1);
        RootHost.SetResourceReference(Border.BorderBrushProperty, "LoginBorderBrush");
        // With two columns, the second holds the form at 460 wide.
        if (RootHost.Child is Grid root && root.ColumnDefinitions.Count == 2)
            root.ColumnDefinitions[1].Width = new GridLength(460);

        // ---- banner ----
        var bannerRadius = new CornerRadius(18);
        BannerPanel.Margin = new Thickness(14);
        BannerFallback.CornerRadius = bannerRadius;
        BannerFallback.Background = MakeVioletGrad("#312E81", "#6D28D9");
        BannerLayerA.CornerRadius = bannerRadius;
        BannerLayerB.CornerRadius = bannerRadius;
        // Both image layers start transparent; ShowBannerAsync fades them in.
        BannerLayerA.Opacity = 0;
        BannerLayerB.Opacity = 0;
        BannerBrushA.Stretch = Stretch.UniformToFill;
        BannerBrushB.Stretch = Stretch.UniformToFill;
        BannerScrim.CornerRadius = bannerRadius;
        // The scrim runs from transparent at the top to dark at the bottom behind the white text,
        // and lets clicks through.
        BannerScrim.IsHitTestVisible = false;
        BannerScrim.Background = new LinearGradientBrush(Color.FromArgb(0, 0, 0, 0), Color.FromArgb(200, 0, 0, 0), 90);
        BannerTextPanel.VerticalAlignment = VerticalAlignment.Bottom;
        BannerTextPanel.Margin = new Thickness(34, 0, 34, 62);
        BannerTextPanel.Visibility = Visibility.Collapsed;
        BannerTitle.Foreground = Brushes.White;
        BannerTitle.FontSize = 26;
        BannerTitle.FontWeight = FontWeights.Bold;
        BannerTitle.TextWrapping = TextWrapping.Wrap;
        BannerSubtitle.Foreground = MakeBrush("#E5E7EB");
        BannerSubtitle.FontSize = 14;
        BannerSubtitle.TextWrapping = TextWrapping.Wrap;
        BannerSubtitle.Margin = new Thickness(0, 6, 0, 0);
        BannerButton.HorizontalAlignment = HorizontalAlignment.Left;
        BannerButton.Margin = new Thickness(0, 16, 0, 0);
        BannerButton.Padding = new Thickness(18, 9, 18, 9);
        BannerButton.CornerRadius = new CornerRadius(10);
        BannerButton.Background = Brushes.White;
        BannerButton.Cursor = Cursors.Hand;
        // The button's content is the text holder ShowBannerAsync writes.
        BannerButton.Child = _bannerButtonText;
        _bannerButtonText.Foreground = MakeBrush("#111827");
        _bannerButtonText.FontSize = 13.5;
        _bannerButtonText.FontWeight = FontWeights.SemiBold;
        BannerDotsPanel.VerticalAlignment = VerticalAlignment.Bottom;
        BannerDotsPanel.HorizontalAlignment = HorizontalAlignment.Left;
        BannerDotsPanel.Margin = new Thickness(34, 0, 0, 30);
        BannerDotsPanel.Visibility = Visibility.Collapsed;
        BannerDots.Orientation = Orientation.Horizontal;
        BannerEmptyState.Visibility = Visibility.Collapsed;
        BannerEmptyState.IsHitTestVisible = false;
        BannerEmptyHalo.Width = 140;
        BannerEmptyHalo.Height = 140;
        BannerEmptyHalo.Fill = MakeBrush("#338B5CF6");
        BannerEmptyHalo.HorizontalAlignment = HorizontalAlignment.Center;
        BannerEmptyHalo.VerticalAlignment = VerticalAlignment.Center;
        BannerEmptyHalo.Margin = new Thickness(0, -90, 0, 0);
        BannerEmptyText.Foreground = Brushes.White;
        BannerEmptyText.FontSize = 18;
        BannerEmptyText.FontWeight = FontWeights.SemiBold;
        BannerEmptyText.HorizontalAlignment = HorizontalAlignment.Center;
        BannerEmptyText.VerticalAlignment = VerticalAlignment.Center;
        BannerEmptyText.Margin = new Thickness(0, 110, 0, 0);
        BannerEmptySub.Foreground = MakeBrush("#CBD5E1");
        BannerEmptySub.FontSize = 13;
        BannerEmptySub.TextWrapping = TextWrapping.Wrap;
        BannerEmptySub.TextAlignment = TextAlignment.Center;
        BannerEmptySub.VerticalAlignment = VerticalAlignment.Center;
        BannerEmptySub.Margin = new Thickness(40, 172, 40, 0);
        BannerLoading.Visibility = Visibility.Collapsed;
        BannerLoading.ClipToBounds = true;
        // Each shimmer strip is 200 wide at the left edge; LoadBannersAsync slides it across.
        foreach (var shimmer in BannerLoading.Children.OfType<Border>())
        {
            shimmer.Width = 200;
            shimmer.HorizontalAlignment = HorizontalAlignment.Left;
        }

        // ---- header ----
        LoginPanel.Padding = new Thickness(36, 12, 36, 18);
        LoginPanel.SetResourceReference(Border.BackgroundProperty, "LoginSurfaceBrush");
        if (LangButton.Parent is StackPanel header)
        {
            header.HorizontalAlignment = HorizontalAlignment.Right;
            // With exactly six header children, the fifth and sixth are taken as the minimize and
            // close buttons.
            if (header.Children.Count == 6 && header.Children[4] is Button minimize && header.Children[5] is Button close)
            {
                StyleChromeButton(minimize, "—");
                StyleChromeButton(close, "✕");
            }
        }
        LangButton.Background = Brushes.Transparent;
        LangButton.BorderThickness = new Thickness(0);
        LangButton.Padding = new Thickness(6, 3, 6, 3);
        LangButton.Margin = new Thickness(0, 0, 6, 0);
        LangButton.Cursor = Cursors.Hand;
        LangButton.Focusable = false;
        LangIcon.Width = 16;
        LangIcon.Height = 16;
        LangCode.FontSize = 12;
        LangCode.Margin = new Thickness(5, 0, 0, 0);
        LangCode.VerticalAlignment = VerticalAlignment.Center;
        LangCode.SetResourceReference(TextBlock.ForegroundProperty, "LoginTextMutedBrush");
        foreach (var (button, icon) in new (Border, FrameworkElement)[] { (ThemeLightBtn, ThemeLightIcon), (ThemeDarkBtn, ThemeDarkIcon), (ThemeSystemBtn, ThemeSystemIcon) })
        {
            button.Width = 28;
            button.Height = 28;
            button.Padding = new Thickness(6);
            button.Margin = new Thickness(2, 0, 2, 0);
            button.CornerRadius = new CornerRadius(7);
            button.Cursor = Cursors.Hand;
            icon.Width = 16;
            icon.Height = 16;
        }

        // ---- brand ----
        if (BrandName.Parent is StackPanel brandRow)
        {
            brandRow.HorizontalAlignment = HorizontalAlignment.Center;
            brandRow.Margin = new Thickness(0, 8, 0, 0);
        }
        BrandName.FontSize = 20;
        BrandName.FontWeight = FontWeights.Bold;
        BrandName.VerticalAlignment = VerticalAlignment.Center;
        StylePill(LoginWebsitePill);
        StylePill(LoginTelegramPill);
        AppSubtitle.FontSize = 15;
        AppSubtitle.FontWeight = FontWeights.SemiBold;
        AppSubtitle.TextAlignment = TextAlignment.Center;
        AppSubtitle.TextWrapping = TextWrapping.Wrap;
        AppSubtitle.Margin = new Thickness(0, 12, 0, 0);
        AppVersion.FontSize = 11;
        AppVersion.TextAlignment = TextAlignment.Center;
        AppVersion.Margin = new Thickness(0, 2, 0, 0);
        AppVersion.SetResourceReference(TextBlock.ForegroundProperty, "LoginTextMutedBrush");

        // ---- tabs ----
        TabBarBorder.Margin = new Thickness(0, 16, 0, 0);
        TabBarBorder.Padding = new Thickness(4);
        TabBarBorder.CornerRadius = new CornerRadius(12);
        TabBarBorder.SetResourceReference(Border.BackgroundProperty, "LoginInputBrush");
        if (TabIndicator.Parent is Grid tabs) tabs.Height = 40;
        TabIndicator.CornerRadius = new CornerRadius(9);
        TabIndicator.Background = SubmitViolet;
        foreach (var (tab, icon, text) in new (Border, FrameworkElement, TextBlock)[] { (LoginTabButton, LoginTabIcon, LoginTabText), (RegisterTabButton, RegisterTabIcon, RegisterTabText) })
        {
            tab.Background = Brushes.Transparent;
            tab.Cursor = Cursors.Hand;
            if (tab.Child is FrameworkElement content)
            {
                content.HorizontalAlignment = HorizontalAlignment.Center;
                content.VerticalAlignment = VerticalAlignment.Center;
            }
            icon.Width = 15;
            icon.Height = 15;
            text.FontSize = 13.5;
            text.FontWeight = FontWeights.SemiBold;
            text.Margin = new Thickness(7, 0, 0, 0);
            text.VerticalAlignment = VerticalAlignment.Center;
        }

        // ---- fields ----
        StyleField(EmailFieldBorder, new Thickness(0, 14, 0, 0));
        // ApplyFormMode later changes this top margin per tab.
        StyleField(PasswordFieldBorder, new Thickness(0, 6, 0, 0));
        StyleField(ConfirmFieldBorder, new Thickness(0));
        StyleField(ReferralFieldBorder, new Thickness(0));
        foreach (var icon in new FrameworkElement[] { EmailIconImg, PasswordIconImg, ConfirmIconImg, ReferralIconImg })
            StyleFieldIcon(icon);
        foreach (var box in new Control[] { EmailBox, PasswordBox, PasswordVisible, ConfirmPasswordBox, ConfirmPasswordVisible, ReferralCodeBox })
            StyleInput(box);
        // The plain-text boxes start hidden, so the masked ones show first.
        PasswordVisible.Visibility = Visibility.Collapsed;
        ConfirmPasswordVisible.Visibility = Visibility.Collapsed;
        foreach (var label in new[] { EmailFloatLabel, PasswordFloatLabel, ConfirmFloatLabel, ReferralFloatLabel })
            StyleFloatLabel(label);
        StyleToggle(TogglePassword, EyeSlash);
        StyleToggle(ToggleConfirmPassword, ConfirmEyeSlash);
        foreach (var error in new[] { EmailError, PasswordError, ConfirmError, ConsentError, RecoveryPasswordError })
            StyleError(error);
        ConfirmPanel.Margin = new Thickness(0, 12, 0, 0);
        ReferralPanel.Margin = new Thickness(0, 12, 0, 0);

        SavedAccountsPopup.Placement = PlacementMode.Bottom;
        SavedAccountsPopup.VerticalOffset = 6;
        SavedAccountsPopup.AllowsTransparency = true;
        // Closed by hand (WireInputs): a StaysOpen=false popup opened from the click that focuses
        // EmailBox would lose the mouse capture to the TextBox and close at once.
        SavedAccountsPopup.StaysOpen = true;
        if (SavedAccountsPopup.Child is Border popupCard)
        {
            popupCard.Padding = new Thickness(6);
            popupCard.CornerRadius = new CornerRadius(12);
            popupCard.BorderThickness = new Thickness(1);
            popupCard.SetResourceReference(Border.BackgroundProperty, "LoginSurfaceBrush");
            popupCard.SetResourceReference(Border.BorderBrushProperty, "LoginBorderBrush");
        }
        SavedAccountsIcon.Width = 16;
        SavedAccountsIcon.Height = 16;
        SavedAccountsIcon.HorizontalAlignment = HorizontalAlignment.Left;
        SavedAccountsIcon.Margin = new Thickness(10, 6, 0, 4);

        ForgotPasswordLink.HorizontalAlignment = HorizontalAlignment.Right;
        ForgotPasswordLink.Margin = new Thickness(0, 10, 2, 0);
        ForgotPasswordLink.FontSize = 12.5;
        ForgotPasswordLink.Foreground = AccentBlue;
        ForgotPasswordLink.Cursor = Cursors.Hand;

        // ---- remember me / consent ----
        RememberMePanel.Margin = new Thickness(0, 12, 0, 0);
        RememberMePanel.HorizontalAlignment = HorizontalAlignment.Left;
        RememberMePanel.Background = Brushes.Transparent;
        RememberMePanel.Cursor = Cursors.Hand;
        // Checkbox borders start plain; the remember-me handlers turn them blue.
        StyleCheck(RememberMeCheckBorder, RememberMeCheck);
        RememberMeText.FontSize = 13;
        RememberMeText.Margin = new Thickness(8, 0, 0, 0);
        RememberMeText.VerticalAlignment = VerticalAlignment.Center;
        LoginConsentText.FontSize = 11.5;
        LoginConsentText.TextWrapping = TextWrapping.Wrap;
        LoginConsentText.Margin = new Thickness(0, 10, 0, 0);
        LoginConsentText.SetResourceReference(TextBlock.ForegroundProperty, "LoginTextMutedBrush");
        ConsentPanel.Margin = new Thickness(0, 12, 0, 0);
        StyleCheck(ConsentCheckBorder, ConsentCheck);
        ConsentCheckBorder.Cursor = Cursors.Hand;
        ConsentCheckBorder.VerticalAlignment = VerticalAlignment.Top;
        ConsentText.FontSize = 12;
        ConsentText.TextWrapping = TextWrapping.Wrap;
        ConsentText.MaxWidth = 350;
        ConsentText.Margin = new Thickness(8, 0, 0, 0);

        // ---- submit ----
        SubmitArea.Margin = new Thickness(0, 16, 0, 0);
        StylePrimary(SubmitButtonBorder, SubmitButtonText, 48);
        SubmitContent.HorizontalAlignment = HorizontalAlignment.Center;
        SubmitContent.VerticalAlignment = VerticalAlignment.Center;
        LoadingSpinner.HorizontalAlignment = HorizontalAlignment.Center;
        LoadingSpinner.VerticalAlignment = VerticalAlignment.Center;
        LoadingSpinner.Visibility = Visibility.Collapsed;
        foreach (var dot in new[] { Dot1, Dot2, Dot3 }) StyleDot(dot, Brushes.White);
        LoadingActionText.Foreground = Brushes.White;
        LoadingActionText.FontSize = 13.5;
        LoadingActionText.Margin = new Thickness(10, 0, 0, 0);
        LoadingActionText.VerticalAlignment = VerticalAlignment.Center;

        // ---- recovery ----
        RecoveryPanel.Margin = new Thickness(0, 14, 0, 0);
        RecoveryCodeCard.Padding = new Thickness(8, 10, 8, 10);
        RecoveryCodeCard.CornerRadius = new CornerRadius(14);
        RecoveryCodeCard.BorderThickness = new Thickness(1.5);
        RecoveryCodeCard.Background = Brushes.Transparent;
        RecoveryCodeCard.Cursor = Cursors.IBeam;
        // The recovery input is invisible; the cells drawn over it show its text.
        StyleHiddenInput(RecoveryCodeInput);
        RecoveryCodeLabel.FontSize = 12;
        RecoveryCodeLabel.TextAlignment = TextAlignment.Center;
        RecoveryCodeLabel.TextWrapping = TextWrapping.Wrap;
        RecoveryCodeLabel.Margin = new Thickness(0, 8, 0, 0);
        RecoveryCodeLabel.SetResourceReference(TextBlock.ForegroundProperty, "LoginTextMutedBrush");
        RecoveryStatus.FontSize = 12.5;
        RecoveryStatus.TextAlignment = TextAlignment.Center;
        RecoveryStatus.TextWrapping = TextWrapping.Wrap;
        RecoveryStatus.Margin = new Thickness(0, 8, 0, 0);
        RecoveryStatus.Visibility = Visibility.Collapsed;
        StylePrimary(RecoveryContinueBtn, RecoveryContinueText, 46);
        RecoveryContinueBtn.Margin = new Thickness(0, 14, 0, 0);
        RecoveryVerifyPanel.HorizontalAlignment = HorizontalAlignment.Center;
        RecoveryVerifyPanel.Margin = new Thickness(0, 14, 0, 0);
        RecoveryVerifyPanel.Visibility = Visibility.Collapsed;
        foreach (var dot in new[] { RecDot1, RecDot2, RecDot3 }) StyleDot(dot, AccentBlue);
        RecoveryVerifyText.FontSize = 13;
        RecoveryVerifyText.Margin = new Thickness(10, 0, 0, 0);
        RecoveryVerifyText.VerticalAlignment = VerticalAlignment.Center;
        RecoveryVerifyText.SetResourceReference(TextBlock.ForegroundProperty, "LoginTextMutedBrush");
        StyleLink(RecoveryBackLink, new Thickness(0, 14, 0, 0));
        StylePrimary(RecoverySubmitBtn, RecoverySubmitText, 46);
        RecoverySubmitBtn.Margin = new Thickness(0, 6, 0, 0);
        StyleLink(RecoveryBackLink2, new Thickness(0, 14, 0, 0));

        // ---- auto-lock ----
        AutoLockPanel.Margin = new Thickness(0, 28, 0, 0);
        // The unlock button's content becomes the text holder, which ApplyTexts fills with the
        // account's email.
        AutoLockUnlockBtn.Child = _autoLockUnlockText;
        StylePrimary(AutoLockUnlockBtn, _autoLockUnlockText, 52);
        _autoLockUnlockText.TextTrimming = TextTrimming.CharacterEllipsis;
        _autoLockUnlockText.Margin = new Thickness(14, 0, 14, 0);
        // The back link is taken as the panel's second child when that is a TextBlock.
        if (AutoLockPanel.Children.Count > 1 && AutoLockPanel.Children[1] is TextBlock autoLockBack)
        {
            _autoLockBackText = autoLockBack;
            StyleLink(autoLockBack, new Thickness(0, 16, 0, 0));
        }

        // ---- totp ----
        TotpPanel.Margin = new Thickness(0, 10, 0, 0);
        TotpHeroImg.MaxHeight = 110;
        TotpHeroImg.HorizontalAlignment = HorizontalAlignment.Center;
        TotpHeroImg.Margin = new Thickness(0, 0, 0, 8);
        TotpCard.Background = Brushes.Transparent;
        TotpCard.Cursor = Cursors.IBeam;
        TotpCard.Padding = new Thickness(0, 6, 0, 6);
        TotpCard.HorizontalAlignment = HorizontalAlignment.Center;
        StyleHiddenInput(TotpCodeInput);
        StyleError(TotpStatus);
        TotpStatus.TextAlignment = TextAlignment.Center;
        TotpStatus.Margin = new Thickness(0, 10, 0, 0);
        // The TOTP back link is taken as the panel's fourth child when that is a TextBlock.
        if (TotpPanel.Children.Count > 3 && TotpPanel.Children[3] is TextBlock totpBack)
        {
            _totpBackText = totpBack;
            StyleLink(totpBack, new Thickness(0, 14, 0, 0));
        }

        // ---- toast ----
        ToastPanel.HorizontalAlignment = HorizontalAlignment.Center;
        ToastPanel.VerticalAlignment = VerticalAlignment.Bottom;
        ToastPanel.Margin = new Thickness(0, 0, 0, 28);
        ToastPanel.Padding = new Thickness(14, 10, 14, 10);
        ToastPanel.CornerRadius = new CornerRadius(12);
        ToastPanel.BorderThickness = new Thickness(1);
        ToastPanel.MaxWidth = 580;
        ToastPanel.SetResourceReference(Border.BackgroundProperty, "LoginSurfaceBrush");
        ToastPanel.SetResourceReference(Border.BorderBrushProperty, "LoginBorderBrush");
        ToastPanel.Visibility = Visibility.Collapsed;
        ToastIcon.Width = 18;
        ToastIcon.Height = 18;
        ToastIcon.VerticalAlignment = VerticalAlignment.Center;
        // The accent brush does not change with the theme, so the toast icon is drawn once here.
        var toastIcon = new DrawingImage(new GeometryDrawing(AccentBlue, null, InfoGeometry));
        if (toastIcon.CanFreeze) toastIcon.Freeze();
        ToastIcon.Source = toastIcon;
        ToastText.FontSize = 13;
        ToastText.TextWrapping = TextWrapping.Wrap;
        ToastText.MaxWidth = 420;
        ToastText.Margin = new Thickness(10, 0, 0, 0);
        ToastText.VerticalAlignment = VerticalAlignment.Center;
        ToastLink.Foreground = AccentBlue;
        ToastLink.FontWeight = FontWeights.SemiBold;
        ToastLink.TextDecorations = TextDecorations.Underline;
        ToastLink.Margin = new Thickness(12, 0, 0, 0);
        ToastLink.VerticalAlignment = VerticalAlignment.Center;
        ToastLink.Cursor = Cursors.Hand;

        // ---- forced update ----
        UpdateModal.Visibility = Visibility.Collapsed;
        UpdateModal.SetResourceReference(Border.BackgroundProperty, "LoginBackgroundBrush");
        if (UpdateModal.Child is StackPanel updateStack && updateStack.Children.Count > 0
            && updateStack.Children[0] is StackPanel updateChrome)
        {
            updateChrome.HorizontalAlignment = HorizontalAlignment.Right;
            updateChrome.Margin = new Thickness(0, 8, 10, 0);
            if (updateChrome.Children.Count == 2 && updateChrome.Children[0] is Button updateMinimize
                && updateChrome.Children[1] is Button updateClose)
            {
                StyleChromeButton(updateMinimize, "—");
                StyleChromeButton(updateClose, "✕");
            }
        }
        foreach (var line in new[] { UpdateCurrentVersion, UpdateLatestVersion, UpdStatusText, UpdFallbackLink })
        {
            line.HorizontalAlignment = HorizontalAlignment.Center;
            line.TextAlignment = TextAlignment.Center;
            line.TextWrapping = TextWrapping.Wrap;
            line.MaxWidth = 440;
        }
        UpdateCurrentVersion.Margin = new Thickness(0, 190, 0, 0);
        UpdateCurrentVersion.FontSize = 14;
        UpdateCurrentVersion.SetResourceReference(TextBlock.ForegroundProperty, "LoginTextMutedBrush");
        UpdateLatestVersion.FontSize = 20;
        UpdateLatestVersion.FontWeight = FontWeights.SemiBold;
        UpdateLatestVersion.Margin = new Thickness(0, 6, 0, 0);
        UpdStatusText.FontSize = 13.5;
        UpdStatusText.Margin = new Thickness(0, 14, 0, 0);
        if (UpdRestartBtn.Parent is StackPanel updateButtons)
        {
            updateButtons.HorizontalAlignment = HorizontalAlignment.Center;
            updateButtons.Margin = new Thickness(0, 20, 0, 0);
        }
        StylePrimary(UpdRestartBtn, UpdRestartText, 46);
        UpdRestartBtn.Width = 200;
        StyleSecondary(UpdRetryBtn, UpdRetryText);
        UpdRetryBtn.Height = 46;
        UpdRetryBtn.Width = 160;
        UpdRetryBtn.Margin = new Thickness(10, 0, 0, 0);
        StyleLink(UpdFallbackLink, new Thickness(0, 16, 0, 0));

        // ---- what's new ----
        WhatsNewModal.Visibility = Visibility.Collapsed;
        WhatsNewModal.Background = MakeBrush("#99000000");
        if (WhatsNewModal.Child is StackPanel whatsNewCard)
        {
            whatsNewCard.Width = 480;
            whatsNewCard.HorizontalAlignment = HorizontalAlignment.Center;
            whatsNewCard.VerticalAlignment = VerticalAlignment.Center;
            whatsNewCard.SetResourceReference(Panel.BackgroundProperty, "LoginSurfaceBrush");
        }
        WhatsNewTitle.FontSize = 18;
        WhatsNewTitle.FontWeight = FontWeights.Bold;
        WhatsNewTitle.Margin = new Thickness(24, 22, 24, 0);
        WhatsNewText.FontSize = 13.5;
        WhatsNewText.TextWrapping = TextWrapping.Wrap;
        WhatsNewText.MaxHeight = 340;
        WhatsNewText.Margin = new Thickness(24, 12, 24, 0);
        StylePrimary(WhatsNewOkBtn, WhatsNewOkText, 44);
        WhatsNewOkBtn.Margin = new Thickness(24, 18, 24, 22);

        // ---- language sidebar ----
        LanguageSidebar.Visibility = Visibility.Collapsed;
        if (LanguageSidebar.Children.Count == 2 && LanguageSidebar.Children[0] is Border langBackdrop
            && LanguageSidebar.Children[1] is Border langSheet)
        {
            langBackdrop.Background = MakeBrush("#80000000");
            langSheet.Width = LangSidebarWidth;
            langSheet.HorizontalAlignment = HorizontalAlignment.Right;
            langSheet.Padding = new Thickness(18, 16, 18, 16);
            langSheet.SetResourceReference(Border.BackgroundProperty, "LoginSurfaceBrush");
        }
        LangTitleIcon.Width = 20;
        LangTitleIcon.Height = 20;
        LangTitleIcon.VerticalAlignment = VerticalAlignment.Center;
        if (LangTitleIcon.Parent is StackPanel langTitleRow && langTitleRow.Children.Count == 2
            && langTitleRow.Children[1] is Button langClose)
        {
            StyleChromeButton(langClose, "✕");
            // Pushes the close button right by the sheet width minus padding (36), icon (20) and
            // button (32): a 320-wide sheet would leave 232.
            langClose.Margin = new Thickness(LangSidebarWidth - 36 - 20 - 32, 0, 0, 0);
        }
        LanguageList.Margin = new Thickness(0, 14, 0, 0);

        // ---- legal sheet ----
        LegalModal.Visibility = Visibility.Collapsed;
        if (LegalModal.Children.Count == 2 && LegalModal.Children[0] is Border legalBackdrop
            && LegalModal.Children[1] is Border legalSheet)
        {
            legalBackdrop.Background = MakeBrush("#99000000");
            legalSheet.Width = 640;
            legalSheet.HorizontalAlignment = HorizontalAlignment.Center;
            legalSheet.VerticalAlignment = VerticalAlignment.Center;
            legalSheet.Padding = new Thickness(20, 16, 20, 16);
            legalSheet.CornerRadius = new CornerRadius(16);
            legalSheet.SetResourceReference(Border.BackgroundProperty, "LoginSurfaceBrush");
        }
        LegalTitle.FontSize = 17;
        LegalTitle.FontWeight = FontWeights.Bold;
        LegalTitle.Width = 560;
        LegalTitle.VerticalAlignment = VerticalAlignment.Center;
        if (LegalTitle.Parent is StackPanel legalTitleRow && legalTitleRow.Children.Count == 2
            && legalTitleRow.Children[1] is Button legalClose)
            StyleChromeButton(legalClose, "✕");
        LegalContent.Height = 400;
        LegalContent.Margin = new Thickness(0, 10, 0, 0);
        LegalLoading.Height = 400;
        LegalLoading.Margin = new Thickness(0, 10, 0, 0);
        LegalLoading.Visibility = Visibility.Collapsed;
        // The eight bars added next take widths as fractions of 570: 0.55 gives 313.5 pixels.
        LegalSkelBars.Margin = new Thickness(14, 16, 14, 0);
        // The loading skeleton needs its bars; ApplyLegalSkeletonTheme paints them.
        foreach (var fraction in new[] { 0.55, 0.95, 0.9, 0.97, 0.7, 0.92, 0.88, 0.6 })
            LegalSkelBars.Children.Add(new Border
            {
                Height = 12,
                Width = 570 * fraction,
                HorizontalAlignment = HorizontalAlignment.Left,
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 0, 14)
            });
        if (LegalUpdated.Parent is StackPanel legalFooter) legalFooter.Margin = new Thickness(0, 12, 0, 0);
        LegalUpdated.FontSize = 12;
        LegalUpdated.Width = 330;
        LegalUpdated.VerticalAlignment = VerticalAlignment.Center;
        LegalUpdated.SetResourceReference(TextBlock.ForegroundProperty, "LoginTextMutedBrush");
        LegalCloseBtn.Child = _legalCloseText;
        StyleSecondary(LegalCloseBtn, _legalCloseText);
        LegalCloseBtn.Padding = new Thickness(18, 9, 18, 9);
        LegalCloseBtn.Margin = new Thickness(8, 0, 0, 0);
        LegalAgreeBtn.Child = _legalAgreeText;
        // NaN leaves the height to the content.
        StylePrimary(LegalAgreeBtn, _legalAgreeText, double.NaN);
        LegalAgreeBtn.Padding = new Thickness(18, 9, 18, 9);
        LegalAgreeBtn.Margin = new Thickness(8, 0, 0, 0);
    }

    private static void StyleChromeButton(Button button, string glyph)
    {
        button.Content = glyph;
        button.Width = 32;
        button.Height = 28;
        button.FontSize = 13;
        button.Background = Brushes.Transparent;
        button.BorderThickness = new Thickness(0);
        button.Cursor = Cursors.Hand;
        // Not focusable, so clicking it does not take focus from a field.
        button.Focusable = false;
        button.Margin = new Thickness(2, 0, 0, 0);
        button.SetResourceReference(Control.ForegroundProperty, "LoginTextMutedBrush");
    }

    private static void StylePill(Button pill)
    {
        pill.FontSize = 11;
        pill.Padding = new Thickness(8, 2, 8, 2);
        pill.Margin = new Thickness(8, 0, 0, 0);
        pill.VerticalAlignment = VerticalAlignment.Center;
        pill.Background = Brushes.Transparent;
        pill.BorderThickness = new Thickness(1);
        pill.Cursor = Cursors.Hand;
        pill.Focusable = false;
        pill.SetResourceReference(Control.BorderBrushProperty, "LoginBorderBrush");
        pill.SetResourceReference(Control.ForegroundProperty, "LoginTextMutedBrush");
    }

    private static void StyleField(Border field, Thickness margin)
    {
        field.Height = 52;
        field.Margin = margin;
        field.CornerRadius = new CornerRadius(12);
        field.BorderThickness = new Thickness(1.5);
        field.SetResourceReference(Border.BackgroundProperty, "LoginInputBrush");
        field.SetResourceReference(Border.BorderBrushProperty, "LoginBorderBrush");
    }

    private static void StyleFieldIcon(FrameworkElement icon)
    {
        icon.Width = 18;
        icon.Height = 18;
        icon.HorizontalAlignment = HorizontalAlignment.Left;
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.Margin = new Thickness(15, 0, 0, 0);
        icon.IsHitTestVisible = false;
    }

    private static void StyleInput(Control box)
    {
        box.Background = Brushes.Transparent;
        box.BorderThickness = new Thickness(0);
        // Left padding 42 clears the field icon (margin 15, width 18); right padding 46 clears the
        // eye toggle (36 wide, 6 from the edge); the top padding leaves room for the raised label.
        box.Padding = new Thickness(42, 16, 46, 0);
        box.VerticalContentAlignment = VerticalAlignment.Center;
        box.FontSize = 14;
        box.SetResourceReference(Control.ForegroundProperty, "LoginTextBrush");
        // The caret follows the theme too; PasswordBox has its own CaretBrush property.
        if (box is TextBox text) text.SetResourceReference(TextBoxBase.CaretBrushProperty, "LoginTextBrush");
        else if (box is PasswordBox password) password.SetResourceReference(PasswordBox.CaretBrushProperty, "LoginTextBrush");
    }

    /// <summary>An input that only takes the keys; the cells over which it lies show the text.</summary>
    private static void StyleHiddenInput(TextBox box)
    {
        box.Background = Brushes.Transparent;
        box.Foreground = Brushes.Transparent;
        // Caret and selection are transparent as well, so nothing of the input itself shows.
        box.CaretBrush = Brushes.Transparent;
        box.SelectionBrush = Brushes.Transparent;
        box.BorderThickness = new Thickness(0);
        box.Cursor = Cursors.IBeam;
    }

    private static void StyleFloatLabel(TextBlock label)
    {
        label.IsHitTestVisible = false;
        label.HorizontalAlignment = HorizontalAlignment.Left;
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Margin = new Thickness(44, 0, 0, 0);
        label.FontSize = 14;
        // Scaling about the left middle keeps the label's start in place as it shrinks.
        label.RenderTransformOrigin = new Point(0, 0.5);
        label.SetResourceReference(TextBlock.ForegroundProperty, "LoginTextMutedBrush");
    }

    private static void StyleToggle(Button toggle, System.Windows.Shapes.Path eye)
    {
        toggle.HorizontalAlignment = HorizontalAlignment.Right;
        toggle.VerticalAlignment = VerticalAlignment.Center;
        toggle.Width = 36;
        toggle.Height = 36;
        toggle.Margin = new Thickness(0, 0, 6, 0);
        toggle.Background = Brushes.Transparent;
        toggle.BorderThickness = new Thickness(0);
        toggle.Cursor = Cursors.Hand;
        toggle.Focusable = false;
        // Starts with the masked shape, matching the masked box shown at start.
        eye.Data = EyeClosedGeometry;
        eye.StrokeThickness = 1.6;
        eye.Stretch = Stretch.Uniform;
        eye.Width = 18;
        eye.Height = 18;
    }

    private static void StyleError(TextBlock error)
    {
        error.FontSize = 12;
        error.TextWrapping = TextWrapping.Wrap;
        error.Margin = new Thickness(4, 5, 0, 0);
        error.Visibility = Visibility.Collapsed;
        error.SetResourceReference(TextBlock.ForegroundProperty, "ErrorTextBrush");
    }

    private static void StyleCheck(Border box, TextBlock check)
    {
        box.Width = 18;
        box.Height = 18;
        box.CornerRadius = new CornerRadius(5);
        box.BorderThickness = new Thickness(1.5);
        box.SetResourceReference(Border.BackgroundProperty, "LoginInputBrush");
        // Starts with the plain border.
        SetCheckBorder(box, blue: false);
        check.FontSize = 12;
        check.FontWeight = FontWeights.Bold;
        check.Foreground = AccentBlue;
        check.HorizontalAlignment = HorizontalAlignment.Center;
        check.VerticalAlignment = VerticalAlignment.Center;
    }

    private static void StylePrimary(Border button, TextBlock text, double height)
    {
        button.Height = height;
        button.CornerRadius = new CornerRadius(12);
        button.Background = SubmitViolet;
        button.Cursor = Cursors.Hand;
        text.Foreground = Brushes.White;
        text.FontSize = 14.5;
        text.FontWeight = FontWeights.SemiBold;
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.VerticalAlignment = VerticalAlignment.Center;
    }

    private static void StyleSecondary(Border button, TextBlock text)
    {
        button.CornerRadius = new CornerRadius(12);
        button.BorderThickness = new Thickness(1);
        button.Cursor = Cursors.Hand;
        button.SetResourceReference(Border.BackgroundProperty, "LoginInputBrush");
        button.SetResourceReference(Border.BorderBrushProperty, "LoginBorderBrush");
        text.FontSize = 14;
        text.FontWeight = FontWeights.SemiBold;
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.VerticalAlignment = VerticalAlignment.Center;
        text.SetResourceReference(TextBlock.ForegroundProperty, "LoginTextBrush");
    }

    private static void StyleLink(TextBlock link, Thickness margin)
    {
        link.Foreground = AccentBlue;
        link.FontSize = 13;
        link.HorizontalAlignment = HorizontalAlignment.Center;
        link.TextAlignment = TextAlignment.Center;
        link.Cursor = Cursors.Hand;
        link.Margin = margin;
    }

    private static void StyleDot(Border dot, Brush fill)
    {
        dot.Width = 7;
        dot.Height = 7;
        dot.CornerRadius = new CornerRadius(3.5);
        dot.Margin = new Thickness(3, 0, 3, 0);
        dot.VerticalAlignment = VerticalAlignment.Center;
        dot.Background = fill;
    }

    // ---- static brushes ----------------------------------------------------

    private static Brush MakeBrush(string hex)
    {
        var brush = new SolidColorBrush(ParseColor(hex));
        // Frozen, so the brush is read-only and can be shared across elements and threads.
        brush.Freeze();
        return brush;
    }

    private static Brush MakeVioletGrad(string hex1, string hex2)
    {
        // A diagonal gradient from the top-left to the bottom-right corner.
        var brush = new LinearGradientBrush(ParseColor(hex1), ParseColor(hex2), new Point(0, 0), new Point(1, 1));
        brush.Freeze();
        return brush;
    }
}
