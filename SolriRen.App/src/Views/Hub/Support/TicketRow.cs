/*
 * A plain data holder for one ticket row that the list template binds to; StatusFg and StatusBg
 * start as the transparent brush, so a ticket whose status colours are never set draws none.
 */
using System.Windows.Media;

namespace SolriRen.App.Views.Hub.Support;

/// <summary>One ticket in the support list, as TicketsView's TicketRowTemplate binds it.</summary>
public sealed class TicketRow
{
    public int    Id          { get; set; }
    public string Subject     { get; set; } = "";
    public string Meta        { get; set; } = "";
    public string DateText    { get; set; } = "";
    public string Initial     { get; set; } = "";
    public string StatusLabel { get; set; } = "";
    public Brush  StatusFg    { get; set; } = Brushes.Transparent;
    public Brush  StatusBg    { get; set; } = Brushes.Transparent;
}
