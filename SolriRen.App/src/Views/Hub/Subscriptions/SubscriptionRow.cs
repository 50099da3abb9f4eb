namespace SolriRen.App.Views.Hub.Subscriptions;

/// <summary>One subscription as SubscriptionsView's template binds it; the texts are in the hub's language.</summary>
public sealed class SubscriptionRow
{
    public string Plan { get; init; } = "";
    /// <summary>The app the plan is for; empty for a plan not tied to one app.</summary>
    public string AppName { get; init; } = "";
    /// <summary>"Renews on …" for an active plan, "Ended on …" for an ended one.</summary>
    public string RenewalText { get; init; } = "";
    public string StatusText { get; init; } = "";
    public bool Active { get; init; }
    public bool ExpiringSoon { get; init; }
}
