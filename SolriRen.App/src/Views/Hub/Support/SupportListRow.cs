/*
 * Holds display-ready data for one row in a list that mixes support tickets and threads, carrying
 * text, icon and brushes so both kinds render through one row layout.
 */
using System;
using System.Windows.Media;

namespace SolriRen.App.Views.Hub.Support;

// Row VM for the unified ticket + thread list — lets tickets and threads
// share the same scrollable area with distinct chip / avatar treatment.
public sealed class SupportListRow
{
    public int              Id         { get; init; }
    public string           Kind       { get; init; } = "ticket"; // "ticket" | "thread"
    public string           Initial    { get; init; } = "#";
    public Geometry?        IconData   { get; init; }
    public string           Title      { get; init; } = "";
    public string           Meta       { get; init; } = "";
    public string           KindTag    { get; init; } = "";
    /// <summary>
    /// Brushes use set rather than init so colours can be assigned after the row is built; each
    /// default is a new SolidColorBrush per row, not a shared instance.
    /// </summary>
    public Brush            KindFg     { get; set;  } = new SolidColorBrush();
    public Brush            KindBg     { get; set;  } = new SolidColorBrush();
    public Brush            AvatarFg   { get; set;  } = new SolidColorBrush();
    public Brush            AvatarBg   { get; set;  } = new SolidColorBrush();
    public string           StatusLabel { get; init; } = "";
    public Brush            StatusFg    { get; set;  } = new SolidColorBrush();
    public Brush            StatusBg    { get; set;  } = new SolidColorBrush();
    public string           DateText   { get; init; } = "";
    /// <summary>
    /// Sort value kept apart from DateText, which is only display text; left unset it is
    /// DateTime.MinValue.
    /// </summary>
    public DateTime         SortKey    { get; init; }
}
