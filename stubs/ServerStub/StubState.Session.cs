// Stand-in for the backend server (not the real server): the sessions it issued and how each one
// ended, notifications, and the addresses an account refuses sign-ins from.

/// <summary>A session token as the server remembers it, also after it ended, so the client that still
/// holds it can be told why it ended.</summary>
sealed class StubSession(StubAccount account, string token, string? address, DateTime signedInAt)
{
    public StubAccount Account { get; } = account;
    public string Token { get; } = token;
    /// <summary>The address the sign-in came from.</summary>
    public string? Address { get; } = address;
    public DateTime SignedInAt { get; } = signedInAt;
    /// <summary>The machine the client names in its heartbeat.</summary>
    public string? Device;
    /// <summary>Null while the session lives; else "displaced", "kicked", "banned" or "signed_out".</summary>
    public string? End;
    public string? Reason;
    /// <summary>The sign-in that replaced this session (End "displaced").</summary>
    public StubSession? DisplacedBy;

    public object Status() => End switch
    {
        null => new { state = "ok" },
        "displaced" => new
        {
            state = End,
            newSignIn = DisplacedBy is { } next ? new { device = next.Device, ip = next.Address, time = next.SignedInAt } : null
        },
        _ => new { state = End, reason = Reason }
    };
}

sealed record StubNotification(int Id, string Title, string Body, string Type, DateTime CreatedAt);

sealed partial class StubState
{
    /// <summary>Every session token issued (through sign-in or registration), live or ended.</summary>
    public readonly Dictionary<string, StubSession> SessionRecords = new();
    public readonly Dictionary<StubAccount, List<StubNotification>> Notifications = new();
    public readonly Dictionary<StubAccount, HashSet<string>> BlockedAddresses = new();
    public int LastNotificationId;

    public static string? BearerToken(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null;
    }

    public static string? Address(HttpContext context)
    {
        var ip = context.Connection.RemoteIpAddress;
        return ip == null ? null : (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();
    }

    /// <summary>The record of a token, made now if the server has none yet.</summary>
    public StubSession Track(StubAccount account, string token, string? address, DateTime now)
    {
        if (!SessionRecords.TryGetValue(token, out var session))
            SessionRecords[token] = session = new StubSession(account, token, address, now);
        return session;
    }

    /// <summary>Records a new session and marks the one it replaced as displaced by it.</summary>
    private void SignedIn(StubAccount account, string? replaced, string? address)
    {
        var started = Track(account, account.Token!, address, DateTime.UtcNow);
        if (replaced != null && SessionRecords.TryGetValue(replaced, out var old))
        {
            old.End = "displaced";
            old.DisplacedBy = started;
        }
    }

    /// <summary>Ends the account's current session and remembers why ("kicked", "banned" or "signed_out").</summary>
    public void EndSession(StubAccount account, string end, string? reason)
    {
        if (account.Token != null && SessionRecords.TryGetValue(account.Token, out var session))
        {
            session.End = end;
            session.Reason = reason;
        }
        EndSession(account);
    }

    public bool IsBlocked(StubAccount account, string? address) =>
        address != null && BlockedAddresses.TryGetValue(account, out var blocked) && blocked.Contains(address);

    public List<StubNotification> NotificationsOf(StubAccount account)
    {
        if (!Notifications.TryGetValue(account, out var list)) Notifications[account] = list = new();
        return list;
    }
}
