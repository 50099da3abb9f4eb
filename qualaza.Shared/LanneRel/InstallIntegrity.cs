/*
 * Checks an installed version folder against the app.manifest.json inside it and stops at the
 * first problem, returning it in detail. Verify reads the manifest, then checks each listed entry
 * in turn: its path must stay inside the folder, the file must exist, its size must match, and
 * only then is it hashed. Files in the folder that the manifest does not list are never looked at.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace LanneRel.Shared;

/// <summary>
/// Checks an installed version folder against its app.manifest.json:
/// {"exe":"...","files":[{"path":"rel/path","sha256":"hex","size":n}]}.
/// </summary>
public static class InstallIntegrity
{
    public enum VerifyResult { Ok, NoManifest, Mismatch }

    /// <summary>
    /// Case-insensitive binding lets the manifest's "files", "path", "sha256" and "size" keys fill
    /// these PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private sealed class Manifest
    {
        /// <summary>
        /// Stays null when the key is absent or null, which Verify treats as Mismatch rather than
        /// an empty success.
        /// </summary>
        public List<ManifestFile>? Files { get; set; }
    }

    private sealed class ManifestFile
    {
        public string Path { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long Size { get; set; }
    }

    /// <summary>
    /// Ok when every listed file exists with its size and SHA-256; NoManifest when the folder has no
    /// app.manifest.json; otherwise Mismatch, with <paramref name="detail"/> naming the first problem.
    /// </summary>
    public static VerifyResult Verify(string versionDir, out string detail)
    {
        string manifestPath = Path.Combine(versionDir, "app.manifest.json");
        if (!File.Exists(manifestPath))
        {
            detail = "no app.manifest.json";
            return VerifyResult.NoManifest;
        }

        Manifest? manifest;
        try { manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifestPath), JsonOpts); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            detail = "app.manifest.json unreadable: " + ex.Message;
            return VerifyResult.Mismatch;
        }
        // A manifest that is the JSON literal null also lands here, because manifest itself is
        // then null.
        if (manifest?.Files == null)
        {
            detail = "app.manifest.json lists no files";
            return VerifyResult.Mismatch;
        }

        // The trailing separator keeps a sibling folder from passing the prefix test: with root
        // "C:\v1\", the path "C:\v10\a.dll" fails, though it starts with "C:\v1".
        string root = Path.GetFullPath(versionDir) + Path.DirectorySeparatorChar;
        foreach (ManifestFile entry in manifest.Files)
        {
            string full = Path.GetFullPath(Path.Combine(root, entry.Path));
            // An entry of "../x.exe" or an absolute path resolves outside root and is refused, as
            // is an empty path.
            if (entry.Path.Length == 0 || !full.StartsWith(root, StringComparison.Ordinal))
            {
                detail = $"invalid path in manifest: '{entry.Path}'";
                return VerifyResult.Mismatch;
            }
            var info = new FileInfo(full);
            if (!info.Exists)
            {
                detail = $"missing: {entry.Path}";
                return VerifyResult.Mismatch;
            }
            // The cheap length check comes first, so a file of the wrong size is never read for
            // hashing.
            if (info.Length != entry.Size)
            {
                detail = $"size differs: {entry.Path} ({info.Length} bytes, expected {entry.Size})";
                return VerifyResult.Mismatch;
            }
            try
            {
                using FileStream stream = info.OpenRead();
                // ToHexString gives uppercase hex, so the comparison ignores case and trims the
                // manifest value.
                string hash = Convert.ToHexString(SHA256.HashData(stream));
                if (!string.Equals(hash, entry.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    detail = $"hash differs: {entry.Path}";
                    return VerifyResult.Mismatch;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                detail = $"unreadable: {entry.Path} ({ex.Message})";
                return VerifyResult.Mismatch;
            }
        }

        // An empty files array reaches here and reports "0 files ok".
        detail = $"{manifest.Files.Count} files ok";
        return VerifyResult.Ok;
    }
}
