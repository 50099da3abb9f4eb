/*
 * Code-behind for a modal overlay about a displaced session. The host fills its labels through
 * SetTexts, SetDetail and SetError, subscribes to four events, then calls Show. The control makes
 * no decisions itself: each click only raises an event. The host can report back through SetBusy
 * and SetError, and Show clears both of those states every time it runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SolriRen.App.Views.Hub.Modals;

public partial class SessionDisplacedModal : UserControl
{
    /// <summary>
    /// Registered as a dependency property so XAML can bind the card's corners to it. The default
    /// is a uniform radius of 20.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(
            nameof(CornerRadius),
            typeof(CornerRadius),
            typeof(SessionDisplacedModal),
            new PropertyMetadata(new CornerRadius(20)));

    /// <summary>
    /// These are plain Action events with no arguments. If nothing subscribes, the null-conditional
    /// invoke makes a click a no-op.
    /// </summary>
    public event Action? BlockDeviceRequested;
    public event Action? BlockAccountRequested;
    public event Action? SupportRequested;
    public event Action? Dismissed;

    public SessionDisplacedModal()
    {
        InitializeComponent();
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    /// <summary>
    /// This only assigns text and changes no visibility, so it can be called before or after Show.
    /// </summary>
    public void SetTexts(string title, string sub, string newSignIn,
        string blockDevice, string blockAccount, string support, string dismiss)
    {
        TitleText.Text           = title;
        SubText.Text             = sub;
        NewSessionLabel.Text     = newSignIn;
        BlockDeviceText.Text     = blockDevice;
        BlockAccountText.Text    = blockAccount;
        SupportText.Text         = support;
        DismissText.Text         = dismiss;
    }

    public void SetDetail(string? detail)
    {
        // Null, empty or whitespace-only text hides the whole detail card rather than showing an
        // empty box.
        if (string.IsNullOrWhiteSpace(detail))
        {
            DetailCard.Visibility = Visibility.Collapsed;
            return;
        }
        DetailText.Text       = detail;
        DetailCard.Visibility = Visibility.Visible;
    }

    public void SetError(string? message)
    {
        // As with the detail card, a blank message collapses the error box. Show calls this with
        // null to clear any error left from an earlier display.
        if (string.IsNullOrWhiteSpace(message))
        {
            ErrorBox.Visibility = Visibility.Collapsed;
            return;
        }
        ErrorText.Text      = message;
        ErrorBox.Visibility = Visibility.Visible;
    }

    public void SetBusy(bool busy)
    {
        // Only the two block buttons are locked while busy; support and dismiss stay clickable.
        // Dimming them to 0.6 opacity makes the disabled state visible.
        BlockDeviceBtn.IsEnabled  = !busy;
        BlockAccountBtn.IsEnabled = !busy;
        BlockDeviceBtn.Opacity    = busy ? 0.6 : 1;
        BlockAccountBtn.Opacity   = busy ? 0.6 : 1;
    }

    private void BlockDevice_Click(object sender, MouseButtonEventArgs e)
    {
        // Marking the event handled stops the mouse event from bubbling further up the visual
        // tree.
        e.Handled = true;
        BlockDeviceRequested?.Invoke();
    }
    private void BlockAccount_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        BlockAccountRequested?.Invoke();
    }
    private void Support_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        SupportRequested?.Invoke();
    }
    private void Dismiss_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Dismissed?.Invoke();
    }

    // Resets the error and busy state, then slides the card down while the
    // whole control fades in (opacity + translate only).
    public void Show()
    {
        Visibility = Visibility.Visible;
        SetError(null);
        SetBusy(false);

        // Passing null removes any running opacity animation, which would otherwise override the
        // local value set next.
        BeginAnimation(OpacityProperty, null);
        Opacity = 0;

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // The card starts 36 units above its resting place and eases to 0 over 360 ms, so the 240
        // ms fade finishes before the slide does.
        CardTransform.BeginAnimation(
            TranslateTransform.YProperty,
            new DoubleAnimation(-36, 0, new Duration(TimeSpan.FromMilliseconds(360)))
            { EasingFunction = ease });

        BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(240))));
    }
}
