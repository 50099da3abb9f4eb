// Stand-in for the backend server (not the real server): what the hub's account pages show, per
// account. Billing-like state (balance, top-ups, subscriptions, referral earnings) starts empty: only
// the stand-in-only endpoints in HubEndpoints.cs (a test's own calls) set it.
using System.Text.RegularExpressions;

sealed record StubTopup(decimal Amount, DateTime CreatedAt, DateTime? CreditedAt);
sealed record StubSubscription(int Id, string Plan, string? AppId, DateTime StartedAt, DateTime RenewsAt);
/// <summary>A movement of balance or referral earnings: topup, purchase, referral or withdrawal.</summary>
sealed record StubTransaction(decimal Amount, string Type, DateTime At);
sealed record StubSpent(decimal Amount, string Item, DateTime At);
sealed record StubReview(string? AppId, int Rating, string? Comment, DateTime At);

sealed class StubHubData(string referralCode)
{
    public decimal Balance;
    public decimal ReferralEarnings;
    public string ReferralCode { get; } = referralCode;
    public string? Wallet;
    public string? WalletCurrency;
    public readonly List<StubTopup> Topups = new();
    public readonly List<StubSubscription> Subscriptions = new();
    public readonly List<StubTransaction> Transactions = new();
    public readonly List<StubSpent> Spent = new();
    public readonly List<StubReview> Reviews = new();
}

sealed partial class StubState
{
    public const decimal MinWithdrawal = 10m;
    /// <summary>An active subscription renewing within this time counts as expiring soon.</summary>
    public static readonly TimeSpan ExpiringWindow = TimeSpan.FromDays(7);

    private readonly Dictionary<StubAccount, StubHubData> _hub = new();

    public StubHubData Hub(StubAccount account)
    {
        if (!_hub.TryGetValue(account, out var data))
        {
            string code;
            do code = new string(System.Security.Cryptography.RandomNumberGenerator.GetItems<char>(RecoveryAlphabet, 8));
            while (_hub.Values.Any(d => d.ReferralCode == code));
            _hub[account] = data = new StubHubData(code);
        }
        return data;
    }

    /// <summary>The account's sign-ins (the sessions SessionEndpoints records), newest first.</summary>
    public IEnumerable<StubSession> SignInsOf(StubAccount account) =>
        SessionRecords.Values.Where(s => s.Account == account).OrderByDescending(s => s.SignedInAt);

    private static readonly Regex BtcAddress = new("^(bc1[02-9ac-hj-np-z]{11,71}|[13][1-9A-HJ-NP-Za-km-z]{25,34})$");
    private static readonly Regex LtcAddress = new("^(ltc1[02-9ac-hj-np-z]{11,71}|[LM3][1-9A-HJ-NP-Za-km-z]{25,33})$");

    /// <summary>"btc" or "ltc" when the address has that coin's format (a "3..." address reads as BTC), else null.</summary>
    public static string? WalletCurrency(string? address) =>
        address == null ? null : BtcAddress.IsMatch(address) ? "btc" : LtcAddress.IsMatch(address) ? "ltc" : null;

    public static bool WalletMatches(string? address, string currency) =>
        address != null && (currency == "btc" ? BtcAddress : LtcAddress).IsMatch(address);
}
