namespace SolriRen.App.Views.Hub.Support;

/// <summary>One message of a ticket thread, as TicketsView's MessageTemplate binds it.</summary>
public sealed class MessageRow
{
    public string Body        { get; set; } = "";
    public bool   IsFromAdmin { get; set; }
    public string Author      { get; set; } = "";
    public string DateText    { get; set; } = "";
}
