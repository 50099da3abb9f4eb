/*
 * Holds the window's shared static drawing resources: brushes, colours, vector icon geometries,
 * and compiled regular expressions for inline markdown and e-mail shape checks. Static fields are
 * built once, in the order written, and shared by every window instance. ResBrush is the one
 * instance member, because it reads the window's resource tree so that theme colours resolve per
 * window.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using SolriRen.App.Services;
using SolriRen.Shared.Models;
using SolriRen.Shared.Localization;
using WinFormsBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;



namespace SolriRen.App.Views;


public partial class LoginWindow : Window
{
    private static readonly Brush AccentBlue = MakeBrush("#3b82f6");

    /// <summary>
    /// Tries three inline forms left to right: **bold** fills group b, *italic* fills i, and
    /// [text](url) fills t and u. Bold comes first so a double asterisk is not taken as italic, and
    /// the lazy quantifiers stop at the nearest closing marker, so "**a** and **b**" yields two
    /// bold matches.
    /// </summary>
    private static readonly Regex MdInline = new(
        @"(\*\*(?<b>.+?)\*\*)|(\*(?<i>.+?)\*)|(\[(?<t>[^\]]+)\]\((?<u>[^)]+)\))",
        RegexOptions.Compiled);

    private static readonly Color RecoveryAccent  = Color.FromRgb(59, 130, 246);   /* #3b82f6 */
    private static readonly Color RecoverySuccess = Color.FromRgb(34, 197, 94);    /* #22c55e */
    /// <summary>
    /// Computed once at type initialization, and static fields initialize in textual order, so no
    /// field above it can read it.
    /// </summary>
    private static readonly string SavedAccountsFile = ResolveSavedAccountsFile();

    /// <summary>
    /// F0 selects the even-odd fill rule, so the inner circle cuts a hole that leaves a ring, and
    /// the bars are also cut out wherever they overlap the ring or each other.
    /// </summary>
    private static readonly Geometry GlobeGeometry = Geometry.Parse(
        "F0 M12,2 A10,10 0 1 0 12,22 A10,10 0 1 0 12,2 Z " +
        "M12,5 A7,7 0 1 1 12,19 A7,7 0 1 1 12,5 Z " +
        "M2,11 H22 V13 H2 Z M11,2 H13 V22 H11 Z");

    // ── theme-toggle icons ───────────────────────────────────────────────────
    private static readonly Geometry SunGeometry = Geometry.Parse(
        "M12,6 A6,6 0 1 0 12,18 A6,6 0 1 0 12,6 Z " +
        "M11,0 H13 V4 H11 Z M11,20 H13 V24 H11 Z " +
        "M0,11 H4 V13 H0 Z M20,11 H24 V13 H20 Z " +
        "M3,4.4 L4.4,3 L7.2,5.8 L5.8,7.2 Z M16.8,18.2 L18.2,16.8 L21,19.6 L19.6,21 Z " +
        "M19.6,3 L21,4.4 L18.2,7.2 L16.8,5.8 Z M4.4,21 L3,19.6 L5.8,16.8 L7.2,18.2 Z");
    private static readonly Geometry MoonGeometry = Geometry.Parse(
        "M16,2 A10,10 0 1 0 16,22 A8,8 0 1 1 16,2 Z");
    private static readonly Geometry MonitorGeometry = Geometry.Parse(
        "M2,3 H22 V16 H2 Z M4,5 H20 V14 H4 Z M9,18 H15 V20 H9 Z M9.5,16 H14.5 V18 H9.5 Z M7,21 H17 V22.5 H7 Z");

    // ── wizard-transition icons ──────────────────────────────────────────────
    // right-pointing arrow
    private static readonly Geometry LoginArrowGeometry = Geometry.Parse(
        "M4,10 H13 V6.5 L20.5,12 L13,17.5 V14 H4 Z");
    // plus sign (New account button)
    private static readonly Geometry PlusGeometry = Geometry.Parse(
        "M10,4 H14 V10 H20 V14 H14 V20 H10 V14 H4 V10 H10 Z");

    // ── wizard field icons ───────────────────────────────────────────────────
    private static readonly Geometry PersonGeometry = Geometry.Parse(
        "F1 M12 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm0 2c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z");
    /// <summary>
    /// F1 selects the nonzero rule, under which an inner subpath such as the keyhole is a hole only
    /// if it winds opposite to its outer shape.
    /// </summary>
    private static readonly Geometry LockGeometry = Geometry.Parse(
        "F1 M18 8h-1V6c0-2.76-2.24-5-5-5S7 3.24 7 6v2H6c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V10c0-1.1-.9-2-2-2zm-6 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zm3.1-9H8.9V6c0-1.71 1.39-3.1 3.1-3.1 1.71 0 3.1 1.39 3.1 3.1v2z");
    private static readonly Geometry EnvelopeGeometry = Geometry.Parse(
        "F1 M20,4 L4,4 C2.9,4 2.01,4.9 2.01,6 L2,18 C2,19.1 2.9,20 4,20 L20,20 C21.1,20 22,19.1 22,18 L22,6 C22,4.9 21.1,4 20,4 Z M20,8 L12,13 L4,8 L4,6 L12,11 L20,6 Z");
    private static readonly Geometry ReferralGeometry = Geometry.Parse(
        "F1 M21.41,11.58 L12.41,2.58 C12.05,2.22 11.55,2 11,2 L4,2 C2.9,2 2,2.9 2,4 L2,11 C2,11.55 2.22,12.05 2.59,12.42 L11.59,21.42 C11.95,21.78 12.45,22 13,22 C13.55,22 14.05,21.78 14.41,21.41 L21.41,14.41 C21.78,14.05 22,13.55 22,13 C22,12.45 21.77,11.94 21.41,11.58 Z M6.5,8 C5.67,8 5,7.33 5,6.5 C5,5.67 5.67,5 6.5,5 C7.33,5 8,5.67 8,6.5 C8,7.33 7.33,8 6.5,8 Z");

    // ── login submit button ──────────────────────────────────────────────────
    private static readonly Brush ErrorRed          = MakeBrush("#ef4444");
    private static readonly Brush SubmitViolet      = MakeVioletGrad("#8B5CF6", "#7C3AED");
    private static readonly Brush SubmitVioletHover = MakeVioletGrad("#9D6CFF", "#8B5CF6");
    private static readonly Regex EmailRx =
        new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);
    // Accent foreground.
    private static readonly SolidColorBrush AccentBrush = new(
        (Color)ColorConverter.ConvertFromString("#3b82f6"));

    // Theme-aware colour lookups: a colour resource found by key wins,
    // otherwise the fallback hex is used.
    internal static Color ParseColor(string hex)
        => (Color)ColorConverter.ConvertFromString(hex);
    /// <summary>
    /// Each call returns a new brush. Only a resource that is a Color is used, so a missing key or
    /// a Brush stored under it falls back to the hex.
    /// </summary>
    private SolidColorBrush ResBrush(string colorKey, string fallbackHex)
    {
        var b = new SolidColorBrush(TryFindResource(colorKey) is Color c
            ? c
            : (Color)ColorConverter.ConvertFromString(fallbackHex));
        // A frozen brush is immutable, which lets WPF skip change tracking and share it across
        // threads, but callers cannot modify it afterwards.
        b.Freeze();
        return b;
    }
}
