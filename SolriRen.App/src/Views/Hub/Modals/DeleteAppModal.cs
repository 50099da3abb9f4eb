/*
 * Shows a delete confirmation card for one app and keeps its confirm action locked while a
 * one-second timer counts down from ten. ShowFor stores the app id, fills localized text, resets
 * the count and starts both the timer and the entrance animation. Countdown_Tick updates the label
 * each second and arms the button when the count reaches zero. Confirm_Click raises Confirmed with
 * the stored id only once the button is armed, while the cancel button and the scrim raise
 * Cancelled. The modal never hides itself: the host reacts to those events and calls Hide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SolriRen.App.Localization;

namespace SolriRen.App.Views.Hub.Modals;

public partial class DeleteAppModal : UserControl
{
    /// <summary>
    /// Dependency property so a template or style can bind the card's rounding; it defaults to a
    /// uniform 20.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(
            nameof(CornerRadius),
            typeof(CornerRadius),
            typeof(DeleteAppModal),
            new PropertyMetadata(new CornerRadius(20)));

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    // Destructive confirm has a countdown — ten seconds before
    // the button actually becomes clickable, so the deletion
    // is not confirmed impulsively.
    private const int CountdownSeconds = 10;
    private readonly DispatcherTimer _countdown = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    /// <summary>
    /// Starts at CountdownSeconds in ShowFor and drops by one on each tick.
    /// </summary>
    private int _remaining;
    /// <summary>
    /// Checked by Confirm_Click; it stays false from ShowFor until the count hits zero, so early
    /// clicks do nothing.
    /// </summary>
    private bool _armed;
    private string _appId = string.Empty;

    // Events
    public event Action<string>? Confirmed;
    public event Action? Cancelled;

    public DeleteAppModal()
    {
        InitializeComponent();
        _countdown.Tick += Countdown_Tick;
    }

    /// <summary>
    /// Sets the modal up and starts the ten-second clock.
    /// </summary>
    public void ShowFor(string appId, string displayName)
    {
        _appId = appId;

        TitleText.Text = L("apps.delete.title");

        BodyText.Text = L("apps.delete.body").Replace("{app}", displayName);

        CancelText.Text = L("apps.delete.cancel");

        _remaining = CountdownSeconds;
        _armed = false;

        // Button starts visibly greyed out — the confirm is locked
        // until the countdown completes.
        ConfirmButton.BeginAnimation(OpacityProperty, null);
        // The arming fade from an earlier showing is removed first, because a held animation value
        // overrides local Opacity and would block the 0.45. A null cursor falls back to the
        // inherited one.
        ConfirmButton.Opacity = 0.45;
        ConfirmButton.Cursor = null;
        ConfirmText.Text = L("apps.delete.confirm_wait")
            .Replace("{n}", _remaining.ToString());

        // Stop then Start begins a fresh one-second interval from now, whatever state an earlier
        // showing left the timer in.
        _countdown.Stop();
        _countdown.Start();

        Visibility = Visibility.Visible;
        // Removing any running opacity animation lets the local 0 apply, so the fade-in starts
        // from transparent even if a Hide fade was still running.
        BeginAnimation(OpacityProperty, null);
        Opacity = 0;

        var easeIn = new CubicEase { EasingMode = EasingMode.EaseOut };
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
        // Stopping here keeps later ticks from relabelling or arming a hidden button.
        _countdown.Stop();

        var easeOut = new CubicEase { EasingMode = EasingMode.EaseIn };
        CardTransform.BeginAnimation(
            TranslateTransform.YProperty,
            new DoubleAnimation(0, -24, TimeSpan.FromMilliseconds(170))
            {
                EasingFunction = easeOut
            });

        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(170));
        // Once the fade ends, the control collapses and both animations are released with Opacity
        // 1 and Y 0 restored, so the next ShowFor starts from plain values.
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

    // -- Interactions --

    private void Countdown_Tick(object? sender, EventArgs e)
    {
        // Trace: ShowFor displays 10, ticks one to nine show 9 down to 1, and the tenth tick
        // reaches 0 and falls through to arm the button.
        _remaining--;
        if (_remaining > 0)
        {
            ConfirmText.Text = L("apps.delete.confirm_wait")
                .Replace("{n}", _remaining.ToString());
            return;
        }

        _countdown.Stop();
        _armed = true;
        ConfirmText.Text = L("apps.delete.confirm");
        ConfirmButton.Cursor = Cursors.Hand;

        ConfirmButton.BeginAnimation(
            OpacityProperty,
            new DoubleAnimation(0.45, 1.0, TimeSpan.FromMilliseconds(220)));
    }

    private void Confirm_Click(object sender, MouseButtonEventArgs e)
    {
        // The click is marked handled even when it is ignored, so ancestor handlers never react to
        // it.
        e.Handled = true;
        if (!_armed) return;

        Confirmed?.Invoke(_appId);
    }

    private void Cancel_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Cancelled?.Invoke();
    }

    private void Scrim_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Cancelled?.Invoke();
    }

    // ---- Localisation ----

    private static string L(string key)
    {
        // Exceptions from the localization service are swallowed and treated like a missing entry.
        string? value = null;
        try { value = LocalizationService.Instance[key]; }
        catch { /* service unavailable */ }

        // A blank value, the key itself ignoring case, or the key in square brackets counts as
        // untranslated. Example: "[apps.delete.title]" is rejected and "Are you sure?" comes from
        // EnFallback, and an unknown key is returned unchanged.
        if (!string.IsNullOrWhiteSpace(value)
            && !string.Equals(value, key, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(value, $"[{key}]", StringComparison.Ordinal))
        {
            return value;
        }
        return EnFallback.TryGetValue(key, out var fallback) ? fallback : key;
    }

    private static readonly Dictionary<string, string> EnFallback =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["apps.delete.title"]        = "Are you sure?",
            ["apps.delete.body"]         = "{app} and all of its data (custom settings, presets) will be entirely deleted from your disk. To use it again, you will have to download the app again.",
            ["apps.delete.confirm"]      = "Confirm",
            ["apps.delete.confirm_wait"] = "Confirm ({n})",
            ["apps.delete.cancel"]       = "Cancel",
        };
}
