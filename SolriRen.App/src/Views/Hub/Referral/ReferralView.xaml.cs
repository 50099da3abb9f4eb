using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using SolriRen.App.Localization;
using SolriRen.App.Services;
using SolriRen.App.Views.Hub.Dashboard;
using SolriRen.App.Views.Hub.Modals;

namespace SolriRen.App.Views.Hub.Referral;

/// <summary>
/// Referral earnings, the referral code and the payout wallet. Withdraw and Edit wallet run through
/// one ReferralActionModal (hosted by the window so its scrim covers it): the amount is checked here
/// before anything is sent, and the server's refusal is shown in the modal.
/// </summary>
public partial class ReferralView : UserControl
{
    private readonly AccountService _account;
    private readonly ReferralActionModal _modal;
    private ReferralInfo? _info;
    // Which flow the modal shows: true = withdraw, false = wallet edit.
    private bool _withdrawing;
    private bool _sending;
    // Only the newest reload shows its result; an older one finishing later is dropped.
    private int _reloadSequence;

    public ReferralView(AccountService account, ReferralActionModal modal)
    {
        _account = account;
        _modal = modal;
        InitializeComponent();
        _modal.Confirmed += OnModalConfirmed;
        // A request in flight finishes in the modal, where its outcome is shown.
        _modal.Cancelled += () => { if (!_sending) _modal.Hide(); };
        Loaded += (_, _) => LocalizationService.Instance.LanguageChanged += OnLanguageChanged;
        Unloaded += (_, _) => LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
    }

    /// <summary>Reloads the page each time it is shown.</summary>
    public void Activate()
    {
        StatusText.Text = "";
        Reload();
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => OnLanguageChanged(sender, e)); return; }
        if (_info != null) Render(_info);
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
        var info = await _account.GetReferralAsync();
        if (sequence != _reloadSequence) return;
        Refresh.MarkRefreshed();
        LoadingText.Visibility = Visibility.Collapsed;
        _info = info;
        ContentRoot.Visibility = info != null ? Visibility.Visible : Visibility.Collapsed;
        ErrorPanel.Visibility = info == null ? Visibility.Visible : Visibility.Collapsed;
        if (info != null) Render(info);
    }

    private void Render(ReferralInfo info)
    {
        var loc = LocalizationService.Instance;
        EarningsText.Text = AccountFormat.Money(info.Earnings);
        MinimumText.Text = loc["referral.minimum"].Replace("{amount}", AccountFormat.Money(info.MinWithdrawal));
        CodeText.Text = info.Code;
        WalletText.Text = info.Wallet ?? loc["referral.wallet.none"];
        WalletCurrencyText.Text = info.WalletCurrency?.ToUpperInvariant() ?? "";
    }

    private void CopyCode_Click(object sender, RoutedEventArgs e)
    {
        if (_info == null) return;
        try
        {
            Clipboard.SetText(_info.Code);
            StatusText.Text = LocalizationService.Instance["referral.code.copied"];
        }
        // Another program holding the clipboard makes SetText fail.
        catch (ExternalException)
        {
            StatusText.Text = LocalizationService.Instance["referral.code.copy_failed"];
        }
    }

    private void Withdraw_Click(object sender, RoutedEventArgs e)
    {
        if (_info == null) return;
        var loc = LocalizationService.Instance;
        _withdrawing = true;
        _modal.Setup(loc["referral.withdraw.title"],
            loc["referral.withdraw.available"].Replace("{amount}", AccountFormat.Money(_info.Earnings)),
            showCurrency: true, loc["referral.withdraw.confirm"]);
        ShowAmountField(true);
        // The saved wallet is the suggested destination.
        if (_info.WalletCurrency == "ltc") _modal.CcyLtc.IsChecked = true;
        _modal.WalletBox.Text = _info.Wallet ?? "";
        _modal.Show();
    }

    private void EditWallet_Click(object sender, RoutedEventArgs e)
    {
        if (_info == null) return;
        var loc = LocalizationService.Instance;
        _withdrawing = false;
        _modal.Setup(loc["referral.wallet.title"],
            _info.Wallet != null ? loc["referral.wallet.current"].Replace("{wallet}", _info.Wallet) : loc["referral.wallet.none"],
            showCurrency: false, loc["referral.wallet.save"]);
        ShowAmountField(false);
        _modal.WalletBox.Text = _info.Wallet ?? "";
        _modal.Show();
        _modal.WalletBox.Focus();
    }

    // Setup leaves the amount field as it was, and a wallet edit has no amount.
    private void ShowAmountField(bool visible)
    {
        var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        _modal.AmountLabel.Visibility = visibility;
        _modal.AmountBox.Visibility = visibility;
    }

    private async void OnModalConfirmed()
    {
        if (_sending || _info == null) return;
        bool withdrawing = _withdrawing;
        string wallet = _modal.Wallet.Trim();
        decimal amount = 0;
        string? refusal = withdrawing ? CheckAmount(_modal.Amount, _info, out amount) : null;
        refusal ??= wallet.Length == 0 ? "invalid_wallet" : null;
        if (refusal != null)
        {
            _modal.SetError(ErrorText(refusal));
            return;
        }

        _sending = true;
        _modal.ConfirmEnabled = false;
        var (info, error) = withdrawing
            ? await _account.WithdrawReferralAsync(amount, _modal.IsLtc ? "ltc" : "btc", wallet)
            : await _account.SetReferralWalletAsync(wallet);
        _sending = false;
        _modal.ConfirmEnabled = true;
        if (info == null)
        {
            _modal.SetError(ErrorText(error));
            return;
        }
        _modal.Hide();
        _info = info;
        Render(info);
        var loc = LocalizationService.Instance;
        StatusText.Text = withdrawing
            ? loc["referral.withdraw.done"].Replace("{amount}", AccountFormat.Money(amount))
            : loc["referral.wallet.saved"];
    }

    /// <summary>Null when the text is an amount (at most two decimals, '.' or ',') between the minimum and the earnings; else the error code.</summary>
    private static string? CheckAmount(string text, ReferralInfo info, out decimal amount)
    {
        if (!decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount)
            || amount <= 0 || decimal.Round(amount, 2) != amount)
            return "invalid_amount";
        if (amount < info.MinWithdrawal) return "amount_too_low";
        return amount > info.Earnings ? "insufficient_earnings" : null;
    }

    private string ErrorText(string? code)
    {
        var loc = LocalizationService.Instance;
        string key = "referral.error." + (code ?? "unknown");
        string text = loc[key];
        if (text == "[" + key + "]") text = loc["referral.error.unknown"];
        return text.Replace("{min}", AccountFormat.Money(_info?.MinWithdrawal ?? 0))
                   .Replace("{max}", AccountFormat.Money(_info?.Earnings ?? 0));
    }
}
