using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace SolriRen.App.Views.Hub.Dashboard
{
    /// <summary>
    /// One installed app for the dashboard grid. Each card carries the app's
    /// logo (falling back to initials) plus a language-stable subtitle: when
    /// <see cref="SubtitleKey"/> is set, the card re-renders it on a language
    /// switch; otherwise the raw <see cref="RawSubtitle"/> is shown.
    /// <para>
    /// The card also drives its own launch button: <see cref="ActionText"/> /
    /// <see cref="IsBusy"/> are pushed by a shared dashboard watcher — the row
    /// never installs its own per-row timers. The row just renders the state
    /// the watcher hands it, and notifies so a tap flips the label instantly.
    /// </para>
    /// </summary>
    public sealed class RecentAppItem : INotifyPropertyChanged
    {
        public string     AppId    { get; set; } = string.Empty;
        public string     Name     { get; set; } = string.Empty;
        public string     Initials { get; set; } = string.Empty;
        public ImageSource? Logo   { get; set; }

        /// <summary>Card lifecycle state — used to pick install vs login vs
        /// launch.</summary>
        public AppLaunchState State { get; set; }

        /// <summary>Language-stable key the row re-renders on switch; null =
        /// static content in <see cref="RawSubtitle"/>.</summary>
        public string? SubtitleKey { get; set; }

        /// <summary>The tail value formatted into a <c>{0}</c> key (usually
        /// the version) — re-applied on language switch.</summary>
        public string Subtitle    { get; set; } = string.Empty;
        public string? RawSubtitle { get; set; }

        /// <summary>
        /// This and the other visibility properties below do not notify, so they must be set before
        /// the item is bound.
        /// </summary>
        public Visibility LogoVisibility     { get; set; } = Visibility.Collapsed;
        /// <summary>Shown only when no logo image loaded — the card then
        /// carries the initials as a fallback. Collapsed while a logo
        /// renders.</summary>
        public Visibility InitialsVisibility { get; set; } = Visibility.Collapsed;
        /// <summary>Pushed by the watcher: the launch button's label. The setter
        /// notifies so a tap flips the label instantly.</summary>
        private string _actionText = string.Empty;
        public string ActionText
        {
            get => _actionText;
            // Assigning the same text again still raises PropertyChanged.
            set { _actionText = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActionText))); }
        }
        public Visibility LaunchVisibility { get; set; } = Visibility.Collapsed;
        public Visibility InstallVisibility{ get; set; } = Visibility.Collapsed;
        public Visibility SoonVisibility   { get; set; } = Visibility.Collapsed;

        /// <summary>Pushed by the watcher: a launch/install is in flight.</summary>
        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set { _isBusy = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsBusy))); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>One announcement card; carries its own expander state.
    /// <see cref="Type"/> selects the accent (drawn in
    /// <see cref="DotBrush"/>), <see cref="Body"/> is expandable past a cap,
    /// and an optional button opens a URL.</summary>
    public sealed class AnnouncementItem : INotifyPropertyChanged
    {
        private const int MaxCollapsedLength = 220;
        public string Title { get; set; } = string.Empty;

        private string _body = string.Empty;
        /// <summary>Operator-authored body.</summary>
        public string Body
        {
            get => _body;
            set
            {
                // A null body is stored as empty, so the length checks in IsExpandable and
                // DisplayBody never see null.
                _body = value ?? string.Empty;
                // DisplayBody, IsExpandable and ToggleLabel are computed from the body, so each
                // must be raised here too or bound text stays stale.
                OnChanged(nameof(Body));
                OnChanged(nameof(DisplayBody));
                OnChanged(nameof(IsExpandable));
                OnChanged(nameof(ToggleLabel));
            }
        }

        /// <summary>Formatted date for the footer prefix.</summary>
        public string DateText { get; set; } = string.Empty;
        public string Type { get; set; } = "info";
        public Brush? DotBrush { get; set; }

        public string SeeMoreLabel { get; set; } = "See more";
        public string SeeLessLabel { get; set; } = "See less";

        public string ButtonLabel { get; set; } = string.Empty;
        public string ButtonUrl { get; set; } = string.Empty;

        private bool _isExpanded;
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // Raising events only on a real change keeps repeated two-way writes from
                // re-rendering the body.
                if (_isExpanded == value) return;
                _isExpanded = value;
                OnChanged(nameof(IsExpanded));
                OnChanged(nameof(DisplayBody));
                OnChanged(nameof(ToggleLabel));
            }
        }

        /// <summary>
        /// Expandable only past 220 characters; a body of exactly 220 shows in full with no toggle.
        /// </summary>
        public bool IsExpandable => _body.Length > MaxCollapsedLength;
        /// <summary>
        /// Collapsed text is the first 220 characters with trailing whitespace trimmed, plus an
        /// ellipsis, so a 300-character body shows at most 221 characters. When the body is not
        /// expandable, IsExpanded has no visible effect.
        /// </summary>
        public string DisplayBody => IsExpandable && !IsExpanded
            ? _body[..MaxCollapsedLength].TrimEnd() + "…"
            : _body;
        /// <summary>
        /// The labels are plain properties with no notification; changing them after binding does
        /// not update ToggleLabel until IsExpanded flips.
        /// </summary>
        public string ToggleLabel => IsExpanded ? SeeLessLabel : SeeMoreLabel;
        /// <summary>
        /// Both a label and a URL are required; whitespace in either one hides the button.
        /// </summary>
        public bool HasButton => !string.IsNullOrWhiteSpace(ButtonLabel) && !string.IsNullOrWhiteSpace(ButtonUrl);

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Everything the dashboard renders — one snapshot of the signed-in
    /// account's last-known data.
    /// </summary>
    public sealed class DashboardSummary
    {
        public string? UserEmail { get; set; }
        /// <summary>Account display name; null when never set.</summary>
        public string? DisplayName { get; set; }
        /// <summary>Last login text, or null when unknown.</summary>
        public string? LastLoginText { get; set; }

        /// <summary>
        /// Defaults to an empty array, so bindings see an empty list rather than null.
        /// </summary>
        public IReadOnlyList<RecentAppItem> RecentApps { get; set; } = System.Array.Empty<RecentAppItem>();
        public IReadOnlyList<AnnouncementItem> Announcements { get; set; } = System.Array.Empty<AnnouncementItem>();

        // Account snapshot (last-known). A null PlanName / NextRenewalText
        // means "no active plan".
        public decimal Balance { get; set; }
        /// <summary>
        /// ExpiringSubscriptions is expected to be a subset of this count, so it should not exceed
        /// it.
        /// </summary>
        public int     ActiveSubscriptions { get; set; }
        /// <summary>Subset of <see cref="ActiveSubscriptions"/> expiring soon;
        /// renders a warning dot.</summary>
        public int     ExpiringSubscriptions { get; set; }
        public string? PlanName { get; set; }
        public string? NextRenewalText { get; set; }
        public decimal ReferralEarnings { get; set; }
    }
}
