using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using SolriRen.App.Theming;

namespace SolriRen.App.Views.Hub.NotificationDropdown;

/// <summary>Notification list popup with loading, empty, error and list
/// states plus a cursor-pagination footer. The list scrolls inside the
/// ListBox's own ScrollViewer, whose offsets drive Load more.</summary>
public partial class NotificationsPopup : UserControl
{
    /// <summary>Bindable rows. The host fills this with the row elements;
    /// the XAML's ListHostBox renders them.</summary>
    public ObservableCollection<UIElement> Rows { get; } = new();

    /// <summary>Raised when user clicks “Delete all”.</summary>
    public event Action? DeleteAllRequested;

    /// <summary>Raised when user clicks Retry on a fetch-failure state.</summary>
    public event Action? RetryRequested;

    private ScrollViewer? _listScroll;
    // Top-level Retry guard (single icon+text toggle via SetRetryBusy).
    private bool _retryBusy;

    public NotificationsPopup()
    {
        InitializeComponent();
        ListHostBox.ItemsSource = Rows;
        LoadEmptyBellIcon();
        // The Delete-all confirm overlay reports Cancelled/Confirmed;
        // route them so the host sees DeleteAllRequested.
        ConfirmOverlay.Cancelled += () => ConfirmOverlay.Hide();
        // The overlay is not hidden here. It stays up until the host reports the outcome through
        // DeleteAllSucceeded or DeleteAllFailed.
        ConfirmOverlay.Confirmed += () => DeleteAllRequested?.Invoke();
        // Skeleton shimmer bakes theme colors into the brush, so re-paint
        // it (when a skeleton happens to be visible) on a theme toggle.
        ThemeService.Instance.ThemeChanged += (_, _) => RetintSkeletons();
    }

    /// <summary>Walks the visual tree once to find the hosted ScrollViewer.
    /// Cached after the first call.</summary>
    private ScrollViewer? FindListScroll()
    {
        // Only a found viewer is cached. A null result, for example before the template has
        // produced any children, leaves the cache empty so a later call searches again.
        if (_listScroll != null) return _listScroll;
        if (VisualTreeHelper.GetChildrenCount(ListHostBox) == 0) return null;
        var q = new Queue<DependencyObject>();
        q.Enqueue(ListHostBox);
        // Breadth-first search, so the first ScrollViewer found is the one nearest the ListBox,
        // not one nested inside a row.
        while (q.Count > 0)
        {
            var current = q.Dequeue();
            if (current is ScrollViewer sv) { _listScroll = sv; return sv; }
            int count = VisualTreeHelper.GetChildrenCount(current);
            for (int i = 0; i < count; i++)
                q.Enqueue(VisualTreeHelper.GetChild(current, i));
        }
        return null;
    }

    /// <summary>Reset scroll offset to the top so the user always lands
    /// on the newest row.</summary>
    public void ResetScroll()
    {
        FindListScroll()?.ScrollToVerticalOffset(0);
        // Also pin to the first row in case the ScrollViewer reports
        // stale geometry immediately after a Rows replacement.
        if (Rows.Count > 0)
            ListHostBox.ScrollIntoView(Rows[0]);
    }

    // ------------------------------------------------------------------
    // State switching
    // ------------------------------------------------------------------
    public void ShowLoading() => Apply(loading: true);
    public void ShowEmpty()   => Apply(empty: true);
    public void ShowError()   => Apply(error: true);
    public void ShowList()    => Apply(list: true);

    private void Apply(bool loading = false, bool empty = false, bool error = false, bool list = false)
    {
        // Any state switch ends the Retry spinner. This is the only place the Retry busy flag is
        // cleared. Callers pass at most one flag; passing none collapses every state.
        SetRetryBusy(false);
        LoadingState.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        EmptyState.Visibility   = empty   ? Visibility.Visible : Visibility.Collapsed;
        ErrorState.Visibility   = error   ? Visibility.Visible : Visibility.Collapsed;
        // Collapse the list whenever a non-list state is shown so the
        // scrollbar and any stray rows stay out of sight.
        ListRegion.Visibility = list ? Visibility.Visible : Visibility.Collapsed;
        // Delete-all is only applicable when there's actually something
        // to delete. Hiding the button (rather than just disabling) keeps
        // the empty / loading / error states visually free of stray chrome.
        DeleteAllButton.Visibility = list ? Visibility.Visible : Visibility.Collapsed;
        if (!list)
        {
            // Leaving the list state clears the count label, because the count only describes
            // visible rows.
            CountText.Text = "";
        }
        // Shimmer just turned visible — kick off the brush animation.
        if (loading) ApplyNotifSkeletonShimmer();
    }

    /// <summary>Update the header count label. Called by the host as rows
    /// are added/removed; passing 0 clears it (empty state).</summary>
    public void SetCount(int count)
    {
        CountText.Text = count > 0 ? $"({count})" : "";
    }

    private void CardBody_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Clip the body to its rounded corners on every size change.
        CardBody.Clip = new RectangleGeometry(new Rect(0, 0, CardBody.ActualWidth, CardBody.ActualHeight), 19, 19);
    }

    // ------------------------------------------------------------------
    // Cursor-pagination footer. The host owns HasMore and reports each
    // fetch's outcome; we paint the matching footer element.
    // ------------------------------------------------------------------
    /// <summary>Raised when the next page of notifications should be
    /// fetched.</summary>
    public event Action? LoadMoreRequested;

    /// <summary>Tell the popup whether there's already a known "more" so
    /// it can decide whether to trigger Load more at all.</summary>
    public void SetHasMore(bool hasMore) => _hasMore = hasMore;

    /// <summary>Host pushes dynamic texts onto the Load more footer.</summary>
    public void SetLoadMoreTexts(string idle, string error, string retry)
    {
        LmIdleText.Text  = idle;
        LmErrorText.Text = error;
        LmRetryText.Text = retry;
    }

    // Rapid scrolling produces exactly one fetch: `_loadingMore` is set
    // synchronously inside TriggerLoadMore, and the scroll handler ignores
    // changes while the footer is in any non-"none" state.
    private bool _hasMore;
    private bool _loadingMore;
    private bool _loadMoreManual;
    private const double LoadMoreTriggerPx = 160;   // slightly ahead of the bottom
    private string _footerState = "none";

    /// <summary>
    /// Fired when the list has scrolled to within LoadMoreTriggerPx of its
    /// bottom. We escalate to LoadMoreRequested, which the host owns.
    /// </summary>
    private void ListScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (!_hasMore || _loadingMore) return;
        // Every footer state except "none" blocks scroll-triggered loads. That includes "idle"
        // after an auto load fails, so from then on only a footer click fetches again.
        if (_footerState != "none") return; // loading/error frozen
        // Prefer the event source; fall back to the cached ScrollViewer.
        var sv = e.OriginalSource as ScrollViewer ?? FindListScroll();
        if (sv == null || sv.ScrollableHeight <= 0) return;
        // Example: with ScrollableHeight 1000, the load fires once VerticalOffset reaches 840. If
        // ScrollableHeight is zero, the content fits and scrolling never triggers a load.
        if (sv.VerticalOffset >= sv.ScrollableHeight - LoadMoreTriggerPx)
            TriggerLoadMore(manual: false);
    }

    /// <summary>
    /// Both entry points (scroll and footer clicks) pass through here. The flag is set before the
    /// event is raised, so a handler that calls back in synchronously sees it and returns. A manual
    /// load shows the spinner footer; a scroll-triggered one shows the skeleton footer.
    /// </summary>
    private void TriggerLoadMore(bool manual)
    {
        // Re-entrancy guard fires regardless of how we got here; a second
        // call sees `_loadingMore = true` and bails.
        if (_loadingMore || !_hasMore) return;
        _loadingMore = true;
        _loadMoreManual = manual;
        SetFooter(manual ? "loading" : "skeleton");
        LoadMoreRequested?.Invoke();
    }

    /// <summary>
    /// Host calls this after a fetch completed. Drops the guard and hides
    /// the footer.
    /// </summary>
    public void EndLoadMore()
    {
        // Clearing the footer back to "none" is what re-arms the scroll trigger. Whether another
        // page exists still depends on SetHasMore.
        _loadingMore = false;
        SetFooter("none");
    }

    /// <summary>Host calls when the fetch failed. Manual loads show the
    /// error state with its Retry button; auto-triggered loads fall back
    /// to the idle footer so the user can try again.</summary>
    public void LoadMoreFailed()
    {
        _loadingMore = false;
        // An auto-triggered failure drops to the idle footer rather than the error one. Because
        // that footer state is not "none", scrolling stays frozen until the user clicks.
        SetFooter(_loadMoreManual ? "error" : "idle");
    }

    private void LoadMoreIdle_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        TriggerLoadMore(manual: true);
    }

    private void LoadMoreRetry_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        TriggerLoadMore(manual: true);
    }

    private void SetFooter(string state)
    {
        _footerState = state;
        LoadMoreFooter.Visibility = state == "none" ? Visibility.Collapsed : Visibility.Visible;
        LmSkeleton.Visibility = state == "skeleton" ? Visibility.Visible : Visibility.Collapsed;
        LmIdle.Visibility    = state == "idle"     ? Visibility.Visible : Visibility.Collapsed;
        LmLoading.Visibility = state == "loading"  ? Visibility.Visible : Visibility.Collapsed;
        LmError.Visibility   = state == "error"    ? Visibility.Visible : Visibility.Collapsed;

        // Each entry into the skeleton state builds a fresh brush in the current theme's colours.
        if (state == "skeleton")
            ApplySkelBrush(LmSkeleton, BuildShimmerBrush());

        if (state == "loading")
        {
            // Spin the loading indicator forever while it's up; the
            // animation is released when we leave the state.
            var spin = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(0.8)))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            LmSpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, spin);
        }
        else
        {
            // Passing null removes the animation so the spinner does not keep running while
            // hidden.
            LmSpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, null);
        }
    }

    // ------------------------------------------------------------------
    // Skeleton shimmer — wash brush (uni-directional, left → right).
    // ------------------------------------------------------------------
    private void ApplyNotifSkeletonShimmer()
    {
        // One brush instance is shared by every tagged element, so they all shimmer in step.
        ApplySkelBrush(LoadingState, BuildShimmerBrush());
    }

    /// <summary>Re-paint dynamic skeleton fills whose baked colors belong
    /// to a now-stale theme. Only the currently visible skeleton state has
    /// a live brush, so only that one needs re-painting.</summary>
    private void RetintSkeletons()
    {
        if (LoadingState.Visibility == Visibility.Visible)
            ApplySkelBrush(LoadingState, BuildShimmerBrush());

        if (LmSkeleton.Visibility == Visibility.Visible)
            ApplySkelBrush(LmSkeleton, BuildShimmerBrush());
    }

    /// <summary>Shimmer brush: a LinearGradientBrush whose bright band
    /// slides left → right every 1.3 s. The gradient stops are baked from
    /// the current theme palette.</summary>
    private static Brush BuildShimmerBrush()
    {
        Color baseC, peakC;
        if (ThemeService.Instance.IsDark)
        { baseC = HexColor("#262732"); peakC = HexColor("#3B3D4D"); }
        else
        { baseC = HexColor("#E4E7EE"); peakC = HexColor("#F4F6FB"); }

        // The offset is in bounding-box widths. At X = -1 the bright band (stops 0.4–0.6) sits at
        // -0.6 to -0.4, off the left edge; at 0 it is centred; at 1 it is off the right edge.
        var tr = new TranslateTransform(-1, 0);
        var lg = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0),
            MappingMode = BrushMappingMode.RelativeToBoundingBox,
            RelativeTransform = tr,
        };
        lg.GradientStops.Add(new GradientStop(baseC, 0.0));
        lg.GradientStops.Add(new GradientStop(baseC, 0.40));
        lg.GradientStops.Add(new GradientStop(peakC, 0.50));
        lg.GradientStops.Add(new GradientStop(baseC, 0.60));
        lg.GradientStops.Add(new GradientStop(baseC, 1.0));
        var anim = new DoubleAnimation(-1, 1, new Duration(TimeSpan.FromSeconds(1.3)))
        {
            RepeatBehavior = RepeatBehavior.Forever,
        };
        tr.BeginAnimation(TranslateTransform.XProperty, anim);
        // Each call returns a new brush with its own running animation. A retint therefore
        // replaces the old brush instead of recolouring it.
        return lg;
    }

    private static void ApplySkelBrush(DependencyObject root, Brush brush)
    {
        // Walks the logical tree, not the visual one. Only Borders and Ellipses tagged "skel" are
        // painted. Non-DependencyObject children such as text are skipped when recursing.
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is Border b && (b.Tag as string) == "skel")
                b.Background = brush;
            else if (child is Ellipse e && (e.Tag as string) == "skel")
                e.Fill = brush;
            if (child is DependencyObject dep)
                ApplySkelBrush(dep, brush);
        }
    }

    public void SetTexts(
        string title, string deleteAll,
        string emptyTitle, string emptySub,
        string errorTitle, string errorSub, string retry)
    {
        TitleText.Text           = title;
        DeleteAllText.Text       = deleteAll;
        EmptyText.Text           = emptyTitle;
        EmptySubText.Text        = emptySub;
        ErrorTitle.Text          = errorTitle;
        ErrorSub.Text            = errorSub;
        RetryText.Text           = retry;
    }

    // ------------------------------------------------------------------
    // Click handlers
    // ------------------------------------------------------------------
    private void DeleteAll_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        ConfirmOverlay.Show();
    }

    public void SetDeleteAllConfirmTexts(string title, string body, string cancel, string confirm)
        => ConfirmOverlay.SetTexts(title, body, cancel, confirm);

    public void DeleteAllSucceeded() => ConfirmOverlay.FinishSuccess();
    public void DeleteAllFailed(string message) => ConfirmOverlay.FinishError(message);

    private void Retry_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Further clicks are ignored until the host switches state through one of the Show
        // methods.
        if (_retryBusy) return;
        SetRetryBusy(true);
        RetryRequested?.Invoke();
    }

    private void SetRetryBusy(bool busy)
    {
        _retryBusy = busy;
        RetrySpinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        RetryText.Visibility    = busy ? Visibility.Collapsed : Visibility.Visible;
        RetryButton.Cursor      = busy ? Cursors.No : Cursors.Hand;
        RetryButton.Opacity     = busy ? 0.92 : 1.0;
        if (busy)
        {
            var spin = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(0.8)))
            { RepeatBehavior = RepeatBehavior.Forever };
            RetrySpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, spin);
        }
        else
        {
            RetrySpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, null);
        }
    }

    // ------------------------------------------------------------------
    // Empty-state bell PNG load
    // ------------------------------------------------------------------
    private void LoadEmptyBellIcon()
    {
        if (TryLoadPng(EmptyBellIconBrush, "notification.png")) return;
        // If the PNG cannot be loaded, the fallback bell is shown in its place.
        EmptyBellIcon.Visibility = Visibility.Collapsed;
        EmptyBellFallback.Visibility = Visibility.Visible;
    }

    private static bool TryLoadPng(ImageBrush brush, string file)
    {
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri($"pack://application:,,,/Assets/icons/{file}", UriKind.Absolute);
            // OnLoad reads the whole image during EndInit, so a missing or bad resource throws
            // inside this try. Freeze makes the bitmap immutable.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            brush.ImageSource = bmp;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// ConvertFromString throws on text it cannot parse, so only valid colour literals belong here.
    /// </summary>
    internal static Color HexColor(string hex) => (Color)ColorConverter.ConvertFromString(hex)!;
}
