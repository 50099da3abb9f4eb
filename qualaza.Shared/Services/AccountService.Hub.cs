using SolriRen.Shared.Models;

namespace SolriRen.App.Services;

// The hub's account pages. The fetches give null when the request failed (or without a session); the
// referral actions give the server's error code, or "network"/"timeout".
public partial class AccountService
{
    public async Task<AccountSummary?> GetAccountSummaryAsync() =>
        (await SendAsync<AccountSummary>(HttpMethod.Get, "/api/account/summary")).Data;

    /// <summary>Active subscriptions first (soonest renewal first), then the ended ones.</summary>
    public async Task<List<Subscription>?> GetSubscriptionsAsync() =>
        (await SendAsync<ItemsResponse<Subscription>>(HttpMethod.Get, "/api/account/subscriptions")).Data?.Items;

    /// <summary>Sign-ins, transactions, purchases and reviews, each newest first.</summary>
    public async Task<AccountActivity?> GetAccountActivityAsync() =>
        (await SendAsync<AccountActivity>(HttpMethod.Get, "/api/account/activity")).Data;

    public async Task<ReferralInfo?> GetReferralAsync() =>
        (await SendAsync<ReferralInfo>(HttpMethod.Get, "/api/referral")).Data;

    /// <summary>Pays referral earnings out to a wallet of the currency ("btc"/"ltc"); info is the new state.
    /// Errors: invalid_amount, amount_too_low, insufficient_earnings, invalid_wallet.</summary>
    public async Task<(ReferralInfo? info, string? error)> WithdrawReferralAsync(decimal amount, string currency, string wallet) =>
        ReferralOutcome(await SendAsync<ReferralInfo>(HttpMethod.Post, "/api/referral/withdraw", new { amount, currency, wallet }));

    /// <summary>Sets the payout wallet (a BTC or LTC address). Error: invalid_wallet.</summary>
    public async Task<(ReferralInfo? info, string? error)> SetReferralWalletAsync(string address) =>
        ReferralOutcome(await SendAsync<ReferralInfo>(HttpMethod.Put, "/api/referral/wallet", new { address }));

    public async Task<List<Announcement>?> GetAnnouncementsAsync(string language) =>
        (await SendAsync<ItemsResponse<Announcement>>(HttpMethod.Get,
            "/api/content/announcements?lang=" + Uri.EscapeDataString(language))).Data?.Items;

    private static (ReferralInfo? info, string? error) ReferralOutcome(Reply<ReferralInfo> reply) =>
        reply.Data != null ? (reply.Data, null) : (null, reply.Error ?? "unknown");
}
