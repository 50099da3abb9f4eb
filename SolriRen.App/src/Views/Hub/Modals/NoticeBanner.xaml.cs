using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace SolriRen.App.Views.Hub.Modals;

/// <summary>
/// In-window broadcast banner (session-only, not persisted). Slides down from
/// the top like an announcement: it grows taller by pushing content below it.
/// </summary>
public partial class NoticeBanner : UserControl
{
    private string? _ctaUrl;
    // True while the slide-out runs; the banner is still Visible then but about to collapse.
    private bool _hiding;

    public event Action? Dismissed;
    public event Action<string>? CtaRequested;

    public NoticeBanner()
    {
        InitializeComponent();
    }

    public void Show(string message, string type = "info", string? ctaLabel = null, string? ctaUrl = null)
    {
        // Capture visibility before any change: a banner already showing only swaps its text, icon
        // and link in place and never replays the slide-in. One that is sliding out slides in again.
        bool wasVisible = Visibility == Visibility.Visible && !_hiding;

        NoticeRun.Text = message;
        NoticeIcon.Source = NoticeIcons.BannerSource(type);

        // The link appears only when both label and URL are non-blank; otherwise the URL is
        // cleared so an older notice's link cannot be raised.
        if (!string.IsNullOrWhiteSpace(ctaLabel) && !string.IsNullOrWhiteSpace(ctaUrl))
        {
            _ctaUrl = ctaUrl;
            NoticeCtaText.Text = ctaLabel;
            NoticeCta.Visibility = Visibility.Visible;
        }
        else
        {
            _ctaUrl = null;
            NoticeCta.Visibility = Visibility.Collapsed;
        }

        if (!wasVisible)
            AnimateIn();
    }

    public void Hide()
    {
        // Already hidden or collapsed: collapse without animating, since there is no height to
        // shrink from.
        if (Visibility != Visibility.Visible)
        {
            Visibility = Visibility.Collapsed;
            return;
        }
        AnimateOut();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Dismissed?.Invoke();

    private void Cta_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Marked handled so the click on the link does not bubble to parents of the banner.
        e.Handled = true;
        if (!string.IsNullOrWhiteSpace(_ctaUrl))
            CtaRequested?.Invoke(_ctaUrl!);
    }

    // ─── Animations ──────────────────────────────────────────────────────
    private void AnimateIn()
    {
        // Clear any running height animation first; its held value would otherwise override the
        // local Height set next. A slide-out in progress no longer collapses the banner.
        _hiding = false;
        BannerBorder.BeginAnimation(FrameworkElement.HeightProperty, null);
        BannerBorder.Height = double.NaN; // auto/content-sized

        // Must be visible and laid out before measuring, or ActualHeight reads 0.
        Visibility = Visibility.Visible;
        UpdateLayout();
        double target = BannerBorder.ActualHeight;
        // Content measured at zero height: show at full opacity with no animation.
        if (target <= 0)
        {
            Opacity = 1;
            return;
        }

        Opacity = 0;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var height = new DoubleAnimation(0, target, TimeSpan.FromMilliseconds(320))
        {
            EasingFunction = ease,
        };
        // Once finished, drop the animation and return to auto height so later wrapping or text
        // changes still resize the banner.
        height.Completed += (_, __) =>
        {
            BannerBorder.BeginAnimation(FrameworkElement.HeightProperty, null);
            BannerBorder.Height = double.NaN;
        };
        BannerBorder.BeginAnimation(FrameworkElement.HeightProperty, height);
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)));
    }

    private void AnimateOut()
    {
        // Release any held height so ActualHeight is the real current size, e.g. mid-slide-in it
        // is the partial height.
        BannerBorder.BeginAnimation(FrameworkElement.HeightProperty, null);
        double current = BannerBorder.ActualHeight;
        if (current <= 0)
        {
            Visibility = Visibility.Collapsed;
            return;
        }
        // Pin the height to a concrete value; animating from NaN (auto) is not possible.
        BannerBorder.Height = current;
        _hiding = true;

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var height = new DoubleAnimation(current, 0, TimeSpan.FromMilliseconds(240))
        {
            EasingFunction = ease,
        };
        // Collapse only at the end, then reset height and opacity so the next AnimateIn starts
        // from a clean auto-sized, opaque state.
        height.Completed += (_, __) =>
        {
            if (!_hiding) return;
            _hiding = false;
            Visibility = Visibility.Collapsed;
            BannerBorder.BeginAnimation(FrameworkElement.HeightProperty, null);
            BannerBorder.Height = double.NaN;
            BeginAnimation(OpacityProperty, null);
            Opacity = 1;
        };
        BannerBorder.BeginAnimation(FrameworkElement.HeightProperty, height);
        // The fade (210 ms) ends before the height shrink (240 ms), so the text is gone before the
        // strip finishes closing.
        BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(210)));
    }
}
