using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace SolriRen.App.Views.Hub.Support;

/// <summary>
/// A message strip in a host Border: Show fades it in and hides it again after the given time;
/// Hide fades it out at once. A Show during a fade-out wins over that fade-out.
/// </summary>
public sealed class SupportToast
{
    private readonly Border _host;
    private readonly TextBlock _text;
    private readonly DispatcherTimer _timer;
    // Bumped by every Show and Hide, so a fade-out that finishes after a newer Show does not
    // collapse the new message.
    private int _generation;

    public SupportToast(Border host, TextBlock text, TimeSpan visibleFor)
    {
        _host = host;
        _text = text;
        _timer = new DispatcherTimer(DispatcherPriority.Normal, host.Dispatcher) { Interval = visibleFor };
        _timer.Tick += (_, _) => Hide();
    }

    public void Show(string message)
    {
        _generation++;
        _timer.Stop();
        _text.Text = message;
        // A hidden strip fades in from transparent; one still fading out continues from its current
        // opacity, so it does not flash.
        var fadeIn = _host.Visibility == Visibility.Visible
            ? new DoubleAnimation(1, TimeSpan.FromMilliseconds(180))
            : new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180));
        fadeIn.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
        _host.Visibility = Visibility.Visible;
        _host.BeginAnimation(UIElement.OpacityProperty, fadeIn);
        _timer.Start();
    }

    public void Hide()
    {
        _timer.Stop();
        if (_host.Visibility != Visibility.Visible) return;
        int generation = ++_generation;
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(160));
        fade.Completed += (_, _) =>
        {
            if (generation != _generation) return;
            _host.Visibility = Visibility.Collapsed;
        };
        _host.BeginAnimation(UIElement.OpacityProperty, fade);
    }
}
