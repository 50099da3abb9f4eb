/*
 * Hosts one modal card that a caller sets up with Setup, opens with Show and closes with Hide,
 * reading Amount, Wallet and IsLtc when Confirmed fires. Cancel, the scrim and Confirm only raise
 * events, so closing is left to whoever handles them. Setup resets every field, error and
 * animation so a reused instance starts clean. Toggling the currency slides a pill and swaps the
 * wallet logo, and the static labels come from the localization service with English fallbacks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace SolriRen.App.Views.Hub.Modals;

/// <summary>
/// Shared themed modal host for the referral Withdraw and Wallet-edit
/// actions. Pure WPF. Field visibility, labels and the amount are set per
/// flow; only the shell never varies. Opens with an eased slide and fade,
/// closes with a fade and collapses on completion.
/// </summary>
public partial class ReferralActionModal : UserControl
{
    /// <summary>
    /// Loaded once per instance, either may be null if its asset fails to load, in which case the
    /// wallet logo shows no image.
    /// </summary>
    private readonly BitmapImage? _btcLogo;
    private readonly BitmapImage? _ltcLogo;

    /// <summary>
    /// Defaults to a radius of 20 when no value is set.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius),
            typeof(ReferralActionModal), new PropertyMetadata(new CornerRadius(20)));

    public event Action? Confirmed;
    public event Action? Cancelled;

    /// <summary>Pill travel in the currency toggle.</summary>
    private const double PillTravel = 128.0;

    public ReferralActionModal()
    {
        InitializeComponent();
        _btcLogo = SafeImage("pack://application:,,,/Assets/CryptoLogos/btc.png");
        _ltcLogo = SafeImage("pack://application:,,,/Assets/CryptoLogos/ltc.png");
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    /// <summary>
    /// Both return the raw box text, untrimmed and unparsed, and never null.
    /// </summary>
    public string Amount => AmountBox.Text ?? "";
    public string Wallet => WalletBox.Text ?? "";
    /// <summary>
    /// A null (indeterminate) check state counts as BTC.
    /// </summary>
    public bool IsLtc => CcyLtc.IsChecked == true;

    /// <summary>
    /// Write-only; Setup switches the button back on for each new flow.
    /// </summary>
    public bool ConfirmEnabled { set => ModalConfirm.IsEnabled = value; }

    /// <summary>Configures the modal for a flow before it is shown.</summary>
    public void Setup(string title, string availText, bool showCurrency, string confirmText)
    {
        ModalTitle.Text = title;
        ModalAvail.Text = availText;
        CurrencyGroup.Visibility = showCurrency ? Visibility.Visible : Visibility.Collapsed;
        ModalConfirm.Content = confirmText;

        // Header icon: one for withdraw, another for a wallet edit.
        TitleIconWithdraw.Visibility = showCurrency ? Visibility.Visible : Visibility.Collapsed;
        TitleIconWallet.Visibility = showCurrency ? Visibility.Collapsed : Visibility.Visible;

        // Reset every field so a reused modal never carries a prior flow.
        AmountLabel.Text = L("referral.modal.amount", "Amount (USD)");
        CurrencyLabel.Text = L("referral.modal.currency", "Payout currency");
        WalletLabel.Text = L("referral.modal.wallet", "Wallet address");
        CancelBtn.Content = L("referral.modal.cancel", "Cancel");
        AmountBox.Text = "";
        WalletBox.Text = "";
        CcyBtc.IsChecked = true;
        // Clearing the held pill animation must come before setting X, or a finished slide to LTC
        // would keep holding X at 128 and leave the pill under LTC while BTC is checked. It also
        // stops the slide that checking BTC may have just started, so the pill snaps to 0.
        PillTransform.BeginAnimation(TranslateTransform.XProperty, null);
        PillTransform.X = 0;
        ShowWalletLogo(ltc: false, animate: false);
        ClearError();
        ModalConfirm.IsEnabled = true;
    }

    public void SetError(string message)
    {
        ModalError.Text = message;
        ModalError.Visibility = Visibility.Visible;
    }

    public void ClearError() => ModalError.Visibility = Visibility.Collapsed;

    /// <summary>Open: card slides in from -36px, fade 240ms.</summary>
    public void Show()
    {
        Visibility = Visibility.Visible;
        // Removes a running or held fade, such as one left by Hide, whose value would otherwise
        // override the Opacity set next.
        BeginAnimation(OpacityProperty, null);
        Opacity = 0;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        CardTransform.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(-36, 0, TimeSpan.FromMilliseconds(360))
            {
                EasingFunction = ease,
            });
        BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(240)));
        AmountBox.Focus();
    }

    /// <summary>Close: rise -24px + fade, collapse on Completed.</summary>
    public void Hide()
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        CardTransform.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(0, -24, TimeSpan.FromMilliseconds(170))
            {
                EasingFunction = ease,
            });
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(170));
        // On completion the held opacity and Y values are removed and reset, so the next Show
        // starts from full size at Y 0 rather than from -24.
        fade.Completed += (_, _) =>
        {
            Visibility = Visibility.Collapsed;
            BeginAnimation(OpacityProperty, null);
            Opacity = 1;
            CardTransform.BeginAnimation(TranslateTransform.YProperty, null);
            CardTransform.Y = 0;
        };
        BeginAnimation(OpacityProperty, fade);
    }

    private void Scrim_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Marking the click handled keeps it from bubbling to controls behind the scrim.
        e.Handled = true;
        Cancelled?.Invoke();
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) => Cancelled?.Invoke();
    private void Confirm_Click(object sender, RoutedEventArgs e) => Confirmed?.Invoke();
    private void Amount_Changed(object sender, TextChangedEventArgs e) => ClearError();

    private void Ccy_Checked(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return; // initial check fires before the control is loaded
        var ltc = CcyLtc.IsChecked == true;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // The animation gives only a target, so it starts from the current X; a toggle during a
        // slide reverses from wherever the pill is, toward 128 for LTC or 0 for BTC.
        PillTransform.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(ltc ? PillTravel : 0, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = ease,
            });
        ShowWalletLogo(ltc, animate: true);
    }

    private void ShowWalletLogo(bool ltc, bool animate)
    {
        WalletLogo.Source = ltc ? _ltcLogo : _btcLogo;
        if (animate)
            WalletLogo.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
    }

    /// <summary>
    /// OnLoad reads the whole image at EndInit, and Freeze makes it shareable across threads; any
    /// failure returns null instead of throwing.
    /// </summary>
    private static BitmapImage? SafeImage(string packUri)
    {
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(packUri, UriKind.Absolute);
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch { return null; }
    }

    private static string L(string key, string en)
    {
        string value = SolriRen.App.Localization.LocalizationService.Instance[key];
        // An empty result or the bracketed key itself, such as "[referral.modal.cancel]", is
        // treated as missing and yields the English text "Cancel".
        return !string.IsNullOrEmpty(value) && value != "[" + key + "]" ? value : en;
    }
}
