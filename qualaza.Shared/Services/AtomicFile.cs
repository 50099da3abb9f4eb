namespace SolriRen.App.Services;

/// <summary>Writes a file so that readers see either the old or the new contents, never a torn one.</summary>
public static class AtomicFile
{
    /// <summary>Writes &lt;path&gt;.tmp (creating the folder), then moves it over the file.</summary>
    public static void WriteText(string path, string contents)
    {
        string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (dir != null) Directory.CreateDirectory(dir);
        string tmp = path + ".tmp";
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream))
        {
            writer.Write(contents);
            writer.Flush();
            stream.Flush(flushToDisk: true);
        }
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Removes a leftover &lt;path&gt;.tmp; never throws.</summary>
    public static void TryCleanTemp(string path)
    {
        try { File.Delete(path + ".tmp"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A leftover .tmp is harmless: the next WriteText replaces it.
        }
    }
}
