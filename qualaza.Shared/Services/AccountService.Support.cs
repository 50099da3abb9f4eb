using SolriRen.Shared.Models;

namespace SolriRen.App.Services;

// Support tickets. A failed request gives ErrorKey "network" or "timeout", else the server's code.
public partial class AccountService
{
    /// <summary>One page (1-based, 20 a page, newest first); Ok is false when the request failed.</summary>
    public async Task<TicketPage> GetTicketsAsync(int page)
    {
        var reply = await SendAsync<TicketPage>(HttpMethod.Get, "/api/support/tickets?page=" + page);
        if (reply.Data == null) return new TicketPage();
        reply.Data.Ok = true;
        return reply.Data;
    }

    /// <summary>The ticket with its messages; null when the load failed.</summary>
    public async Task<SupportTicket?> GetTicketAsync(int id) =>
        (await SendAsync<SupportTicket>(HttpMethod.Get, "/api/support/tickets/" + id)).Data;

    public async Task<SupportResult<SupportTicket>> CreateTicketAsync(string subject, string category, string body) =>
        ToResult(await SendAsync<SupportTicket>(HttpMethod.Post, "/api/support/tickets",
            new CreateTicketRequest(subject, category, body)));

    public async Task<SupportResult<SupportMessage>> ReplyToTicketAsync(int ticketId, string body) =>
        ToResult(await SendAsync<SupportMessage>(HttpMethod.Post, $"/api/support/tickets/{ticketId}/replies",
            new ReplyRequest(body)));

    /// <summary>Categories and length limits; null when the request failed.</summary>
    public async Task<SupportConfig?> GetSupportConfigAsync() =>
        (await SendAsync<SupportConfig>(HttpMethod.Get, "/api/support/config")).Data;

    private static SupportResult<T> ToResult<T>(Reply<T> reply) where T : class =>
        reply.Data != null
            ? new SupportResult<T> { Ok = true, Data = reply.Data }
            : new SupportResult<T> { ErrorKey = reply.Error ?? "unknown", Detail = reply.Detail };
}
