using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SolriRen.App.Localization;
using SolriRen.App.Services;
namespace SolriRen.App.Views
{
    public partial class LoginWindow : Window
    {
        // ---- Forgot password: verify code -----------------------------------

        private async Task VerifyRecoveryCodeAsync(string clean)
        {
            // The email field must be valid before the request fires. The
            // email check also surfaces the inline "invalid email" error the
            // same way login does.
            if (!ValidateEmail()) { EmailBox.Focus(); return; }
            // A previous wrong attempt may have left the card in error
            // state - clear that first so this attempt starts fresh.
            RecoveryCodeCard.ClearValue(Border.BorderBrushProperty);

            string email = EmailBox.Text?.Trim() ?? "";
            _recoveryVerifying = true;
            HideRecoveryStatus();
            // Clear all the previous state first: leftover error borders
            // and wipe animations would otherwise fight the new wait
            // animation for ownership of each cell's brush.
            RecoveryCodeCard.ClearValue(Border.BorderBrushProperty);
            var idle = RecoveryIdleBorderColor();
            foreach (var b in _recoveryCellBrushes)
            {
                // The running animation on each brush is removed first. Otherwise the local
                // `Color` assignment would stay hidden under the animated value.
                b.BeginAnimation(SolidColorBrush.ColorProperty, null);
                b.Color = idle;
            }
            RecoveryCodeInput.IsEnabled = false;

            // Spinner appears at the same moment the pulse wait animation
            // starts - the user gets one signal that the check is alive.
            StartRecoveryVerifyUi();
            AnimateCellsPulse(true);
            var (ok, code, waitSeconds) = await _accountService.VerifyRecoveryAsync(email, FormatRecoveryCode(clean));
            AnimateCellsPulse(false);
            // Both the flag and the input are restored before any result branch. Every outcome,
            // including `return` on failure, leaves the card usable again.
            _recoveryVerifying = false;
            RecoveryCodeInput.IsEnabled = true;
            StopRecoveryVerifyUi();

            if (!ok)
            {
                if (code == "banned")
                {
                    RenderRecoveryCells();
                    ShowRecoveryStatusKey("auth.error.banned", true);
                }
                else if (code == "net_error")
                {
                    RenderRecoveryCells();
                    ShowRecoveryStatusKey("recover.err_net", true);
                }
                else if (code == "too_many_attempts")
                {
                    AnimateCellsError();
                    // The wait in `waitSeconds` is divided by 60 and rounded up, with a floor of one
                    // minute. For example, 61 gives 2, 120 gives 2, and 0 gives 1. The message
                    // therefore never shows "0 minutes".
                    int minutes = Math.Max(1, (int)Math.Ceiling(waitSeconds / 60.0));
                    ShowRecoveryStatusKey("recover.err_too_many", true, false, minutes);
                }
                else
                {
                    AnimateCellsError();
                    MarkEmailInvalid();
                    ShowRecoveryStatusKey("recover.err_generic", true);
                }
                return;
            }

            // Verified - keep the code for the final request. The deliberate
            // pause lets the success colour settle before we slide over to
            // the new-password step.
            _recoveryVerifiedCode = FormatRecoveryCode(clean);
            AnimateCellsSuccess();
            HideRecoveryStatus();
            // Lets the success sweep play before the code step starts fading out.
            await Task.Delay(240);
            var fadeOut = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(180)));
            fadeOut.Completed += (_, __) =>
            {
                // The finished fade holds opacity at 0 until its animation is removed. Clearing it
                // and setting 1 makes the code step visible the next time it is shown.
                RecoveryStepCode.BeginAnimation(UIElement.OpacityProperty, null);
                RecoveryStepCode.Opacity = 1;
                HideRecoveryStatus();
                // Wipe the code-step card state so it is clean the next
                // time the user lands here.
                ClearRecoveryFieldErrors();
                SetRecoveryStep(true);
                FadeIn(PasswordFieldBorder, 220);
                FadeIn(ConfirmPanel, 220);
                RecoveryStepPassword.Opacity = 0;
                RecoveryStepPassword.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(240))));
                PasswordBox.Focus();
            };
            RecoveryStepCode.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        // ---- Forgot password actions ---------------------------------------

        // The recovery statuses are plain text lines below the card. They are
        // state-bound so a language switch re-renders them instead of leaving
        // the old language on screen.
        private void ShowRecoveryStatusKey(string key, bool isError,
            bool success = false, int minutes = 0)
        {
            _recoveryStatusKey = key;
            _recoveryStatusError = isError;
            _recoveryStatusSuccess = success;
            _recoveryStatusMinutes = minutes;
            RenderRecoveryStatus();
        }

        // Colored status lines below the card.
        //    Error    - red
        //    Success  - green with a check
        //    Other    - muted
        private void RenderRecoveryStatus()
        {
            if (string.IsNullOrEmpty(_recoveryStatusKey))
            {
                RecoveryStatus.Visibility = Visibility.Collapsed;
                return;
            }
            // The text is looked up from the stored key on every render. This is what lets
            // `ReapplyRecoveryChrome` redraw it in a new language.
            string msg = Loc[_recoveryStatusKey];
            // `{minutes}` is only replaced for a positive count. Keys shown without minutes are
            // passed through unchanged.
            if (_recoveryStatusMinutes > 0)
                msg = msg.Replace("{minutes}", _recoveryStatusMinutes.ToString());
            if (_recoveryStatusSuccess)
                msg = "✓  " + msg;
            RecoveryStatus.Text = msg;
            RecoveryStatus.Foreground = _recoveryStatusError
                ? (Brush)FindResource("ErrorTextBrush")
                : _recoveryStatusSuccess
                    ? new SolidColorBrush(RecoverySuccess)
                    : (Brush)FindResource("LoginTextMutedBrush");
            RecoveryStatus.Visibility = Visibility.Visible;
        }

        private void HideRecoveryStatus()
        {
            // Clearing the key as well as hiding the line matters: `RenderRecoveryStatus` would
            // otherwise bring back the old message on the next language change.
            _recoveryStatusKey = null;
            RecoveryStatus.Visibility = Visibility.Collapsed;
        }

        // ---- Localization on language change ---------------------------------

        // Re-renders the TOTP, auto-lock or recovery chrome in the new
        // language.
        private void OnRecoveryLanguageChanged(object sender, EventArgs e)
        {
            ReapplyRecoveryChrome();
        }

        private void ReapplyRecoveryChrome()
        {
            // TOTP mode: relabel + redraw, no other branch can apply.
            if (_totpMode)
            {
                TabBarBorder.Visibility = Visibility.Collapsed;
                ForgotPasswordLink.Visibility = Visibility.Collapsed;
                RememberMePanel.Visibility = Visibility.Collapsed;
                LoginConsentText.Visibility = Visibility.Collapsed;
                ConsentPanel.Visibility = Visibility.Collapsed;
                SubmitArea.Visibility = Visibility.Collapsed;
                EmailFieldBorder.Visibility = Visibility.Collapsed;
                EmailError.Visibility = Visibility.Collapsed;
                PasswordFieldBorder.Visibility = Visibility.Collapsed;
                PasswordError.Visibility = Visibility.Collapsed;
                ConfirmPanel.Visibility = Visibility.Collapsed;
                RecoveryPanel.Visibility = Visibility.Collapsed;
                AutoLockPanel.Visibility = Visibility.Collapsed;
                AppSubtitle.Text = "";
                AppVersion.Text = "";
                RefreshTotpTexts();
                RenderTotpCells();
                return;
            }

            // Auto-lock mode is auth-only: no tab switching, no recovery
            // escape hatch.
            if (_autoLockMode)
            {
                TabBarBorder.Visibility = Visibility.Collapsed;
                ForgotPasswordLink.Visibility = Visibility.Collapsed;
                RememberMePanel.Visibility = Visibility.Collapsed;
                LoginConsentText.Visibility = Visibility.Collapsed;
                ConsentPanel.Visibility = Visibility.Collapsed;
                SubmitArea.Visibility = Visibility.Collapsed;
                EmailFieldBorder.Visibility = Visibility.Collapsed;
                EmailError.Visibility = Visibility.Collapsed;
                PasswordFieldBorder.Visibility = Visibility.Collapsed;
                PasswordError.Visibility = Visibility.Collapsed;
                ConfirmPanel.Visibility = Visibility.Collapsed;
                RecoveryPanel.Visibility = Visibility.Collapsed;
                AppSubtitle.Text = Loc["auth.heading.login"];
                AppVersion.Text = "v" + APP_VERSION;
                AppVersion.FontSize = 11;
                return;
            }

            // Outside TOTP, auto-lock and recovery modes, a language change leaves the login
            // chrome to other handlers.
            if (!_recoveryMode)
                return;
            TabBarBorder.Visibility = Visibility.Collapsed;
            ForgotPasswordLink.Visibility = Visibility.Collapsed;
            RememberMePanel.Visibility = Visibility.Collapsed;
            LoginConsentText.Visibility = Visibility.Collapsed;
            ConsentPanel.Visibility = Visibility.Collapsed;
            SubmitArea.Visibility = Visibility.Collapsed;
            // The current step is read from the visibility of the password step, so this method
            // needs no separate step flag.
            bool passwordStep = RecoveryStepPassword.Visibility == Visibility.Visible;
            PasswordFieldBorder.Visibility = passwordStep ? Visibility.Visible : Visibility.Collapsed;
            // Spacing around the password field on the new-password step.
            if (passwordStep)
                PasswordFieldBorder.Margin = new Thickness(0, 12, 0, 16);
            ConfirmPanel.Visibility = passwordStep ? Visibility.Visible : Visibility.Collapsed;
            AppSubtitle.Text = Loc["recover.header"];
            AppVersion.Text = passwordStep ? Loc["recover.subtitle_password"] : Loc["recover.subtitle"];
            AppVersion.FontSize = 12;
            AppVersion.TextWrapping = TextWrapping.Wrap;
            AppVersion.TextAlignment = TextAlignment.Center;
            if (passwordStep)
            {
                PasswordFloatLabel.Text = Loc["recover.new_password"];
                ConfirmFloatLabel.Text = Loc["recover.confirm_new_password"];
                // The submit text swaps for as long as the request is in
                // flight - a language switch during that window must not
                // reset it to the idle label.
                if (!_recoverySubmitting)
                    RecoverySubmitText.Text = Loc["recover.change_password"];
            }
            else if (!_recoveryVerifying)
            {
                // While a verification runs its animation owns the cells.
                RenderRecoveryCells();
            }
            RenderRecoveryStatus();
        }

        private string FormatRecoveryCode(string clean)
        {
            var groups = new List<string>();
            // Splits the code into groups of four joined by dashes. For example, "ABCD1234EFGH"
            // becomes "ABCD-1234-EFGH". A 10-character input ends with a 2-character group
            // ("ABCD-1234-EF"), and an empty input gives "".
            for (int i = 0; i < clean.Length; i += RecoveryGroupSize)
                groups.Add(clean.Substring(i, Math.Min(RecoveryGroupSize, clean.Length - i)));
            return string.Join("-", groups);
        }

        private async void RecoverySubmit_Click(object sender, MouseButtonEventArgs e)
        {
            // The event is marked handled first, so the click is not also processed by parent
            // elements.
            e.Handled = true;
            if (_recoverySubmitting) return;
            // The form must judge its own fields here too - the primary
            // button stays clickable with an empty password, so a user who
            // clicks it has to get the field highlighted.
            _validationActive = true;
            // The single `&` is deliberate: both validators always run, so both fields get
            // highlighted at once. With `&&`, a bad password would hide the confirm error.
            if (!(ValidatePassword() & ValidateConfirm())) return;
            string password = _passwordVisible ? PasswordVisible.Text : PasswordBox.Password;
            // An empty string is used in place of null, so the service call always receives text.
            if (password == null) password = "";

            RecoveryPasswordError.Visibility = Visibility.Collapsed;
            _recoverySubmitting = true;
            RecoverySubmitBtn.Opacity = 0.6;
            RecoverySubmitText.Text = Loc["recover.working"];

            string email = EmailBox.Text?.Trim() ?? "";
            var (ok, code, newCode) = await _accountService.RecoverPasswordAsync(email, _recoveryVerifiedCode, password);

            if (!ok)
            {
                _recoverySubmitting = false;
                RecoverySubmitBtn.Opacity = 1;
                RecoverySubmitText.Text = Loc["recover.change_password"];
                if (code == "weak_password")
                {
                    // The server enforces its own password policy. Show its
                    // rule under the field - it is about the field's value,
                    // not about the request failing.
                    ShowFieldError(PasswordError, "auth.error.weak_password");
                }
                else if (code == "net_error")
                {
                    RecoveryPasswordError.Text = Loc["recover.err_net"];
                    RecoveryPasswordError.Visibility = Visibility.Visible;
                }
                else if (code == "too_many_attempts")
                {
                    // Fixed 15 min: there is no live countdown for this
                    // request.
                    RecoveryPasswordError.Text = Loc["recover.err_too_many"].Replace("{minutes}", "15");
                    RecoveryPasswordError.Visibility = Visibility.Visible;
                }
                else
                {
                    // Leaves the password step clean before returning to step 1. The verified code
                    // is also dropped, so a later submit cannot reuse it.
                    ClearRecoveryFieldErrors();
                    // Code was wrong (or raced with another attempt). Drop
                    // the user back to step 1 and clear the cells so the new
                    // attempt starts from a clean input.
                    RecoveryCodeInput.Text = "";
                    _recoveryVerifiedCode = "";
                    SetRecoveryStep(false);
                    AnimateCellsError();
                    ShowRecoveryStatusKey("recover.err_generic", true);
                    RecoveryCodeInput.Focus();
                }
                return;
            }

            // Password updated and a fresh code is issued - log in right
            // away with the new password. If that fails, go back to the
            // login form with the email filled in.
            var (loginOk, _, _, _, _) = await _accountService.LoginAsync(email, password, Loc.CurrentLanguage, null);
            // The busy state is reset whether the follow-up login worked or not, so the button is
            // idle again on either path.
            _recoverySubmitting = false;
            RecoverySubmitBtn.Opacity = 1;
            RecoverySubmitText.Text = Loc["recover.change_password"];

            // Both the returned flag and the service's logged-in state must agree before the
            // success path runs. Otherwise the user falls back to the login form.
            if (loginOk && _accountService.IsLoggedIn)
            {
                // Fresh code issued by the recovery - keep it in hand so it
                // can be shown to the user once.
                _accountService.PendingRecoveryCode = newCode;
                _accountService.JustRegistered = true;

                // The password is known at this point - honour the user's
                // keep-me-logged-in choice right now.
                if (_rememberMe)
                    SaveAccount(email, password);

                await CompleteLoginSuccessAsync();
                return;
            }

            // Recovery itself succeeded at this point, so the user is sent back to the login form
            // with the email filled in rather than shown an error.
            CloseRecovery();
            EmailBox.Text = email;
            ShowToastKey("recover.done_login", false);
        }

        // ---- TOTP second step ------------------------------------------------
        //
        // Shown for a login on a 2FA-enabled account. This UI collects the
        // six-digit code and repeats the login with it.

        public void ShowTotpStep(string email, string password)
        {
            _totpEmail = email;
            _totpPassword = password;
            _totpMode = true;
            // Hero illustration loads lazily on first reveal. Cached after
            // that since the bitmap stays for the process lifetime.
            if (!_totpHeroTried)
            {
                // Marked as tried before loading, so a failed load is not retried on later
                // reveals. The image then just stays hidden.
                _totpHeroTried = true;
                try
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri("pack://application:,,,/Assets/icons/2fa_confirmation_required.png", UriKind.Absolute);
                    // `OnLoad` reads the whole image during `EndInit`, and `Freeze` makes the
                    // bitmap read-only, so nothing stays tied to the source stream.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    TotpHeroImg.Source = bmp;
                    TotpHeroImg.Visibility = Visibility.Visible;
                }
                catch { TotpHeroImg.Visibility = Visibility.Collapsed; }
            }
            // TOTP mode must be the only mode set: `ReapplyRecoveryChrome` checks TOTP first, but
            // clearing the others keeps later closes from restoring the wrong chrome.
            _recoveryMode = false;
            _autoLockMode = false;
            // Subscribing here picks up language flips while the TOTP step is
            // on screen. The flag keeps the hook from being added twice.
            if (!_recoveryLangHooked)
            {
                _recoveryLangHooked = true;
                Loc.LanguageChanged += OnRecoveryLanguageChanged;
            }
            BuildTotpCells();
            TotpCodeInput.Text = "";
            ReapplyRecoveryChrome();
            RenderTotpCells();
            // Any fade still running is cleared first, so starting from opacity 0 takes effect.
            TotpPanel.BeginAnimation(UIElement.OpacityProperty, null);
            TotpPanel.Opacity = 0;
            TotpPanel.Visibility = Visibility.Visible;
            TotpPanel.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(240))));
            TotpCodeInput.Focus();
        }

        private void CloseTotpStep()
        {
            _totpMode = false;
            _totpVerifying = false;
            TotpPanel.BeginAnimation(UIElement.OpacityProperty, null);
            TotpPanel.Opacity = 1;
            TotpPanel.Visibility = Visibility.Collapsed;
            TotpCodeInput.Text = "";
            _totpStatusKey = null;
            TotpStatus.Visibility = Visibility.Collapsed;
            ResetTotpCellVisuals();
            // Return to the login form. We delegate to the recovery close helper so the chrome
            // (which was hidden when ShowTotpStep ran) comes back.
            CloseRecovery();
        }

        private void TotpBack_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Back is ignored while a check is in flight, so the step cannot close while a result
            // is still pending.
            if (_totpVerifying) return;  // ignore Back during in-flight request
            CloseTotpStep();
        }

        private void TotpCells_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            TotpCodeInput.Focus();
        }

        // Same cell pattern as the recovery code input - each cell mirrors
        // its position: char from input, caret while focused, blank
        // otherwise. Reuses the recovery colors so both flows look alike.
        private void BuildTotpCells()
        {
            // The cells and their focus handlers are created only once. A repeat call would
            // otherwise add a second row and duplicate handlers.
            if (_totpCells.Count > 0) return;
            var host = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            for (int i = 0; i < 6; i++)
            {
                var text = new TextBlock
                {
                    FontSize = 22, FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
                text.SetResourceReference(TextBlock.ForegroundProperty, "LoginTextBrush");

                var brush = new SolidColorBrush(Colors.Transparent);
                var cell = new Border
                {
                    Width = 52, Height = 60,
                    Margin = new Thickness(i == 0 ? 0 : 8, 0, 0, 0),
                    BorderBrush = brush,
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(12),
                    Child = text
                };
                cell.SetResourceReference(Border.BackgroundProperty, "LoginInputBrush");

                _totpCells.Add(cell);
                _totpCellTexts.Add(text);
                _totpCellBrushes.Add(brush);
                host.Children.Add(cell);
            }
            TotpCellsHost.Children.Add(host);

            TotpCodeInput.GotFocus += (_, __) => RenderTotpCells();
            TotpCodeInput.LostFocus += (_, __) => RenderTotpCells();
        }

        private async void TotpCodeInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Strip non-digits before re-rendering so a paste of "ABC123" lands
            // as "123" instead of carrying invalid chars into the cells.
            var clean = new StringBuilder();
            var raw = TotpCodeInput.Text ?? "";
            for (int i = 0; i < raw.Length; i++)
            {
                var c = raw[i];
                if (char.IsDigit(c) && clean.Length < 6) clean.Append(c);
            }
            // Assigning `Text` raises `TextChanged` again. Returning here lets that second pass do
            // the render and the auto-submit, so a paste can submit only once.
            if (clean.ToString() != TotpCodeInput.Text)
            {
                TotpCodeInput.Text = clean.ToString();
                TotpCodeInput.CaretIndex = clean.Length;
                return;
            }
            RenderTotpCells();
            // Auto-submits only when exactly six digits are present and no check is already
            // running. Without the flag, a repeated `TextChanged` could send a second login.
            if (clean.Length == 6 && !_totpVerifying)
                await SubmitTotpAsync(clean.ToString());
        }

        private void RenderTotpCells()
        {
            // A verification animation owns the cell visuals - leave them
            // alone until the attempt finishes one way or another.
            if (_totpVerifying) return;
            string text = TotpCodeInput.Text ?? "";
            var idle = RecoveryIdleBorderColor();
            var caretBrush = new SolidColorBrush(RecoveryAccent);
            for (int i = 0; i < _totpCells.Count; i++)
            {
                // The caret sits in the first empty cell and only while the input has focus. With
                // all six digits entered, no cell shows a caret.
                bool caret = i == text.Length && TotpCodeInput.IsFocused;
                bool filled = i < text.Length;
                var tx = _totpCellTexts[i];
                tx.BeginAnimation(UIElement.OpacityProperty, null);
                tx.Opacity = 1;
                if (filled)
                {
                    tx.Text = text[i].ToString();
                    tx.SetResourceReference(TextBlock.ForegroundProperty, "LoginTextBrush");
                }
                else if (caret)
                {
                    tx.Text = "|";
                    tx.Foreground = caretBrush;
                    tx.BeginAnimation(UIElement.OpacityProperty,
                        new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(430)))
                        {
                            AutoReverse = true,
                            RepeatBehavior = RepeatBehavior.Forever
                        });
                }
                else
                {
                    tx.Text = "";
                    tx.SetResourceReference(TextBlock.ForegroundProperty, "LoginTextBrush");
                }
                // Filled cells and the caret cell use the accent border, and the rest stay idle.
                // The caret cell also gets a thicker border, 2 instead of 1.5. A held red wipe
                // from a wrong code stays until a new digit is typed, then gives way to these.
                if (text.Length > 0) _totpCellBrushes[i].BeginAnimation(SolidColorBrush.ColorProperty, null);
                _totpCellBrushes[i].Color = (filled || caret) ? RecoveryAccent : idle;
                _totpCells[i].BorderThickness = new Thickness(caret ? 2 : 1.5);
            }
        }

        private void ResetTotpCellVisuals()
        {
            var idle = RecoveryIdleBorderColor();
            foreach (var b in _totpCellBrushes)
            {
                b.BeginAnimation(SolidColorBrush.ColorProperty, null);
                b.Color = idle;
            }
            foreach (var c in _totpCells)
            {
                c.BeginAnimation(UIElement.OpacityProperty, null);
                c.Opacity = 1;
                c.BorderThickness = new Thickness(1.5);
            }
            foreach (var t in _totpCellTexts)
            {
                t.BeginAnimation(UIElement.OpacityProperty, null);
                t.Opacity = 1;
                t.Text = "";
                t.SetResourceReference(TextBlock.ForegroundProperty, "LoginTextBrush");
            }
        }

        private async Task SubmitTotpAsync(string code)
        {
            _totpVerifying = true;
            // A status left over from the previous attempt is cleared, so a language switch during
            // the check cannot re-show it.
            _totpStatusKey = null;
            TotpStatus.Visibility = Visibility.Collapsed;
            TotpCodeInput.IsEnabled = false;
            StartTotpSpin();
            // Only the third tuple slot matters here. It carries the failure code that picks the
            // branch below.
            var (ok, _, retryCode, _, _) = await _accountService.LoginAsync(_totpEmail, _totpPassword, Loc.CurrentLanguage, code);
            StopTotpSpin();
            // The flag drops before the branches run, so `RenderTotpCells` in the `totp_invalid`
            // path is allowed to redraw the cells.
            _totpVerifying = false;
            TotpCodeInput.IsEnabled = true;

            if (ok)
            {
                // Accepted - same green sweep + check as the recovery code
                // flow, held for a beat so the seal reads before the screen
                // moves on.
                var greenBrush = new SolidColorBrush(RecoverySuccess);
                for (int i = 0; i < _totpCellBrushes.Count; i++)
                {
                    // Each cell starts 55 ms after the previous one, so with six cells the last
                    // begins at 275 ms.
                    var sweep = new ColorAnimation(RecoverySuccess, new Duration(TimeSpan.FromMilliseconds(180)))
                    { BeginTime = TimeSpan.FromMilliseconds(i * 55) };
                    _totpCellBrushes[i].BeginAnimation(SolidColorBrush.ColorProperty, sweep);
                }
                for (int i = 0; i < _totpCellTexts.Count; i++)
                {
                    var tx = _totpCellTexts[i];
                    tx.BeginAnimation(UIElement.OpacityProperty, null);
                    tx.Opacity = 1;
                    tx.Text = "✓";
                    tx.Foreground = greenBrush;
                    // The checkmarks appear one cell at a time in step with the sweep. The later
                    // 700 ms hold then keeps the finished row visible before moving on.
                    await Task.Delay(55);
                }
                await Task.Delay(700);
                // The login is saved only once the code has been accepted, using the credentials
                // kept from `ShowTotpStep`.
                if (_rememberMe)
                    SaveAccount(_totpEmail, _totpPassword);
                await CompleteLoginSuccessAsync();
                return;
            }

            if (retryCode == "totp_invalid")
            {
                AnimateTotpError();
                ShowTotpStatus("totp.invalid");
                TotpCodeInput.Text = "";
                RenderTotpCells();
                TotpCodeInput.Focus();
            }
            else if (retryCode == "too_many_attempts")
            {
                AnimateTotpError();
                ShowTotpStatus("totp.too_many");
                // Stay on this screen - the status tells the user to wait.
            }
            else if (retryCode == "net_error")
            {
                // Network problem - no point animating cells.
                ShowTotpStatus("recover.err_net");
            }
            else
            {
                // wrong email/password on retry or unknown code -> bounce back to login.
                CloseTotpStep();
            }
        }

        private void StartTotpSpin()
        {
            // Rotating gradient border on all cells while the code is being
            // checked.
            var accent = RecoveryAccent;
            var loop = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
            loop.GradientStops.Add(new GradientStop(accent, 0));
            loop.GradientStops.Add(new GradientStop(Color.FromArgb(48, accent.R, accent.G, accent.B), 0.35));
            // The gradient runs from the accent, to a faded accent at 0.35, to a second colour at
            // 0.65, and back to the accent. The ends match so the rotation has no visible seam.
            loop.GradientStops.Add(new GradientStop(Color.FromRgb(139, 92, 246), 0.65));
            loop.GradientStops.Add(new GradientStop(accent, 1));
            var rot = new RotateTransform(0, 0.5, 0.5);
            loop.RelativeTransform = rot;
            rot.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, new Duration(TimeSpan.FromMilliseconds(900))) { RepeatBehavior = RepeatBehavior.Forever });
            _totpSpinBrush = loop;
            // The shared gradient replaces each cell's own brush. Colour changes on
            // `_totpCellBrushes` therefore stay invisible until `StopTotpSpin` puts them back.
            foreach (var cell in _totpCells)
            {
                cell.BorderBrush = loop;
                cell.BorderThickness = new Thickness(2);
            }
        }
        private void StopTotpSpin()
        {
            // The endless rotation is stopped before the brush is dropped, so it does not keep
            // running.
            if (_totpSpinBrush?.RelativeTransform is RotateTransform rot)
                rot.BeginAnimation(RotateTransform.AngleProperty, null);
            _totpSpinBrush = null;
            // Give each cell its own brush back and restore the idle
            // border thickness.
            for (int i = 0; i < _totpCells.Count; i++)
            {
                _totpCells[i].BorderBrush = _totpCellBrushes[i];
                _totpCells[i].BorderThickness = new Thickness(1.5);
            }
        }

        private void AnimateTotpError()
        {
            // Quick red wipe across the cells, matching the recovery flow's
            // wrong-code feedback so users feel the same "try again" beat.
            var bad = Color.FromRgb(239, 68, 68);
            // Cells start 30 ms apart, so with six cells the last one begins at 150 ms and
            // finishes at 290 ms.
            for (int i = 0; i < _totpCellBrushes.Count; i++)
            {
                var wipe = new ColorAnimation(bad, new Duration(TimeSpan.FromMilliseconds(140)))
                    { BeginTime = TimeSpan.FromMilliseconds(i * 30) };
                _totpCellBrushes[i].BeginAnimation(SolidColorBrush.ColorProperty, wipe);
            }
        }

        private void ShowTotpStatus(string key)
        {
            _totpStatusKey = key;
            TotpStatus.Text = Loc[key];
            TotpStatus.Visibility = Visibility.Visible;
        }

        // Re-resolves the visible TOTP status in the current language - a
        // no-op when no status is visible.
        private void RefreshTotpTexts()
        {
            // Only re-resolves when a key is set and the line is visible, so a hidden status is
            // not shown again.
            if (_totpStatusKey != null && TotpStatus.Visibility == Visibility.Visible)
                TotpStatus.Text = Loc[_totpStatusKey];
        }

        // ---- Shared helpers ----------------------------------------------------

        private static string ResolveSavedAccountsFile()
        {
            string dir = AppPaths.EnsureDataFor("hub");
            string current = Path.Combine(dir, "saved_accounts.dat");
            try
            {
                // Migration runs only while the data-folder file is missing. An existing file
                // there is never overwritten, because the copy is called with `overwrite` set to
                // false.
                if (!File.Exists(current))
                {
                    // Move a file left next to the executable over to the
                    // data folder.
                    string legacy = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "saved_accounts.dat");
                    if (File.Exists(legacy))
                    {
                        File.Copy(legacy, current, false);
                        // A failed delete leaves the old copy behind. This is harmless, because
                        // the check above skips migration once the new file exists.
                        try { File.Delete(legacy); } catch { }
                    }
                }
            }
            catch { }
            return current;
        }
        private static LocalizationService Loc => LocalizationService.Instance;
    }
}
