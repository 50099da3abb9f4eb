/*
 * Tests that check AccountService against the in-process server: paging and deleting
 * notifications, displacement of a session by a second sign-in, blocking a device or the account,
 * server-side kicks and bans, and signing out. Each test registers fresh accounts with unique
 * emails, so tests share no server state. Server state is set through StubAsync endpoints, and
 * HeartbeatAsync reports each session's standing in State.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using SolriRen.App.Services;
using Xunit;

namespace SolriRen.Tests;

public class SessionTests
{
    [Fact]
    public async Task Notifications_PageByCursor_NewestFirst_AndDeleteAll()
    {
        var (service, email) = await TestEnv.RegisteredAsync();
        var other = (await TestEnv.RegisteredAsync()).email;
        // Adds 23 notifications for this account, with only the newest typed "warning". The other
        // account gets one, which checks that each account sees only its own.
        for (int i = 1; i <= 23; i++)
            await TestEnv.StubAsync("/api/stub/notifications", new { email, title = "n" + i, body = "body " + i, type = i == 23 ? "warning" : "info" });
        await TestEnv.StubAsync("/api/stub/notifications", new { email = other, title = "theirs", body = "x" });

        // A null cursor asks for the first page. With 23 items this gives 20 items, HasMore set
        // and the total of 23.
        var first = await service.GetNotificationsAsync(null);
        Assert.True(first.Ok && first.HasMore);
        Assert.Equal(23, first.Total);
        Assert.Equal(20, first.Items.Count);
        Assert.Equal(("n23", "warning"), (first.Items[0].Title, first.Items[0].Type));
        // The cursor from the first page returns the remaining 3, still newest first.
        var second = await service.GetNotificationsAsync(first.NextCursor);
        Assert.False(second.HasMore);
        Assert.Equal(["n3", "n2", "n1"], second.Items.Select(n => n.Title));

        Assert.True((await service.DeleteAllNotificationsAsync()).ok);
        var after = await service.GetNotificationsAsync(null);
        Assert.True(after.Ok);
        Assert.Empty(after.Items);
        Assert.Equal(0, after.Total);
        // Deleting all only affected the signed-in account, so the other account still has its one
        // notification.
        Assert.Equal(1, (await (await TestEnv.SignedInAsync(other)).GetNotificationsAsync(null)).Total);
        // A service that is not signed in gets a result that is not Ok.
        Assert.False((await new AccountService().GetNotificationsAsync(null)).Ok);
    }

    [Fact]
    public async Task SecondSignIn_DisplacesFirst_WithDetail_AndBlockDeviceEndsIt()
    {
        var (owner, email) = await TestEnv.RegisteredAsync();
        Assert.Equal("ok", (await owner.HeartbeatAsync())!.State);
        // One second earlier allows for clock rounding when the server stamps the new sign-in
        // time.
        var before = DateTime.UtcNow.AddSeconds(-1);
        var intruder = await TestEnv.SignedInAsync(email);
        Assert.Equal("ok", (await intruder.HeartbeatAsync())!.State);

        // The second sign-in displaces the owner, and the heartbeat describes it: loopback
        // address, a device starting with this machine's name, and a time within the window.
        var displaced = (await owner.HeartbeatAsync())!;
        Assert.Equal("displaced", displaced.State);
        Assert.Equal("127.0.0.1", displaced.NewSignIn!.Ip);
        Assert.StartsWith(Environment.MachineName, displaced.NewSignIn.Device);
        Assert.InRange(displaced.NewSignIn.Time!.Value, before, DateTime.UtcNow.AddSeconds(1));
        // A displaced session cannot get a launch token.
        Assert.Null(await owner.IssueLaunchTokenAsync("notes"));

        // Blocking the device ends the intruder's session and gives the owner back an "ok" session
        // that can issue tokens again.
        Assert.True((await owner.BlockDeviceAsync()).ok);
        Assert.Equal("kicked", (await intruder.HeartbeatAsync())!.State);
        Assert.Equal("ok", (await owner.HeartbeatAsync())!.State);
        Assert.NotNull(await owner.IssueLaunchTokenAsync("notes"));
        // The blocked address may not sign in to the account again, and the owner's session stays.
        Assert.Equal("device_blocked", (await new AccountService().LoginAsync(email, TestEnv.Password, "en", null)).code);
        Assert.Equal("ok", (await owner.HeartbeatAsync())!.State);
        // With the displacing session already ended, a repeated block is refused with
        // "session_changed".
        Assert.Equal("session_changed", (await owner.BlockDeviceAsync()).code);
    }

    [Fact]
    public async Task BlockAccount_EndsTheOtherSignIn_AndRetiresThePassword()
    {
        var (owner, email) = await TestEnv.RegisteredAsync();
        var intruder = await TestEnv.SignedInAsync(email);
        // Blocking the account ends both sessions, including the owner's, and the old password
        // stops working.
        Assert.True((await owner.BlockAccountAsync()).ok);
        Assert.Equal("kicked", (await intruder.HeartbeatAsync())!.State);
        Assert.Equal("kicked", (await owner.HeartbeatAsync())!.State);
        Assert.Equal("invalid_credentials", (await new AccountService().LoginAsync(email, TestEnv.Password, "en", null)).code);
    }

    [Fact]
    public async Task BanAndKick_AreReportedToTheSession()
    {
        var (service, email) = await TestEnv.RegisteredAsync();
        // A server-side kick shows up on the session's next heartbeat.
        await TestEnv.StubAsync("/api/stub/sessions/kick", new { email });
        Assert.Equal("kicked", (await service.HeartbeatAsync())!.State);

        // The kicked session is over, so a new sign-in is needed before the ban can be observed.
        service = await TestEnv.SignedInAsync(email);
        await TestEnv.StubAsync("/api/stub/accounts/ban", new { email, reason = "chargeback" });
        var banned = (await service.HeartbeatAsync())!;
        // The ban reason set on the server is passed through in the heartbeat.
        Assert.Equal(("banned", "chargeback"), (banned.State, banned.Reason));
        Assert.Equal("banned", (await new AccountService().LoginAsync(email, TestEnv.Password, "en", null)).code);
    }

    [Fact]
    public async Task SignOut_EndsTheSessionOnTheServer()
    {
        var (service, _) = await TestEnv.RegisteredAsync();
        // The private bearer token is read by reflection before sign-out, so it can be replayed
        // afterwards.
        var token = (string)typeof(AccountService).GetField("_token", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(service)!;
        Assert.True(await service.SignOutAsync());
        Assert.False(service.IsLoggedIn);

        // A raw heartbeat with the old token is answered 401, so the session ended on the server,
        // not only in the client.
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, TestEnv.ServerUrl + "/api/session/heartbeat");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = JsonContent.Create(new { device = "test" });
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(request)).StatusCode);
    }
}
