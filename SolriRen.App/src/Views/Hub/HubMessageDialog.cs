/*
 * Builds and shows a modal, borderless message window from code and blocks until it closes. Show
 * picks an owner (the active window, otherwise the main window), resolves the OK label with a
 * fallback and assembles the card tree. It then applies theme dictionaries through
 * ApplyDialogTheme and follows theme changes for the dialog's lifetime, and runs a short
 * fade-and-scale entrance once the window loads. The window closes through the OK button, Enter or
 * Escape, and can be dragged by any area outside the button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using SolriRen.App.Localization;
using SolriRen.App.Theming;

namespace SolriRen.App.Views.Hub;

/// <summary>
/// Hub's own info dialog: a rounded card with a gradient icon bubble, a fade/scale
/// enter animation and a single localized OK button. It is a plain borderless WPF
/// Window, owned by the active window when there is one.
/// </summary>
public static class HubMessageDialog
{
    /// <summary>
    /// Blocks in ShowDialog until the user dismisses the window; a null or blank title omits the
    /// heading, while the message is shown as given.
    /// </summary>
    public static void Show(string message, string? title = null)
    {
        // The main window is only a first guess, taken when the application has any windows; the
        // loop below replaces it with whichever window is active, and with no application both
        // steps leave null.
        Window? owner = Application.Current?.Windows.Count > 0
            ? Application.Current.MainWindow
            : null;
        // The empty collection lets the loop run zero times when Application.Current is null.
        foreach (Window w in Application.Current?.Windows ?? new WindowCollection())
        {
            if (w.IsActive)
            {
                owner = w;
                break;
            }
        }

        string ok = "OK";
        // Any exception from the lookup leaves the literal fallback in place.
        try { ok = LocalizationService.Instance["common.ok"]; } catch { /* keep fallback */ }
        // A lookup result that is empty, whitespace or starts with '[' is also replaced, so the
        // button never shows a blank or bracketed label.
        if (string.IsNullOrWhiteSpace(ok) || ok.StartsWith("[", StringComparison.Ordinal))
            ok = "OK";

        // Transparency plus no window chrome lets the rounded card and its shadow stand on their
        // own; without an owner the window is centred on the screen and made topmost, otherwise it
        // is centred on the owner.
        var dialog = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = owner is null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner,
            Owner = owner,
            ShowInTaskbar = false,
            Topmost = owner is null
        };

        // The 22-unit margin inside the sized-to-content window gives the drop shadow room, so it
        // is drawn inside the window rather than cut off at its edge.
        var card = new Border
        {
            CornerRadius = new CornerRadius(18),
            BorderThickness = new Thickness(1),
            MaxWidth = 420,
            Margin = new Thickness(22),
            Padding = new Thickness(26, 24, 26, 22),
            Effect = new DropShadowEffect
            {
                BlurRadius = 34,
                ShadowDepth = 8,
                Opacity = 0.28,
                Color = Color.FromRgb(16, 20, 40)
            },
            RenderTransformOrigin = new Point(0.5, 0.5)
        };
        // Resource references instead of fixed brushes let these colours change whenever
        // ApplyDialogTheme swaps the dialog's dictionaries.
        card.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "HubBorderSoftBrush");

        var stack = new StackPanel();

        stack.Children.Add(new Border
        {
            Width = 54,
            Height = 54,
            CornerRadius = new CornerRadius(27),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 14),
            Background = new LinearGradientBrush(
                Color.FromRgb(99, 102, 241),
                Color.FromRgb(139, 92, 246),
                45),
            Child = new TextBlock
            {
                Text = "ⓘ",
                FontSize = 26,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });

        // The heading is added only for a non-blank title, so a missing title also drops its
        // 8-unit spacing.
        if (!string.IsNullOrWhiteSpace(title))
        {
            var titleBlock = new TextBlock
            {
                Text = title,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            };
            titleBlock.SetResourceReference(TextBlock.ForegroundProperty, "HubTextBrush");
            stack.Children.Add(titleBlock);
        }

        var messageBlock = new TextBlock
        {
            Text = message,
            FontSize = 13.5,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 20,
            Margin = new Thickness(0, 0, 0, 20)
        };
        messageBlock.SetResourceReference(TextBlock.ForegroundProperty, "HubTextMutedBrush");
        stack.Children.Add(messageBlock);

        // The button is a Border rather than a Button, so clicks are handled through the mouse
        // events below and keyboard dismissal goes through the window's KeyDown.
        var okButton = new Border
        {
            CornerRadius = new CornerRadius(11),
            Height = 40,
            Width = 160,
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = new LinearGradientBrush(
                Color.FromRgb(99, 102, 241),
                Color.FromRgb(139, 92, 246),
                45),
            Child = new TextBlock
            {
                Text = ok,
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        // Swallow MouseDown so the dialog's own move-drag handler (further down) never
        // sees this press; otherwise DragMove would take the mouse and the button's
        // MouseLeftButtonUp would never arrive to close the dialog.
        okButton.MouseLeftButtonDown += (_, e) => e.Handled = true;
        okButton.MouseLeftButtonUp += (_, e) =>
        {
            // Marking the release handled keeps it from bubbling further up to the window.
            e.Handled = true;
            dialog.Close();
        };
        stack.Children.Add(okButton);

        card.Child = stack;
        dialog.Content = card;

        // Apply the active theme now (and follow runtime theme changes while open)
        // instead of baking in whichever theme happened to be active when it was built.
        ApplyDialogTheme(dialog);
        ThemeService.Instance.ThemeChanged += OnThemeChanged;
        // Detaching on Closed stops the theme service's event from keeping this closed window
        // reachable and re-theming it.
        dialog.Closed += (_, _) => ThemeService.Instance.ThemeChanged -= OnThemeChanged;
        // Invoke runs the re-theme on the dialog's UI thread, whichever thread raised
        // ThemeChanged.
        void OnThemeChanged(object? s, EventArgs e) =>
            dialog.Dispatcher.Invoke(() => ApplyDialogTheme(dialog));

        // Starting at 94% scale and zero opacity keeps the first frame from showing the card at
        // full size before Loaded starts the animations.
        var scale = new ScaleTransform(0.94, 0.94);
        card.RenderTransform = scale;
        card.RenderTransformOrigin = new Point(0.5, 0.5);
        dialog.Opacity = 0;
        // Opacity runs linearly from 0 to 1 over 200 ms while both scale axes share one eased
        // animation from 0.94 to 1.0; the animations hold their end values, so the dialog stays
        // fully opaque and at full size.
        dialog.Loaded += (_, _) =>
        {
            var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
            var duration = new Duration(TimeSpan.FromMilliseconds(200));
            dialog.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, duration));
            var scaleAnim = new DoubleAnimation(0.94, 1.0, duration) { EasingFunction = easing };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);
        };

        // Enter and Escape both dismiss, since the dialog has only one outcome; this requires
        // keyboard focus to be inside the dialog.
        dialog.KeyDown += (_, e) =>
        {
            if (e.Key is System.Windows.Input.Key.Enter or System.Windows.Input.Key.Escape)
                dialog.Close();
        };

        // Borderless window — dragging the card moves the dialog instead of having no
        // grab point anywhere on it.
        dialog.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove requires the left button to be down, so the handler returns otherwise;
            // presses on the OK button never reach here because its own handler marks them
            // handled.
            if (e.ButtonState != System.Windows.Input.MouseButtonState.Pressed)
                return;
            try
            {
                dialog.DragMove();
            }
            catch
            {
                /* DragMove can throw if the window just closed */
            }
        };

        // Show returns only after Close runs from one of the handlers above.
        dialog.ShowDialog();
    }

    /// <summary>
    /// Builds a fresh dictionary that merges the dark or light palette with the shared brushes,
    /// then makes it the dialog's only merged dictionary, so repeated theme switches do not stack
    /// palettes.
    /// </summary>
    private static void ApplyDialogTheme(Window dialog)
    {
        try
        {
            // The palette is chosen from IsDark at call time, which is why OnThemeChanged calls
            // back in here rather than reusing the first result.
            string paletteUri = ThemeService.Instance.IsDark
                ? "pack://application:,,,/qualaza.Shared.Wpf;component/Themes/Colors.Dark.xaml"
                : "pack://application:,,,/qualaza.Shared.Wpf;component/Themes/Colors.Light.xaml";
            var merged = new ResourceDictionary();
            merged.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri(paletteUri, UriKind.Absolute)
            });
            merged.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/qualaza.Shared.Wpf;component/Themes/Brushes.xaml", UriKind.Absolute)
            });
            // Clearing happens only after both dictionaries have loaded, so a load failure leaves
            // the previous set in place.
            dialog.Resources.MergedDictionaries.Clear();
            dialog.Resources.MergedDictionaries.Add(merged);
        }
        catch
        {
            /* keep whatever resources were already resolvable */
        }
    }
}
