/*
 * Row models for account activity lists. A login row holds device, status and time text, a status
 * icon with its brushes, and a current-device marker; transaction and spending rows hold
 * preformatted amount, type and time strings. All properties are init-only, and strings default to
 * empty.
 */
using System.Windows;
using System.Windows.Media;

namespace SolriRen.App.Views.Hub.Activity;

public sealed class LoginRow
{
    public string Device { get; init; } = "";
    public string StatusLine { get; init; } = "";
    public string TimeText { get; init; } = "";
    public string AgoText { get; init; } = "";
    public Geometry? StatusIcon { get; init; }
    public Brush? StatusBrush { get; init; }
    public Brush? StatusBgBrush { get; init; }
    /// <summary>
    /// If left unset, this takes the enum's default, Visible.
    /// </summary>
    public Visibility CurrentDeviceVisibility { get; init; }
    public string CurrentDeviceLabel { get; init; } = "";
}

public sealed class TxnRow
{
    public string AmountText { get; init; } = "";
    public string TypeText { get; init; } = "";
    public string WhenText { get; init; } = "";
    public string AgoText { get; init; } = "";
}

public sealed class SpentRow
{
    public string AmountText { get; init; } = "";
    public string TypeText { get; init; } = "";
    public string WhenText { get; init; } = "";
    public string AgoText { get; init; } = "";
}
