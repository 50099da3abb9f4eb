using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SolriRen.App.Views.Hub.Modals;

/// <summary>
/// Inline server-broadcast alert card. Non-modal — no scrim, no blocking.
/// Clicking the container or "Got it" dismisses the card; the optional
/// CTA button raises CtaRequested with its URL.
/// </summary>
public partial class BroadcastModal : UserControl
{
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(BroadcastModal), new PropertyMetadata(new CornerRadius(20)));

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    private string? _ctaUrl;

    /// <summary>Raised when the user dismisses the card.</summary>
    public event Action? Dismissed;

    /// <summary>Raised with the CTA's URL when the user clicks the
    /// broadcast's CTA.</summary>
    public event Action<string>? CtaRequested;

    public BroadcastModal()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Populate the card. The Message TextBlock renders
    /// <paramref name="message"/> as plain text. The CTA is hidden when
    /// either its label or URL is null/empty.
    /// </summary>
    public void SetContent(
        string? title,
        string message,
        string? type,
        string gotItText,
        string? ctaLabel,
        string? ctaUrl)
    {
        // A null or whitespace title falls back to the fixed heading.
        BroadcastTitle.Text   = string.IsNullOrWhiteSpace(title) ? "Announcement" : title;
        BroadcastMessage.Text = message;
        BroadcastDismissBtn.Text = gotItText;

        BroadcastIconImage.Source = NoticeIcons.Source(type);

        // The CTA appears only when both label and URL have non-whitespace text. Otherwise the
        // stored URL is cleared so an earlier CTA cannot fire.
        if (!string.IsNullOrWhiteSpace(ctaLabel) && !string.IsNullOrWhiteSpace(ctaUrl))
        {
            _ctaUrl = ctaUrl;
            BroadcastCtaText.Text = ctaLabel;
            BroadcastCtaButton.Visibility = Visibility.Visible;
        }
        else
        {
            _ctaUrl = null;
            BroadcastCtaButton.Visibility = Visibility.Collapsed;
        }
    }

    public void Show()
    {
        Visibility = Visibility.Visible;
        AnimateIn();
    }

    public void Hide()
    {
        Visibility = Visibility.Collapsed;
    }

    private void Dismiss_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Hide();
        Dismissed?.Invoke();
    }

    private void Cta_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // The URL is read before Hide, and nothing is raised when it is blank. Clicking the CTA
        // raises CtaRequested but not Dismissed.
        var url = _ctaUrl;
        Hide();
        if (!string.IsNullOrWhiteSpace(url))
            CtaRequested?.Invoke(url);
    }

    // Minimal slide + fade.
    private void AnimateIn()
    {
        // The start values are set before the animations begin, so the card does not flash at its
        // final position. Calling Show again replays the animation from the start.
        BroadcastCard.Opacity = 0;
        BroadcastCardTransform.Y = -48;

        // The fade (260 ms) finishes before the eased slide (380 ms) settles.
        var fade = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(260)));
        var slide = new DoubleAnimation(-48, 0, new Duration(TimeSpan.FromMilliseconds(380)))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        BroadcastCard.BeginAnimation(Border.OpacityProperty, fade);
        BroadcastCardTransform.BeginAnimation(TranslateTransform.YProperty, slide);
    }
}
