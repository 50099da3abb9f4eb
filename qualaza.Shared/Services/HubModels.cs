namespace SolriRen.App.Services;

// What the hub's account pages show (dashboard, subscriptions, account activity, referral program).
// Amounts are USD; times are UTC.

public sealed class AccountSummary
{
    public string Email { get; set; } = "";
    /// <summary>The latest sign-in before the current session; null on the first one.</summary>
    public DateTime? LastLoginAt { get; set; }
    public decimal Balance { get; set; }
    public int ActiveSubscriptions { get; set; }
    /// <summary>Active subscriptions that renew within a week (a subset of ActiveSubscriptions).</summary>
    public int ExpiringSubscriptions { get; set; }
    /// <summary>The active subscription that renews first; null without one.</summary>
    public string? PlanName { get; set; }
    public DateTime? NextRenewalAt { get; set; }
    public decimal ReferralEarnings { get; set; }
    /// <summary>The last top-ups and purchases, newest first.</summary>
    public List<LedgerEntry> RecentTopups { get; set; } = new();
}

public sealed class LedgerEntry
{
    public decimal Amount { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>When the money moved; null for a top-up that is not credited yet.</summary>
    public DateTime? CreditedAt { get; set; }
    /// <summary>A purchase paid from the balance rather than a top-up.</summary>
    public bool Spent { get; set; }
}

public sealed class Subscription
{
    public int Id { get; set; }
    public string Plan { get; set; } = "";
    public string? AppId { get; set; }
    public DateTime StartedAt { get; set; }
    /// <summary>The next renewal, or when it ended for one that is no longer active.</summary>
    public DateTime RenewsAt { get; set; }
    public bool Active { get; set; }
    public bool ExpiringSoon { get; set; }
}

public sealed class AccountActivity
{
    public List<SignInEntry> Logins { get; set; } = new();
    public List<TransactionEntry> Transactions { get; set; } = new();
    public List<SpentEntry> Spent { get; set; } = new();
    public List<ReviewEntry> Reviews { get; set; } = new();
}

public sealed class SignInEntry
{
    public DateTime At { get; set; }
    public string? Ip { get; set; }
    /// <summary>The device name the client reported for that session, if any.</summary>
    public string? Device { get; set; }
    /// <summary>Null while the session lives; else "displaced", "kicked" or "banned".</summary>
    public string? Ended { get; set; }
    /// <summary>The sign-in of the session asking.</summary>
    public bool Current { get; set; }
}

public sealed class TransactionEntry
{
    /// <summary>Positive for money in, negative for money out.</summary>
    public decimal Amount { get; set; }
    /// <summary>topup, purchase, referral or withdrawal.</summary>
    public string Type { get; set; } = "";
    public DateTime At { get; set; }
}

public sealed class SpentEntry
{
    public decimal Amount { get; set; }
    /// <summary>What was bought (the plan name).</summary>
    public string Item { get; set; } = "";
    public DateTime At { get; set; }
}

public sealed class ReviewEntry
{
    public string? AppId { get; set; }
    public int Rating { get; set; }
    public string? Comment { get; set; }
    public string Email { get; set; } = "";
    public DateTime At { get; set; }
}

public sealed class ReferralInfo
{
    public string Code { get; set; } = "";
    public decimal Earnings { get; set; }
    public decimal MinWithdrawal { get; set; }
    public string? Wallet { get; set; }
    /// <summary>"btc" or "ltc" (the wallet address's coin); null without a wallet.</summary>
    public string? WalletCurrency { get; set; }
}

public sealed class Announcement
{
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>info, success, warning or danger.</summary>
    public string Type { get; set; } = "info";
    public DateTime? Date { get; set; }
    public string? ButtonText { get; set; }
    public string? ButtonUrl { get; set; }
}
