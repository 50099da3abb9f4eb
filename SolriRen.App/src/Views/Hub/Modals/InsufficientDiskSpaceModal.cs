/*
 * Shows a notice that a download needs more disk space than is free, built from a DiskSpaceCheck.
 * ShowFor fills localized labels and byte sizes formatted by DiskSpaceGuard. It shows the
 * free-space pill only when FreeBytes is above zero, then runs the entrance animation. Both the Ok
 * button and the scrim raise Acknowledged. Nothing here hides the modal on its own: the host calls
 * Hide, which animates out and restores opacity and position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SolriRen.App.Localization;
using SolriRen.App.Services;

namespace SolriRen.App.Views.Hub.Modals;

public partial class InsufficientDiskSpaceModal : UserControl
{
    /// <summary>
    /// Bindable corner rounding for the card, defaulting to a uniform 20.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(
            nameof(CornerRadius),
            typeof(CornerRadius),
            typeof(InsufficientDiskSpaceModal),
            new PropertyMetadata(new CornerRadius(20)));

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    /// <summary>
    /// Raised when the user acknowledges the notice
    /// (Ok button or a click on the scrim).
    /// </summary>
    public event Action? Acknowledged;

    public InsufficientDiskSpaceModal()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Populates and shows the modal. Text comes from the LOCALIZED
    /// keys with a small English fallback so we never flash raw
    /// keys at the user.
    /// </summary>
    public void ShowFor(DiskSpaceCheck check)
    {
        // Formatted once and reused for the body placeholder and the Required value, so the two
        // always match.
        var requiredStr = DiskSpaceGuard.FormatBytes(check.RequiredBytes);

        TitleText.Text = L("apps.disk.title");
        // Simple placeholder replacement for {size}.
        BodyText.Text = L("apps.disk.body").Replace("{size}", requiredStr);

        RequiredLabel.Text = L("apps.disk.required");
        RequiredValue.Text = requiredStr;

        OkText.Text = L("apps.disk.ok");

        // A free amount of zero or less collapses the pill instead of showing it. A positive
        // amount is formatted the same way as the required size.
        if (check.FreeBytes > 0)
        {
            FreeLabel.Text = L("apps.disk.free");
            FreeValue.Text = DiskSpaceGuard.FormatBytes(check.FreeBytes);
            FreePill.Visibility = Visibility.Visible;
        }
        else
        {
            FreePill.Visibility = Visibility.Collapsed;
        }

        Visibility = Visibility.Visible;
        // Drops any leftover opacity animation so that the local 0 applies and the fade-in starts
        // from transparent.
        BeginAnimation(OpacityProperty, null);
        Opacity = 0;

        var easeIn = new CubicEase { EasingMode = EasingMode.EaseOut };
        // The card slides 36 units down into place over 360 ms, slowing as it lands, while the
        // control fades in over 240 ms.
        CardTransform.BeginAnimation(
            TranslateTransform.YProperty,
            new DoubleAnimation(-36, 0, TimeSpan.FromMilliseconds(360))
            {
                EasingFunction = easeIn
            });
        BeginAnimation(
            OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(240)));
    }

    /// <summary>
    /// Fades the modal out.
    /// </summary>
    public void Hide()
    {
        // The exit is shorter than the entrance: the card rises 24 units, speeding up, while the
        // control fades out, both over 170 ms.
        var easeOut = new CubicEase { EasingMode = EasingMode.EaseIn };
        CardTransform.BeginAnimation(
            TranslateTransform.YProperty,
            new DoubleAnimation(0, -24, TimeSpan.FromMilliseconds(170))
            {
                EasingFunction = easeOut
            });

        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(170));
        // After the fade, the control collapses and releases both animations, restoring Opacity 1
        // and Y 0 so that the next ShowFor begins from plain values.
        fade.Completed += (_, _) =>
        {
            Visibility = Visibility.Collapsed;
            BeginAnimation(OpacityProperty, null);
            Opacity = 1;
            CardTransform.BeginAnimation(TranslateTransform.YProperty, null);
            CardTransform.Y = 0;
        };
        BeginAnimation(OpacityProperty, fade);
    }

    // ---- Interactions ----

    // Single button only ('Understood'). Clicking the scrim also
    // dismisses — the user has just signalled they read it; they
    // should be able to push it away with the same gesture.
    private void Ok_Click(object sender, MouseButtonEventArgs e)
    {
        // Marking the press handled stops it from bubbling to ancestor mouse handlers.
        e.Handled = true;
        Acknowledged?.Invoke();
    }

    private void Scrim_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Acknowledged?.Invoke();
    }

    // ---- Localisation ----

    private static string L(string key)
    {
        // Any exception from the localization service is swallowed and treated as a missing entry.
        string? value = null;
        try { value = LocalizationService.Instance[key]; }
        catch { /* service unavailable */ }

        // Blank values, values equal to the key ignoring case, and the key wrapped in brackets
        // count as untranslated. EnFallback is tried next, and the key itself is the last resort.
        if (!string.IsNullOrWhiteSpace(value)
            && !string.Equals(value, key, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(value, $"[{key}]", StringComparison.Ordinal))
        {
            return value;
        }
        return EnFallback.TryGetValue(key, out var fallback) ? fallback : key;
    }

    /// <summary>
    /// English text with case-insensitive keys; ShowFor fills the {size} placeholder.
    /// </summary>
    private static readonly Dictionary<string, string> EnFallback =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["apps.disk.title"]    = "Not enough disk space",
            ["apps.disk.body"]     = "There isn't enough free space on your disk to download this application. At least {size} of free disk space is required.",
            ["apps.disk.required"] = "Required",
            ["apps.disk.free"]     = "Free",
            ["apps.disk.ok"]       = "Understood",
        };
}
