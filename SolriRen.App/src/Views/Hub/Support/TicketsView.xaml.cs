/*
 * Drives the support tickets tab of the hub: one control that shows either a paged ticket list, a
 * form for opening a ticket, or one ticket's message thread with a reply box, and switches between
 * them through SwitchState. Data comes from App.Account calls for ticket pages, a single ticket,
 * creating, replying and the support config, and is mapped into TicketRow and MessageRow items
 * bound through ObservableCollections. The raw SupportTicket models are kept beside those rows so
 * a language change can rebuild whichever state is visible. Busy flags and disabled buttons keep
 * requests from overlapping, and _threadId lets a late thread load see that a newer one was asked
 * for. A host drives it through Activate, OpenCreate and OpenThread and listens to ModeChanged and
 * BackRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SolriRen.App.Localization;
using SolriRen.App.Services;

namespace SolriRen.App.Views.Hub.Support
{
    // Tickets tab — state machine that swaps the whole tab area between the
    // ticket list, the "create" form and a ticket thread.
    public partial class TicketsView : UserControl
    {
        /// <summary>
        /// Raised on every SwitchState call, even when the target state was already showing.
        /// </summary>
        public event Action<string> ModeChanged; // "list" | "create" | "thread"
        /// <summary>
        /// Only raised by the back button; this view does not switch to the list itself, so the
        /// listener has to do that, for example by calling Activate.
        /// </summary>
        public event Action BackRequested;       // Thread -> back to list

        /// <summary>
        /// Holds ListRoot, CreateRoot and ThreadRoot once the constructor runs; SwitchState shows
        /// exactly one of them and collapses the rest.
        /// </summary>
        FrameworkElement[] _states = Array.Empty<FrameworkElement>();

        // ---- list state -----------------------------------------------------
        readonly ObservableCollection<TicketRow> _rows = new ObservableCollection<TicketRow>();
        // API models parallel to _rows (same order) so re-localizing the badges /
        // dates on a language switch keeps them in sync, even with no live API.
        readonly List<SupportTicket> _ticketData = new List<SupportTicket>();
        /// <summary>
        /// One-based number of the next page to request; a reset sets it to 1 and each successful
        /// load adds one, so after the first page it is 2.
        /// </summary>
        int _page = 1;
        /// <summary>
        /// _loadingList drops any load that starts while another is still in flight; _listDirty is
        /// set after a create, a reply or a ticket found closed, and Activate clears it.
        /// </summary>
        bool _hasMore, _loadingList, _listDirty;

        // ---- config + create state ------------------------------------------
        List<string> _categories = new List<string> { "general", "billing", "account", "technical", "other" };
        /// <summary>
        /// Default subject limit, used by the counter until EnsureConfigAsync replaces it with a
        /// positive server value.
        /// </summary>
        int _subjectMax = 160;
        /// <summary>
        /// Default message limit, replaced the same way as the subject limit.
        /// </summary>
        int _messageMax = 3000;
        /// <summary>
        /// Holds the raw category key sent to the server, not the localized label shown in the
        /// combo.
        /// </summary>
        string _selectedCategory = "general";
        /// <summary>
        /// _cfgLoaded is set only once a non-null config arrives, so a failed or skipped fetch is
        /// tried again on the next Activate or OpenCreate; _creating lets ApplyLanguage keep the
        /// button caption in step.
        /// </summary>
        bool _cfgLoaded, _creating;

        // ---- thread state ---------------------------------------------------
        readonly ObservableCollection<MessageRow> _messages = new ObservableCollection<MessageRow>();
        /// <summary>
        /// Id of the most recently requested thread; replies are sent to it and older loads compare
        /// against it to discard themselves.
        /// </summary>
        int _threadId;
        /// <summary>
        /// Last status applied to the thread header.
        /// </summary>
        string _threadStatus = "open";
        /// <summary>
        /// Stops a second reply from starting while one is in flight, whether it came from the
        /// button or from Ctrl+Enter.
        /// </summary>
        bool _sending;
        /// <summary>
        /// Model of the thread on screen; it is null while a thread is loading, which makes
        /// ApplyLanguage skip re-rendering.
        /// </summary>
        SupportTicket _openTicket;
        /// <summary>
        /// True while a retry spinner is running, so further retry clicks are ignored.
        /// </summary>
        bool _retrying;

        // ---- toasts ---------------------------------------------------------
        SupportToast _chatToast, _createToast;

        /// <summary>
        /// Shown only as the denominator of the reply counter.
        /// </summary>
        const int ReplyMax = 1500;

        public TicketsView()
        {
            // Must run first, because every named element used below is created by the XAML load.
            InitializeComponent();

            // State containers are Grids stacked in the same cell; collapsed ones
            // don't take part in layout, so no manual Margin/measure is needed.
            _states = new FrameworkElement[] { ListRoot, CreateRoot, ThreadRoot };

            // The chat toast is given 5 seconds and the create toast 10 seconds.
            _chatToast = new SupportToast(ChatToast, ChatToastText, TimeSpan.FromSeconds(5));
            _createToast = new SupportToast(CreateToast, CreateToastText, TimeSpan.FromSeconds(10));

            // These handlers keep the character counters and the placeholder current while the
            // user types.
            SubjectBox.TextChanged += (_, _) => UpdateSubjectCounter();
            BodyBox.TextChanged += (_, _) => UpdateMessageCounter();
            ComposerBox.TextChanged += (_, _) => UpdateComposerPlaceholder();
            // The preview (tunnelling) event reaches this handler before the TextBox's own key
            // handling, which lets Ctrl+Enter be taken away from it.
            ComposerBox.PreviewKeyDown += Composer_PreviewKeyDown;

            // The localization service is a singleton, so the handler is removed on Unloaded to
            // stop it keeping this view alive, and added again each time the view is loaded.
            Loaded += (_, _) => LocalizationService.Instance.LanguageChanged += OnLanguageChanged;
            Unloaded += (_, _) => LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
        }

        // Switching language while in the app re-applies it to whatever state is
        // showing right now (the list is data-driven, so rebuild it from its cached
        // API models instead of just relabelling static chrome).
        void OnLanguageChanged(object sender, EventArgs e)
        {
            // The service may raise the event on another thread; the call is pushed synchronously
            // onto the UI thread because it touches controls.
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => OnLanguageChanged(sender, e)); return; }
            ApplyLanguage();
        }

        /// <summary>
        /// Only the visible state is redone; ShowCreate and ShowThread rebuild their text each time
        /// they are shown, and a thread still loading has no model yet and is left alone.
        /// </summary>
        void ApplyLanguage()
        {
            if (CreateRoot.Visibility == Visibility.Visible)
            {
                BuildCategoryCombo();
                // Keeps the button caption matching the busy state, so a language switch during a
                // create still shows the working text.
                CreateBtnText.Text = _creating ? L("support.common.sending", "Working…") : L("support.tickets.create", "Create ticket");
            }
            else if (ThreadRoot.Visibility == Visibility.Visible && _openTicket != null)
            {
                RenderThread(_openTicket);
            }
            else if (ListRoot.Visibility == Visibility.Visible)
            {
                RelocalizeList();
            }
        }

        /// <summary>
        /// Rebuilds every row from the cached models in their stored order, which keeps _rows and
        /// _ticketData index-aligned.
        /// </summary>
        void RelocalizeList()
        {
            _rows.Clear();
            foreach (var t in _ticketData) _rows.Add(ToRow(t));
        }

        // ===================== state switching =================================

        // Shows the list and (re)loads it when this tab is opened.
        public void Activate()
        {
            // Both loads start without awaiting, so the config fetch and the first page run side
            // by side.
            _listDirty = false; // we're loading fresh anyway
            SwitchState(ListRoot);
            _ = EnsureConfigAsync();
            _ = LoadTicketsAsync(reset: true);
        }

        // Swap the visible state with a quick fade (opacity-only).
        void SwitchState(FrameworkElement target)
        {
            // Collapsed states leave layout, so only the target takes space in the shared cell.
            foreach (var el in _states)
                el.Visibility = ReferenceEquals(el, target) ? Visibility.Visible : Visibility.Collapsed;

            // An active animation overrides the local value, so it is removed first; otherwise
            // setting Opacity to 0 would have no effect on a state shown before.
            target.BeginAnimation(OpacityProperty, null);
            target.Opacity = 0;
            target.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });

            // Maps the element back to the mode string: anything that is neither the list nor the
            // create form counts as "thread".
            ModeChanged?.Invoke(ReferenceEquals(target, ListRoot) ? "list"
                               : ReferenceEquals(target, CreateRoot) ? "create" : "thread");
        }

        // ---- list visibility helpers (loading / loaded / empty / error) ------

        void ShowListLoading()
        {
            // These four helpers always leave exactly one of the scroll list, loading, empty and
            // error panels visible.
            ListScroll.Visibility = Visibility.Collapsed;
            ListLoading.Visibility = Visibility.Visible;
            ListEmpty.Visibility = Visibility.Collapsed;
            ListError.Visibility = Visibility.Collapsed;
        }
        void ShowListLoaded()
        {
            ListScroll.Visibility = Visibility.Visible;
            ListLoading.Visibility = Visibility.Collapsed;
            ListEmpty.Visibility = Visibility.Collapsed;
            ListError.Visibility = Visibility.Collapsed;
        }
        void ShowListEmpty()
        {
            ListScroll.Visibility = Visibility.Collapsed;
            ListLoading.Visibility = Visibility.Collapsed;
            ListEmpty.Visibility = Visibility.Visible;
            ListError.Visibility = Visibility.Collapsed;
        }
        void ShowListError()
        {
            ListScroll.Visibility = Visibility.Collapsed;
            ListLoading.Visibility = Visibility.Collapsed;
            ListEmpty.Visibility = Visibility.Collapsed;
            ListError.Visibility = Visibility.Visible;
        }

        // ===================== list: load ======================================

        async Task LoadTicketsAsync(bool reset)
        {
            // A call made while a load is running is dropped, so a retry or a reset clicked during
            // a pending load-more does nothing.
            if (_loadingList) return;
            _loadingList = true;

            if (reset)
            {
                // A reset starts again from page 1 and empties both parallel lists before anything
                // is fetched.
                _page = 1;
                _hasMore = false;
                _rows.Clear();
                _ticketData.Clear();
                // The ItemsSource is bound again to the same collection each time the list is
                // reset.
                TicketList.ItemsSource = _rows;
                LoadMoreBtn.Visibility = Visibility.Collapsed;
                ShowListLoading();
            }
            else
            {
                // A load-more keeps the existing rows on screen and only locks the button with a
                // loading caption.
                LoadMoreBtn.IsEnabled = false;
                LoadMoreBtn.Content = L("support.common.loading", "Loading…");
            }

            var account = App.Account;
            if (account == null || !account.IsLoggedIn)
            {
                // The flag has to be cleared on every early exit, or every later load would be
                // ignored.
                _loadingList = false;
                if (reset) ShowListError(); else ResetLoadMore();
                return;
            }

            // The busy flag stays set for the whole await, which is what blocks overlapping loads.
            var page = await account.GetTicketsAsync(_page);
            _loadingList = false;

            // A failed first page shows the error panel; a failed further page keeps the rows and
            // only re-enables the button.
            if (!page.Ok)
            {
                if (reset) ShowListError(); else ResetLoadMore();
                return;
            }

            // Models and rows are appended together so they stay in the same order for
            // RelocalizeList.
            foreach (var t in page.Items)
            {
                _ticketData.Add(t);
                _rows.Add(ToRow(t));
            }
            // The page counter moves on only after a successful response, so a failed load-more
            // asks for the same page again.
            _hasMore = page.HasMore;
            _page++;

            // The empty panel can only appear when no rows are loaded at all; a later page with no
            // items still leaves the list shown.
            if (_rows.Count == 0)
                ShowListEmpty();
            else
            {
                ShowListLoaded();
                LoadMoreBtn.Visibility = _hasMore ? Visibility.Visible : Visibility.Collapsed;
                // Puts back the caption and enabled state that a load-more changed.
                ResetLoadMore();
            }
        }

        void ResetLoadMore()
        {
            LoadMoreBtn.IsEnabled = true;
            LoadMoreBtn.Content = L("support.common.load_more", "Load more");
        }

        void RetryList_Click(object sender, RoutedEventArgs e) => _ = LoadTicketsAsync(reset: true);
        void LoadMore_Click(object sender, RoutedEventArgs e) => _ = LoadTicketsAsync(reset: false);

        void TicketRow_Click(object sender, MouseButtonEventArgs e)
        {
            // Each row's DataContext is the TicketRow it was built from, which carries the ticket
            // id to open.
            if (sender is FrameworkElement fe && fe.DataContext is TicketRow row)
                ShowThread(row.Id);
        }

        void NewTicket_Click(object sender, RoutedEventArgs e) => ShowCreate();

        // ---- public navigation entry points -----------------------------------

        public void OpenCreate()
        {
            // Unlike the new-ticket button, this public entry also fetches the config, so
            // categories and limits can arrive while the form is open.
            ShowCreate();
            _ = EnsureConfigAsync();
        }

        public void OpenThread(int id) => ShowThread(id);

        // ===================== create: show ====================================

        void ShowCreate()
        {
            // reset the form every time we land here
            SubjectBox.Clear();
            // The form starts empty on every visit, and any error toast left from an earlier
            // attempt is hidden.
            BodyBox.Clear();
            _createToast?.Hide();

            // The first category is chosen by default, falling back to "general" when the list is
            // empty.
            _selectedCategory = _categories.Count > 0 ? _categories[0] : "general";
            BuildCategoryCombo();

            UpdateSubjectCounter();
            UpdateMessageCounter();
            // Clears any busy state left from a previous submit, re-enabling the button and
            // restoring its caption.
            SetCreating(false);

            SwitchState(CreateRoot);
            // Focus goes to the subject once the form is visible.
            SubjectBox.Focus();
        }

        /// <summary>
        /// Only raises the event; whoever listens decides where to go.
        /// </summary>
        void BackToList_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke();

        async void CreateSubmit_Click(object sender, RoutedEventArgs e)
        {
            // Input is trimmed first, so a subject or body made only of whitespace counts as empty
            // and gives the "invalid" message.
            var subject = (SubjectBox.Text ?? "").Trim();
            var body = (BodyBox.Text ?? "").Trim();
            _createToast?.Hide();

            if (subject.Length == 0 || body.Length == 0)
            {
                ShowCreateError("invalid");
                return;
            }

            // The button is locked before any await, which stops a double click from sending two
            // tickets.
            SetCreating(true);
            var account = App.Account;
            // Only a null account is reported as not logged in here; no IsLoggedIn check is made
            // before the request.
            if (account == null)
            {
                SetCreating(false);
                ShowCreateError("not_logged_in");
                return;
            }

            // Sends the raw category key together with the trimmed subject and body.
            var result = await account.CreateTicketAsync(subject, _selectedCategory, body);
            SetCreating(false);

            // On success the list is marked dirty, the form is cleared, and the view moves
            // straight into the new ticket's thread using the id the server returned.
            if (result.Ok && result.Data != null)
            {
                _listDirty = true;
                SubjectBox.Clear();
                BodyBox.Clear();
                ShowThread(result.Data.Id);
            }
            else
            {
                // On failure the form keeps its text so the user can try again.
                ShowCreateError(result.ErrorKey, result.Detail);
            }
        }

        void SetCreating(bool busy)
        {
            _creating = busy;
            CreateBtn.IsEnabled = !busy;
            CreateBtnText.Text = busy ? L("support.common.sending", "Working…") : L("support.tickets.create", "Create ticket");
        }

        void ShowCreateError(string key, string detail = null)
        {
            // Network, timeout and unknown errors all share one fixed message, and any server
            // detail is ignored for them.
            if (key == "network" || key == "timeout" || key == "unknown")
            {
                _createToast?.Show(L("support.tickets.create_failed", "The ticket couldn't be created — either the server is too busy right now, or your internet connection is unstable or down."));
                return;
            }
            // For other keys the server's detail text wins when present; otherwise the localized
            // text for the key is shown.
            _createToast?.Show(string.IsNullOrWhiteSpace(detail) ? ErrorText(key) : detail);
        }

        void BuildCategoryCombo()
        {
            // The combo is never left empty, and a selection that no longer exists in the list
            // falls back to the first entry.
            if (_categories.Count == 0) _categories.Add("general");
            if (!_categories.Contains(_selectedCategory)) _selectedCategory = _categories[0];

            // Items are localized labels placed in the same order as _categories, so a combo index
            // maps straight back to a key.
            CategoryCombo.Items.Clear();
            foreach (var c in _categories)
                CategoryCombo.Items.Add(CategoryLabel(c));

            int idx = _categories.IndexOf(_selectedCategory);
            // Setting the index raises SelectionChanged, which writes back the same key.
            CategoryCombo.SelectedIndex = idx >= 0 ? idx : 0;
        }

        void CategoryCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the items can raise SelectionChanged with index -1; the bounds check
            // ignores that.
            int idx = CategoryCombo.SelectedIndex;
            if (idx >= 0 && idx < _categories.Count) _selectedCategory = _categories[idx];
        }

        // ===================== thread: show ====================================

        async void ShowThread(int id, bool isRetry = false)
        {
            // Set before any await so that a load started earlier can tell, once it resumes, that
            // it is stale.
            _threadId = id;

            // A retry keeps the error panel on screen and only starts the spinner; a retry clicked
            // while one is running returns early.
            if (isRetry)
            {
                if (_retrying) return;
                SetRetryLoading(true);
            }
            else
            {
                // A fresh open switches to the thread state at once and shows the loading panel
                // while the ticket is fetched.
                SwitchState(ThreadRoot);
                _openTicket = null;
                _messages.Clear();
                MessageList.ItemsSource = _messages;
                ThreadBody.Visibility = Visibility.Collapsed;
                ThreadError.Visibility = Visibility.Collapsed;
                ThreadLoading.Visibility = Visibility.Visible;
            }

            var account = App.Account;
            // Without an account the error panel is shown, which also stops any retry spinner.
            if (account == null)
            {
                ShowThreadError();
                return;
            }

            var t = await account.GetTicketAsync(id);
            // Another ticket was opened while this one loaded: its own load fills the view.
            if (id != _threadId) return;
            // A null ticket is the only failure signal handled here, and it shows the same error
            // panel.
            if (t == null)
            {
                ShowThreadError();
                return;
            }

            // The model is cached before rendering so a later language switch or reply can work
            // from it.
            _openTicket = t;
            RenderThread(t);
            _chatToast?.Hide();
            // Also runs after a normal open, where it simply leaves the spinner stopped.
            SetRetryLoading(false);

            ThreadLoading.Visibility = Visibility.Collapsed;
            ThreadError.Visibility = Visibility.Collapsed;
            ThreadBody.Visibility = Visibility.Visible;

            // Closed or resolved tickets replace the reply box with the closed note.
            ApplyComposerForStatus(t.Status);
            ScrollThreadToEndDeferred();
        }

        /// <summary>
        /// Used both on first load and on a language switch; the message list is rebuilt entirely
        /// from the model, so replies added to the model's Messages survive a re-render.
        /// </summary>
        void RenderThread(SupportTicket t)
        {
            var subject = string.IsNullOrWhiteSpace(t.Subject) ? L("support.tickets.no_subject", "(no subject)") : t.Subject;
            ThreadSubject.Text = subject;
            ThreadChatTitle.Text = subject;
            ThreadRef.Text = t.Ref;
            ThreadCategory.Text = CategoryLabel(t.Category);
            ThreadIdLabel.Text = L("support.tickets.ticket_id", "Ticket ID");
            ThreadStatusLabel.Text = L("support.tickets.status", "Status");
            ThreadCreatedLabel.Text = L("support.tickets.created", "Created");
            ThreadCreated.Text = FmtDate(t.CreatedAt);
            ThreadLastReplyLabel.Text = L("support.tickets.last_reply", "Last reply");
            // Tickets with no messages yet fall back to their creation time.
            ThreadLastReply.Text = RelativeTime(t.LastMessageAt ?? t.CreatedAt);

            ApplyThreadStatus(t.Status);

            _messages.Clear();
            // A null message list renders as an empty thread.
            foreach (var m in t.Messages ?? new List<SupportMessage>())
                _messages.Add(ToMsg(m));
        }

        void ShowThreadError()
        {
            // Stops any retry spinner before swapping the panels.
            SetRetryLoading(false);
            ThreadLoading.Visibility = Visibility.Collapsed;
            ThreadBody.Visibility = Visibility.Collapsed;
            ThreadError.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The retry control stays clickable while loading; the _retrying flag is what makes
        /// repeated clicks do nothing.
        /// </summary>
        void SetRetryLoading(bool loading)
        {
            _retrying = loading;
            ThreadRetrySpinner.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            ThreadRetryButton.Cursor = loading ? Cursors.No : Cursors.Hand;
            ThreadRetryButton.Opacity = loading ? 0.7 : 1.0;
            if (loading) StartRetrySpin(); else StopRetrySpin();
        }

        void StartRetrySpin()
        {
            // One full turn every 800 ms, repeating until StopRetrySpin removes it.
            var anim = new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(800)) { RepeatBehavior = RepeatBehavior.Forever };
            ThreadRetrySpin.BeginAnimation(RotateTransform.AngleProperty, anim);
        }

        /// <summary>
        /// Removing the animation returns the angle to its base value.
        /// </summary>
        void StopRetrySpin() => ThreadRetrySpin.BeginAnimation(RotateTransform.AngleProperty, null);

        /// <summary>
        /// Retries whatever thread was last requested.
        /// </summary>
        void RetryThread_Click(object sender, MouseButtonEventArgs e) => ShowThread(_threadId, isRetry: true);

        void ApplyThreadStatus(string status)
        {
            _threadStatus = status;
            // The header dot uses only the solid colour; the soft tint goes to list badges.
            var (fg, _) = StatusBrushes(status);
            ThreadStatusDot.Fill = fg;
            ThreadStatusText.Text = StatusLabel(status);
        }

        // Closed/resolved -> no reply box, only a "closed" note.
        void ApplyComposerForStatus(string status)
        {
            // Only "resolved" and "closed" count as terminal; any other status, including an
            // unknown one, keeps the reply box.
            bool closed = IsTerminal(status);
            Composer.Visibility = closed ? Visibility.Collapsed : Visibility.Visible;
            ClosedNote.Visibility = closed ? Visibility.Visible : Visibility.Collapsed;
            SendBtn.IsEnabled = !closed;
            // Refreshes the placeholder and counter for whatever text is already in the composer.
            if (!closed) UpdateComposerPlaceholder();
        }

        /// <summary>
        /// Loaded priority runs after layout, so ScrollToEnd sees the full height of the new
        /// messages.
        /// </summary>
        void ScrollThreadToEndDeferred()
        {
            // queue after layout so the freshly-bound messages are measured first
            Dispatcher.BeginInvoke(new Action(() => ThreadScroll.ScrollToEnd()),
                                   System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // ===================== thread: reply ===================================

        async void SendReply_Click(object sender, RoutedEventArgs e) => await SubmitReply();

        /// <summary>
        /// The modifier check uses a mask, so Ctrl+Shift+Enter also sends.
        /// </summary>
        void Composer_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Enter sends; Enter alone inserts a newline.
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Marking the key handled stops the TextBox from inserting a newline.
                e.Handled = true;
                _ = SubmitReply();
            }
        }

        async Task SubmitReply()
        {
            // Re-entry guard; the button and the composer are also disabled while a send runs.
            if (_sending) return;
            var text = (ComposerBox.Text ?? "").Trim();
            // Empty or whitespace-only text is ignored without any message.
            if (text.Length == 0) return;

            _chatToast?.Hide();
            // The flag is set before any await, so a second Ctrl+Enter during the request returns
            // early.
            _sending = true;
            SetSending(true);

            var account = App.Account;
            if (account == null)
            {
                _sending = false;
                SetSending(false);
                ShowReplyError("not_logged_in");
                return;
            }

            // Uses _threadId, the thread the user most recently opened.
            var result = await account.ReplyToTicketAsync(_threadId, text);
            _sending = false;
            SetSending(false);

            if (result.Ok && result.Data != null)
            {
                // The server's message object is shown at once instead of reloading the whole
                // ticket.
                _messages.Add(ToMsg(result.Data));
                // Kept in the cached ticket too, so a language switch re-renders it.
                _openTicket?.Messages?.Add(result.Data);
                // The composer is cleared only on success, so a failed reply keeps the typed text.
                ComposerBox.Clear();
                UpdateComposerPlaceholder();
                // Scrolls once the new message has been laid out.
                ScrollThreadToEndDeferred();
                _listDirty = true; // back to list gets a refresh (new last-reply preview)
            }
            else
            {
                // The error toast is shown first, then a "ticket_closed" reply also closes the
                // thread locally.
                ShowReplyError(result.ErrorKey, result.Detail);
                if (result.ErrorKey == "ticket_closed")
                {
                    // Marking the cached model closed keeps a later language re-render from
                    // showing the reply box again.
                    if (_openTicket != null) _openTicket.Status = "closed";
                    ApplyThreadStatus("closed");
                    ApplyComposerForStatus("closed");
                    _listDirty = true;
                }
            }
        }

        /// <summary>
        /// Disables the composer as well as the button, and swaps the send icon for a spinner.
        /// </summary>
        void SetSending(bool busy)
        {
            SendBtn.IsEnabled = !busy;
            SendIcon.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
            SendSpinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            ComposerBox.IsEnabled = !busy;
        }

        void ShowReplyError(string key, string detail = null)
        {
            // Server detail text is preferred; otherwise the localized message for the key is
            // shown.
            _chatToast?.Show(string.IsNullOrWhiteSpace(detail) ? ErrorText(key) : detail);
        }

        /// <summary>
        /// The placeholder shows only when the text is completely empty; whitespace hides it.
        /// </summary>
        void UpdateComposerPlaceholder()
        {
            ComposerPlaceholder.Visibility = string.IsNullOrEmpty(ComposerBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;
            // The counter counts raw characters, including spaces that SubmitReply would trim.
            ReplyCounter.Text = $"{ComposerBox.Text?.Length ?? 0}/{ReplyMax}";
        }

        // ===================== config + limits =================================

        async Task EnsureConfigAsync()
        {
            // Skipped once a config has been applied; until then each call tries again.
            if (_cfgLoaded) return;
            try
            {
                var account = App.Account;
                // Returns without setting _cfgLoaded when signed out, so the next call tries
                // again.
                if (account == null || !account.IsLoggedIn) return;

                var cfg = await account.GetSupportConfigAsync();
                if (cfg == null) return;

                // Marked loaded before the values are checked, so a config with no usable values
                // is still not fetched again.
                _cfgLoaded = true;
                // Server categories replace the defaults only when there is at least one; zero or
                // negative limits keep the current values.
                if (cfg.Categories != null && cfg.Categories.Count > 0)
                    _categories = cfg.Categories;
                if (cfg.Limits != null)
                {
                    if (cfg.Limits.TicketSubjectMax > 0) _subjectMax = cfg.Limits.TicketSubjectMax;
                    if (cfg.Limits.TicketMessageMax > 0) _messageMax = cfg.Limits.TicketMessageMax;
                }

                // backend hard limits
                SubjectBox.MaxLength = _subjectMax;
                // MaxLength makes the text boxes refuse input past the limits the counters show.
                BodyBox.MaxLength = _messageMax;
                // A form already open was filled from the defaults: its combo takes the server's list.
                if (CreateRoot.Visibility == Visibility.Visible) BuildCategoryCombo();
                // Counters are redrawn so their denominators show the new limits.
                UpdateSubjectCounter();
                UpdateMessageCounter();
            }
            catch { /* advisory */ }
        }

        /// <summary>
        /// Shown as "typed/limit", for example 12/160 with the default subject limit.
        /// </summary>
        void UpdateSubjectCounter() => SubjectCounter.Text = $"{SubjectBox.Text?.Length ?? 0}/{_subjectMax}";
        void UpdateMessageCounter() => MessageCounter.Text = $"{BodyBox.Text?.Length ?? 0}/{_messageMax}";

        // ===================== mapping + formatting ============================

        TicketRow ToRow(SupportTicket t)
        {
            // The list badge uses both the solid colour and its tint.
            var (fg, bg) = StatusBrushes(t.Status);
            // Blank subjects fall back to the localized no-subject text; real ones are trimmed.
            var subject = string.IsNullOrWhiteSpace(t.Subject) ? L("support.tickets.no_subject", "(no subject)") : t.Subject.Trim();
            // The avatar letter is the first character of the shown subject, uppercased, so
            // "refund" gives "R".
            var initial = subject.Length > 0 ? char.ToUpperInvariant(subject[0]).ToString() : "#";
            return new TicketRow
            {
                Id = t.Id,
                Subject = subject,
                Meta = $"{t.Ref}  ·  {CategoryLabel(t.Category)}",
                DateText = RelativeTime(t.LastMessageAt ?? t.CreatedAt),
                Initial = initial,
                StatusLabel = StatusLabel(t.Status),
                StatusFg = fg,
                StatusBg = bg
            };
        }

        /// <summary>
        /// Author text is localized on each mapping, so a re-render after a language switch changes
        /// it.
        /// </summary>
        MessageRow ToMsg(SupportMessage m) => new MessageRow
        {
            Body = m.Body,
            IsFromAdmin = m.IsFromAdmin,
            Author = m.IsFromAdmin ? L("support.tickets.support_agent", "Support") : L("support.tickets.you", "You"),
            DateText = RelativeTime(m.CreatedAt)
        };

        /// <summary>
        /// Shared by ApplyComposerForStatus; the comparison is exact and case-sensitive.
        /// </summary>
        static bool IsTerminal(string s) => s == "resolved" || s == "closed";

        /// <summary>
        /// New brushes are built on every call; an unknown or null status falls to the same grey as
        /// closed.
        /// </summary>
        static (Brush fg, Brush bg) StatusBrushes(string status)
        {
            // solid fg + a soft ~15% tint of that same hue, frozen for cheap rebinding
            string hex;
            switch (status)
            {
                case "open": hex = "#6366F1"; break;       // indigo / calm primary
                case "pending": hex = "#F59E0B"; break;    // awaiting reply
                case "answered": hex = "#22C55E"; break;   // agent replied
                case "resolved": hex = "#10B981"; break;
                case "closed": hex = "#94A3B8"; break;     // neutral grey
                default: hex = "#94A3B8"; break;
            }
            // The hex string is parsed into a Color so its channels can be reused for the tint.
            var c = (Color)ColorConverter.ConvertFromString(hex);
            var fg = new SolidColorBrush(c);
            fg.Freeze();
            // Alpha 38 out of 255 over the same RGB gives the tint.
            var bg = new SolidColorBrush(Color.FromArgb(38, c.R, c.G, c.B));
            bg.Freeze();
            return (fg, bg);
        }

        /// <summary>
        /// The key is built from the raw status, so "in_progress" looks up
        /// "support.status.in_progress" and falls back to "In progress".
        /// </summary>
        string StatusLabel(string s) => L("support.status." + s, Humanize(s));
        string CategoryLabel(string c) => L("support.category." + c, Humanize(c));

        /// <summary>
        /// Underscores become spaces and the first letter is uppercased; null or blank input gives
        /// an empty string.
        /// </summary>
        static string Humanize(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            var t = s.Replace('_', ' ').Trim();
            return t.Length > 0 ? char.ToUpperInvariant(t[0]) + t.Substring(1) : t;
        }

        /// <summary>
        /// Text that cannot be parsed is shown unchanged; RoundtripKind keeps a trailing Z as UTC
        /// so ToLocalTime converts it correctly.
        /// </summary>
        static string FmtDate(string iso)
        {
            if (string.IsNullOrWhiteSpace(iso)) return "";
            if (!DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out var dt)) return iso;
            // No provider is passed, so the month name follows the current culture.
            return dt.ToLocalTime().ToString("MMM dd, yyyy · HH:mm");
        }

        /// <summary>
        /// Turns a timestamp into a localized "ago" phrase by picking the first bucket the elapsed
        /// time fits; unparseable text is returned as it stands.
        /// </summary>
        string RelativeTime(string iso)
        {
            if (string.IsNullOrWhiteSpace(iso)) return "";
            if (!DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out var dt)) return iso;
            var span = DateTime.UtcNow - dt.ToUniversalTime();
            // A timestamp in the future, for example from clock skew, counts as zero and shows as
            // just now.
            if (span < TimeSpan.Zero) span = TimeSpan.Zero;

            if (span.TotalSeconds < 45) return L("time.now", "just now");
            if (span.TotalMinutes < 60)
            {
                // Minutes are rounded: 90 seconds is 1.5 minutes, which rounds to 2 and gives "2
                // minutes ago".
                int m = Math.Max(1, (int)Math.Round(span.TotalMinutes));
                return m == 1 ? L("time.min_one", "a minute ago") : string.Format(L("time.min_other", "{0} minutes ago"), m);
            }
            if (span.TotalHours < 24)
            {
                // Hours are rounded as well: 100 minutes is about 1.67 hours and shows as "2 hours
                // ago".
                int h = Math.Max(1, (int)Math.Round(span.TotalHours));
                return h == 1 ? L("time.hour_one", "an hour ago") : string.Format(L("time.hour_other", "{0} hours ago"), h);
            }
            if (span.TotalDays < 30)
            {
                int d = Math.Max(1, (int)Math.Round(span.TotalDays));
                return d == 1 ? L("time.day_one", "a day ago") : string.Format(L("time.day_other", "{0} days ago"), d);
            }
            if (span.TotalDays < 365)
            {
                // Months are truncated 30-day blocks rather than rounded, so 59 days still shows
                // as "a month ago".
                int mo = Math.Max(1, (int)(span.TotalDays / 30));
                return mo == 1 ? L("time.month_one", "a month ago") : string.Format(L("time.month_other", "{0} months ago"), mo);
            }
            // Years are truncated 365-day blocks: 800 days gives 2 years.
            int y = Math.Max(1, (int)(span.TotalDays / 365));
            return y == 1 ? L("time.year_one", "a year ago") : string.Format(L("time.year_other", "{0} years ago"), y);
        }

        string ErrorText(string key)
        {
            // A null key is treated as "unknown" and gets the generic text.
            if (key == null) key = "unknown";
            string en;
            switch (key)
            {
                case "ticket_active": en = "You already have an open ticket. Use it or close it first."; break;
                case "tickets_disabled": en = "Tickets are temporarily unavailable."; break;
                case "ticket_closed": en = "This ticket is closed."; break;
                case "too_many_consecutive": en = "Please wait for a reply before sending another message."; break;
                case "not_logged_in": en = "Your session expired. Please sign in again."; break;
                case "timeout": en = "The request timed out. Please try again."; break;
                case "network": en = "Network error. Check your connection and try again."; break;
                case "rate_limited": en = "Too many requests — please slow down and try again in a moment."; break;
                case "invalid": en = "Please complete all fields."; break;
                default: en = "Something went wrong. Please try again."; break;
            }
            // Unlisted keys still look up their own localized entry first and fall back to the
            // generic English text.
            return L("support.error." + key, en);
        }

        // Localization lookup with an English fallback. A missing key resolves
        // to "[key]".
        static string L(string key, string en)
        {
            // An empty result or the bracketed missing-key marker both fall back to the English
            // text passed in.
            var s = LocalizationService.Instance[key];
            return (!string.IsNullOrEmpty(s) && s != "[" + key + "]") ? s : en;
        }
    }
}
