/*
 * Tests the account pages' data calls of AccountService: summary, activity, subscriptions,
 * announcements and referral. Top-ups, subscriptions, reviews and referral earnings are seeded
 * through the server's /api/stub/hub endpoints for an account from TestEnv.RegisteredAsync. Each
 * test then checks how they appear in the summary and detail lists. Several tests also check that
 * a service without a session, or one that has signed out, gets null or "not_logged_in".
 */
using SolriRen.App.Services;
using Xunit;

namespace SolriRen.Tests;

/// <summary>The account pages' data, through AccountService against the stand-in.</summary>
public class HubDataTests
{
    /// <summary>
    /// An address the wallet check accepts as "btc", as the wallet test confirms.
    /// </summary>
    private const string BtcWallet = "bc1qar0srrr7xfkvy5l643lydnw9re59gtzzwf5mdq";

    [Fact]
    public async Task Summary_StartsEmpty_ThenShowsPendingAndCreditedTopups()
    {
        var (service, email) = await TestEnv.RegisteredAsync();
        var empty = (await service.GetAccountSummaryAsync())!;
        Assert.Equal((email, 0m, 0, 0, 0m), (empty.Email, empty.Balance, empty.ActiveSubscriptions, empty.ExpiringSubscriptions, empty.ReferralEarnings));
        Assert.Null(empty.PlanName);
        Assert.Null(empty.LastLoginAt);
        Assert.Empty(empty.RecentTopups);

        // An uncredited top-up is listed with no CreditedAt but does not add to the balance.
        await TestEnv.StubAsync("/api/stub/hub/topup", new { email, amount = 15m, credited = false });
        var pending = (await service.GetAccountSummaryAsync())!;
        Assert.Equal(0m, pending.Balance);
        Assert.Null(Assert.Single(pending.RecentTopups).CreditedAt);

        // Without credited the top-up counts at once. The balance is 20.5, not 35.5, because the
        // 15 is still pending, and the list runs newest first.
        await TestEnv.StubAsync("/api/stub/hub/topup", new { email, amount = 20.5m });
        var credited = (await service.GetAccountSummaryAsync())!;
        Assert.Equal(20.5m, credited.Balance);
        Assert.Equal([20.5m, 15m], credited.RecentTopups.Select(t => t.Amount));
        Assert.NotNull(credited.RecentTopups[0].CreditedAt);

        Assert.Null(await new AccountService().GetAccountSummaryAsync());
        Assert.Contains((await service.GetAnnouncementsAsync("ro"))!, a => a.Title == "Mentenanță programată" && a.Body.Length > 220);
    }

    [Fact]
    public async Task Activity_AfterLogOutAndSignIn_ListsSignInsMoneyAndReviews()
    {
        var (first, email) = await TestEnv.RegisteredAsync();
        // Signing out first is what makes the earlier login end as "signed_out".
        Assert.True(await first.SignOutAsync());
        var second = await TestEnv.SignedInAsync(email);
        await TestEnv.StubAsync("/api/stub/hub/topup", new { email, amount = 50m });
        // A priced subscription is paid from the balance: 50 - 20 leaves 30. It is recorded as a
        // -20 "purchase" and as a "Pro" spend.
        await TestEnv.StubAsync("/api/stub/hub/subscription", new { email, plan = "Pro", days = 30, price = 20m });
        await TestEnv.StubAsync("/api/stub/hub/review", new { email, appId = "paint", rating = 4, comment = "Nice" });

        var activity = (await second.GetAccountActivityAsync())!;
        // Logins run newest first, and only the session in use is marked Current.
        Assert.Equal(2, activity.Logins.Count);
        Assert.True(activity.Logins[0].Current);
        Assert.False(activity.Logins[1].Current);
        Assert.Equal("signed_out", activity.Logins[1].Ended);
        Assert.True(activity.Logins[0].At >= activity.Logins[1].At);
        Assert.Equal([("purchase", -20m), ("topup", 50m)], activity.Transactions.Select(t => (t.Type, t.Amount)));
        Assert.Equal(("Pro", 20m), (Assert.Single(activity.Spent).Item, activity.Spent[0].Amount));
        var review = Assert.Single(activity.Reviews);
        Assert.Equal(("paint", 4, "Nice", email), (review.AppId, review.Rating, review.Comment, review.Email));

        var summary = (await second.GetAccountSummaryAsync())!;
        // LastLoginAt is the previous sign-in, not the current one.
        Assert.Equal(activity.Logins[1].At, summary.LastLoginAt);
        Assert.Equal(30m, summary.Balance);
        // The newest top-up is marked Spent once the purchase has drawn on it.
        Assert.True(summary.RecentTopups[0].Spent);
        // The service that signed out gets no activity.
        Assert.Null(await first.GetAccountActivityAsync());
    }

    [Fact]
    public async Task Subscriptions_ListPlanRenewalAndExpiringSoon()
    {
        var (service, email) = await TestEnv.RegisteredAsync();
        Assert.Empty((await service.GetSubscriptionsAsync())!);
        // Renewals 365 days ahead, 3 days ahead and 2 days in the past; no price is given, so the
        // balance stays 0.
        foreach (var (plan, days) in new[] { ("Yearly", 365.0), ("Trial", 3.0), ("Old", -2.0) })
            await TestEnv.StubAsync("/api/stub/hub/subscription", new { email, plan, days });

        var list = (await service.GetSubscriptionsAsync())!;
        // Active plans come first, soonest renewal first, and the expired one comes last. Only the
        // 3-day plan counts as expiring soon.
        Assert.Equal(["Trial", "Yearly", "Old"], list.Select(s => s.Plan));
        Assert.Equal([true, true, false], list.Select(s => s.Active));
        Assert.Equal([true, false, false], list.Select(s => s.ExpiringSoon));
        // Time passes between seeding and this check, so the renewal lands just under three days
        // ahead.
        Assert.InRange(list[0].RenewsAt - DateTime.UtcNow, TimeSpan.FromDays(2.9), TimeSpan.FromDays(3));

        var summary = (await service.GetAccountSummaryAsync())!;
        // Two active plans, one of them expiring. The summary names the plan with the nearest
        // renewal and takes its date.
        Assert.Equal((2, 1, "Trial", list[0].RenewsAt), (summary.ActiveSubscriptions, summary.ExpiringSubscriptions, summary.PlanName, summary.NextRenewalAt));
        Assert.Equal(0m, summary.Balance);
    }

    [Fact]
    public async Task Referral_Withdraw_RefusesBadAmountsAndWallets_AcceptsAValidOne()
    {
        var (service, email) = await TestEnv.RegisteredAsync();
        var start = (await service.GetReferralAsync())!;
        // A new account has no earnings, a minimum withdrawal of 10 and an 8-character code from
        // the same alphabet as recovery codes.
        Assert.Equal((0m, 10m), (start.Earnings, start.MinWithdrawal));
        Assert.Matches("^[A-HJ-NP-Z2-9]{8}$", start.Code);
        // 10 meets the minimum, but earnings are 0, so the earnings check refuses it.
        Assert.Equal("insufficient_earnings", (await service.WithdrawReferralAsync(10m, "btc", BtcWallet)).error);

        await TestEnv.StubAsync("/api/stub/hub/referral-earning", new { email, amount = 25m });
        // With 25 earned: 30 is more than the earnings, 5 is under the minimum of 10, and 12.345
        // has too many decimal places. A btc address offered as "ltc" fails the wallet check.
        Assert.Equal("insufficient_earnings", (await service.WithdrawReferralAsync(30m, "btc", BtcWallet)).error);
        Assert.Equal("amount_too_low", (await service.WithdrawReferralAsync(5m, "btc", BtcWallet)).error);
        Assert.Equal("invalid_amount", (await service.WithdrawReferralAsync(12.345m, "btc", BtcWallet)).error);
        Assert.Equal("invalid_wallet", (await service.WithdrawReferralAsync(20m, "ltc", BtcWallet)).error);

        // A valid 20 leaves 25 - 20 = 5, shown in both the referral info and the summary.
        var (info, error) = await service.WithdrawReferralAsync(20m, "btc", BtcWallet);
        Assert.Null(error);
        Assert.Equal(5m, info!.Earnings);
        Assert.Equal(5m, (await service.GetAccountSummaryAsync())!.ReferralEarnings);
        // The withdrawal is the newest transaction, at -20.
        Assert.Equal(("withdrawal", -20m), ((await service.GetAccountActivityAsync())!.Transactions[0] is var t ? (t.Type, t.Amount) : default));
    }

    [Fact]
    public async Task Referral_Wallet_ChangesOnlyToAValidAddress()
    {
        var (service, _) = await TestEnv.RegisteredAsync();
        Assert.Null((await service.GetReferralAsync())!.Wallet);
        Assert.Equal("invalid_wallet", (await service.SetReferralWalletAsync("not-a-wallet")).error);
        // The currency is worked out from the address itself.
        Assert.Equal("btc", (await service.SetReferralWalletAsync(BtcWallet)).info!.WalletCurrency);
        const string ltc = "ltc1qg82tq8pk2h4wqxz6lg8mn3ljr3cqfu5ymm3tg9";
        // Surrounding spaces are trimmed before the address is checked and stored.
        var (info, error) = await service.SetReferralWalletAsync(" " + ltc + " ");
        Assert.Null(error);
        Assert.Equal((ltc, "ltc"), (info!.Wallet, info.WalletCurrency));
        // The new wallet persists and is returned by a later read.
        Assert.Equal(ltc, (await service.GetReferralAsync())!.Wallet);
        Assert.Equal("not_logged_in", (await new AccountService().SetReferralWalletAsync(BtcWallet)).error);
    }
}
