/*
 * Builds the login window's whole visual tree in code. Every named element is a field created when
 * the window is constructed, and InitializeComponent then attaches event handlers, assigns brushes
 * and transforms, and nests the elements through the Add, Stack, Row and Layer helpers before
 * setting the window's Content. The form sections share one vertical stack in LoginPanel in the
 * right root column, and the banner fills the left column. The overlays span both columns and are
 * added last, so by default they render above both panels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SolriRen.App.Views
{
    public partial class LoginWindow : Window
    {
        // ---- root / marketing banner ----
        internal Border RootHost = new();
        /// <summary>
        /// Grid whose children stack in the order added: BannerFallback at the bottom, then
        /// BannerLayerA, BannerLayerB, BannerScrim, text, dots, empty state, and the loading
        /// skeleton on top.
        /// </summary>
        internal Grid BannerPanel = new();
        internal Border BannerFallback = new();
        internal Border BannerLayerA = new();
        /// <summary>
        /// Background of BannerLayerA; BannerBrushB serves BannerLayerB the same way, giving two
        /// independent image layers where B draws over A.
        /// </summary>
        internal ImageBrush BannerBrushA = new();
        internal Border BannerLayerB = new();
        internal ImageBrush BannerBrushB = new();
        internal Border BannerScrim = new();
        internal StackPanel BannerTextPanel = new();
        internal TextBlock BannerTitle = new();
        internal TextBlock BannerSubtitle = new();
        internal Border BannerButton = new();
        internal Border BannerDotsPanel = new();
        internal StackPanel BannerDots = new();
        internal Grid BannerEmptyState = new();
        internal TranslateTransform BannerEmptyFloat = new();
        internal Ellipse BannerEmptyHalo = new();
        internal TextBlock BannerEmptyText = new();
        internal TextBlock BannerEmptySub = new();
        internal Grid BannerLoading = new();
        /// <summary>
        /// BannerSkelTop and BannerSkelBottom are the two stops of BannerLoading's top-to-bottom
        /// gradient; their colours and offsets are not set here.
        /// </summary>
        internal GradientStop BannerSkelTop = new();
        internal GradientStop BannerSkelBottom = new();
        /// <summary>
        /// RenderTransform of the shimmer border inside BannerLoading, whose left-to-right brush
        /// has BannerSkelShine as its only stop.
        /// </summary>
        internal TranslateTransform BannerShimmerSlide = new();
        internal GradientStop BannerSkelShine = new();

        // ---- login panel header ----
        internal Border LoginPanel = new();
        internal Button LangButton = new();
        internal Rectangle LangIcon = new();
        internal ImageBrush LangIconBrush = new();
        internal TextBlock LangCode = new();
        internal Border ThemeLightBtn = new();
        internal Rectangle ThemeLightIcon = new();
        internal ImageBrush ThemeLightBrush = new();
        internal Border ThemeDarkBtn = new();
        internal Rectangle ThemeDarkIcon = new();
        internal ImageBrush ThemeDarkBrush = new();
        internal Border ThemeSystemBtn = new();
        internal Rectangle ThemeSystemIcon = new();
        internal ImageBrush ThemeSystemBrush = new();
        internal Image LogoImage = new();
        internal TextBlock BrandName = new();
        internal Button LoginWebsitePill = new();
        internal ToolTip LoginWebsiteTip = new();
        internal Button LoginTelegramPill = new();
        internal ToolTip LoginTelegramTip = new();
        internal TextBlock AppSubtitle = new();
        internal TextBlock AppVersion = new();

        // ---- login/register tabs ----
        internal Border TabBarBorder = new();
        internal Border TabIndicator = new();
        /// <summary>
        /// Moves TabIndicator, which gets no Grid column and so starts in column 0 under the login
        /// tab; both tab buttons are added after it and draw on top.
        /// </summary>
        internal TranslateTransform TabIndicatorTransform = new();
        internal Border LoginTabButton = new();
        internal Rectangle LoginTabIcon = new();
        internal ImageBrush LoginTabIconBrush = new();
        internal TextBlock LoginTabText = new();
        internal Border RegisterTabButton = new();
        internal Rectangle RegisterTabIcon = new();
        internal ImageBrush RegisterTabIconBrush = new();
        internal TextBlock RegisterTabText = new();

        // ---- email field + saved accounts ----
        internal Border EmailFieldBorder = new();
        internal Rectangle EmailIconImg = new();
        internal ImageBrush EmailIconBrush = new();
        internal TextBox EmailBox = new();
        internal TextBlock EmailFloatLabel = new();
        /// <summary>
        /// EmailFloatScale and EmailFloatTrans form the label's TransformGroup in that order, so
        /// the scale applies first and the translation offsets are not scaled; the password,
        /// confirm and referral labels use the same pairing.
        /// </summary>
        internal ScaleTransform EmailFloatScale = new();
        internal TranslateTransform EmailFloatTrans = new();
        /// <summary>
        /// Positioned against EmailFieldBorder; although it sits in the field's Layer grid, its
        /// content, the saved-accounts icon above SavedAccountsHost, is shown in the popup's own
        /// surface.
        /// </summary>
        internal Popup SavedAccountsPopup = new();
        internal Rectangle SavedAccountsIcon = new();
        internal ImageBrush SavedAccountsIconBrush = new();
        internal StackPanel SavedAccountsHost = new();
        internal TextBlock EmailError = new();

        // ---- recovery code step ----
        internal StackPanel RecoveryPanel = new();
        internal StackPanel RecoveryStepCode = new();
        internal Border RecoveryCodeCard = new();
        internal StackPanel RecoveryCellsHost = new();
        /// <summary>
        /// Layered after RecoveryCellsHost in the same cell, so the text box covers the cells;
        /// TotpCodeInput sits over TotpCellsHost in the same way.
        /// </summary>
        internal TextBox RecoveryCodeInput = new();
        internal TextBlock RecoveryCodeLabel = new();
        internal TextBlock RecoveryStatus = new();
        internal Border RecoveryContinueBtn = new();
        internal TextBlock RecoveryContinueText = new();
        internal StackPanel RecoveryVerifyPanel = new();
        internal Border RecDot1 = new();
        internal Border RecDot2 = new();
        internal Border RecDot3 = new();
        internal TextBlock RecoveryVerifyText = new();
        internal TextBlock RecoveryBackLink = new();

        // ---- auto lock / totp ----
        internal StackPanel AutoLockPanel = new();
        internal Border AutoLockUnlockBtn = new();
        internal StackPanel TotpPanel = new();
        internal Image TotpHeroImg = new();
        internal Border TotpCard = new();
        internal StackPanel TotpCellsHost = new();
        internal TextBox TotpCodeInput = new();
        internal TextBlock TotpStatus = new();

        // ---- password field ----
        internal TextBlock ForgotPasswordLink = new();
        internal Border PasswordFieldBorder = new();
        internal Rectangle PasswordIconImg = new();
        internal ImageBrush PasswordIconBrush = new();
        /// <summary>
        /// Shares one Layer cell with PasswordVisible, which draws above it; both lie below the
        /// float label and TogglePassword.
        /// </summary>
        internal PasswordBox PasswordBox = new();
        internal TextBox PasswordVisible = new();
        internal TextBlock PasswordFloatLabel = new();
        internal ScaleTransform PasswordFloatScale = new();
        internal TranslateTransform PasswordFloatTrans = new();
        internal Button TogglePassword = new();
        /// <summary>
        /// Is the whole content of TogglePassword; ConfirmEyeSlash plays the same role for
        /// ToggleConfirmPassword.
        /// </summary>
        internal System.Windows.Shapes.Path EyeSlash = new();
        internal TextBlock PasswordError = new();

        // ---- remember me ----
        internal Border RememberMePanel = new();
        internal Border RememberMeCheckBorder = new();
        internal TextBlock RememberMeCheck = new();
        internal TextBlock RememberMeText = new();
        internal TextBlock LoginConsentText = new();

        // ---- confirm password ----
        internal StackPanel ConfirmPanel = new();
        internal Border ConfirmFieldBorder = new();
        internal Rectangle ConfirmIconImg = new();
        internal ImageBrush ConfirmIconBrush = new();
        internal PasswordBox ConfirmPasswordBox = new();
        internal TextBox ConfirmPasswordVisible = new();
        internal TextBlock ConfirmFloatLabel = new();
        internal ScaleTransform ConfirmFloatScale = new();
        internal TranslateTransform ConfirmFloatTrans = new();
        internal Button ToggleConfirmPassword = new();
        internal System.Windows.Shapes.Path ConfirmEyeSlash = new();
        internal TextBlock ConfirmError = new();

        // ---- recovery password step ----
        internal StackPanel RecoveryStepPassword = new();
        internal TextBlock RecoveryPasswordError = new();
        internal Border RecoverySubmitBtn = new();
        internal TextBlock RecoverySubmitText = new();
        /// <summary>
        /// Uses the same RecoveryBack_Click handler as RecoveryBackLink, so both recovery steps go
        /// back the same way.
        /// </summary>
        internal TextBlock RecoveryBackLink2 = new();

        // ---- referral ----
        internal StackPanel ReferralPanel = new();
        internal Border ReferralFieldBorder = new();
        internal Rectangle ReferralIconImg = new();
        internal ImageBrush ReferralIconBrush = new();
        internal TextBox ReferralCodeBox = new();
        internal TextBlock ReferralFloatLabel = new();
        internal ScaleTransform ReferralFloatScale = new();
        internal TranslateTransform ReferralFloatTrans = new();

        // ---- consent ----
        internal StackPanel ConsentPanel = new();
        internal Border ConsentCheckBorder = new();
        internal TextBlock ConsentCheck = new();
        internal TextBlock ConsentText = new();
        internal TextBlock ConsentError = new();

        // ---- submit / loading ----
        internal Grid SubmitArea = new();
        internal Border SubmitButtonBorder = new();
        internal StackPanel SubmitContent = new();
        internal TextBlock SubmitButtonText = new();
        internal StackPanel LoadingSpinner = new();
        /// <summary>
        /// Dot1 to Dot3 and LoadingActionText form the horizontal LoadingSpinner, layered with
        /// SubmitContent in one cell of SubmitButtonBorder.
        /// </summary>
        internal Border Dot1 = new();
        internal Border Dot2 = new();
        internal Border Dot3 = new();
        internal TextBlock LoadingActionText = new();

        // ---- toast ----
        internal Border ToastPanel = new();
        internal TranslateTransform ToastTransform = new();
        internal Image ToastIcon = new();
        internal TextBlock ToastText = new();
        internal TextBlock ToastLink = new();

        // ---- forced update ----
        internal Border UpdateModal = new();
        internal TextBlock UpdateCurrentVersion = new();
        internal TextBlock UpdateLatestVersion = new();
        internal TextBlock UpdStatusText = new();
        internal Border UpdRestartBtn = new();
        internal TextBlock UpdRestartText = new();
        internal Border UpdRetryBtn = new();
        internal TextBlock UpdRetryText = new();
        internal TextBlock UpdFallbackLink = new();

        // ---- what's new ----
        internal Border WhatsNewModal = new();
        internal TextBlock WhatsNewTitle = new();
        internal TextBlock WhatsNewText = new();
        internal Border WhatsNewOkBtn = new();
        internal TextBlock WhatsNewOkText = new();

        // ---- language sidebar ----
        internal Grid LanguageSidebar = new();
        /// <summary>
        /// Applied to the inner sheet, not to LanguageSidebar, so the backdrop stays in place while
        /// only the sheet moves.
        /// </summary>
        internal TranslateTransform LangSidebarTransform = new();
        internal Rectangle LangTitleIcon = new();
        internal ImageBrush LangTitleIconBrush = new();
        internal ItemsControl LanguageList = new();

        // ---- legal sheet ----
        internal Grid LegalModal = new();
        internal TextBlock LegalTitle = new();
        /// <summary>
        /// Gets a Copy and Select all context menu and a PreviewMouseWheel handler; LegalLoading is
        /// layered above it in the same cell.
        /// </summary>
        internal FlowDocumentScrollViewer LegalContent = new();
        internal Grid LegalLoading = new();
        internal StackPanel LegalSkelBars = new();
        internal TextBlock LegalUpdated = new();
        internal Border LegalCloseBtn = new();
        internal Border LegalAgreeBtn = new();

        /// <summary>
        /// Until this runs, the fields are unparented and no handlers are attached. Order matters
        /// within each Grid: later Add calls draw above earlier ones, which puts the overlays above
        /// LoginPanel and the banner layers in fallback-to-loading order. Each element can be added
        /// only once, because a second Add would give it a second parent. The legal sheet and
        /// language sidebar close from either their backdrop or their close button, which share one
        /// handler.
        /// </summary>
        private void InitializeComponent()
        {
            MouseLeftButtonDown += Window_MouseLeftButtonDown;

            // ---- marketing banner ----
            BannerPanel.MouseEnter += BannerArea_MouseEnter;
            BannerPanel.MouseLeave += BannerArea_MouseLeave;
            BannerLayerA.Background = BannerBrushA;
            BannerLayerB.Background = BannerBrushB;
            BannerButton.MouseLeftButtonDown += BannerButton_Click;
            Add(BannerTextPanel, BannerTitle, BannerSubtitle, BannerButton);
            BannerDotsPanel.Child = BannerDots;
            BannerEmptyState.RenderTransform = BannerEmptyFloat;
            Add(BannerEmptyState, BannerEmptyHalo, BannerEmptyText, BannerEmptySub);
            BannerLoading.Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1),
                GradientStops = { BannerSkelTop, BannerSkelBottom }
            };
            var bannerShimmer = new Border
            {
                RenderTransform = BannerShimmerSlide,
                Background = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 0),
                    GradientStops = { BannerSkelShine }
                }
            };
            Add(BannerLoading, bannerShimmer);
            Add(BannerPanel, BannerFallback, BannerLayerA, BannerLayerB, BannerScrim,
                BannerTextPanel, BannerDotsPanel, BannerEmptyState, BannerLoading);

            // ---- header: language, theme, window buttons ----
            LangButton.Click += ChangeLang_Click;
            LangIcon.Fill = LangIconBrush;
            LangButton.Content = Row(LangIcon, LangCode);
            ThemeLightBtn.MouseLeftButtonDown += ThemeLight_Click;
            ThemeLightIcon.Fill = ThemeLightBrush;
            ThemeLightBtn.Child = ThemeLightIcon;
            ThemeDarkBtn.MouseLeftButtonDown += ThemeDark_Click;
            ThemeDarkIcon.Fill = ThemeDarkBrush;
            ThemeDarkBtn.Child = ThemeDarkIcon;
            ThemeSystemBtn.MouseLeftButtonDown += ThemeSystem_Click;
            ThemeSystemIcon.Fill = ThemeSystemBrush;
            ThemeSystemBtn.Child = ThemeSystemIcon;
            var minimizeButton = new Button();
            minimizeButton.Click += Minimize_Click;
            var closeButton = new Button();
            closeButton.Click += Close_Click;
            var header = Row(LangButton, ThemeLightBtn, ThemeDarkBtn, ThemeSystemBtn,
                             minimizeButton, closeButton);

            // ---- brand ----
            LoginWebsitePill.Click += LoginWebsite_Click;
            LoginWebsitePill.ToolTip = LoginWebsiteTip;
            LoginTelegramPill.Click += LoginTelegram_Click;
            LoginTelegramPill.ToolTip = LoginTelegramTip;
            var brand = Stack(Row(LogoImage, BrandName, LoginWebsitePill, LoginTelegramPill),
                              AppSubtitle, AppVersion);

            // ---- tabs ----
            TabIndicator.RenderTransform = TabIndicatorTransform;
            LoginTabButton.MouseLeftButtonDown += LoginTab_Click;
            LoginTabIcon.Fill = LoginTabIconBrush;
            LoginTabButton.Child = Row(LoginTabIcon, LoginTabText);
            RegisterTabButton.MouseLeftButtonDown += RegisterTab_Click;
            RegisterTabIcon.Fill = RegisterTabIconBrush;
            RegisterTabButton.Child = Row(RegisterTabIcon, RegisterTabText);
            var tabs = new Grid();
            tabs.ColumnDefinitions.Add(new ColumnDefinition());
            tabs.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(RegisterTabButton, 1);
            Add(tabs, TabIndicator, LoginTabButton, RegisterTabButton);
            TabBarBorder.Child = tabs;

            // ---- email ----
            EmailIconImg.Fill = EmailIconBrush;
            EmailFloatLabel.RenderTransform = new TransformGroup { Children = { EmailFloatScale, EmailFloatTrans } };
            SavedAccountsIcon.Fill = SavedAccountsIconBrush;
            SavedAccountsPopup.PlacementTarget = EmailFieldBorder;
            SavedAccountsPopup.Child = new Border { Child = Stack(SavedAccountsIcon, SavedAccountsHost) };
            EmailFieldBorder.Child = Layer(EmailIconImg, EmailBox, EmailFloatLabel, SavedAccountsPopup);

            // ---- recovery code ----
            RecoveryCodeCard.MouseLeftButtonDown += RecoveryCells_Click;
            RecoveryCodeInput.TextChanged += RecoveryCodeInput_TextChanged;
            RecoveryCodeCard.Child = Layer(RecoveryCellsHost, RecoveryCodeInput);
            RecoveryContinueBtn.MouseLeftButtonDown += RecoveryContinue_Click;
            RecoveryContinueBtn.Child = RecoveryContinueText;
            RecoveryVerifyPanel.Orientation = Orientation.Horizontal;
            Add(RecoveryVerifyPanel, RecDot1, RecDot2, RecDot3, RecoveryVerifyText);
            RecoveryBackLink.MouseLeftButtonDown += RecoveryBack_Click;
            Add(RecoveryStepCode, RecoveryCodeCard, RecoveryCodeLabel, RecoveryStatus,
                RecoveryContinueBtn, RecoveryVerifyPanel, RecoveryBackLink);
            Add(RecoveryPanel, RecoveryStepCode);

            // ---- auto lock ----
            AutoLockUnlockBtn.MouseLeftButtonDown += AutoLockUnlock_Click;
            var autoLockBack = new TextBlock();
            autoLockBack.MouseLeftButtonDown += AutoLockBack_Click;
            Add(AutoLockPanel, AutoLockUnlockBtn, autoLockBack);

            // ---- totp ----
            TotpCard.MouseLeftButtonDown += TotpCells_Click;
            TotpCodeInput.TextChanged += TotpCodeInput_TextChanged;
            TotpCard.Child = Layer(TotpCellsHost, TotpCodeInput);
            var totpBack = new TextBlock();
            totpBack.MouseLeftButtonDown += TotpBack_Click;
            Add(TotpPanel, TotpHeroImg, TotpCard, TotpStatus, totpBack);

            // ---- password ----
            ForgotPasswordLink.MouseLeftButtonDown += ForgotPassword_Click;
            PasswordIconImg.Fill = PasswordIconBrush;
            PasswordFloatLabel.RenderTransform = new TransformGroup { Children = { PasswordFloatScale, PasswordFloatTrans } };
            TogglePassword.Click += TogglePassword_Click;
            TogglePassword.Content = EyeSlash;
            PasswordFieldBorder.Child = Layer(PasswordIconImg, PasswordBox, PasswordVisible,
                                              PasswordFloatLabel, TogglePassword);

            // ---- remember me ----
            RememberMePanel.MouseLeftButtonDown += RememberMe_Click;
            RememberMePanel.MouseEnter += RememberMe_MouseEnter;
            RememberMePanel.MouseLeave += RememberMe_MouseLeave;
            RememberMeCheckBorder.Child = RememberMeCheck;
            RememberMePanel.Child = Row(RememberMeCheckBorder, RememberMeText);

            // ---- confirm password ----
            ConfirmIconImg.Fill = ConfirmIconBrush;
            ConfirmFloatLabel.RenderTransform = new TransformGroup { Children = { ConfirmFloatScale, ConfirmFloatTrans } };
            ToggleConfirmPassword.Click += ToggleConfirmPassword_Click;
            ToggleConfirmPassword.Content = ConfirmEyeSlash;
            ConfirmFieldBorder.Child = Layer(ConfirmIconImg, ConfirmPasswordBox, ConfirmPasswordVisible,
                                             ConfirmFloatLabel, ToggleConfirmPassword);
            Add(ConfirmPanel, ConfirmFieldBorder, ConfirmError);

            // ---- recovery password ----
            RecoverySubmitBtn.MouseLeftButtonDown += RecoverySubmit_Click;
            RecoverySubmitBtn.Child = RecoverySubmitText;
            RecoveryBackLink2.MouseLeftButtonDown += RecoveryBack_Click;
            Add(RecoveryStepPassword, RecoveryPasswordError, RecoverySubmitBtn, RecoveryBackLink2);

            // ---- referral ----
            ReferralIconImg.Fill = ReferralIconBrush;
            ReferralCodeBox.TextChanged += ReferralCodeBox_TextChanged;
            ReferralFloatLabel.RenderTransform = new TransformGroup { Children = { ReferralFloatScale, ReferralFloatTrans } };
            ReferralFieldBorder.Child = Layer(ReferralIconImg, ReferralCodeBox, ReferralFloatLabel);
            Add(ReferralPanel, ReferralFieldBorder);

            // ---- consent ----
            ConsentCheckBorder.MouseLeftButtonDown += Consent_Click;
            ConsentCheckBorder.MouseEnter += Consent_MouseEnter;
            ConsentCheckBorder.MouseLeave += Consent_MouseLeave;
            ConsentCheckBorder.Child = ConsentCheck;
            Add(ConsentPanel, Row(ConsentCheckBorder, ConsentText), ConsentError);

            // ---- submit ----
            SubmitButtonBorder.MouseLeftButtonDown += Submit_Click;
            Add(SubmitContent, SubmitButtonText);
            LoadingSpinner.Orientation = Orientation.Horizontal;
            Add(LoadingSpinner, Dot1, Dot2, Dot3, LoadingActionText);
            SubmitButtonBorder.Child = Layer(SubmitContent, LoadingSpinner);
            Add(SubmitArea, SubmitButtonBorder);

            LoginPanel.Child = Stack(header, brand, TabBarBorder,
                EmailFieldBorder, EmailError,
                RecoveryPanel, AutoLockPanel, TotpPanel,
                ForgotPasswordLink, PasswordFieldBorder, PasswordError,
                RememberMePanel, LoginConsentText,
                ConfirmPanel, RecoveryStepPassword, ReferralPanel, ConsentPanel,
                SubmitArea);

            // ---- toast ----
            ToastPanel.RenderTransform = ToastTransform;
            ToastLink.MouseLeftButtonDown += SupportLink_Click;
            ToastPanel.Child = Row(ToastIcon, ToastText, ToastLink);

            // ---- forced update ----
            var updateMinimize = new Button();
            updateMinimize.Click += Minimize_Click;
            var updateClose = new Button();
            updateClose.Click += Close_Click;
            UpdRestartBtn.MouseLeftButtonDown += UpdForcedRestart_Click;
            UpdRestartBtn.Child = UpdRestartText;
            UpdRetryBtn.MouseLeftButtonDown += UpdForcedRetry_Click;
            UpdRetryBtn.Child = UpdRetryText;
            UpdFallbackLink.MouseLeftButtonDown += OpenTelegram_Click;
            UpdateModal.Child = Stack(Row(updateMinimize, updateClose),
                UpdateCurrentVersion, UpdateLatestVersion, UpdStatusText,
                Row(UpdRestartBtn, UpdRetryBtn), UpdFallbackLink);

            // ---- what's new ----
            WhatsNewOkBtn.MouseLeftButtonDown += WhatsNewOk_Click;
            WhatsNewOkBtn.Child = WhatsNewOkText;
            WhatsNewModal.Child = Stack(WhatsNewTitle, WhatsNewText, WhatsNewOkBtn);

            // ---- language sidebar ----
            var langBackdrop = new Border();
            langBackdrop.MouseLeftButtonDown += CloseLangSidebar_Click;
            LangTitleIcon.Fill = LangTitleIconBrush;
            var langClose = new Button();
            langClose.Click += CloseLangSidebar_Click;
            var langSheet = new Border
            {
                RenderTransform = LangSidebarTransform,
                Child = Stack(Row(LangTitleIcon, langClose), LanguageList)
            };
            Add(LanguageSidebar, langBackdrop, langSheet);

            // ---- legal sheet ----
            var legalBackdrop = new Border();
            legalBackdrop.MouseLeftButtonDown += CloseLegal_Click;
            var legalClose = new Button();
            legalClose.Click += CloseLegal_Click;
            LegalContent.PreviewMouseWheel += LegalContent_PreviewMouseWheel;
            var legalCopy = new MenuItem { Header = "Copy" };
            legalCopy.Click += LegalCopy_Click;
            var legalSelectAll = new MenuItem { Header = "Select all" };
            legalSelectAll.Click += LegalSelectAll_Click;
            LegalContent.ContextMenu = new ContextMenu { Items = { legalCopy, legalSelectAll } };
            Add(LegalLoading, LegalSkelBars);
            LegalCloseBtn.MouseLeftButtonDown += CloseLegal_Click;
            LegalAgreeBtn.MouseLeftButtonDown += LegalAgree_Click;
            var legalSheet = new Border
            {
                Child = Stack(Row(LegalTitle, legalClose),
                              Layer(LegalContent, LegalLoading),
                              Row(LegalUpdated, LegalCloseBtn, LegalAgreeBtn))
            };
            Add(LegalModal, legalBackdrop, legalSheet);

            // ---- root ----
            var root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition());
            root.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(LoginPanel, 1);
            foreach (var overlay in new UIElement[] { ToastPanel, UpdateModal, WhatsNewModal, LanguageSidebar, LegalModal })
                Grid.SetColumnSpan(overlay, 2);
            Add(root, BannerPanel, LoginPanel, ToastPanel, UpdateModal, WhatsNewModal,
                LanguageSidebar, LegalModal);
            RootHost.Child = root;
            Content = RootHost;
        }

        /// <summary>
        /// Appends items in argument order; for a Grid that order is also the drawing order, and
        /// WPF throws if an item already has a parent.
        /// </summary>
        private static void Add(Panel panel, params UIElement[] items)
        {
            foreach (var item in items)
                panel.Children.Add(item);
        }

        private static StackPanel Stack(params UIElement[] items)
        {
            var stack = new StackPanel();
            Add(stack, items);
            return stack;
        }

        private static StackPanel Row(params UIElement[] items)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            Add(row, items);
            return row;
        }

        /// <summary>
        /// Grid without row or column definitions, so every item shares the single cell and
        /// overlaps, later items on top; used where a field's parts sit over one another.
        /// </summary>
        private static Grid Layer(params UIElement[] items)
        {
            var grid = new Grid();
            Add(grid, items);
            return grid;
        }
    }
}
