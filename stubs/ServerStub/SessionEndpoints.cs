// Stand-in for the backend server (not the real server): session checks, sign-out, notifications and
// broadcasts.
//
// The server remembers every session token it issued and how it ended, so a client that still holds
// an ended token learns why instead of a bare not_logged_in:
//   POST   /api/session/heartbeat {device}   -> {state:"ok"}
//            | {state:"displaced", newSignIn:{device,ip,time}}   a new sign-in of the account replaced it
//            | {state:"kicked"|"banned", reason}                  the server ended it (a ban gives its reason)
//          keeps the session alive and records the device the client names. 401 not_logged_in for a
//          token the server never issued or one that signed out.
//   POST   /api/session/signout              -> {ok:true}  the session's record stays, ended as signed_out.
//   POST   /api/session/block-device         -> {ok:true}  sent with the displaced token: ends the sign-in
//          that displaced it, refuses further sign-ins of the account from that address (login error
//          device_blocked) and gives the session back to the caller.
//   POST   /api/session/block-account        -> {ok:true}  sent with the displaced token: ends that sign-in
//          and retires the password, so nobody signs in until the owner resets it with the recovery code.
//          Both: 409 session_changed when the displacing sign-in is no longer the account's session.
//   GET    /api/notifications?cursor=&limit= -> {items:[{id,title,body,type,createdAt}], nextCursor, hasMore, total}
//          newest first; cursor = nextCursor of the page before; limit 1..50 (default 20).
//   DELETE /api/notifications                -> {deleted:n}
//   GET    /api/broadcasts?lang=xx           -> {items:[{id,kind,type,title,message,ctaLabel,ctaUrl}]}
//          from content/broadcasts.json (kind "modal" or "banner"; type info|success|warning|danger).
// Stand-in-only endpoints (tests):
//   POST /api/stub/notifications {email,title,body,type?} -> notification   type defaults to "info"
//   POST /api/stub/accounts/ban {email,reason}            -> {ok:true}      bans; the session ends as "banned"
//   POST /api/stub/sessions/kick {email,reason?}          -> {ok:true}      the session ends as "kicked"
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

static class SessionEndpoints
{
    private const int DefaultPageSize = 20;
    private static readonly string[] NotificationTypes = ["info", "success", "warning", "danger"];

    private static IResult Error(int status, string code) =>
        Results.Json(new { error = code, detail = (string?)null, retryAfter = (int?)null }, statusCode: status);

    public static void MapSession(this WebApplication app, StubState state, string contentRoot)
    {
        app.MapPost("/api/session/heartbeat", (HttpContext context, DeviceBody? body) =>
        {
            var token = StubState.BearerToken(context);
            lock (state.Gate)
            {
                if (token != null && state.Sessions.TryGetValue(token, out var account))
                {
                    var session = state.Track(account, token, StubState.Address(context), DateTime.UtcNow);
                    var device = body?.Device?.Trim();
                    if (!string.IsNullOrEmpty(device)) session.Device = device.Length > 200 ? device[..200] : device;
                    if (account.BannedReason != null) state.EndSession(account, "banned", account.BannedReason);
                    return Results.Ok(session.Status());
                }
                if (token == null || !state.SessionRecords.TryGetValue(token, out var ended) || ended.End == "signed_out")
                    return Error(401, "not_logged_in");
                // Ended with no reason recorded (a password reset): the server signed it out.
                ended.End ??= "kicked";
                return Results.Ok(ended.Status());
            }
        });

        app.MapPost("/api/session/signout", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                var account = state.SessionAccount(context);
                if (account == null) return Error(401, "not_logged_in");
                state.EndSession(account, "signed_out", null);
                return Results.Ok(new { ok = true });
            }
        });

        app.MapPost("/api/session/block-device", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (Displaced(state, context, out var mine, out var intruder) is { } failure) return failure;
                var account = mine!.Account;
                state.EndSession(account, "kicked", "device_blocked");
                if (intruder!.Address != null)
                {
                    if (!state.BlockedAddresses.TryGetValue(account, out var blocked)) state.BlockedAddresses[account] = blocked = new();
                    blocked.Add(intruder.Address);
                }
                mine.End = null;
                mine.DisplacedBy = null;
                account.Token = mine.Token;
                state.Sessions[mine.Token] = account;
                return Results.Ok(new { ok = true });
            }
        });

        app.MapPost("/api/session/block-account", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (Displaced(state, context, out var mine, out _) is { } failure) return failure;
                state.EndSession(mine!.Account, "kicked", "account_blocked");
                StubState.SetPassword(mine.Account, Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)));
                mine.End = "kicked";
                mine.Reason = "account_blocked";
                mine.DisplacedBy = null;
                return Results.Ok(new { ok = true });
            }
        });

        app.MapGet("/api/notifications", (HttpContext context, string? cursor, int? limit) =>
        {
            lock (state.Gate)
            {
                var account = state.SessionAccount(context);
                if (account == null) return Error(401, "not_logged_in");
                int before = int.MaxValue;
                if (!string.IsNullOrEmpty(cursor) && !int.TryParse(cursor, out before)) return Error(400, "invalid");
                int size = Math.Clamp(limit ?? DefaultPageSize, 1, 50);
                var all = state.NotificationsOf(account);
                // Ids grow with time, so the highest id is the newest notification.
                var older = all.Where(n => n.Id < before).OrderByDescending(n => n.Id).ToList();
                var items = older.Take(size).ToList();
                bool hasMore = older.Count > size;
                return Results.Ok(new { items, nextCursor = hasMore ? items[^1].Id.ToString() : null, hasMore, total = all.Count });
            }
        });

        app.MapDelete("/api/notifications", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                var account = state.SessionAccount(context);
                if (account == null) return Error(401, "not_logged_in");
                var all = state.NotificationsOf(account);
                int deleted = all.Count;
                all.Clear();
                return Results.Ok(new { deleted });
            }
        });

        app.MapGet("/api/broadcasts", (HttpContext context, string? lang) =>
        {
            // The content file writes "{server}" where this server's own address goes.
            var text = File.ReadAllText(Path.Combine(contentRoot, "broadcasts.json"))
                .Replace("{server}", $"{context.Request.Scheme}://{context.Request.Host}");
            var all = JsonNode.Parse(text)!;
            return Results.Ok(new { items = all[lang ?? "en"] ?? all["en"] });
        });

        app.MapPost("/api/stub/notifications", (PushNotificationBody body) =>
        {
            var type = body.Type ?? "info";
            if (string.IsNullOrWhiteSpace(body.Title) || string.IsNullOrWhiteSpace(body.Body) || !NotificationTypes.Contains(type))
                return Error(400, "invalid");
            lock (state.Gate)
            {
                if (!state.Accounts.TryGetValue(body.Email?.Trim() ?? "", out var account)) return Error(404, "not_found");
                var notification = new StubNotification(++state.LastNotificationId, body.Title.Trim(), body.Body.Trim(), type, DateTime.UtcNow);
                state.NotificationsOf(account).Add(notification);
                return Results.Ok(notification);
            }
        });

        app.MapPost("/api/stub/accounts/ban", (BanBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Reason)) return Error(400, "invalid");
            lock (state.Gate)
            {
                if (!state.Accounts.TryGetValue(body.Email?.Trim() ?? "", out var account)) return Error(404, "not_found");
                account.BannedReason = body.Reason.Trim();
                state.EndSession(account, "banned", account.BannedReason);
                return Results.Ok(new { ok = true });
            }
        });

        app.MapPost("/api/stub/sessions/kick", (KickBody body) =>
        {
            lock (state.Gate)
            {
                if (!state.Accounts.TryGetValue(body.Email?.Trim() ?? "", out var account)) return Error(404, "not_found");
                if (account.Token == null) return Error(409, "no_session");
                state.EndSession(account, "kicked", body.Reason);
                return Results.Ok(new { ok = true });
            }
        });
    }

    /// <summary>Null when the caller's token was displaced by the account's current session; else the error answer.</summary>
    private static IResult? Displaced(StubState state, HttpContext context, out StubSession? mine, out StubSession? intruder)
    {
        intruder = null;
        var token = StubState.BearerToken(context);
        if (token == null || !state.SessionRecords.TryGetValue(token, out mine))
        {
            mine = null;
            return Error(401, "not_logged_in");
        }
        intruder = mine.DisplacedBy;
        return mine.End == "displaced" && intruder != null && mine.Account.Token == intruder.Token
            ? null : Error(409, "session_changed");
    }
}

sealed record DeviceBody(string? Device);
sealed record PushNotificationBody(string? Email, string? Title, string? Body, string? Type);
sealed record BanBody(string? Email, string? Reason);
sealed record KickBody(string? Email, string? Reason);
