using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SolriRen.App.Views.Hub.NotificationDropdown;

/// <summary>
/// "Delete all" confirmation drawn over the notifications card. Confirm switches to a busy state
/// and raises Confirmed; the host ends it with FinishSuccess (the overlay closes) or FinishError
/// (the message shows and both buttons work again). Cancel and the scrim raise Cancelled.
/// </summary>
public partial class DeleteAllConfirmOverlay : UserControl
{
    public event Action? Cancelled;
    public event Action? Confirmed;

    private bool _busy;
    // Bumped by Show and Hide, so a fade-out that ends after a newer Show leaves the overlay up.
    private int _generation;

    public DeleteAllConfirmOverlay()
    {
        InitializeComponent();
    }

    public void SetTexts(string title, string body, string cancel, string confirm)
    {
        TitleText.Text = title;
        BodyText.Text = body;
        CancelText.Text = cancel;
        ConfirmText.Text = confirm;
    }

    public void Show()
    {
        _generation++;
        SetBusy(false);
        ErrorText.Visibility = Visibility.Collapsed;
        Visibility = Visibility.Visible;
        // A held value from an earlier fade-out would otherwise keep the overlay transparent.
        BeginAnimation(OpacityProperty, null);
        Opacity = 0;
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        CardTransform.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(-16, 0, TimeSpan.FromMilliseconds(260))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
    }

    public void Hide()
    {
        SetBusy(false);
        if (Visibility != Visibility.Visible) return;
        int generation = ++_generation;
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(150));
        fade.Completed += (_, _) =>
        {
            if (generation != _generation) return;
            Visibility = Visibility.Collapsed;
            BeginAnimation(OpacityProperty, null);
            Opacity = 1;
        };
        BeginAnimation(OpacityProperty, fade);
    }

    public void FinishSuccess() => Hide();

    public void FinishError(string message)
    {
        SetBusy(false);
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void Cancel_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // The request is already on its way; the host's answer closes or re-arms the overlay.
        if (_busy) return;
        Cancelled?.Invoke();
    }

    private void Confirm_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_busy) return;
        ErrorText.Visibility = Visibility.Collapsed;
        SetBusy(true);
        Confirmed?.Invoke();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // The label stays in the layout (hidden, not collapsed) so the button keeps its width.
        ConfirmText.Visibility = busy ? Visibility.Hidden : Visibility.Visible;
        ConfirmSpinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        ConfirmButton.Cursor = busy ? Cursors.No : Cursors.Hand;
        CancelButton.Cursor = busy ? Cursors.No : Cursors.Hand;
        CancelButton.Opacity = busy ? 0.6 : 1.0;
        ConfirmSpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, busy
            ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.8)) { RepeatBehavior = RepeatBehavior.Forever }
            : null);
    }
}
