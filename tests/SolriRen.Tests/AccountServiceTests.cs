/*
 * Exercises AccountService against the test server at TestEnv.ServerUrl: sign-in, registration,
 * recovery, site content, support tickets and launch tokens. Most tests seed server-side state
 * through TestEnv.StubAsync, then call the service and assert on the result codes it returns, such
 * as "invalid_credentials" or "ticket_active". Each test works on an account made from
 * TestEnv.NewEmail or TestEnv.RegisteredAsync. Each AccountService instance carries its own
 * session, so a second `new AccountService()` is how a test checks what happens without one, or
 * with a competing one.
 */
using SolriRen.App.Services;
using Xunit;

namespace SolriRen.Tests;

public class AccountServiceTests
{
    /// <summary>
    /// Shared with TestEnv, so accounts from TestEnv.RegisteredAsync and accounts seeded here both
    /// accept this password; the recovery test relies on it still working before the reset.
    /// </summary>
    private const string Password = TestEnv.Password;

    [Fact]
    public async Task SignIn_ChecksPasswordBanAndTotp()
    {
        // Base32 TOTP secret given to the seeded account, so the test can compute the same codes
        // the server checks through Totp.Code.
        const string secret = "JBFHX9CSUMMI2IFV";
        var email = TestEnv.NewEmail();
        // Seeds the account directly on the server with a password and TOTP secret, with no
        // registration step.
        await TestEnv.StubAsync("/api/stub/accounts", new { email, password = Password, totpSecret = secret });
        var service = new AccountService();

        Assert.Equal("invalid_credentials", (await service.LoginAsync(email, "wrongpass1", "en", null)).code);
        // The right password without a code is not a failure: the result asks for the TOTP step.
        Assert.True((await service.LoginAsync(email, Password, "en", null)).totpRequired);
        // The valid set covers steps step-1 to step+2, so a step boundary crossed during the test
        // cannot make the chosen wrong code acceptable. Four valid codes against five candidates
        // means First always finds one.
        long step = Totp.Step(DateTimeOffset.UtcNow);
        var valid = new[] { step - 1, step, step + 1, step + 2 }.Select(s => Totp.Code(secret, s)).ToList();
        var wrongCode = new[] { "000000", "111111", "222222", "333333", "444444" }.First(c => !valid.Contains(c));
        Assert.Equal("totp_invalid", (await service.LoginAsync(email, Password, "en", wrongCode)).code);
        // A rejected TOTP code leaves the service signed out.
        Assert.False(service.IsLoggedIn);
        // The code is computed right before the call from the current step.
        Assert.True((await service.LoginAsync(email, Password, "en", Totp.Code(secret, Totp.Step(DateTimeOffset.UtcNow)))).ok);
        Assert.True(service.IsLoggedIn);
        Assert.Equal((email, "stable"), (service.Email, service.Channel));

        var banned = TestEnv.NewEmail();
        // A banned account still has the correct password; the ban must win over a password match.
        await TestEnv.StubAsync("/api/stub/accounts", new { email = banned, password = Password, bannedReason = "chargeback" });
        var refused = await new AccountService().LoginAsync(banned, Password, "en", null);
        // The ban reason given when seeding comes back in detail.
        Assert.Equal(("banned", "chargeback"), (refused.code, refused.detail));
    }

    [Fact]
    public async Task Register_RefusesWeakPasswordAndTakenEmail_AndGivesRecoveryCode()
    {
        var service = new AccountService();
        var email = TestEnv.NewEmail();
        // The weak password is refused before any account exists, which is why the same email can
        // register on the next line.
        Assert.Equal("weak_password", (await service.RegisterAsync(email, "letters-only", null, "en")).code);
        Assert.True((await service.RegisterAsync(email, Password, null, "ro")).ok);
        Assert.True(service.IsLoggedIn && service.JustRegistered);
        // Six groups of four separated by hyphens, from an alphabet without I, O, 0 and 1.
        Assert.Matches("^([A-HJ-NP-Z2-9]{4}-){5}[A-HJ-NP-Z2-9]{4}$", service.PendingRecoveryCode);
        // A fresh service with no session, so "email_taken" must come from the server rather than
        // local state.
        Assert.Equal("email_taken", (await new AccountService().RegisterAsync(email, Password, null, "en")).code);
    }

    [Fact]
    public async Task Recovery_VerifiesCode_LimitsAttempts_AndResetsWithNewCode()
    {
        // RegisteredAsync returns the service that registered, which still holds
        // PendingRecoveryCode, together with its email.
        var (registered, email) = await TestEnv.RegisteredAsync();
        var code = registered.PendingRecoveryCode!;
        // A service with no session: recovery works without signing in.
        var service = new AccountService();
        Assert.Equal("invalid_code", (await service.VerifyRecoveryAsync(email, "AAAA-AAAA-AAAA-AAAA-AAAA-AAAA")).code);
        Assert.True((await service.VerifyRecoveryAsync(email, code)).ok);
        // A weak new password is refused without using up the code; the next call succeeds with
        // the same code.
        Assert.Equal("weak_password", (await service.RecoverPasswordAsync(email, code, "short")).code);
        var reset = await service.RecoverPasswordAsync(email, code, "newpass123");
        Assert.True(reset.ok);
        Assert.NotEqual(code, reset.newCode);
        // The reset replaces the old code, so the old one stops verifying and the new one works.
        Assert.False((await service.VerifyRecoveryAsync(email, code)).ok);
        Assert.True((await service.VerifyRecoveryAsync(email, reset.newCode!)).ok);
        // The reset also replaced the old password.
        Assert.Equal("invalid_credentials", (await service.LoginAsync(email, Password, "en", null)).code);
        Assert.True((await service.LoginAsync(email, "newpass123", "en", null)).ok);

        // Never registered, so failed attempts are counted per email even when the account does
        // not exist: five "invalid_code" results, then the sixth is locked with retryAfter between
        // 1 and 900.
        var target = TestEnv.NewEmail();
        for (int i = 0; i < 5; i++)
            Assert.Equal("invalid_code", (await service.VerifyRecoveryAsync(target, "BBBB-BBBB-BBBB-BBBB-BBBB-BBBB")).code);
        var locked = await service.VerifyRecoveryAsync(target, "BBBB-BBBB-BBBB-BBBB-BBBB-BBBB");
        Assert.Equal("too_many_attempts", locked.code);
        Assert.InRange(locked.retryAfter, 1, 900);
    }

    [Fact]
    public async Task Content_LegalBannersLinksAndSupportConfig()
    {
        var service = new AccountService();
        var legal = await service.GetLegalAsync();
        // For picks a document by key; ContentFor picks its language.
        var terms = legal!.For("terms")!;
        Assert.StartsWith("# Terms", terms.ContentFor("en"));
        Assert.StartsWith("# Termeni", terms.ContentFor("ro"));
        // "de" has no translation, so ContentFor returns the English text.
        Assert.Equal(terms.ContentFor("en"), terms.ContentFor("de"));
        Assert.NotNull(terms.UpdatedAt);
        Assert.StartsWith("# Politica", legal.For("privacy")!.ContentFor("ro"));

        var banner = (await service.GetBannersAsync("ro"))![0];
        Assert.Equal("Bine ai venit în hub", banner.Title);
        using var http = new HttpClient();
        // The banner image URL is fetched with a plain HttpClient and no session, and must be
        // served as PNG.
        Assert.Equal("image/png", (await http.GetAsync(banner.ImageUrl)).Content.Headers.ContentType!.MediaType);
        Assert.Equal(TestEnv.ServerUrl + "/site", (await service.GetLinksAsync())!.Website);

        var config = await service.GetSupportConfigAsync();
        Assert.Contains("technical", config!.Categories!);
        Assert.Equal((160, 3000), (config.Limits!.TicketSubjectMax, config.Limits.TicketMessageMax));
    }

    [Fact]
    public async Task Tickets_OneOpenAtATime_ThreadRepliesAndClosing()
    {
        var (service, _) = await TestEnv.RegisteredAsync();
        // An empty subject is refused as "invalid" before the one-open-ticket rule applies.
        Assert.Equal("invalid", (await service.CreateTicketAsync("", "general", "Body")).ErrorKey);
        var created = await service.CreateTicketAsync("Cannot start", "technical", "It crashes.");
        int id = created.Data!.Id;
        Assert.Equal("open", created.Data.Status);
        // A second ticket is refused while the first is open.
        Assert.Equal("ticket_active", (await service.CreateTicketAsync("Again", "general", "Body")).ErrorKey);

        Assert.True((await service.ReplyToTicketAsync(id, "More info")).Ok);
        Assert.True((await service.ReplyToTicketAsync(id, "Even more")).Ok);
        // After the opening message and two replies, a third user reply in a row is refused.
        Assert.Equal("too_many_consecutive", (await service.ReplyToTicketAsync(id, "Hello?")).ErrorKey);
        // An admin reply posted through the server's stub endpoint sets the status to "answered".
        // It also lets the user reply again, as the "Thanks" reply shows.
        await TestEnv.StubAsync($"/api/stub/tickets/{id}/reply", new { body = "We are on it." });
        var thread = await service.GetTicketAsync(id);
        Assert.Equal("answered", thread!.Status);
        // Messages come back in posting order, and the admin reply is the fourth.
        Assert.Equal(["It crashes.", "More info", "Even more", "We are on it."], thread.Messages!.Select(m => m.Body));
        Assert.True(thread.Messages![3].IsFromAdmin);
        Assert.Equal("Thanks", (await service.ReplyToTicketAsync(id, "Thanks")).Data!.Body);

        // Closing as resolved blocks further replies and frees the user to open a new ticket.
        await TestEnv.StubAsync($"/api/stub/tickets/{id}/close", new { status = "resolved" });
        Assert.Equal("ticket_closed", (await service.ReplyToTicketAsync(id, "One more")).ErrorKey);
        Assert.True((await service.CreateTicketAsync("New issue", "general", "Body")).Ok);
        // Without a session the ticket cannot be read and the call returns null.
        Assert.Null(await new AccountService().GetTicketAsync(id));
    }

    [Fact]
    public async Task Tickets_ListInPagesOfTwentyNewestFirst()
    {
        var (service, _) = await TestEnv.RegisteredAsync();
        // Each ticket is closed right after it is created because only one may be open. That gives
        // 21 closed tickets to page through.
        for (int i = 1; i <= 21; i++)
        {
            var ticket = await service.CreateTicketAsync($"Ticket {i}", "general", "Body");
            await TestEnv.StubAsync($"/api/stub/tickets/{ticket.Data!.Id}/close", new { });
        }
        var first = await service.GetTicketsAsync(1);
        var second = await service.GetTicketsAsync(2);
        // Pages are numbered from 1 and hold 20 tickets: 21 tickets give 20 on page 1 with
        // HasMore, then 1 on page 2 without it.
        Assert.True(first.Ok && first.HasMore && second.Ok && !second.HasMore);
        Assert.Equal(20, first.Items.Count);
        // Newest first: ticket 21 heads page 1 and ticket 1 is left alone on page 2.
        Assert.Equal("Ticket 21", first.Items[0].Subject);
        Assert.Equal("Ticket 1", Assert.Single(second.Items).Subject);
        Assert.False((await new AccountService().GetTicketsAsync(1)).Ok);
    }

    [Fact]
    public async Task LaunchToken_OnlyForTheCurrentSession()
    {
        // A service with no session gets no token.
        Assert.Null(await new AccountService().IssueLaunchTokenAsync("someapp"));
        var (first, email) = await TestEnv.RegisteredAsync();
        var token = await first.IssueLaunchTokenAsync("someapp");
        // Redeeming the token on the server yields the email of the account that issued it.
        var redeemed = await TestEnv.StubAsync("/api/launch/redeem", new { token });
        Assert.Equal(email, redeemed.GetProperty("email").GetString());

        var second = new AccountService();
        Assert.True((await second.LoginAsync(email, Password, "en", null)).ok);
        // Signing in the same account on a second service ends the first service's session, so
        // only the newer one can still issue tokens.
        Assert.Null(await first.IssueLaunchTokenAsync("someapp"));
        Assert.NotNull(await second.IssueLaunchTokenAsync("someapp"));
    }
}
