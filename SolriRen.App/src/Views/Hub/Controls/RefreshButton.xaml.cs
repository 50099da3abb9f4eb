using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SolriRen.App.Localization;

namespace SolriRen.App.Views.Hub.Controls
{
    /// <summary>
    /// Reusable "Refresh list" button for Hub page headers. One control, one
    /// timestamp format, one animation → no per-page drift.
    ///
    /// Hover shows "Updated 4 minutes ago" (re-rendered every ~30 s while
    /// visible + on <see cref="LocalizationService.LanguageChanged"/>).
    ///
    /// The host page handles <see cref="RefreshRequested"/>, awaits its data
    /// fetch and calls <see cref="MarkRefreshed"/> when done — the button then
    /// snaps back to idle and restarts the relative-time clock.
    /// </summary>
    public partial class RefreshButton : UserControl
    {
        public event EventHandler? RefreshRequested;

        /// <summary>Auto-tick the "ago" tooltip text without re-querying the
        /// caller. 30 s is fine: the human-readable buckets are minutes /
        /// hours / days, so finer granularity isn't useful.</summary>
        private readonly DispatcherTimer _tipTimer;
        /// <summary>
        /// Starts at construction time, so the tooltip reads "just now" until MarkRefreshed is
        /// first called.
        /// </summary>
        private DateTime _lastRefreshedUtc = DateTime.UtcNow;
        private bool _busy;

        public RefreshButton()
        {
            InitializeComponent();

            _tipTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _tipTimer.Tick += (_, _) => UpdateTip();

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Subscribed on Loaded and removed on Unloaded, so the singleton service does not keep
            // an unloaded button alive; a control loaded more than once re-subscribes each time.
            LocalizationService.Instance.LanguageChanged += OnLanguageChanged;
            _tipTimer.Start();
            UpdateTip();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
            _tipTimer.Stop();
            // Stops the spinner on unload, but _busy stays set, so clicks are ignored until
            // MarkRefreshed runs.
            StopSpin();
        }

        private void OnLanguageChanged(object? sender, EventArgs e) => UpdateTip();

        // ---------- Public API ----------

        /// <summary>
        /// Reflect that a refresh just completed. Call this at the end of the
        /// host page's fetch handler so the tooltip resets to "Updated just now"
        /// and the spinner clears.
        /// </summary>
        public void MarkRefreshed()
        {
            _lastRefreshedUtc = DateTime.UtcNow;
            _busy = false;
            StopSpin();
            UpdateTip();
        }

        // ---------- Click ----------

        private void Btn_Click(object sender, RoutedEventArgs e)
        {
            // While a refresh is pending, further clicks are dropped. If the host never calls
            // MarkRefreshed, the button stays spinning and inert.
            if (_busy) return;
            _busy = true;
            StartSpin();
            // Raised after the spinner starts, so a handler that calls MarkRefreshed synchronously
            // still ends in the idle state.
            RefreshRequested?.Invoke(this, EventArgs.Empty);
        }

        // ---------- Tooltip ----------

        private void Btn_ToolTipOpening(object sender, ToolTipEventArgs e) => UpdateTip();

        private void UpdateTip()
        {
            // Guards against calls before InitializeComponent has assigned the named element.
            if (TipText is null) return;
            TipText.Text = RelativeUpdated(_lastRefreshedUtc);
        }

        // ---------- Spinner ----------

        private void StartSpin()
        {
            // Rotate clockwise forever. Stopped explicitly in MarkRefreshed.
            var anim = new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(900))
            {
                RepeatBehavior = RepeatBehavior.Forever,
            };
            IconRotate.BeginAnimation(RotateTransform.AngleProperty, anim);
        }

        private void StopSpin()
        {
            // Passing null removes the animation, and the angle returns to its base value of 0.
            IconRotate?.BeginAnimation(RotateTransform.AngleProperty, null);
        }

        // ---------- Relative time ----------

        /// <summary>
        /// Buckets in human terms — minutes, hours, days, weeks, months,
        /// years. Goal: the user reads "Updated 4 minutes ago" or "Updated 3
        /// days ago" and immediately knows whether to refresh again.
        ///
        /// <para>
        /// Each template is a language key with a singular ("_one") and a
        /// plural ("_other") form, picked by the count. Re-rendered on
        /// language change (the tip timer + LanguageChanged).
        /// </para>
        /// </summary>
        private static string RelativeUpdated(DateTime whenUtc)
        {
            var diff = DateTime.UtcNow - whenUtc;
            // A clock moving backwards would otherwise give a negative span; it is clamped to read
            // "just now".
            if (diff < TimeSpan.Zero) diff = TimeSpan.Zero;

            if (diff.TotalSeconds < 45)
                return Localized("refresh.just_now");
            if (diff.TotalMinutes < 60)
            {
                // Minutes are rounded while larger units are floored: 50 seconds gives 1 minute,
                // and 59.6 minutes rounds to 60 and shows "60 minutes".
                int m = (int)Math.Round(diff.TotalMinutes);
                return Plural(m, "refresh.min_one", "refresh.min_other");
            }
            if (diff.TotalHours < 24)
            {
                int h = (int)Math.Floor(diff.TotalHours);
                return Plural(h, "refresh.hour_one", "refresh.hour_other");
            }
            if (diff.TotalDays < 7)
            {
                int d = (int)Math.Floor(diff.TotalDays);
                return Plural(d, "refresh.day_one", "refresh.day_other");
            }
            if (diff.TotalDays < 30)
            {
                // 7 to 29 days gives 1 to 4 weeks. Months are floored over 30 days, so 30 to 59
                // days shows 1 month and 364 days shows 12 months.
                int w = (int)Math.Floor(diff.TotalDays / 7);
                return Plural(w, "refresh.week_one", "refresh.week_other");
            }
            if (diff.TotalDays < 365)
            {
                int mo = (int)Math.Floor(diff.TotalDays / 30);
                return Plural(mo, "refresh.month_one", "refresh.month_other");
            }
            int y = (int)Math.Floor(diff.TotalDays / 365);
            return Plural(y, "refresh.year_one", "refresh.year_other");
        }

        /// <summary>Format the singular or plural template according to the
        /// count.</summary>
        private static string Plural(int n, string oneKey, string otherKey)
        {
            // Raises a floored zero to 1, so 45 seconds shows "1 minute".
            n = Math.Max(1, n); // 0 would read as past-tense-of-nothing
            return FormatLocalized(n == 1 ? oneKey : otherKey, n);
        }

        /// <summary>Active-language key value; missing keys fall back to a
        /// local English bundle so the tooltip still reads correctly.</summary>
        private static string Localized(string key)
        {
            string? value = null;
            // Any exception from the localization lookup is treated as a missing key and falls
            // through to the fallback.
            try { value = LocalizationService.Instance[key]; } catch { }
            // The service's signs of a missing key (blank, the key itself ignoring case, or
            // "[key]") are rejected so the English baseline is used instead.
            if (!string.IsNullOrWhiteSpace(value)
                && !string.Equals(value, key, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(value, $"[{key}]", StringComparison.Ordinal))
                return value;
            // A key that is also absent from the baseline is returned as is.
            return EnFallback.TryGetValue(key, out var fallback) ? fallback : key;
        }

        private static string FormatLocalized(string key, params object[] args)
        {
            var template = Localized(key);
            // A translated template with a bad placeholder is shown unformatted instead of
            // throwing out of the tooltip update.
            try { return string.Format(template, args); }
            catch { return template; }
        }

        /// <summary>English baseline of the refresh tooltip keys — keeps the
        /// text reading correctly if a language file were ever missing them
        /// (a missing key renders as its own name, which must never surface).
        /// </summary>
        private static readonly Dictionary<string, string> EnFallback = new()
        {
            ["refresh.just_now"]   = "Updated just now",
            ["refresh.min_one"]    = "Updated {0} minute ago",
            ["refresh.min_other"]  = "Updated {0} minutes ago",
            ["refresh.hour_one"]   = "Updated {0} hour ago",
            ["refresh.hour_other"] = "Updated {0} hours ago",
            ["refresh.day_one"]    = "Updated {0} day ago",
            ["refresh.day_other"]  = "Updated {0} days ago",
            ["refresh.week_one"]   = "Updated {0} week ago",
            ["refresh.week_other"] = "Updated {0} weeks ago",
            ["refresh.month_one"]  = "Updated {0} month ago",
            ["refresh.month_other"]= "Updated {0} months ago",
            ["refresh.year_one"]   = "Updated {0} year ago",
            ["refresh.year_other"] = "Updated {0} years ago",
        };

    }
}
