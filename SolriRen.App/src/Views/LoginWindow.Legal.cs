/*
 * Drives the consent checkbox and the legal-document modal of the login window. BuildConsentInto
 * turns localized consent templates into text with clickable Terms and Privacy links, and each
 * link opens the modal through OpenLegalAsync. The first open shows an animated skeleton while the
 * documents are fetched once and cached in _legal. The Markdown subset in each document is then
 * rendered into a FlowDocument. Checkbox state lives in _consentChecked, which the click handlers,
 * the Agree button and ValidateConsent all read or write.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SolriRen.App.Localization;
using SolriRen.App.Services;
using SolriRen.App.Theming;

namespace SolriRen.App.Views;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Consent checkbox state: toggled by Consent_Click, forced true by LegalAgree_Click, and read
    /// by ValidateConsent and the mouse-leave handler.
    /// </summary>
    private bool _consentChecked;

    /// <summary>
    /// A blue border is set as a direct value, while the non-blue case uses a dynamic resource
    /// reference, so the neutral border follows later theme changes.
    /// </summary>
    private static void SetCheckBorder(Border box, bool blue)
    {
        if (blue)
        {
            box.BorderBrush = AccentBlue;
            return;
        }
        box.SetResourceReference(Border.BorderBrushProperty, "LoginCheckBorderBrush");
    }

    private void BuildConsent()
    {
        // Both consent text blocks share the same link-building logic and differ only in their
        // templates.
        BuildConsentInto(LoginConsentText, "auth.legal.login_consent");
        BuildConsentInto(ConsentText, "auth.legal.register_consent");
    }

    private void BuildConsentInto(TextBlock tb, string templateKey)
    {
        tb.Inlines.Clear();
        string text = Loc[templateKey];
        string terms = Loc["auth.legal.terms"];
        string privacy = Loc["auth.legal.privacy"];
        int i = 0;
        while (i < text.Length)
        {
            int t = text.IndexOf("{terms}", i, StringComparison.Ordinal);
            int p = text.IndexOf("{privacy}", i, StringComparison.Ordinal);
            int start; string token; bool isTerms;
            // Whichever placeholder comes first wins. When neither remains, the rest of the text
            // is added and the method returns. A template ending exactly on a token instead leaves
            // the loop when i reaches text.Length.
            if (t >= 0 && (p < 0 || t < p)) { start = t; token = "{terms}"; isTerms = true; }
            else if (p >= 0) { start = p; token = "{privacy}"; isTerms = false; }
            else { tb.Inlines.Add(new Run(text.Substring(i))); return; }
            // Skips an empty run when the token sits right at the scan position.
            if (start > i) tb.Inlines.Add(new Run(text.Substring(i, start - i)));
            string type = isTerms ? "terms" : "privacy";
            var link = new Hyperlink(new Run(isTerms ? terms : privacy))
            {
                Foreground = AccentBlue
            };
            // type is a per-iteration local, so each link opens its own document.
            link.Click += async (_, _) => await OpenLegalAsync(type);
            tb.Inlines.Add(link);
            // Resumes scanning just past the consumed placeholder.
            i = start + token.Length;
        }
    }

    private void Consent_Click(object sender, MouseButtonEventArgs e)
    {
        // The border stays blue after the toggle because the pointer is still over the box.
        _consentChecked = !_consentChecked;
        ConsentCheck.Text = _consentChecked ? "✓" : "";
        if (_consentChecked) ClearConsentError();
        SetCheckBorder(ConsentCheckBorder, blue: true);
    }

    private void Consent_MouseEnter(object sender, MouseEventArgs e) => SetCheckBorder(ConsentCheckBorder, blue: true);

    private void Consent_MouseLeave(object sender, MouseEventArgs e)
    {
        // An unchecked box that is showing an error goes back to red on leave. Otherwise it is
        // blue when checked and uses the theme border when unchecked.
        if (!_consentChecked && ConsentError.Visibility == Visibility.Visible)
            ConsentCheckBorder.BorderBrush = ErrorRed;
        else
            SetCheckBorder(ConsentCheckBorder, _consentChecked);
    }

    /// <summary>
    /// Returns true and clears any error when consent is given. Otherwise it shows the localized
    /// error, turns the border red and returns false.
    /// </summary>
    private bool ValidateConsent()
    {
        if (_consentChecked) { ClearConsentError(); return true; }
        ConsentError.Text = Loc["auth.error.consent_required"];
        ConsentError.Visibility = Visibility.Visible;
        ConsentCheckBorder.BorderBrush = ErrorRed;
        return false;
    }

    /// <summary>
    /// Restores the border to match the current checked state.
    /// </summary>
    private void ClearConsentError()
    {
        ConsentError.Visibility = Visibility.Collapsed;
        SetCheckBorder(ConsentCheckBorder, _consentChecked);
    }

    /// <summary>
    /// _legal caches the documents after a successful fetch. _legalFetch holds the in-flight
    /// request, so repeated opens await the same task.
    /// </summary>
    private LegalDocs? _legal;
    private Task<LegalDocs?>? _legalFetch;

    /// <summary>
    /// 24 characters in groups of 4 make 6 groups. The 32-character alphabet leaves out I, O, 0 and
    /// 1.
    /// </summary>
    private const int RecoveryCodeLength = 24;
    private const int RecoveryGroupSize = 4;
    private const string RecoveryAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private bool _recoveryMode;
    private bool _recoveryVerifying;
    private bool _recoverySubmitting;
    private bool _recoveryLangHooked;
    private DispatcherTimer? _recoveryDotTimer;
    private int _recoveryDotState;
    private bool _recoveryCellsHooked;
    private string? _recoveryStatusKey;
    private bool _recoveryStatusError;
    private bool _recoveryStatusSuccess;
    private int _recoveryStatusMinutes;
    private bool _autoLockMode;
    private bool _totpMode;
    private bool _totpVerifying;
    private bool _totpHeroTried;
    private LinearGradientBrush? _totpSpinBrush;
    private string? _totpStatusKey;
    private readonly AccountService _accountService;
    private bool _passwordVisible;
    private bool _confirmPasswordVisible;
    private bool _isSubmitting;
    private bool _registerLock;
    private DispatcherTimer? _registerLockTimer;
    private bool _rememberMe;
    private bool _filledFromSaved;
    private bool _validationActive;
    private DispatcherTimer? _loadingTimer;
    private int _loadingDotState;
    private int _bannerFadeGen;
    private int _bannerOpGen;
    private int _bannerLoadGen;
    private BitmapImage? _bannerCurrentImg;
    private int _bannerIndex;
    private bool _bannersLoaded;
    private DispatcherTimer? _bannerTimer;
    private string? _currentBannerLink;
    private DispatcherTimer? _toastTimer;
    private string? _toastKey;
    private string? _toastRaw;
    private string? _toastArgToken;
    private int _toastArgValue;
    private bool _toastHasLink;
    private bool _handOffDone;
    public const string APP_VERSION = "1.5.0";
    private const double LangSidebarWidth = 300d;
    private HubUpdater.StagedHubUpdate? _forcedStaged;
    public static bool PendingDeletionNotice;

    /// <summary>
    /// The Agree button is shown only outside login mode. With nothing cached, the modal opens at
    /// once with a skeleton and then waits for the shared fetch.
    /// </summary>
    private async Task OpenLegalAsync(string type)
    {
        LegalTitle.Text = Loc[type == "privacy" ? "auth.legal.privacy" : "auth.legal.terms"];
        LegalAgreeBtn.Visibility = _isLoginMode ? Visibility.Collapsed : Visibility.Visible;

        if (_legal == null)
        {
            ShowLegalSkeleton();
            LegalUpdated.Visibility = Visibility.Collapsed;
            LegalModal.Visibility = Visibility.Visible;
            FadeIn(LegalModal, 180);
            // Reuses a pending fetch rather than starting a second request.
            _legalFetch ??= _accountService.GetLegalAsync();
            var fetched = await _legalFetch;
            // A null result clears the task so the next open retries. _legal stays null, so the
            // content is rendered from a default LegalDoc.
            if (fetched == null) _legalFetch = null;
            else _legal = fetched;
            // If the modal was closed during the fetch, nothing is rendered. A successful result
            // is still cached.
            if (LegalModal.Visibility != Visibility.Visible) return;
            RenderLegalInto(type);
            HideLegalSkeleton();
        }
        else
        {
            // On the cached path the content is rendered before the modal appears, so no skeleton
            // flashes.
            RenderLegalInto(type);
            HideLegalSkeleton();
            LegalModal.Visibility = Visibility.Visible;
            FadeIn(LegalModal, 180);
        }
    }

    /// <summary>
    /// Picks the document by type and its content by the current UI language. The date is shown
    /// only when UpdatedAt is present.
    /// </summary>
    private void RenderLegalInto(string type)
    {
        var doc = _legal?.For(type) ?? new LegalDoc();
        LegalContent.Document = RenderMarkdown(doc.ContentFor(Loc.CurrentLanguage));
        if (doc.UpdatedAt.HasValue)
        {
            // The date is converted to local time. In a custom format string, "/" becomes the
            // current culture's date separator.
            LegalUpdated.Text = Loc["auth.legal.last_updated"] + " " + doc.UpdatedAt.Value.ToLocalTime().ToString("MM/dd/yyyy");
            LegalUpdated.Visibility = Visibility.Visible;
        }
        else
        {
            LegalUpdated.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowLegalSkeleton()
    {
        ApplyLegalSkeletonTheme();
        LegalContent.Visibility = Visibility.Collapsed;
        LegalLoading.Visibility = Visibility.Visible;
    }

    private void HideLegalSkeleton()
    {
        LegalLoading.Visibility = Visibility.Collapsed;
        LegalContent.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The shimmer gradient is flat except for a bright band peaking at 0.5. The RelativeTransform
    /// works in bounding-box units: at X=-1 the peak sits at -0.5, off the left edge, and at X=1 it
    /// sits at 1.5, off the right edge. So every 1.3 s the band sweeps fully across. All bars share
    /// one brush so they shimmer in sync.
    /// </summary>
    private void ApplyLegalSkeletonTheme()
    {
        Color baseCol, shine;
        if (ThemeService.Instance.IsDark)
        {
            baseCol = ParseColor("#262732");
            shine = ParseColor("#3B3D4D");
        }
        else
        {
            baseCol = ParseColor("#E4E7EE");
            shine = ParseColor("#F4F6FB");
        }

        var translate = new TranslateTransform(-1, 0);
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0),
            MappingMode = BrushMappingMode.RelativeToBoundingBox,
            RelativeTransform = translate
        };
        brush.GradientStops.Add(new GradientStop(baseCol, 0.0));
        brush.GradientStops.Add(new GradientStop(baseCol, 0.40));
        brush.GradientStops.Add(new GradientStop(shine, 0.50));
        brush.GradientStops.Add(new GradientStop(baseCol, 0.60));
        brush.GradientStops.Add(new GradientStop(baseCol, 1.0));

        foreach (UIElement child in LegalSkelBars.Children)
            if (child is Border b) b.Background = brush;

        var slide = new System.Windows.Media.Animation.DoubleAnimation(-1, 1, TimeSpan.FromSeconds(1.3))
        {
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
        };
        translate.BeginAnimation(TranslateTransform.XProperty, slide);
    }

    /// <summary>
    /// Only hides the modal. A fetch still in progress sees this through the visibility check in
    /// OpenLegalAsync.
    /// </summary>
    private void CloseLegal_Click(object sender, RoutedEventArgs e) => LegalModal.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Accepting in the modal has the same effect as ticking the box, and ClearConsentError resets
    /// the border.
    /// </summary>
    private void LegalAgree_Click(object sender, MouseButtonEventArgs e)
    {
        _consentChecked = true;
        ConsentCheck.Text = "✓";
        ClearConsentError();
        LegalModal.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Scrolls the inner ScrollViewer by the raw wheel delta, for example 120 pixels per standard
    /// notch. Marking the event handled stops the wheel from reaching outer scroll containers.
    /// </summary>
    private void LegalContent_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var sv = FindScrollViewer(LegalContent);
        if (sv == null) return;
        sv.ScrollToVerticalOffset(sv.VerticalOffset - e.Delta);
        e.Handled = true;
    }

    /// <summary>
    /// Depth-first search that returns the first ScrollViewer found, including the root itself.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject? root)
    {
        if (root == null) return null;
        if (root is ScrollViewer sv) return sv;
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var found = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Copies the selection, or the whole document when nothing is selected. Clipboard exceptions
    /// are swallowed, so a failed copy leaves the clipboard unchanged.
    /// </summary>
    private void LegalCopy_Click(object sender, RoutedEventArgs e)
    {
        string text = LegalContent.Selection?.Text ?? "";
        if (string.IsNullOrEmpty(text))
            text = new TextRange(LegalContent.Document.ContentStart, LegalContent.Document.ContentEnd).Text;
        if (string.IsNullOrEmpty(text)) return;
        try { Clipboard.SetText(text); } catch { }
    }

    private void LegalSelectAll_Click(object sender, RoutedEventArgs e)
    {
        LegalContent.Focus();
        LegalContent.Selection?.Select(LegalContent.Document.ContentStart, LegalContent.Document.ContentEnd);
    }

    /// <summary>
    /// Supports "# ", "## " and "### " headings at sizes 19, 16.5 and 15 pt. Lines starting with "-
    /// " or "* " become bullets, and every other non-blank line becomes a paragraph. Blank or
    /// whitespace-only input shows the localized empty message instead.
    /// </summary>
    private FlowDocument RenderMarkdown(string md)
    {
        var doc = new FlowDocument
        {
            FontFamily = FontFamily,
            FontSize = 13,
            PagePadding = new Thickness(14, 6, 14, 14),
            TextAlignment = TextAlignment.Left,
            Foreground = ResBrush("LoginTextColor", "#e2e8f0"),
            Background = Brushes.Transparent
        };

        if (string.IsNullOrWhiteSpace(md))
        {
            doc.Blocks.Add(new Paragraph(new Run(Loc["auth.legal.empty"]))
            { Foreground = ResBrush("LoginTextMuted", "#64748b") });
            return doc;
        }

        // CRLF is replaced before lone CR, so Windows line endings do not produce extra blank
        // lines.
        var lines = md.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
        List? list = null;

        foreach (var raw in lines)
        {
            var line = raw.TrimEnd();
            // A blank line ends the current list, so the next bullet starts a new list.
            if (line.Length == 0) { list = null; continue; }

            if (line.StartsWith("### "))
            {
                doc.Blocks.Add(Heading(line.Substring(4), 15));
                list = null;
            }
            else if (line.StartsWith("## "))
            {
                doc.Blocks.Add(Heading(line.Substring(3), 16.5));
                list = null;
            }
            else if (line.StartsWith("# "))
            {
                doc.Blocks.Add(Heading(line.Substring(2), 19));
                list = null;
            }
            else if (line.StartsWith("- ") || line.StartsWith("* "))
            {
                // Consecutive bullet lines share one List. Leading spaces are not trimmed, so "  -
                // x" is treated as a paragraph.
                if (list == null)
                {
                    list = new List
                    {
                        MarkerStyle = TextMarkerStyle.Disc,
                        Margin = new Thickness(0, 2, 0, 6),
                        Padding = new Thickness(18, 0, 0, 0)
                    };
                    doc.Blocks.Add(list);
                }
                var item = new Paragraph { Margin = new Thickness(0, 1, 0, 1) };
                AddInlines(item, line.Substring(2));
                list.ListItems.Add(new ListItem(item));
            }
            else
            {
                // A paragraph also ends any list in progress.
                list = null;
                var p = new Paragraph { Margin = new Thickness(0, 2, 0, 8), LineHeight = 20 };
                AddInlines(p, line);
                doc.Blocks.Add(p);
            }
        }
        return doc;
    }

    /// <summary>
    /// Bold run at the given size, with more space above than below so it separates from the
    /// previous section.
    /// </summary>
    private static Paragraph Heading(string text, double size)
    {
        var p = new Paragraph { Margin = new Thickness(0, 10, 0, 5) };
        p.Inlines.Add(new Run(text) { FontWeight = FontWeights.Bold, FontSize = size });
        return p;
    }
}
