namespace LanneRel.Shared;

/// <summary>
/// The one folder layout: everything lives under LocalApplicationData/qualaza (on Linux that
/// folder follows XDG_DATA_HOME). Read on every call so a changed environment is seen.
/// </summary>
public static class Paths
{
    private static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "qualaza");

    public static string Data => Path.Combine(Root, "Data");

    public static string Apps => Path.Combine(Root, "Apps");

    public static string AppDir(string appFolderName) => Path.Combine(Apps, appFolderName);

    public static string AppCurrentJson(string appFolderName) => Path.Combine(AppDir(appFolderName), "current.json");
}
