/*
 * Holds one review's display-ready text as plain settable properties, each string defaulting to
 * empty.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using LanneRel.Shared;
using SolriRen.App.Localization;
using SolriRen.App.Services;

namespace SolriRen.App.Views;

public class ReviewDisplayItem
{
    public string StarsText { get; set; } = "";
    public string RatingText { get; set; } = "";
    public string DateText { get; set; } = "";
    public string UserEmail { get; set; } = "";
    public string Comment { get; set; } = "";
    /// <summary>
    /// Starts Collapsed, so the comment stays hidden unless a caller sets it Visible.
    /// </summary>
    public Visibility CommentVisibility { get; set; } = Visibility.Collapsed;
}
