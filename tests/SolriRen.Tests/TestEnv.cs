using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using SolriRen.App.Services;
using Xunit;

namespace SolriRen.Tests;

/// <summary>
/// Runs before any test code: points the per-user folders at a fresh temp folder and starts the
/// stand-in server in-process on 127.0.0.1 with a free port (QUALAZA_SERVER_URL points at it).
/// </summary>
public static class TestEnv
{
    public static string Home { get; private set; } = "";
    public static string ServerUrl { get; private set; } = "";
    private static readonly HttpClient Http = new();

    [ModuleInitializer]
    public static void Initialize()
    {
        Home = Path.Combine(Path.GetTempPath(), "solriren-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        // On Linux LocalApplicationData is "" until this folder exists.
        var dataHome = Path.Combine(Home, ".local", "share");
        Directory.CreateDirectory(dataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));

        var server = StubServer.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        server.StartAsync().GetAwaiter().GetResult();
        ServerUrl = server.Urls.First().TrimEnd('/');
        Environment.SetEnvironmentVariable("QUALAZA_SERVER_URL", ServerUrl);
    }

    public const string Password = "passw0rd1";

    public static string NewEmail() => $"u{Guid.NewGuid():N}@example.test";

    /// <summary>A new account registered (and so signed in) through AccountService.</summary>
    public static async Task<(AccountService service, string email)> RegisteredAsync()
    {
        var service = new AccountService();
        var email = NewEmail();
        Assert.True((await service.RegisterAsync(email, Password, null, "en")).ok);
        return (service, email);
    }

    /// <summary>A new AccountService signed in to an existing account.</summary>
    public static async Task<AccountService> SignedInAsync(string email)
    {
        var service = new AccountService();
        Assert.True((await service.LoginAsync(email, Password, "en", null)).ok);
        return service;
    }

    /// <summary>Posts JSON to a stand-in endpoint (e.g. "/api/stub/accounts") and returns the answer's JSON.</summary>
    public static async Task<JsonElement> StubAsync(string path, object body)
    {
        using var response = await Http.PostAsJsonAsync(ServerUrl + path, body);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }
}
