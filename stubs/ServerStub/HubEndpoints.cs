// Stand-in for the backend server (not the real server): the hub's account pages.
//
// API (Bearer session; 401 not_logged_in without one; amounts in USD, times in UTC ISO):
//   GET  /api/account/summary        -> {email,lastLoginAt,balance,activeSubscriptions,expiringSubscriptions,
//                                        planName,nextRenewalAt,referralEarnings,
//                                        recentTopups:[{amount,createdAt,creditedAt,spent}]}
//        lastLoginAt = the latest sign-in before the current session; planName/nextRenewalAt = the active
//        subscription that renews first (null without one); recentTopups = the last 5 top-ups and
//        purchases, newest first (creditedAt null = a top-up not credited yet).
//   GET  /api/account/subscriptions  -> {items:[{id,plan,appId,startedAt,renewsAt,active,expiringSoon}]}
//        active ones first (soonest renewal first), then the ended ones.
//   GET  /api/account/activity       -> {logins:[{at,ip,device,ended,current}],transactions:[{amount,type,at}],
//                                        spent:[{amount,item,at}],reviews:[{appId,rating,comment,email,at}]}
//        newest first. logins = the sessions SessionEndpoints records (last 50): device as the client's
//        heartbeat names it, ended null while live, else displaced|kicked|banned|signed_out;
//        current = this session.
//        transaction type topup|purchase|referral|withdrawal.
//   GET  /api/referral               -> {code,earnings,minWithdrawal,wallet,walletCurrency}
//   POST /api/referral/withdraw {amount,currency,wallet} -> referral (as GET)
//        errors: invalid_amount, amount_too_low, insufficient_earnings, invalid_wallet (not an address of
//        that currency, btc|ltc)
//   PUT  /api/referral/wallet {address} -> referral (as GET)    errors: invalid_wallet
//   GET  /api/content/announcements?lang=xx -> {items:[{title,body,type,date,buttonText,buttonUrl}]}
//        from content/announcements.json
//
// Stand-in-only endpoints (tests set the billing-like state with them; email names the account):
//   POST /api/stub/hub/topup {email,amount,credited?}  -> {balance}   credited (default true) adds to the balance
//   POST /api/stub/hub/subscription {email,plan,appId?,days,price?} -> subscription (as listed)
//        renews in `days` (negative = already ended); a price is paid from the balance and listed as
//        spent. errors: insufficient_balance
//   POST /api/stub/hub/referral-earning {email,amount} -> {earnings}
//   POST /api/stub/hub/review {email,appId?,rating,comment?} -> review   rating 1..5
// Errors for all of them: invalid, not_found (no such account).
using System.Text.Json.Nodes;

static class HubEndpoints
{
    private const int RecentLedger = 5;
    private const int LoginsListed = 50;

    public static void MapHub(this WebApplication app, StubState state, string contentRoot)
    {
        MapAccount(app, state);
        MapReferral(app, state);
        MapStubOnly(app, state);

        app.MapGet("/api/content/announcements", (HttpContext context, string? lang) =>
        {
            var all = JsonNode.Parse(File.ReadAllText(Path.Combine(contentRoot, "announcements.json"))
                .Replace("{server}", $"{context.Request.Scheme}://{context.Request.Host}"))!;
            return Results.Ok(new { items = all[lang ?? "en"] ?? all["en"] });
        });
    }

    private static IResult Error(int status, string code) => Results.Json(new { error = code }, statusCode: status);

    private static bool IsAmount(decimal amount) => amount > 0 && decimal.Round(amount, 2) == amount;

    private static object View(StubSubscription s, DateTime now) => new
    {
        id = s.Id, plan = s.Plan, appId = s.AppId, startedAt = s.StartedAt, renewsAt = s.RenewsAt,
        active = s.RenewsAt > now, expiringSoon = s.RenewsAt > now && s.RenewsAt - now <= StubState.ExpiringWindow
    };

    private static object Referral(StubHubData hub) => new
    {
        code = hub.ReferralCode, earnings = hub.ReferralEarnings, minWithdrawal = StubState.MinWithdrawal,
        wallet = hub.Wallet, walletCurrency = hub.WalletCurrency
    };

    /// <summary>Runs <paramref name="answer"/> under the state lock with the session's account, or answers not_logged_in.</summary>
    private static IResult Signed(StubState state, HttpContext context, Func<StubAccount, StubHubData, IResult> answer)
    {
        lock (state.Gate)
        {
            var account = state.SessionAccount(context);
            return account == null ? Error(401, "not_logged_in") : answer(account, state.Hub(account));
        }
    }

    private static void MapAccount(WebApplication app, StubState state)
    {
        app.MapGet("/api/account/summary", (HttpContext context) => Signed(state, context, (account, hub) =>
        {
            var now = DateTime.UtcNow;
            var active = hub.Subscriptions.Where(s => s.RenewsAt > now).OrderBy(s => s.RenewsAt).ToList();
            var ledger = hub.Topups.Select(t => new { amount = t.Amount, createdAt = t.CreatedAt, creditedAt = t.CreditedAt, spent = false })
                .Concat(hub.Spent.Select(s => new { amount = s.Amount, createdAt = s.At, creditedAt = (DateTime?)s.At, spent = true }))
                .OrderByDescending(e => e.createdAt).Take(RecentLedger).ToList();
            return Results.Ok(new
            {
                email = account.Email,
                lastLoginAt = state.SignInsOf(account).FirstOrDefault(s => s.Token != account.Token)?.SignedInAt,
                balance = hub.Balance,
                activeSubscriptions = active.Count,
                expiringSubscriptions = active.Count(s => s.RenewsAt - now <= StubState.ExpiringWindow),
                planName = active.FirstOrDefault()?.Plan,
                nextRenewalAt = active.FirstOrDefault()?.RenewsAt,
                referralEarnings = hub.ReferralEarnings,
                recentTopups = ledger
            });
        }));

        app.MapGet("/api/account/subscriptions", (HttpContext context) => Signed(state, context, (_, hub) =>
        {
            var now = DateTime.UtcNow;
            var items = hub.Subscriptions.OrderByDescending(s => s.RenewsAt > now)
                .ThenBy(s => s.RenewsAt > now ? s.RenewsAt.Ticks : -s.RenewsAt.Ticks)
                .Select(s => View(s, now)).ToList();
            return Results.Ok(new { items });
        }));

        app.MapGet("/api/account/activity", (HttpContext context) => Signed(state, context, (account, hub) => Results.Ok(new
        {
            logins = state.SignInsOf(account).Take(LoginsListed).Select(s => new
            {
                at = s.SignedInAt, ip = s.Address, device = s.Device, ended = s.End, current = s.Token == account.Token
            }).ToList(),
            transactions = hub.Transactions.AsEnumerable().Reverse()
                .Select(t => new { amount = t.Amount, type = t.Type, at = t.At }).ToList(),
            spent = hub.Spent.AsEnumerable().Reverse().Select(s => new { amount = s.Amount, item = s.Item, at = s.At }).ToList(),
            reviews = hub.Reviews.AsEnumerable().Reverse()
                .Select(r => new { appId = r.AppId, rating = r.Rating, comment = r.Comment, email = account.Email, at = r.At }).ToList()
        })));
    }

    private static void MapReferral(WebApplication app, StubState state)
    {
        app.MapGet("/api/referral", (HttpContext context) => Signed(state, context, (_, hub) => Results.Ok(Referral(hub))));

        app.MapPost("/api/referral/withdraw", (HttpContext context, WithdrawBody body) => Signed(state, context, (_, hub) =>
        {
            if (!IsAmount(body.Amount)) return Error(400, "invalid_amount");
            if (body.Amount < StubState.MinWithdrawal) return Error(400, "amount_too_low");
            if (body.Amount > hub.ReferralEarnings) return Error(400, "insufficient_earnings");
            var currency = body.Currency?.ToLowerInvariant() ?? "";
            if (currency is not ("btc" or "ltc") || !StubState.WalletMatches(body.Wallet?.Trim(), currency)) return Error(400, "invalid_wallet");
            var now = DateTime.UtcNow;
            hub.ReferralEarnings -= body.Amount;
            hub.Transactions.Add(new StubTransaction(-body.Amount, "withdrawal", now));
            return Results.Ok(Referral(hub));
        }));

        app.MapPut("/api/referral/wallet", (HttpContext context, WalletBody body) => Signed(state, context, (_, hub) =>
        {
            var address = body.Address?.Trim();
            var currency = StubState.WalletCurrency(address);
            if (currency == null) return Error(400, "invalid_wallet");
            (hub.Wallet, hub.WalletCurrency) = (address, currency);
            return Results.Ok(Referral(hub));
        }));
    }

    private static void MapStubOnly(WebApplication app, StubState state)
    {
        // Runs answer under the lock with the account that body's email names.
        IResult For(string? email, Func<StubAccount, StubHubData, IResult> answer)
        {
            lock (state.Gate)
                return state.Accounts.TryGetValue(email?.Trim() ?? "", out var account)
                    ? answer(account, state.Hub(account)) : Error(404, "not_found");
        }

        app.MapPost("/api/stub/hub/topup", (StubTopupBody body) => For(body.Email, (_, hub) =>
        {
            if (!IsAmount(body.Amount)) return Error(400, "invalid");
            var now = DateTime.UtcNow;
            bool credited = body.Credited ?? true;
            hub.Topups.Add(new StubTopup(body.Amount, now, credited ? now : null));
            if (credited)
            {
                hub.Balance += body.Amount;
                hub.Transactions.Add(new StubTransaction(body.Amount, "topup", now));
            }
            return Results.Ok(new { balance = hub.Balance });
        }));

        app.MapPost("/api/stub/hub/subscription", (StubSubscriptionBody body) => For(body.Email, (_, hub) =>
        {
            var price = body.Price ?? 0;
            if (string.IsNullOrWhiteSpace(body.Plan) || (price != 0 && !IsAmount(price))) return Error(400, "invalid");
            if (price > hub.Balance) return Error(402, "insufficient_balance");
            var now = DateTime.UtcNow;
            var subscription = new StubSubscription(hub.Subscriptions.Count + 1, body.Plan.Trim(), body.AppId, now, now.AddDays(body.Days));
            hub.Subscriptions.Add(subscription);
            if (price > 0)
            {
                hub.Balance -= price;
                hub.Spent.Add(new StubSpent(price, subscription.Plan, now));
                hub.Transactions.Add(new StubTransaction(-price, "purchase", now));
            }
            return Results.Ok(View(subscription, now));
        }));

        app.MapPost("/api/stub/hub/referral-earning", (StubAmountBody body) => For(body.Email, (_, hub) =>
        {
            if (!IsAmount(body.Amount)) return Error(400, "invalid");
            hub.ReferralEarnings += body.Amount;
            hub.Transactions.Add(new StubTransaction(body.Amount, "referral", DateTime.UtcNow));
            return Results.Ok(new { earnings = hub.ReferralEarnings });
        }));

        app.MapPost("/api/stub/hub/review", (StubReviewBody body) => For(body.Email, (account, hub) =>
        {
            if (body.Rating is < 1 or > 5) return Error(400, "invalid");
            var review = new StubReview(body.AppId, body.Rating, string.IsNullOrWhiteSpace(body.Comment) ? null : body.Comment.Trim(), DateTime.UtcNow);
            hub.Reviews.Add(review);
            return Results.Ok(new { appId = review.AppId, rating = review.Rating, comment = review.Comment, email = account.Email, at = review.At });
        }));
    }
}

sealed record WithdrawBody(decimal Amount, string? Currency, string? Wallet);
sealed record WalletBody(string? Address);
sealed record StubTopupBody(string? Email, decimal Amount, bool? Credited);
sealed record StubSubscriptionBody(string? Email, string? Plan, string? AppId, double Days, decimal? Price);
sealed record StubAmountBody(string? Email, decimal Amount);
sealed record StubReviewBody(string? Email, string? AppId, int Rating, string? Comment);
