using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SolriRen.Shared.Models;

namespace SolriRen.App.Services;

/// <summary>
/// The client of the backend server (HTTP/JSON). Holds the session token after a sign-in and sends it
/// as a Bearer header. No member throws: a failed request gives an error code instead
/// ("net_error" for the auth calls, "network"/"timeout" for the support calls, null for the fetches).
/// </summary>
public partial class AccountService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private string? _token;

    public AccountService()
    {
        var url = Environment.GetEnvironmentVariable("QUALAZA_SERVER_URL");
        ServerUrl = (string.IsNullOrWhiteSpace(url) ? "http://localhost:5080" : url.Trim()).TrimEnd('/');
    }

    /// <summary>The server's base address: env QUALAZA_SERVER_URL, else http://localhost:5080; no trailing '/'.</summary>
    public string ServerUrl { get; }
    public bool IsLoggedIn => _token != null;
    public string? Email { get; private set; }
    /// <summary>The release channel the server gave at sign-in.</summary>
    public string? Channel { get; private set; }
    /// <summary>A fresh recovery code to show the user once (set by a registration or by the recovery flow).</summary>
    public string? PendingRecoveryCode { get; set; }
    public bool JustRegistered { get; set; }

    public async Task<(bool ok, string? detail, string? code, bool totpRequired, int retryAfter)> LoginAsync(
        string email, string password, string language, string? totpCode)
    {
        var reply = await SendAsync<AuthResponse>(HttpMethod.Post, "/api/auth/login",
            new LoginRequest(email, password, language, totpCode));
        if (reply.Data != null)
        {
            StartSession(reply.Data);
            return (true, null, null, false, 0);
        }
        var code = AuthCode(reply.Error);
        return (false, reply.Detail, code, code == "totp_required", reply.RetryAfter);
    }

    public async Task<(bool ok, string? code, int retryAfter)> RegisterAsync(
        string email, string password, string? referralCode, string language)
    {
        var reply = await SendAsync<AuthResponse>(HttpMethod.Post, "/api/auth/register",
            new RegisterRequest(email, password, referralCode, language));
        if (reply.Data == null) return (false, AuthCode(reply.Error), reply.RetryAfter);
        StartSession(reply.Data);
        PendingRecoveryCode = reply.Data.RecoveryCode;
        JustRegistered = true;
        return (true, null, 0);
    }

    /// <summary>Checks a recovery code (formatted as groups of 4 joined by '-'); retryAfter is in seconds.</summary>
    public async Task<(bool ok, string? code, int retryAfter)> VerifyRecoveryAsync(string email, string formattedCode)
    {
        var reply = await SendAsync<JsonElement>(HttpMethod.Post, "/api/auth/recover/verify",
            new RecoveryVerifyRequest(email, formattedCode));
        return reply.Error == null ? (true, null, 0) : (false, AuthCode(reply.Error), reply.RetryAfter);
    }

    /// <summary>Sets a new password; newCode is the recovery code that replaces the used one.</summary>
    public async Task<(bool ok, string? code, string? newCode)> RecoverPasswordAsync(
        string email, string verifiedCode, string newPassword)
    {
        var reply = await SendAsync<RecoveryResetResponse>(HttpMethod.Post, "/api/auth/recover/reset",
            new RecoveryResetRequest(email, verifiedCode, newPassword));
        return reply.Data != null ? (true, null, reply.Data.RecoveryCode) : (false, AuthCode(reply.Error), null);
    }

    public async Task<LegalDocs?> GetLegalAsync() =>
        (await SendAsync<LegalDocs>(HttpMethod.Get, "/api/legal")).Data;

    public async Task<List<Banner>?> GetBannersAsync(string language) =>
        (await SendAsync<ItemsResponse<Banner>>(HttpMethod.Get,
            "/api/content/banners?lang=" + Uri.EscapeDataString(language))).Data?.Items;

    public async Task<SiteLinks?> GetLinksAsync() =>
        (await SendAsync<SiteLinks>(HttpMethod.Get, "/api/content/links")).Data;

    /// <summary>A one-time token a child app redeems with the server; null without a session.</summary>
    public async Task<string?> IssueLaunchTokenAsync(string appId) =>
        (await SendAsync<LaunchTokenResponse>(HttpMethod.Post, "/api/launch/token", new LaunchTokenRequest(appId))).Data?.Token;

    private void StartSession(AuthResponse auth)
    {
        _token = auth.Token;
        Email = auth.Email;
        Channel = auth.Channel;
    }

    private static string AuthCode(string? error) => error is null or "network" or "timeout" ? "net_error" : error;

    /// <summary>Data is set on success; otherwise Error is the server's code, "network" or "timeout".</summary>
    private sealed record Reply<T>(T? Data, string? Error, string? Detail, int RetryAfter);

    private async Task<Reply<T>> SendAsync<T>(HttpMethod method, string path, object? body = null)
    {
        try
        {
            using var request = new HttpRequestMessage(method, ServerUrl + path);
            if (_token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            if (body != null) request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
            using var response = await _http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
                return new(JsonSerializer.Deserialize<T>(text, JsonOptions), null, null, 0);
            ApiError? error = null;
            try { error = JsonSerializer.Deserialize<ApiError>(text, JsonOptions); }
            catch (JsonException) { }
            // A body without our error shape (a proxy page, an empty 502) counts as a network failure.
            return new(default, error?.Error ?? ((int)response.StatusCode >= 500 ? "network" : "unknown"),
                error?.Detail, error?.RetryAfter ?? 0);
        }
        catch (TaskCanceledException) { return new(default, "timeout", null, 0); }
        catch (Exception) { return new(default, "network", null, 0); }
    }
}
