/*
 * Plain data shapes for the server's JSON replies, read by AccountService with web-default
 * (camelCase, case-insensitive) names; a field the reply omits keeps the initializer shown here,
 * so lists start empty and strings start as "" rather than null.
 */
namespace SolriRen.App.Services;

/// <summary>The legal documents the server holds (terms, privacy), each in several languages.</summary>
public sealed class LegalDocs
{
    public List<LegalDoc> Documents { get; set; } = new();

    /// <summary>
    /// Matches Type exactly and case-sensitively; with duplicates the first listed wins, and an
    /// unknown type gives null.
    /// </summary>
    public LegalDoc? For(string type) => Documents.FirstOrDefault(d => d.Type == type);
}

public sealed class LegalDoc
{
    public string Type { get; set; } = "";
    public Dictionary<string, string> Content { get; set; } = new();
    public DateTime? UpdatedAt { get; set; }

    /// <summary>The markdown in the language asked for, else the English text, else "".</summary>
    public string ContentFor(string language)
    {
        // A blank translation counts as missing. For example, with Content {"de": " ", "en":
        // "Terms"}, asking for "de" returns "Terms". The English text is returned even when it is
        // itself blank.
        if (Content.TryGetValue(language, out var text) && !string.IsNullOrWhiteSpace(text)) return text;
        return Content.TryGetValue("en", out var en) ? en : "";
    }
}

public sealed class Banner
{
    public string ImageUrl { get; set; } = "";
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string ButtonText { get; set; } = "";
    public string Link { get; set; } = "";
}

public sealed class SiteLinks
{
    public string Website { get; set; } = "";
    public string Telegram { get; set; } = "";
    public string Support { get; set; } = "";
}

public sealed class SupportTicket
{
    public int Id { get; set; }
    public string Ref { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Category { get; set; } = "";
    public string Status { get; set; } = "";
    /// <summary>
    /// Kept as the raw string the server sends, unlike the DateTime fields of the other models.
    /// </summary>
    public string CreatedAt { get; set; } = "";
    public string? LastMessageAt { get; set; }
    public List<SupportMessage>? Messages { get; set; }
}

public sealed class SupportMessage
{
    public string Body { get; set; } = "";
    public bool IsFromAdmin { get; set; }
    public string CreatedAt { get; set; } = "";
}

public sealed class TicketPage
{
    public bool Ok { get; set; }
    public List<SupportTicket> Items { get; set; } = new();
    public bool HasMore { get; set; }
}

/// <summary>Outcome of a support request: Data when Ok, else ErrorKey (server code, "network" or "timeout") and the server's Detail.</summary>
public sealed class SupportResult<T>
{
    public bool Ok { get; init; }
    public T? Data { get; init; }
    /// <summary>
    /// Defaults to "" rather than null, so a successful result still carries a non-null key.
    /// </summary>
    public string ErrorKey { get; init; } = "";
    public string? Detail { get; init; }
}

public sealed class SupportConfig
{
    public List<string>? Categories { get; set; }
    public SupportLimits? Limits { get; set; }
}

public sealed class SupportLimits
{
    /// <summary>
    /// Both limits stay 0 when the server omits them.
    /// </summary>
    public int TicketSubjectMax { get; set; }
    public int TicketMessageMax { get; set; }
}
