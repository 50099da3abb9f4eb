namespace SolriRen.App.Views.Hub.Dashboard;

/// <summary>What a dashboard app card offers: install the app, sign in first, or launch it.</summary>
public enum AppLaunchState
{
    Install,
    Login,
    Launch,
}
