using System.Runtime.InteropServices;
using System.Text.Json;
using SolriRen.Shared.Models;

namespace SolriRen.App.Services;

// The session (heartbeat, sign-out, blocking a sign-in that displaced it), notifications and broadcasts.
// Error codes: the server's, or "network" / "timeout".
public partial class AccountService
{
    /// <summary>Keeps the session alive and tells how it stands; null when the server could not be asked.
    /// A token the server does not know (any more) reads as "kicked".</summary>
    public async Task<SessionStatus?> HeartbeatAsync()
    {
        var device = $"{Environment.MachineName} ({RuntimeInformation.OSDescription})";
        var reply = await SendAsync<SessionStatus>(HttpMethod.Post, "/api/session/heartbeat", new { device });
        if (reply.Data != null) return reply.Data;
        return reply.Error == "not_logged_in" ? new SessionStatus { State = "kicked" } : null;
    }

    /// <summary>Ends the session on the server and forgets it here (also when the server could not be
    /// reached); false when the server did not confirm.</summary>
    public async Task<bool> SignOutAsync()
    {
        var reply = await SendAsync<JsonElement>(HttpMethod.Post, "/api/session/signout");
        _token = null;
        Email = null;
        Channel = null;
        return reply.Error == null;
    }

    /// <summary>From a displaced session: ends the sign-in that displaced it, blocks that device for the
    /// account, and gives this session back.</summary>
    public async Task<(bool ok, string? code)> BlockDeviceAsync() =>
        ToOutcome(await SendAsync<JsonElement>(HttpMethod.Post, "/api/session/block-device"));

    /// <summary>From a displaced session: ends the sign-in that displaced it and retires the password;
    /// signing in again needs a password reset with the recovery code.</summary>
    public async Task<(bool ok, string? code)> BlockAccountAsync() =>
        ToOutcome(await SendAsync<JsonElement>(HttpMethod.Post, "/api/session/block-account"));

    /// <summary>The page after <paramref name="cursor"/> (null = the newest page).</summary>
    public async Task<NotificationPage> GetNotificationsAsync(string? cursor)
    {
        var path = "/api/notifications" + (cursor == null ? "" : "?cursor=" + Uri.EscapeDataString(cursor));
        var reply = await SendAsync<NotificationPage>(HttpMethod.Get, path);
        if (reply.Data == null) return new NotificationPage();
        reply.Data.Ok = true;
        return reply.Data;
    }

    public async Task<(bool ok, string? code)> DeleteAllNotificationsAsync() =>
        ToOutcome(await SendAsync<JsonElement>(HttpMethod.Delete, "/api/notifications"));

    /// <summary>The broadcasts in force; null when the request failed.</summary>
    public async Task<List<Broadcast>?> GetBroadcastsAsync(string language) =>
        (await SendAsync<ItemsResponse<Broadcast>>(HttpMethod.Get,
            "/api/broadcasts?lang=" + Uri.EscapeDataString(language))).Data?.Items;

    private static (bool ok, string? code) ToOutcome(Reply<JsonElement> reply) =>
        reply.Error == null ? (true, null) : (false, reply.Error);
}
