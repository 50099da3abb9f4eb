/*
 * Gives each named component its own folder under the shared data root, creating it on demand.
 */
using LanneRel.Shared;

namespace SolriRen.App.Services;

public static class AppPaths
{
    /// <summary>Paths.Data/&lt;name&gt;, created when missing.</summary>
    public static string EnsureDataFor(string name) =>
        Directory.CreateDirectory(Path.Combine(Paths.Data, name)).FullName;
}
