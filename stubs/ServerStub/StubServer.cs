// Stand-in for the backend server, for development and tests. It is not the real server: it keeps its
// state in memory and serves content (legal texts, banners, links, support settings, images) from the
// content folder next to the binary.
//
// Errors: any 4xx/5xx answers {"error":"<code>","detail":"...","retryAfter":n}.
// AccountService is its client.
//
// Stand-in-only endpoints (for tests; a real server has admin tools instead):
//   POST /api/stub/accounts {email,password,totpSecret?,bannedReason?,channel?} -> {email,recoveryCode}
//        creates an account directly (no password rule; totpSecret is base32 and turns on TOTP;
//        bannedReason bans it; channel defaults to "stable"). errors: email_taken, invalid
//   POST /api/stub/tickets/{id}/reply {body}    -> message    an admin reply (status becomes "answered")
//   POST /api/stub/tickets/{id}/close {status?} -> ticket     status "closed" (default) or "resolved"
// Also served: POST /api/launch/redeem {token} -> {email,appId} (a child app redeems its one-time launch
// token), GET /media/<file> (content/images), GET /site/<page> (plain example pages the links point at).
using System.Net;
using System.Net.Mail;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

public static class StubServer
{
    private const int TicketsPerPage = 20;

    public static WebApplication Create(string[] args, string? contentRoot = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var app = builder.Build();
        contentRoot ??= Path.Combine(AppContext.BaseDirectory, "content");
        var state = new StubState();
        var support = JsonSerializer.Deserialize<SupportSettings>(
            File.ReadAllText(Path.Combine(contentRoot, "support.json")), JsonSerializerOptions.Web)!;

        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.Combine(contentRoot, "images")),
            RequestPath = "/media"
        });
        MapAuth(app, state);
        MapContent(app, state, contentRoot);
        MapSupport(app, state, support);
        MapStubOnly(app, state);
        app.MapUpdate(contentRoot);
        app.MapSession(state, contentRoot);
        app.MapHub(state, contentRoot);
        return app;
    }

    private static IResult Error(int status, string code, string? detail = null, int? retryAfter = null) =>
        Results.Json(new { error = code, detail, retryAfter }, statusCode: status);

    private static IResult NotLoggedIn() => Error(401, "not_logged_in");

    private static string BaseUrl(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}";

    private static void MapAuth(WebApplication app, StubState state)
    {
        app.MapPost("/api/auth/login", (HttpContext context, LoginBody body) =>
        {
            var now = DateTime.UtcNow;
            var email = body.Email?.Trim() ?? "";
            var key = "login:" + email.ToLowerInvariant();
            lock (state.Gate)
            {
                int wait = state.RetryAfter(key, now);
                if (wait > 0) return Error(429, "too_many_attempts", retryAfter: wait);
                if (!state.Accounts.TryGetValue(email, out var account) || !StubState.PasswordMatches(account, body.Password))
                {
                    state.Fail(key, now);
                    return Error(401, "invalid_credentials");
                }
                if (state.IsBlocked(account, StubState.Address(context))) return Error(403, "device_blocked");
                if (account.BannedReason != null) return Error(403, "banned", account.BannedReason);
                if (account.TotpSecret != null)
                {
                    if (string.IsNullOrEmpty(body.TotpCode)) return Error(401, "totp_required");
                    if (!Totp.Verify(account.TotpSecret, body.TotpCode, now))
                    {
                        state.Fail(key, now);
                        return Error(401, "totp_invalid");
                    }
                }
                state.ClearFailures(key);
                return Results.Ok(new { token = state.StartSession(account, StubState.Address(context)), email = account.Email, channel = account.Channel });
            }
        });

        app.MapPost("/api/auth/register", (HttpContext context, RegisterBody body) =>
        {
            var email = body.Email?.Trim() ?? "";
            if (!MailAddress.TryCreate(email, out var parsed) || parsed.Address != email) return Error(400, "invalid");
            if (!StubState.IsStrong(body.Password)) return Error(400, "weak_password");
            lock (state.Gate)
            {
                if (state.Accounts.ContainsKey(email)) return Error(409, "email_taken");
                var account = state.AddAccount(email, body.Password!);
                var recoveryCode = StubState.NewRecoveryCode(account);
                return Results.Ok(new
                {
                    token = state.StartSession(account, StubState.Address(context)), email = account.Email, channel = account.Channel, recoveryCode
                });
            }
        });

        app.MapPost("/api/auth/recover/verify", (RecoveryBody body) =>
        {
            lock (state.Gate)
                return CheckRecovery(state, body, out _) ?? Results.Ok(new { ok = true });
        });

        app.MapPost("/api/auth/recover/reset", (RecoveryBody body) =>
        {
            lock (state.Gate)
            {
                if (CheckRecovery(state, body, out var account) is { } failure) return failure;
                if (!StubState.IsStrong(body.NewPassword)) return Error(400, "weak_password");
                StubState.SetPassword(account!, body.NewPassword!);
                state.EndSession(account!);
                return Results.Ok(new { recoveryCode = StubState.NewRecoveryCode(account!) });
            }
        });

        app.MapPost("/api/launch/token", (HttpContext context, LaunchBody body) =>
        {
            lock (state.Gate)
            {
                var account = state.SessionAccount(context);
                if (account == null) return NotLoggedIn();
                if (string.IsNullOrWhiteSpace(body.AppId)) return Error(400, "invalid");
                var token = StubState.NewToken();
                state.LaunchTokens[token] = (account.Email, body.AppId, DateTime.UtcNow.AddMinutes(2));
                return Results.Ok(new { token });
            }
        });

        app.MapPost("/api/launch/redeem", (RedeemBody body) =>
        {
            lock (state.Gate)
            {
                if (body.Token == null || !state.LaunchTokens.Remove(body.Token, out var issued) || issued.Expires < DateTime.UtcNow)
                    return Error(401, "invalid_token");
                return Results.Ok(new { email = issued.Email, appId = issued.AppId });
            }
        });
    }

    /// <summary>Null when the code is right for the account (and it is not banned); else the error answer.
    /// Wrong codes count toward the attempt limit of the email.</summary>
    private static IResult? CheckRecovery(StubState state, RecoveryBody body, out StubAccount? account)
    {
        var now = DateTime.UtcNow;
        var email = body.Email?.Trim() ?? "";
        var key = "recover:" + email.ToLowerInvariant();
        int wait = state.RetryAfter(key, now);
        if (wait > 0)
        {
            account = null;
            return Error(429, "too_many_attempts", retryAfter: wait);
        }
        if (!state.Accounts.TryGetValue(email, out account) || !StubState.RecoveryMatches(account, body.Code))
        {
            state.Fail(key, now);
            return Error(400, "invalid_code");
        }
        return account.BannedReason != null ? Error(403, "banned", account.BannedReason) : null;
    }

    private static void MapContent(WebApplication app, StubState state, string contentRoot)
    {
        app.MapGet("/api/legal", () =>
        {
            var documents = new[] { "terms", "privacy" }.Select(type =>
            {
                var files = Directory.GetFiles(Path.Combine(contentRoot, "legal"), type + ".*.md");
                return new
                {
                    type,
                    content = files.ToDictionary(f => Path.GetFileNameWithoutExtension(f)[(type.Length + 1)..], File.ReadAllText),
                    updatedAt = files.Length > 0 ? files.Max(File.GetLastWriteTimeUtc) : (DateTime?)null
                };
            });
            return Results.Ok(new { documents });
        });

        // The content files write "{server}" where this server's own address goes.
        JsonNode ReadContent(HttpContext context, string file) =>
            JsonNode.Parse(File.ReadAllText(Path.Combine(contentRoot, file)).Replace("{server}", BaseUrl(context)))!;

        app.MapGet("/api/content/banners", (HttpContext context, string? lang) =>
        {
            var all = ReadContent(context, "banners.json");
            return Results.Ok(new { items = all[lang ?? "en"] ?? all["en"] });
        });

        app.MapGet("/api/content/links", (HttpContext context) => Results.Ok(ReadContent(context, "links.json")));

        app.MapGet("/site/{**page}", (string? page) => Results.Content(
            $"<!doctype html><html><body><h1>{WebUtility.HtmlEncode(page ?? "home")}</h1>" +
            "<p>Example page of the development stand-in server.</p></body></html>", "text/html"));
    }

    private static void MapSupport(WebApplication app, StubState state, SupportSettings support)
    {
        bool Fits(string text, int max) => text.Length > 0 && text.Length <= max;

        app.MapGet("/api/support/config", () => Results.Ok(new { support.Categories, support.Limits }));

        app.MapGet("/api/support/tickets", (HttpContext context, int? page) =>
        {
            lock (state.Gate)
            {
                var account = state.SessionAccount(context);
                if (account == null) return NotLoggedIn();
                int number = Math.Max(1, page ?? 1);
                // Ids grow with creation time, so the highest id is the newest ticket.
                var mine = state.Tickets.Where(t => t.Owner == account).OrderByDescending(t => t.Id).ToList();
                return Results.Ok(new
                {
                    items = mine.Skip((number - 1) * TicketsPerPage).Take(TicketsPerPage).Select(t => t.View(false)).ToList(),
                    hasMore = mine.Count > number * TicketsPerPage
                });
            }
        });

        app.MapGet("/api/support/tickets/{id:int}", (HttpContext context, int id) =>
        {
            lock (state.Gate)
            {
                var account = state.SessionAccount(context);
                if (account == null) return NotLoggedIn();
                var ticket = state.Tickets.FirstOrDefault(t => t.Id == id && t.Owner == account);
                return ticket == null ? Error(404, "not_found") : Results.Ok(ticket.View(true));
            }
        });

        app.MapPost("/api/support/tickets", (HttpContext context, TicketBody body) =>
        {
            lock (state.Gate)
            {
                var account = state.SessionAccount(context);
                if (account == null) return NotLoggedIn();
                if (!support.TicketsEnabled) return Error(503, "tickets_disabled");
                var subject = body.Subject?.Trim() ?? "";
                var text = body.Body?.Trim() ?? "";
                if (!Fits(subject, support.Limits.TicketSubjectMax) || !Fits(text, support.Limits.TicketMessageMax)
                    || !support.Categories.Contains(body.Category ?? ""))
                    return Error(400, "invalid");
                if (state.Tickets.Any(t => t.Owner == account && t.IsOpen)) return Error(409, "ticket_active");
                var ticket = new StubTicket(state.Tickets.Count + 1, account, subject, body.Category!);
                ticket.Add(text, fromAdmin: false);
                state.Tickets.Add(ticket);
                return Results.Ok(ticket.View(true));
            }
        });

        app.MapPost("/api/support/tickets/{id:int}/replies", (HttpContext context, int id, MessageBody body) =>
        {
            lock (state.Gate)
            {
                var account = state.SessionAccount(context);
                if (account == null) return NotLoggedIn();
                var ticket = state.Tickets.FirstOrDefault(t => t.Id == id && t.Owner == account);
                if (ticket == null) return Error(404, "not_found");
                if (!ticket.IsOpen) return Error(409, "ticket_closed");
                var text = body.Body?.Trim() ?? "";
                if (!Fits(text, support.Limits.TicketMessageMax)) return Error(400, "invalid");
                if (ticket.TrailingUserMessages >= 3) return Error(429, "too_many_consecutive");
                return Results.Ok(ticket.Add(text, fromAdmin: false));
            }
        });
    }

    private static void MapStubOnly(WebApplication app, StubState state)
    {
        app.MapPost("/api/stub/accounts", (StubAccountBody body) =>
        {
            var email = body.Email?.Trim() ?? "";
            if (email.Length == 0 || string.IsNullOrEmpty(body.Password)) return Error(400, "invalid");
            if (body.TotpSecret != null)
            {
                try { Totp.Base32Decode(body.TotpSecret); }
                catch (FormatException) { return Error(400, "invalid", "totpSecret is not base32"); }
            }
            lock (state.Gate)
            {
                if (state.Accounts.ContainsKey(email)) return Error(409, "email_taken");
                var account = state.AddAccount(email, body.Password);
                account.TotpSecret = body.TotpSecret;
                account.BannedReason = body.BannedReason;
                if (!string.IsNullOrEmpty(body.Channel)) account.Channel = body.Channel;
                return Results.Ok(new { email, recoveryCode = StubState.NewRecoveryCode(account) });
            }
        });

        app.MapPost("/api/stub/tickets/{id:int}/reply", (int id, MessageBody body) =>
        {
            lock (state.Gate)
            {
                var ticket = state.Tickets.FirstOrDefault(t => t.Id == id);
                if (ticket == null) return Error(404, "not_found");
                if (string.IsNullOrWhiteSpace(body.Body)) return Error(400, "invalid");
                return Results.Ok(ticket.Add(body.Body.Trim(), fromAdmin: true));
            }
        });

        app.MapPost("/api/stub/tickets/{id:int}/close", (int id, CloseBody? body) =>
        {
            lock (state.Gate)
            {
                var ticket = state.Tickets.FirstOrDefault(t => t.Id == id);
                if (ticket == null) return Error(404, "not_found");
                var status = body?.Status ?? "closed";
                if (status is not ("closed" or "resolved")) return Error(400, "invalid");
                ticket.Status = status;
                return Results.Ok(ticket.View(true));
            }
        });
    }
}

sealed record LoginBody(string? Email, string? Password, string? TotpCode);
sealed record RegisterBody(string? Email, string? Password, string? ReferralCode);
sealed record RecoveryBody(string? Email, string? Code, string? NewPassword);
sealed record LaunchBody(string? AppId);
sealed record RedeemBody(string? Token);
sealed record TicketBody(string? Subject, string? Category, string? Body);
sealed record MessageBody(string? Body);
sealed record CloseBody(string? Status);
sealed record StubAccountBody(string? Email, string? Password, string? TotpSecret, string? BannedReason, string? Channel);
sealed record SupportLimits(int TicketSubjectMax, int TicketMessageMax);
sealed record SupportSettings(bool TicketsEnabled, List<string> Categories, SupportLimits Limits);
