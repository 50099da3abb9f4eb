/*
 * Estimates whether the drive holding the apps folder has room to install a release. It fetches
 * the release size from the server's update manifest, adds twice that size for extraction plus a
 * 150 MiB margin, and compares the total with the drive's free space. The check fails open: an
 * unknown size, an unreadable drive or any exception reports enough space. FormatBytes turns byte
 * counts into short binary-unit text.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using LanneRel.Shared;

namespace SolriRen.App.Services;

public static class DiskSpaceGuard
{
    /// <summary>
    /// A single client shared by every check; each request also has its own 10-second cancellation.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    private const double ExtractionFactor = 2.0;
    private const long SafetyMarginBytes = 150L * 1024 * 1024;

    public static async Task<DiskSpaceCheck> CheckAsync(string appId, string serverUrl)
    {
        try
        {
            long releaseBytes = await FetchReleaseSizeBytesAsync(appId, serverUrl).ConfigureAwait(false);
            if (releaseBytes <= 0)
                return new DiskSpaceCheck(true, 0, 0);

            // Example: a 500 MiB release needs 500 + 1000 + 150 = 1650 MiB.
            long required = releaseBytes
                          + (long)(releaseBytes * ExtractionFactor)
                          + SafetyMarginBytes;

            long free = QueryFreeBytes();
            // When the free space is unknown the check passes, with FreeBytes reported as 0.
            if (free < 0)
                return new DiskSpaceCheck(true, required, 0);

            return new DiskSpaceCheck(free >= required, required, free);
        }
        catch
        {
            return new DiskSpaceCheck(true, 0, 0);
        }
    }

    private static async Task<long> FetchReleaseSizeBytesAsync(string appId, string serverUrl)
    {
        if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(serverUrl))
            return 0;

        // Only the beta channel adds a query string; any other channel name uses the default
        // manifest.
        string channelQuery = string.Equals(HubUpdater.ChannelName, "beta", StringComparison.OrdinalIgnoreCase)
            ? "?channel=beta" : string.Empty;
        string url = serverUrl.TrimEnd('/') + "/api/update/manifest/" + Uri.EscapeDataString(appId) + channelQuery;

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        string json = await Http.GetStringAsync(url, cts.Token).ConfigureAwait(false);

        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            return 0;

        // An explicit "available": false yields size 0, which the caller treats as nothing to
        // check.
        if (root.TryGetProperty("available", out JsonElement avail) &&
            avail.ValueKind == JsonValueKind.False)
            return 0;

        // sizeBytes must be an integer that fits in Int64; anything else yields 0.
        if (root.TryGetProperty("sizeBytes", out JsonElement size) &&
            size.TryGetInt64(out long bytes))
            return bytes;

        return 0;
    }

    private static long QueryFreeBytes()
    {
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(Paths.Apps));
            if (string.IsNullOrEmpty(root))
                return -1;

            var drive = new DriveInfo(root);
            return drive.IsReady ? drive.AvailableFreeSpace : -1;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Negative input is clamped to 0. Examples: 1536 gives "2 KB" because KB values round up, 0
    /// gives "0 KB", and 1.5 GiB gives "1.5 GB". Invariant culture always uses a dot as the decimal
    /// separator.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        double b = Math.Max(0, bytes);
        const double TB = 1024.0 * 1024 * 1024 * 1024;
        const double GB = 1024.0 * 1024 * 1024;
        const double MB = 1024.0 * 1024;
        const double KB = 1024.0;
        var inv = System.Globalization.CultureInfo.InvariantCulture;

        if (b >= TB) return (b / TB).ToString("0.##", inv) + " TB";
        if (b >= GB) return (b / GB).ToString("0.##", inv) + " GB";
        if (b >= MB) return (b / MB).ToString("0.#", inv) + " MB";
        return Math.Ceiling(b / KB).ToString("0", inv) + " KB";
    }
}

/// <summary>
/// RequiredBytes and FreeBytes are 0 when they could not be determined.
/// </summary>
public sealed record DiskSpaceCheck(bool HasEnoughSpace, long RequiredBytes, long FreeBytes);
