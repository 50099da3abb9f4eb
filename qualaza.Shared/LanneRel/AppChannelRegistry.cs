namespace LanneRel.Shared;

/// <summary>
/// The release channel the updater asks for on an app's behalf. Nothing in the hub sets a channel
/// per app, so every app follows the hub's channel.
/// </summary>
public static class AppChannelRegistry
{
    public static string ForApp(string appId, string defaultChannel) => defaultChannel;
}
