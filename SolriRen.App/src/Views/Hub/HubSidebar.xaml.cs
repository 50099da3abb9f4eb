/*
 * Hosts a sidebar of radio-button navigation items that switches between two widths and reports
 * selections and logout through events. The collapsed state is a dependency property seeded from
 * HubSettings in the constructor; its change callback resizes the root and, once construction is
 * done, writes the new value back to HubSettings. Checking an item stores its Tag as SelectedKey
 * before raising NavigationRequested, and Loaded selects the dashboard while nothing is selected.
 * Icons load from packaged images, and any image that fails is replaced by a fallback element.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using SolriRen.App.Services;

namespace SolriRen.App.Views.Hub;

/// <summary>
/// Hub's flat vector nav bar. Page selection is reported through the
/// NavigationRequested event and logout through LogoutRequested.
/// </summary>
public partial class HubSidebar : UserControl
{
    /// <summary>
    /// Root widths in device-independent units for the expanded and collapsed states.
    /// </summary>
    private const double ExpandedWidth = 236;
    private const double CollapsedWidth = 76;
    /// <summary>
    /// False during construction, so the collapsed value loaded from settings is applied without
    /// animation and is not written back to settings.
    /// </summary>
    private bool _ready;

    public event EventHandler<string>? NavigationRequested;
    public event EventHandler? LogoutRequested;

    /// <summary>
    /// Defaults to false; the change callback runs only when the value actually changes.
    /// </summary>
    public static readonly DependencyProperty IsCollapsedProperty =
        DependencyProperty.Register(nameof(IsCollapsed), typeof(bool), typeof(HubSidebar),
            new PropertyMetadata(false, OnIsCollapsedChanged));

    public bool IsCollapsed
    {
        get => (bool)GetValue(IsCollapsedProperty);
        set => SetValue(IsCollapsedProperty, value);
    }

    public HubSidebar()
    {
        InitializeComponent();
        LoadNavIcons();
        bool collapsed = HubSettings.Current.SidebarCollapsed;
        // Set directly because a saved value of false matches the default, so SetCurrentValue
        // raises no change callback; a saved true sets 76 again through the callback without
        // animating.
        Root.Width = collapsed ? CollapsedWidth : ExpandedWidth;
        // SetCurrentValue leaves any binding or style on IsCollapsed intact, unlike a local
        // SetValue.
        SetCurrentValue(IsCollapsedProperty, collapsed);
        _ready = true;
        Loaded += (_, _) =>
        {
            // Loaded can fire again when the control re-enters the visual tree; the null check
            // keeps an existing selection.
            if (SelectedKey is null)
                SelectPage("dashboard");
        };
    }

    /// <summary>Currently-selected nav key, or null while nothing is selected yet.</summary>
    public string? SelectedKey { get; private set; }

    /// <summary>
    /// Checks the first nav button whose Tag equals key, main list before bottom list; an unknown
    /// key changes nothing, and an already checked button raises no new Checked.
    /// </summary>
    public void SelectPage(string key)
    {
        foreach (RadioButton rb in NavItems())
        {
            if (rb.Tag as string == key)
            {
                rb.IsChecked = true;
                break;
            }
        }
    }

    private System.Collections.Generic.IEnumerable<RadioButton> NavItems() =>
        MainNav.Children.OfType<RadioButton>().Concat(BottomNav.Children.OfType<RadioButton>());

    private static void OnIsCollapsedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is HubSidebar sidebar)
        {
            sidebar.ApplyWidth((bool)e.NewValue, sidebar._ready);
            if (sidebar._ready)
                HubSettings.SetSidebarCollapsed((bool)e.NewValue);
        }
    }

    /// <summary>
    /// The animation has no start value, so it runs from the current width and a toggle
    /// mid-animation continues from there; the immediate path first removes any running animation,
    /// because a held animated value would hide the local Width.
    /// </summary>
    private void ApplyWidth(bool collapsed, bool animate)
    {
        double target = collapsed ? CollapsedWidth : ExpandedWidth;
        if (!animate)
        {
            Root.BeginAnimation(WidthProperty, null);
            Root.Width = target;
            return;
        }
        var anim = new DoubleAnimation(target, new Duration(TimeSpan.FromMilliseconds(200)))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
        };
        Root.BeginAnimation(WidthProperty, anim);
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Buttons without a string Tag are ignored, leaving SelectedKey and listeners untouched.
        if (sender is RadioButton rb && rb.Tag is string key)
        {
            SelectedKey = key;
            NavigationRequested?.Invoke(this, key);
        }
    }

    private void Logout_Click(object sender, RoutedEventArgs e) => LogoutRequested?.Invoke(this, EventArgs.Empty);

    private void LoadNavIcons()
    {
        WireIcon(IcoDash, IcoDashBrush, IcoDashFb, "dashboard.png");
        WireIcon(IcoApps, IcoAppsBrush, IcoAppsFb, "applications.png");
        WireIcon(IcoSubs, IcoSubsBrush, IcoSubsFb, "subscriptions.png");
        WireIcon(IcoAcct, IcoAcctBrush, IcoAcctFb, "account_activity.png");
        WireIcon(IcoReferral, IcoReferralBrush, IcoReferralFb, "referral_program.png");
        WireIcon(IcoSupport, IcoSupportBrush, IcoSupportFb, "support_bug_report.png");
        WireIcon(IcoSettings, IcoSettingsBrush, IcoSettingsFb, "settings.png");
        WireIcon(IcoLogout, IcoLogoutBrush, IcoLogoutFb, "logout.png");
    }

    /// <summary>
    /// OnLoad makes EndInit read the image immediately, so a missing asset throws inside this try;
    /// freezing makes the bitmap immutable and usable across threads.
    /// </summary>
    private static void WireIcon(Rectangle rect, ImageBrush brush, UIElement fallback, string file)
    {
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri($"pack://application:,,,/Assets/icons/{file}", UriKind.Absolute);
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            brush.ImageSource = bmp;
        }
        catch
        {
            // On failure the image rectangle is hidden and the fallback element is shown in its
            // place.
            rect.Visibility = Visibility.Collapsed;
            fallback.Visibility = Visibility.Visible;
        }
    }
}
