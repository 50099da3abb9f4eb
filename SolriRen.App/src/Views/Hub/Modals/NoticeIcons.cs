using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace SolriRen.App.Views.Hub.Modals;

/// <summary>Severity icons for the broadcast notice.</summary>
internal static class NoticeIcons
{
    /// <summary>
    /// Keyed by file name, so types that share an icon share one entry; failed loads are cached as
    /// null and never retried.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage?> _cache = new();

    /// <summary>
    /// Unknown or null-like types fall to the info icon, so any type string yields an icon.
    /// </summary>
    public static BitmapImage? Source(string type)
        => Load(type switch
        {
            "success" => "success_broadcast.png",
            "warning" => "warning_broadcast.png",
            "danger"  => "critical_broadcast.png",
            _         => "info_broadcast.png",
        });

    // Banner icons. Warning and danger share the critical-notice icon;
    // info and success share the other one. Same frozen cache as the
    // broadcast icons.
    public static BitmapImage? BannerSource(string type)
        => Load(type switch
        {
            "warning" => "warning_critical_notice_banner.png",
            "danger"  => "warning_critical_notice_banner.png",
            _         => "info_success_notice_banner.png",
        });

    private static BitmapImage? Load(string file)
    {
        if (_cache.TryGetValue(file, out var cached)) return cached;
        BitmapImage? img = null;
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri("pack://application:,,,/Assets/icons/" + file, UriKind.Absolute);
            // OnLoad reads the image fully at EndInit, so a missing resource fails inside this try
            // rather than later during rendering.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.EndInit();
            // Frozen so the shared cached bitmap is read-only and can be used from any thread.
            bi.Freeze();
            img = bi;
        }
        catch { img = null; } // icon is decorative — never block the notice
        _cache[file] = img;
        return img;
    }
}
