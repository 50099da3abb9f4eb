using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using LanneRel.Shared;
using SolriRen.App.Localization;
using SolriRen.App.Services;
using SolriRen.App.Theming;

namespace SolriRen.App.Views;

/// <summary>
/// Small progress card for a launch request (`--launch id`) before any hub exists: it signs in
/// with the first saved account and starts the app. Without a saved account, or when that
/// sign-in fails (a code is needed, the password changed...), it asks for the full hub.
/// </summary>
public sealed class SilentLaunchWindow : Window
{
    public enum SilentOutcome
    {
        /// <summary>The user closed the card before the launch finished.</summary>
        Cancelled,
        /// <summary>Signing in needs the user: open the sign-in window and the hub.</summary>
        OpenBridge,
        /// <summary>The launch ran to its end; AppLaunchService showed any failure itself.</summary>
        Launched,
    }

    private readonly AccountService _account;
    private readonly string _appId;
    private readonly string _appName;
    private readonly TextBlock _status;
    private SilentOutcome _outcome = SilentOutcome.Cancelled;
    private bool _done;

    /// <summary>Shows the card and returns once the request is played out or cancelled.</summary>
    public static SilentOutcome Run(AccountService account, string appId)
    {
        // This runs before the sign-in window, so nothing has loaded the strings or the theme yet.
        var settings = HubSettings.Current;
        try { LocalizationService.Instance.Initialize("hub", settings.Language, "en"); }
        catch { /* the card still works with the key names */ }
        try
        {
            if (!Enum.TryParse(settings.Theme, true, out AppTheme theme)) theme = AppTheme.Dark;
            ThemeService.Instance.Apply(theme);
        }
        catch { /* unthemed card: the brushes stay at their defaults */ }

        var window = new SilentLaunchWindow(account, appId);
        window.ShowDialog();
        // WPF made this first window the MainWindow; a closed window must not stay there as the
        // owner for later dialogs.
        var app = Application.Current;
        if (app != null && ReferenceEquals(app.MainWindow, window))
            app.MainWindow = null;
        return window._outcome;
    }

    private SilentLaunchWindow(AccountService account, string appId)
    {
        _account = account;
        _appId = appId;
        _appName = KnownApps.TryGet(appId, out AppDescriptor? descriptor)
            ? descriptor.DisplayName
            : appId;
        var loc = LocalizationService.Instance;

        var title = new TextBlock
        {
            Text = _appName, FontSize = 15, FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "HubTextBrush");

        _status = new TextBlock
        {
            FontSize = 11.5, Margin = new Thickness(0, 8, 0, 16),
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
        };
        _status.SetResourceReference(TextBlock.ForegroundProperty, "HubTextMutedBrush");

        var bar = new ProgressBar { IsIndeterminate = true, Height = 6, BorderThickness = new Thickness(0) };
        bar.SetResourceReference(ForegroundProperty, "HubAccentBrush");
        bar.SetResourceReference(BackgroundProperty, "HubInsetBrush");

        var cancel = new TextBlock
        {
            Text = loc["hub.silent.cancel"], FontSize = 12, FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0),
        };
        cancel.SetResourceReference(TextBlock.ForegroundProperty, "HubTextMutedBrush");
        cancel.MouseLeftButtonDown += Cancel_Click;

        var stack = new StackPanel { Width = 280 };
        stack.Children.Add(title);
        stack.Children.Add(_status);
        stack.Children.Add(bar);
        stack.Children.Add(cancel);

        var card = new Border
        {
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(28, 24, 28, 20),
            BorderThickness = new Thickness(1),
            Child = stack,
            Effect = new DropShadowEffect { BlurRadius = 26, ShadowDepth = 4, Opacity = 0.35, Color = Colors.Black },
        };
        card.SetResourceReference(Border.BackgroundProperty, "HubSurfaceBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "HubBorderSoftBrush");
        card.MouseLeftButtonDown += Card_MouseLeftButtonDown;

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = true;
        Title = "qualaza Bridge";
        Content = new Border { Padding = new Thickness(20), Child = card };

        ContentRendered += OnContentRendered;
        Closed += (_, _) => _done = true;
    }

    private async void OnContentRendered(object? sender, EventArgs e)
    {
        var loc = LocalizationService.Instance;
        if (!_account.IsLoggedIn)
        {
            var saved = SavedAccountsStore.Load();
            if (saved.Count == 0) { Finish(SilentOutcome.OpenBridge); return; }

            _status.Text = loc["hub.silent.signing_in"];
            var (ok, _, _, _, _) = await _account.LoginAsync(
                saved[0].Email, saved[0].Password, HubSettings.Current.Language, null);
            if (_done) return;
            // Any refusal, a required authenticator code included, needs the sign-in window.
            if (!ok) { Finish(SilentOutcome.OpenBridge); return; }
        }

        // The launch passes the release channel the server gave this account at sign-in.
        HubUpdater.SetChannel(_account.Channel);
        _status.Text = loc["hub.silent.launching"].Replace("{app}", _appName);
        await AppLaunchService.LaunchAsync(_account, _appId);
        Finish(SilentOutcome.Launched);
    }

    private void Cancel_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Finish(SilentOutcome.Cancelled);
    }

    private void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

    private void Finish(SilentOutcome outcome)
    {
        if (_done) return;
        _done = true;
        _outcome = outcome;
        Close();
    }
}
