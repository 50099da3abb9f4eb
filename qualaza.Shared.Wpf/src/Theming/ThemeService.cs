/*
 * Swaps light and dark color palettes in the running WPF application's merged resources. Apply
 * resolves the mode, or the Windows setting for System, to a palette. It merges the shared brushes
 * once, replaces the previous palette and hooks OS preference changes once, then raises
 * ThemeChanged outside the lock. CycleNext and the OS hook both go through Apply.
 */
using System.Windows;
using Microsoft.Win32;

namespace SolriRen.App.Theming;

public sealed class ThemeService
{
    private const string ColorsLightUri =
        "pack://application:,,,/qualaza.Shared.Wpf;component/Themes/Colors.Light.xaml";
    private const string ColorsDarkUri =
        "pack://application:,,,/qualaza.Shared.Wpf;component/Themes/Colors.Dark.xaml";
    private const string BrushesUri =
        "pack://application:,,,/qualaza.Shared.Wpf;component/Themes/Brushes.xaml";
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    public static ThemeService Instance { get; } = new();

    public event EventHandler? ThemeChanged;

    /// <summary>
    /// Reports dark until the first Apply runs.
    /// </summary>
    public bool IsDark { get; private set; } = true;

    private ThemeService() { }

    private ResourceDictionary? _activePalette;
    private bool _brushesMerged;
    private bool _osHookInstalled;
    private readonly object _gate = new();

    public AppTheme Current { get; private set; } = AppTheme.System;

    public void Initialize(AppTheme mode) => Apply(mode);

    public void Apply(AppTheme mode)
    {
        var app = System.Windows.Application.Current;
        // Without a running Application nothing changes, not even Current.
        if (app == null) return;

        lock (_gate)
        {
            Current = mode;
            bool isDark = mode switch
            {
                AppTheme.Light => false,
                AppTheme.Dark => true,
                _ => IsOsDark(),
            };
            IsDark = isDark;

            var uri = isDark ? ColorsDarkUri : ColorsLightUri;
            var palette = new ResourceDictionary { Source = new Uri(uri, UriKind.Absolute) };

            EnsureBrushes(app);

            // Removing the old palette first keeps exactly one palette merged. Adding it last
            // gives it precedence over earlier merged dictionaries in lookups.
            if (_activePalette is not null)
                app.Resources.MergedDictionaries.Remove(_activePalette);
            app.Resources.MergedDictionaries.Add(palette);
            _activePalette = palette;

            EnsureOsHook();
        }

        // Raised after the lock is released, so handlers run without holding _gate.
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    public AppTheme CycleNext()
    {
        // The order is System, Light, Dark, then back to System.
        AppTheme next = Current switch
        {
            AppTheme.System => AppTheme.Light,
            AppTheme.Light => AppTheme.Dark,
            _ => AppTheme.System,
        };
        Apply(next);
        return next;
    }

    private void EnsureBrushes(System.Windows.Application app)
    {
        // The flag is set before the lookup, so if LoginTextBrush already exists, the brushes file
        // is never merged later either.
        if (_brushesMerged) return;
        _brushesMerged = true;
        if (app.TryFindResource("LoginTextBrush") is not null) return;
        app.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri(BrushesUri, UriKind.Absolute),
        });
    }

    private static bool IsOsDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            var v = key?.GetValue("AppsUseLightTheme");
            // A missing key or value, or a non-integer value, counts as dark; only a nonzero
            // integer means light.
            return v is not int i || i == 0;
        }
        catch
        {
            // Registry errors also fall back to dark.
            return true;
        }
    }

    private void EnsureOsHook()
    {
        if (_osHookInstalled) return;
        _osHookInstalled = true;
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            // Only General-category changes reapply, and only while following the system. Invoke
            // runs Apply synchronously on the UI thread.
            if (e.Category != UserPreferenceCategory.General) return;
            if (Current != AppTheme.System) return;
            System.Windows.Application.Current?.Dispatcher.Invoke(() => Apply(AppTheme.System));
        };
    }
}
