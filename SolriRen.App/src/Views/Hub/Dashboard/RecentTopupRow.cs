using System;
using System.ComponentModel;

namespace SolriRen.App.Views.Hub.Dashboard;

/// <summary>
/// One row in the dashboard's recent top-up ledger. <see cref="AgoText"/>
/// is mutable and raises change notifications.
/// </summary>
public sealed class RecentTopupRow : INotifyPropertyChanged
{
    /// <summary>
    /// These properties are init-only, so only AgoText needs change notification.
    /// </summary>
    public string AmountText { get; init; } = string.Empty;
    public string WhenText { get; init; } = string.Empty;
    public DateTime? CreditedAt { get; init; }
    public bool IsSpent { get; init; }

    private string _agoText = string.Empty;
    public string AgoText
    {
        get => _agoText;
        set
        {
            // Skipping equal values keeps a repeated refresh from raising PropertyChanged and
            // re-rendering the bound text.
            if (_agoText == value) return;
            _agoText = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AgoText)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
