using System.Windows;
using System.Windows.Controls;
using SolriRen.App.Localization;
using SolriRen.App.Services;
using SolriRen.App.Theming;
using SolriRen.Shared.Localization;

namespace SolriRen.App.Views.Hub.Settings;

/// <summary>
/// The hub's settings. Each choice is stored through its HubSettings setter on the click itself;
/// language and theme also apply at once. The tray options and announcements act where they are
/// read from HubSettings.Current; hardware acceleration is read once by App.OnStartup, so it
/// applies at the next start. Click (not Checked) carries the user's choice, so syncing the
/// controls in Activate stores nothing.
/// </summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        var choiceStyle = (Style)FindResource("SettingsChoice");
        foreach (var (code, nativeName) in Languages.Supported)
        {
            var option = new RadioButton { Style = choiceStyle, Tag = code, Content = nativeName };
            option.Click += Language_Click;
            LanguagePanel.Children.Add(option);
        }

        Loaded += (_, _) => LocalizationService.Instance.LanguageChanged += OnLanguageChanged;
        Unloaded += (_, _) => LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
        ApplyTexts();
    }

    /// <summary>Shows the stored values (and the language in use) each time the page is opened.</summary>
    public void Activate()
    {
        var settings = HubSettings.Current;
        string language = LocalizationService.Instance.CurrentLanguage;
        foreach (RadioButton option in LanguagePanel.Children)
            option.IsChecked = (string)option.Tag == language;
        foreach (RadioButton option in ThemePanel.Children)
            option.IsChecked = (string)option.Tag == settings.Theme;
        MinimizeToTrayToggle.IsChecked = settings.MinimizeToTray;
        StartMinimizedToggle.IsChecked = settings.StartMinimized;
        AnnouncementsToggle.IsChecked = settings.AnnouncementsEnabled;
        HardwareAccelerationToggle.IsChecked = settings.HardwareAcceleration;
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => OnLanguageChanged(sender, e)); return; }
        ApplyTexts();
    }

    private void ApplyTexts()
    {
        var loc = LocalizationService.Instance;
        AppearanceTitle.Text = loc["settings.appearance"];
        LanguageLabel.Text = loc["settings.language"];
        ThemeLabel.Text = loc["settings.theme"];
        ThemeSystem.Content = loc["settings.theme.system"];
        ThemeLight.Content = loc["settings.theme.light"];
        ThemeDark.Content = loc["settings.theme.dark"];
        BehaviourTitle.Text = loc["settings.behaviour"];
        MinimizeToTrayLabel.Text = loc["settings.minimize_to_tray"];
        StartMinimizedLabel.Text = loc["settings.start_minimized"];
        AnnouncementsLabel.Text = loc["settings.announcements"];
        PerformanceTitle.Text = loc["settings.performance"];
        HardwareAccelerationLabel.Text = loc["settings.hardware_acceleration"];
        HardwareAccelerationNote.Text = loc["settings.hardware_acceleration.note"];
    }

    private void Language_Click(object sender, RoutedEventArgs e)
    {
        var code = (string)((RadioButton)sender).Tag;
        HubSettings.SetLanguage(code);
        // Raises LanguageChanged when it differs, which relabels every page and this one.
        LocalizationService.Instance.SetLanguage(code);
    }

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        var name = (string)((RadioButton)sender).Tag;
        HubSettings.SetTheme(name);
        ThemeService.Instance.Apply(Enum.Parse<AppTheme>(name));
    }

    private void MinimizeToTray_Click(object sender, RoutedEventArgs e) =>
        HubSettings.SetMinimizeToTray(MinimizeToTrayToggle.IsChecked == true);

    private void StartMinimized_Click(object sender, RoutedEventArgs e) =>
        HubSettings.SetStartMinimized(StartMinimizedToggle.IsChecked == true);

    private void Announcements_Click(object sender, RoutedEventArgs e) =>
        HubSettings.SetAnnouncementsEnabled(AnnouncementsToggle.IsChecked == true);

    private void HardwareAcceleration_Click(object sender, RoutedEventArgs e) =>
        HubSettings.SetHardwareAcceleration(HardwareAccelerationToggle.IsChecked == true);
}
