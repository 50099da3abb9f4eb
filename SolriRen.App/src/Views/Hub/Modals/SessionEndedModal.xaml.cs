/*
 * Code-behind for a modal that tells the user their session has ended, in one of two styles chosen
 * by a flag. Configure fills the text, picks the glyph, shows or hides the reason pill and
 * recolours the gradient stops. Show then plays the entrance animation. The single button raises
 * Acknowledged and leaves the follow-up to the host.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SolriRen.App.Views.Hub.Modals;

public partial class SessionEndedModal : UserControl
{
    /// <summary>
    /// This is the same corner-radius dependency property as the displaced-session modal, with a
    /// default of 20.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(
            nameof(CornerRadius),
            typeof(CornerRadius),
            typeof(SessionEndedModal),
            new PropertyMetadata(new CornerRadius(20)));

    // Fires when the primary action is clicked. The host decides what to do
    // with it.
    public event Action? Acknowledged;

    public SessionEndedModal()
    {
        InitializeComponent();
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    // Swaps icon / palette / copy for the two flavours (they share the shell).
    public void Configure(bool banned, string title, string body, string ok,
        string reasonLabel, string reasonValue)
    {
        // The title, body and button text are set on every call, whichever style is chosen.
        TitleText.Text = title;
        BodyText.Text  = body;
        OkText.Text    = ok;
        IconGlyph.Text = banned ? "🚫" : "🔓";

        // The reason pill appears only for the banned style with a non-blank reason. In every
        // other case it is collapsed explicitly, so a reason from an earlier Configure call cannot
        // linger.
        if (banned && !string.IsNullOrWhiteSpace(reasonValue))
        {
            ReasonLabel.Text      = reasonLabel;
            ReasonValue.Text      = reasonValue;
            ReasonPill.Visibility = Visibility.Visible;
        }
        else
        {
            ReasonPill.Visibility = Visibility.Collapsed;
        }

        // Both branches set all five stops, so calling Configure again fully replaces the previous
        // palette.
        if (banned)
        {
            // Red — account ban
            IconStopA.Color = Color.FromRgb(0xDC, 0x26, 0x26);
            IconStopB.Color = Color.FromRgb(0xEF, 0x44, 0x44);
            BtnStopA.Color  = Color.FromRgb(0xDC, 0x26, 0x26);
            BtnStopB.Color  = Color.FromRgb(0xEF, 0x44, 0x44);
            GlowStop.Color  = Color.FromRgb(0xEF, 0x44, 0x44);
        }
        else
        {
            // Blue — device disconnect (kick)
            IconStopA.Color = Color.FromRgb(0x25, 0x63, 0xEB);
            IconStopB.Color = Color.FromRgb(0x3B, 0x82, 0xF6);
            BtnStopA.Color  = Color.FromRgb(0x25, 0x63, 0xEB);
            BtnStopB.Color  = Color.FromRgb(0x3B, 0x82, 0xF6);
            GlowStop.Color  = Color.FromRgb(0x3B, 0x82, 0xF6);
        }
    }

    /// <summary>
    /// Marks the click handled and raises Acknowledged; with no subscriber the click does nothing.
    /// </summary>
    private void Ok_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Acknowledged?.Invoke();
    }

    // Composited-only entrance (opacity + a transform): the card slides down
    // with an ease-out while the whole control fades in.
    public void Show()
    {
        Visibility = Visibility.Visible;

        // Clearing the opacity animation first lets the local 0 take effect when Show is called
        // again.
        BeginAnimation(OpacityProperty, null);
        Opacity = 0;

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        CardTransform.BeginAnimation(
            TranslateTransform.YProperty,
            new DoubleAnimation(-36, 0, new Duration(TimeSpan.FromMilliseconds(360)))
            { EasingFunction = ease });

        BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(240))));
    }
}
