/*
 * Shows a logout confirmation card whose texts the caller supplies through SetTexts rather than
 * having them looked up. The constructor loads the icon once and shows a placeholder instead if
 * loading throws. Show and Hide only run the entrance and exit animations. The Confirm and Cancel
 * clicks just raise Confirmed or Cancelled, which leaves hiding to the host.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace SolriRen.App.Views.Hub.Modals;

public partial class LogoutModal : UserControl
{
    /// <summary>
    /// Bindable corner rounding for the card, defaulting to a uniform 20.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(
            nameof(CornerRadius),
            typeof(CornerRadius),
            typeof(LogoutModal),
            new PropertyMetadata(new CornerRadius(20)));

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public event Action? Confirmed;
    public event Action? Cancelled;

    public LogoutModal()
    {
        InitializeComponent();
        LoadIcon();
    }

    /// <summary>
    /// Assigns the four strings exactly as given, with no localization lookup or fallback.
    /// </summary>
    public void SetTexts(string title, string sub, string cancel, string confirm)
    {
        TitleText.Text = title;
        SubText.Text   = sub;
        CancelText.Text  = cancel;
        ConfirmText.Text = confirm;
    }

    private void Cancel_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Cancelled?.Invoke();
    }

    /// <summary>
    /// Marking the press handled keeps it from bubbling to ancestors. The modal stays visible until
    /// the host calls Hide.
    /// </summary>
    private void Confirm_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Confirmed?.Invoke();
    }

    public void Show()
    {
        Visibility = Visibility.Visible;
        // Clearing any running fade lets Opacity 0 apply before the 240 ms fade-in, while the card
        // slides 36 units down into place over 360 ms.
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

    public void Hide()
    {
        var easeOut = new CubicEase { EasingMode = EasingMode.EaseIn };
        CardTransform.BeginAnimation(
            TranslateTransform.YProperty,
            new DoubleAnimation(0, -24, TimeSpan.FromMilliseconds(170))
            {
                EasingFunction = easeOut
            });

        // When the 170 ms fade completes, the control collapses and both animations are released
        // with Opacity 1 and Y 0 restored for the next Show.
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(170));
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

    // Loads the logout icon; falls back to the placeholder box
    // when the asset can't be loaded.
    private void LoadIcon()
    {
        try
        {
            // OnLoad decodes the image during EndInit, so load errors are raised inside this try
            // and not later at render time. Freeze makes the bitmap read-only and usable across
            // threads.
            var img = new BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri(
                "pack://application:,,,/Assets/icons/you_want_to_log_out.png",
                UriKind.Absolute);
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            img.Freeze();
            LogoutIcon.Source = img;
            LogoutIcon.Visibility = Visibility.Visible;
        }
        catch
        {
            // Only the placeholder is changed on this path, and LogoutIcon keeps whatever
            // visibility it already had.
            LogoutIconFallback.Visibility = Visibility.Visible;
        }
    }
}
