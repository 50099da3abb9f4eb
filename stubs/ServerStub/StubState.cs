// Stand-in for the backend server (not the real server): its in-memory state and the rules it applies.
using System.Security.Cryptography;
using System.Text;

sealed class StubAccount(string email)
{
    public string Email { get; } = email;
    public byte[] Salt = [];
    public byte[] PasswordHash = [];
    public byte[] RecoveryHash = [];
    public string? TotpSecret;
    public string? BannedReason;
    public string Channel = "stable";
    public string? Token;
}

sealed record StubMessage(string Body, bool IsFromAdmin, DateTime CreatedAt);

sealed class StubTicket(int id, StubAccount owner, string subject, string category)
{
    public int Id { get; } = id;
    public StubAccount Owner { get; } = owner;
    public string Status = "open";
    public DateTime CreatedAt = DateTime.UtcNow;
    public DateTime? LastMessageAt;
    public List<StubMessage> Messages = new();

    public bool IsOpen => Status is not ("resolved" or "closed");

    /// <summary>Messages the user sent in a row since the last admin reply.</summary>
    public int TrailingUserMessages => Messages.AsEnumerable().Reverse().TakeWhile(m => !m.IsFromAdmin).Count();

    public StubMessage Add(string body, bool fromAdmin)
    {
        var message = new StubMessage(body, fromAdmin, DateTime.UtcNow);
        Messages.Add(message);
        if (Messages.Count > 1) LastMessageAt = message.CreatedAt;
        Status = fromAdmin ? "answered" : Messages.Count == 1 ? "open" : "pending";
        return message;
    }

    public object View(bool withMessages) => new
    {
        id = Id, @ref = $"TK-{Id:D6}", subject, category, status = Status,
        createdAt = CreatedAt, lastMessageAt = LastMessageAt, messages = withMessages ? Messages.ToList() : null
    };
}

sealed partial class StubState
{
    public const string RecoveryAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    public const int MaxFailures = 5;
    public static readonly TimeSpan FailureWindow = TimeSpan.FromMinutes(15);

    /// <summary>Every request handler holds this lock while it reads or changes the state.</summary>
    public readonly object Gate = new();
    public readonly Dictionary<string, StubAccount> Accounts = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, StubAccount> Sessions = new();
    public readonly Dictionary<string, (string Email, string AppId, DateTime Expires)> LaunchTokens = new();
    public readonly List<StubTicket> Tickets = new();
    private readonly Dictionary<string, List<DateTime>> _failures = new();

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>At least 8 characters with a letter and a digit.</summary>
    public static bool IsStrong(string? password) =>
        password != null && password.Length >= 8 && password.Any(char.IsLetter) && password.Any(char.IsDigit);

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    public static bool PasswordMatches(StubAccount account, string? password) =>
        CryptographicOperations.FixedTimeEquals(Hash(password ?? "", account.Salt), account.PasswordHash);

    public static void SetPassword(StubAccount account, string password)
    {
        account.Salt = RandomNumberGenerator.GetBytes(16);
        account.PasswordHash = Hash(password, account.Salt);
    }

    /// <summary>Strips dashes and spaces and upper-cases, so "abcd-efgh..." matches "ABCDEFGH...".</summary>
    public static string NormalizeRecoveryCode(string? code) =>
        new string((code ?? "").Where(c => c != '-' && !char.IsWhiteSpace(c)).Select(char.ToUpperInvariant).ToArray());

    // A recovery code carries 120 random bits, so a plain SHA-256 is enough to keep it out of memory.
    private static byte[] RecoveryHash(string normalized) => SHA256.HashData(Encoding.ASCII.GetBytes(normalized));

    public static bool RecoveryMatches(StubAccount account, string? code) =>
        account.RecoveryHash.Length > 0 &&
        CryptographicOperations.FixedTimeEquals(RecoveryHash(NormalizeRecoveryCode(code)), account.RecoveryHash);

    /// <summary>Replaces the account's recovery code (the old one stops working) and returns the new one, formatted XXXX-XXXX-...</summary>
    public static string NewRecoveryCode(StubAccount account)
    {
        var chars = RandomNumberGenerator.GetItems<char>(RecoveryAlphabet, 24);
        account.RecoveryHash = RecoveryHash(new string(chars));
        return string.Join("-", chars.Chunk(4).Select(g => new string(g)));
    }

    public StubAccount AddAccount(string email, string password)
    {
        var account = new StubAccount(email);
        SetPassword(account, password);
        Accounts[email] = account;
        return account;
    }

    /// <summary>One session per account: a new sign-in replaces (and so ends) the previous token.</summary>
    public string StartSession(StubAccount account, string? address)
    {
        string? replaced = account.Token;
        EndSession(account);
        account.Token = NewToken();
        Sessions[account.Token] = account;
        SignedIn(account, replaced, address);
        return account.Token;
    }

    public void EndSession(StubAccount account)
    {
        if (account.Token != null) Sessions.Remove(account.Token);
        account.Token = null;
    }

    public StubAccount? SessionAccount(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && Sessions.TryGetValue(header[7..], out var account)
            ? account : null;
    }

    /// <summary>Seconds until <paramref name="key"/> may try again (0 = now): 5 failures within 15 minutes lock it.</summary>
    public int RetryAfter(string key, DateTime now)
    {
        if (!_failures.TryGetValue(key, out var times)) return 0;
        times.RemoveAll(t => now - t >= FailureWindow);
        return times.Count < MaxFailures ? 0 : (int)Math.Ceiling((times[0] + FailureWindow - now).TotalSeconds);
    }

    public void Fail(string key, DateTime now)
    {
        if (!_failures.TryGetValue(key, out var times)) _failures[key] = times = new();
        times.Add(now);
    }

    public void ClearFailures(string key) => _failures.Remove(key);
}
