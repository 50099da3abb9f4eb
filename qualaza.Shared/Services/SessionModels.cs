namespace SolriRen.App.Services;

public sealed class AppNotification
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>info, success, warning or danger.</summary>
    public string Type { get; set; } = "info";
    public DateTime CreatedAt { get; set; }
}

/// <summary>One page of notifications, newest first; NextCursor asks for the page after it. Ok is false when the request failed.</summary>
public sealed class NotificationPage
{
    public bool Ok { get; set; }
    public List<AppNotification> Items { get; set; } = new();
    public string? NextCursor { get; set; }
    public bool HasMore { get; set; }
    /// <summary>How many notifications the account has in all.</summary>
    public int Total { get; set; }
}

/// <summary>What the server says about this client's session.</summary>
public sealed class SessionStatus
{
    /// <summary>"ok", "displaced" (a new sign-in of the account replaced it), "kicked" or "banned".</summary>
    public string State { get; set; } = "";
    /// <summary>Why the server ended the session (the ban reason for "banned").</summary>
    public string? Reason { get; set; }
    /// <summary>The sign-in that displaced this session.</summary>
    public SignInDetail? NewSignIn { get; set; }
}

public sealed class SignInDetail
{
    public string? Device { get; set; }
    public string? Ip { get; set; }
    public DateTime? Time { get; set; }
}

/// <summary>A message the server broadcasts to every hub: Kind "modal" (a card) or "banner" (a strip).</summary>
public sealed class Broadcast
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    /// <summary>info, success, warning or danger.</summary>
    public string Type { get; set; } = "info";
    public string? Title { get; set; }
    public string Message { get; set; } = "";
    public string? CtaLabel { get; set; }
    public string? CtaUrl { get; set; }
}
