using System.Windows.Controls;
using SolriRen.App.Services;
using SolriRen.App.Views.Hub.Activity;
using SolriRen.App.Views.Hub.Dashboard;
using SolriRen.App.Views.Hub.Modals;
using SolriRen.App.Views.Hub.Referral;
using SolriRen.App.Views.Hub.Subscriptions;

namespace SolriRen.App.Views;

public partial class AppHubWindow
{
    partial void AddAccountPages()
    {
        // Updates follow the release channel the server gave this account at sign-in.
        HubUpdater.SetChannel(_account.Channel);

        // The referral modal covers the whole window, like the logout dialog.
        var referralModal = new ReferralActionModal();
        Grid.SetRowSpan(referralModal, 2);
        Grid.SetColumnSpan(referralModal, 2);
        Panel.SetZIndex(referralModal, 10);
        RootGrid.Children.Add(referralModal);

        var dashboard = new DashboardView(_account);
        RegisterPage("dashboard", dashboard, dashboard.Activate);
        var subscriptions = new SubscriptionsView(_account);
        RegisterPage("subscriptions", subscriptions, subscriptions.Activate);
        var activity = new AccountActivityView(_account);
        RegisterPage("account", activity, activity.Activate);
        var referral = new ReferralView(_account, referralModal);
        RegisterPage("referral", referral, referral.Activate);

        // Checking the sidebar's item reports the navigation, which shows the page.
        Sidebar.SelectPage("dashboard");
    }
}
