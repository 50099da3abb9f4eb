using System.Windows;
using System.Windows.Controls;
using SolriRen.App.Views.Hub.Apps;
using SolriRen.App.Views.Hub.Modals;
using SolriRen.App.Views.Hub.Settings;

namespace SolriRen.App.Views;

public partial class AppHubWindow
{
    partial void AddAppPages()
    {
        // The apps page's modals cover the whole window, like the logout dialog.
        var deleteModal = new DeleteAppModal();
        var diskModal = new InsufficientDiskSpaceModal();
        foreach (UIElement modal in new UIElement[] { deleteModal, diskModal })
        {
            // Spans of 2 and a z-index of 10 put each modal over every cell of the root grid,
            // above the pages.
            Grid.SetRowSpan(modal, 2);
            Grid.SetColumnSpan(modal, 2);
            Panel.SetZIndex(modal, 10);
            RootGrid.Children.Add(modal);
        }

        // The apps page gets the same instances that were just added to the root grid, so it shows
        // and hides those rather than its own.
        var apps = new AppsView(_account, deleteModal, diskModal);
        RegisterPage("apps", apps, apps.Activate);
        var settings = new SettingsView();
        RegisterPage("settings", settings, settings.Activate);
    }
}
