using System.Windows;
using System.Runtime.InteropServices;
using SolriRen.App.Services;
using SolriRen.App.Views;

namespace SolriRen.App;

public partial class App : Application
{
    private const string MutexName = "Global\\1605HubSingleInstance";
    private const string ActivateEventName = "Global\\1605HubActivate";
    private static Mutex? _singleInstance;
    private static EventWaitHandle? _activateEvent;

    /// <summary>Single shared account session for the whole app lifetime.</summary>
    public static AccountService Account { get; private set; } = null!;

    // -- single-instance hand-off: the launcher + tray app registry ----------
    /// <summary>True when the Hub was started by Windows at logon.</summary>
    public static bool LaunchedAtStartup { get; private set; }

    /// <summary>A launcher app id the Hub should open right after sign-in.</summary>
    public static string? PendingLaunchAppId { get; private set; }

    /// <summary>Durably record a launcher request so a second instance can hand it to the
    /// running Hub — used when the live-window path can't see the instance (it may be
    /// elevated, or still on its login screen with no hub window to target).</summary>
    public static void PersistPendingLaunch(string appId)
        => WritePendingLaunchFile(appId);

    /// <summary>Claim (and clear) the pending launch app id. Checks the in-memory slot
    /// first, then the handoff file; the file is drained regardless so a stale request can
    /// never outlive its reason.</summary>
    public static string? ConsumePendingLaunchAppId()
    {
        // The in-memory slot wins over the file, but only the file is drained when memory is
        // empty; a file written while memory already holds an id waits for the next call.
        var appId = PendingLaunchAppId;
        if (appId is null)
            appId = DrainPendingLaunchFile();
        // Cleared on every call so the same id is never handed out twice, even when it came from
        // the file.
        PendingLaunchAppId = null;
        return appId;
    }

    // -- pending-launch handoff file -----------------------------------------
    // The activation event alone can't reach a Hub that is still on its login
    // screen, nor one running elevated/as another user. A one-shot file closes
    // both gaps: a fresh Hub claims it at startup (cold start), and a
    // still-running Hub picks it up on the activation event (warm instance).
    private static string PendingLaunchFilePath =>
        System.IO.Path.Combine(LanneRel.Shared.Paths.Data, "hub", "pending_launch.txt");

    /// <summary>Extract the launcher app id from `--launch <id>` / `--launch=<id>`.</summary>
    private static string? ParseLaunchArg(string[] args)
    {
        // The first well-formed id wins; a malformed one is skipped and scanning goes on, so
        // "--launch x!y --launch=paint" yields "paint".
        for (int i = 0; i < args.Length; i++)
        {
            string? raw = null;
            // A trailing "--launch" with no following argument is ignored rather than read past
            // the end of the array.
            if (string.Equals(args[i], "--launch", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                raw = args[i + 1];
            else if (args[i].StartsWith("--launch=", StringComparison.OrdinalIgnoreCase))
                raw = args[i]["--launch=".Length..];

            if (raw is null) continue;
            // Ids are short [a-z][a-z0-9-]* tokens — never let shell craft through.
            var id = raw.Trim().ToLowerInvariant();
            // Only 1 to 64 characters of ASCII letters, digits and '-' pass; the id is lowercased
            // first, so "--launch=Paint" gives "paint".
            if (id.Length is > 0 and <= 64 && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
                return id;
        }
        // Null means no usable launch request, and the caller then falls back to the handoff file.
        return null;
    }

    /// <summary>
    /// Overwrites any earlier request, so only the most recent id survives until it is drained.
    /// </summary>
    private static void WritePendingLaunchFile(string appId)
    {
        try
        {
            var file = PendingLaunchFilePath;
            // The directory may not exist on first run; creating it is a no-op when it already
            // does.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
            File.WriteAllText(file, appId);
        }
        catch { /* best effort — the file is only a handoff convenience */ }
    }

    /// <summary>Read and delete the handoff file. Returns null when it is absent or
    /// unparsable; the file is removed either way so it can never go stale.</summary>
    private static string? DrainPendingLaunchFile()
    {
        try
        {
            var file = PendingLaunchFilePath;
            // An absent file is the normal case, not an error.
            if (!File.Exists(file)) return null;
            string raw;
            // The delete sits in a finally so a read failure still removes the file and the same
            // request is never retried.
            try { raw = File.ReadAllText(file).Trim(); }
            finally
            {
                // The other process may have deleted or be rewriting the file at the same moment;
                // losing that race is harmless.
                try { File.Delete(file); } catch { /* racing the other side — harmless */ }
            }
            // Only the length is checked here, not the characters, unlike ParseLaunchArg; an empty
            // or over-64 file yields null.
            return raw.Length is > 0 and <= 64 ? raw : null;
        }
        catch { return null; }
    }

    // -- integrity verification ----------------------------------------------
    // Guards against partially installed copies: a missing dependency would
    // otherwise surface as an unhandled exception from the first window that
    // needs it. Runs in OnStartup after the single-instance handshake and
    // before any login or hub window is created.
    private static bool VerifyInstallIntegrity(out string reason)
    {
        // Empty on success; on failure it carries a short tag that is logged by self-repair mode.
        reason = "";
        // Localization is embedded: count its manifest resources — anything
        // missing here is a build/pack defect.
        try
        {
            // A null entry assembly counts as zero resources and so fails the check below.
            int n = System.Reflection.Assembly.GetEntryAssembly()?
                .GetManifestResourceNames().Count(x =>
                    x.StartsWith("Localization.", StringComparison.OrdinalIgnoreCase)) ?? 0;
            // Ten is the minimum count accepted; 9 embedded "Localization." resources is treated
            // as a broken install.
            if (n < 10) { reason = $"embedded localization missing ({n})"; return false; }
        }
        catch (Exception ex) { reason = "manifest probe failed: " + ex.Message; return false; }

        // Each probe touches one dependency's type so a missing assembly fails here.
        try { if (!ProbeQrCoder()) { reason = "qrcoder"; return false; } }
        catch (Exception ex) { reason = "qrcoder: " + ex.GetType().Name; return false; }
        // Each probe is wrapped separately so the reason names the first dependency that failed to
        // load.
        try { if (!ProbeSqlite()) { reason = "sqlite"; return false; } }
        catch (Exception ex) { reason = "sqlite: " + ex.GetType().Name; return false; }
        try { if (!ProbeShared()) { reason = "shared"; return false; } }
        catch (Exception ex) { reason = "shared: " + ex.GetType().Name; return false; }
        try { if (!ProbeTheming()) { reason = "theming"; return false; } }
        catch (Exception ex) { reason = "theming: " + ex.GetType().Name; return false; }
        // Reached only when every probe loaded its assembly.
        return true;
    }

    // Kept out of line so a missing assembly throws inside the probe's
    // try block rather than while the caller is being compiled.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool ProbeQrCoder() => typeof(QRCoder.QRCodeGenerator).Assembly != null;
    /// <summary>
    /// Same out-of-line pattern as ProbeQrCoder, for the SQLite assembly.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool ProbeSqlite() => typeof(Microsoft.Data.Sqlite.SqliteConnection).Assembly != null;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool ProbeShared() => typeof(SolriRen.App.Services.AccountService).Assembly != null;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool ProbeTheming() => typeof(SolriRen.App.Theming.ThemeService).Assembly != null;

    /// <summary>
    /// Shows one card that fetches and runs the latest installer; the process stays alive until
    /// Shutdown is called explicitly.
    /// </summary>
    private void RunSelfRepairMode(string reason)
    {
        // Neutral shell only — a single repair card, no login or hub window.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Settings are read here without the integrity check having passed, so every step after
        // this is wrapped or tolerant.
        var settings = HubSettings.Current;
        try { Localization.LocalizationService.Instance.Initialize("hub", settings.Language, "en"); }
        catch { /* repair mode with English is better than no repair mode */ }
        try
        {
            Theming.AppTheme t;
            // An unknown or empty theme name falls back to Dark.
            if (!Enum.TryParse(settings.Theme, true, out t)) t = Theming.AppTheme.Dark;
            Theming.ThemeService.Instance.Apply(t);
        }
        catch { /* best-effort: a plain window is still a usable repair surface */ }
        var loc = Localization.LocalizationService.Instance;

        // Wrapped because the logger may itself depend on the missing pieces.
        try { Services.HubUpdater.Log("integrity check failed (" + reason + "); entering self-repair."); }
        catch { /* logging must never gate recovery */ }

        System.Windows.Controls.TextBlock body, link;
        System.Windows.Controls.ProgressBar bar;
        System.Windows.Controls.Border btn;

        var title = new System.Windows.Controls.TextBlock
        {
            Text = loc["repair.title"], FontSize = 15, FontWeight = FontWeights.Bold,
            TextAlignment = System.Windows.TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
        };
        // Bound by resource reference so the brush resolves from whichever theme applied, or stays
        // default if none did.
        title.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "HubTextBrush");

        body = new System.Windows.Controls.TextBlock
        {
            Text = loc["repair.body"], FontSize = 11.5,
            Margin = new Thickness(0, 8, 0, 18),
            TextAlignment = System.Windows.TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
        };
        body.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "HubTextMutedBrush");

        // Indeterminate bar shown only in the fetch state.
        bar = new System.Windows.Controls.ProgressBar
        {
            IsIndeterminate = true, Height = 6,
            BorderThickness = new Thickness(0),
            Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(139, 92, 246)),
        };
        // Background follows the theme; the fixed foreground color stays the same in every theme.
        bar.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "HubInsetBrush");

        // Hidden until a fetch fails; it reruns the same fetch.
        btn = new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(0, 10, 0, 10),
            Margin = new Thickness(0, 16, 0, 0), Cursor = System.Windows.Input.Cursors.Hand,
            Visibility = Visibility.Collapsed,
            Background = new System.Windows.Media.LinearGradientBrush(
                System.Windows.Media.Color.FromRgb(124, 92, 224),
                System.Windows.Media.Color.FromRgb(139, 92, 246), 0),
            Child = new System.Windows.Controls.TextBlock
            {
                Text = loc["repair.retry"], FontSize = 12.5, FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            },
        };

        // Hidden until a fetch fails; it exits the app.
        link = new System.Windows.Controls.TextBlock
        {
            Text = loc["repair.exit"], FontSize = 12, FontWeight = FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed,
        };
        link.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "HubTextMutedBrush");

        // Theme-token card (it's created before MainWindow exists, so its brushes
        // are bound by resource reference).
        var stack = new System.Windows.Controls.StackPanel { Width = 300 };
        stack.Children.Add(title); stack.Children.Add(body);
        stack.Children.Add(bar);   stack.Children.Add(btn);
        stack.Children.Add(link);

        var bg = new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(28, 26, 28, 26),
            BorderThickness = new Thickness(1),
            Child = stack,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 26, ShadowDepth = 4, Opacity = 0.35,
                Color = System.Windows.Media.Colors.Black,
            },
        };
        // Bound by reference, so a missing theme leaves the card without these brushes rather than
        // throwing.
        bg.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "HubSurfaceBrush");
        bg.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "HubBorderSoftBrush");

        // Borderless and transparent so only the rounded card shows; Topmost so it is not lost
        // behind other windows.
        var w = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Topmost = true, ShowInTaskbar = true, Title = "qualaza Bridge",
            Content = new System.Windows.Controls.Border { Padding = new Thickness(20), Child = bg },
        };
        w.Show();

        // Shared by the first attempt and every retry, so it resets the card to the fetching state
        // before each attempt.
        async System.Threading.Tasks.Task StartFetchAsync()
        {
            // Re-render in place (the same card also serves the retry path):
            // static copy up top, indeterminate bar while fetching.
            body.Text = loc["repair.body"];
            bar.Visibility = Visibility.Visible;
            btn.Visibility = Visibility.Collapsed;
            link.Visibility = Visibility.Collapsed;

            // A fresh service is created only to read the server URL; App.Account is not set in
            // this mode.
            var acct = new Services.AccountService();
            var staged = await Services.HubUpdater.StageLatestAsync(acct.ServerUrl);
            // Null from staging means nothing usable was fetched; the card switches to the failure
            // state.
            if (staged != null)
            {
                // On success the card stays in the fetching state, with no retry or exit shown.
                await Services.HubUpdater.RunStagedInstallerAsync(staged);
                return;
            }
            body.Text = loc["repair.failed"];
            bar.Visibility = Visibility.Collapsed;
            btn.Visibility = Visibility.Visible;
            link.Visibility = Visibility.Visible;
        }

        // Async void because it is an event handler; exceptions from the fetch are not caught
        // here.
        async void OnRetryClick(object sender, System.Windows.Input.MouseButtonEventArgs args)
        {
            // Marks the click handled so it does not bubble to the card or window.
            args.Handled = true;
            await StartFetchAsync();
        }

        void OnDismissClick(object sender, System.Windows.Input.MouseButtonEventArgs args)
        {
            args.Handled = true;
            // Explicit shutdown is required because ShutdownMode is OnExplicitShutdown in this
            // mode.
            Shutdown();
        }

        btn.MouseLeftButtonDown += OnRetryClick;
        link.MouseLeftButtonDown += OnDismissClick;

        // Fire-and-forget: the first fetch starts as soon as the card is on screen.
        _ = StartFetchAsync();
    }

    // -- apply mode: installer hand-off from the running Hub ------------------
    // Spawned by the running Hub with a staged installer. Ordering here is the
    // entire point of the mode: wait for the spawner to exit, hold a beat so
    // the OS releases the exe's file locks, then install, then relaunch, then exit.
    private void RunApplyUpdateMode(string setupPath, string pidText, string installedExe)
    {
        // The window is only a status card; the worker thread ends the process itself.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var settings = HubSettings.Current;
        try { Localization.LocalizationService.Instance.Initialize("hub", settings.Language, "en"); }
        catch { /* apply mode with English is better than no window at all */ }
        try
        {
            Theming.AppTheme t;
            if (!Enum.TryParse(settings.Theme, true, out t)) t = Theming.AppTheme.Dark;
            Theming.ThemeService.Instance.Apply(t);
        }
        catch { /* brushes fall back to the header-level defaults */ }
        var loc = Localization.LocalizationService.Instance;

        var title = new System.Windows.Controls.TextBlock
        {
            Text = loc["hubupdate.applying_title"], FontSize = 15, FontWeight = FontWeights.Bold,
            TextAlignment = System.Windows.TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
        };
        title.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "HubTextBrush");

        var body = new System.Windows.Controls.TextBlock
        {
            Text = loc["hubupdate.applying_body"], FontSize = 11.5,
            Margin = new Thickness(0, 8, 0, 18),
            TextAlignment = System.Windows.TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
        };
        body.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "HubTextMutedBrush");

        // Indeterminate — the installer runs /VERYSILENT with no progress callback,
        // and the apply window's only job is letting the user know the app is coming
        // back, not reporting installer percentages.
        var bar = new System.Windows.Controls.ProgressBar
        {
            IsIndeterminate = true, Height = 6,
            BorderThickness = new Thickness(0),
            Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(139, 92, 246)),
        };
        bar.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "HubInsetBrush");

        // Theme-token card (created before MainWindow exists, same as
        // RunSelfRepairMode).
        var stack = new System.Windows.Controls.StackPanel { Width = 300 };
        stack.Children.Add(title); stack.Children.Add(body); stack.Children.Add(bar);

        var bg = new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(28, 26, 28, 26),
            BorderThickness = new Thickness(1),
            Child = stack,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 26, ShadowDepth = 4, Opacity = 0.35,
                Color = System.Windows.Media.Colors.Black,
            },
        };
        bg.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "HubSurfaceBrush");
        bg.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "HubBorderSoftBrush");

        var w = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Topmost = true, ShowInTaskbar = true, Title = "qualaza Bridge",
            Content = new System.Windows.Controls.Border { Padding = new Thickness(20), Child = bg },
        };
        w.Show();

        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // Wait for the spawning Hub to exit so no lock is held while
                // the installer copies over the install folder. No-op when pid
                // is empty or the process already exited.
                if (int.TryParse(pidText, out int pid))
                {
                    try
                    {
                        using var p = System.Diagnostics.Process.GetProcessById(pid);
                        // Waits at most 30 seconds; after that the install goes ahead even if the
                        // parent is still alive.
                        p.WaitForExit(30_000);
                    }
                    catch { /* already gone — we want it gone anyway */ }
                }

                // Brief pause so the OS releases the exe's file locks.
                System.Threading.Thread.Sleep(600);

                // Runs with no installer UI; the apply card is the only thing the user sees.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = setupPath,
                    // VERYSILENT: the installer runs with NO window at all, so
                    // none of its dialogs can wedge this process invisibly.
                    // SUPPRESSMSGBOXES keeps any other suppressible message box
                    // off the user's screen too.
                    Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART",
                    UseShellExecute = true,
                };
                // Process.Start may return null, hence the null-conditional wait.
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    // Bounded: a genuinely stuck installer must not strand the
                    // apply window forever. On timeout we relaunch anyway —
                    // worst case the user retries the update.
                    p?.WaitForExit(180_000);
                }
                // Short pad so the installer's final writes settle before relaunch.
                System.Threading.Thread.Sleep(400);
            }
            catch { /* nothing useful to recover from here */ }
            finally
            {
                try
                {
                    // The relaunch runs in finally, so it is tried even when the wait or the
                    // install threw.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = installedExe,
                        UseShellExecute = true,
                        WorkingDirectory = System.IO.Path.GetDirectoryName(installedExe) ?? "",
                    });
                }
                catch { /* the user can relaunch from the Start menu shortcut */ }
                // Shutdown must run on the UI thread; this call comes from the thread-pool worker.
                Dispatcher.Invoke(() => Shutdown());
            }
        });
    }

    // Pinning an explicit AppUserModelID at process start makes every window
    // this process opens share one grouped taskbar entry. Windows that predate
    // it keep the identity they started with, so it must be set before the
    // first window is created.
    [DllImport("shell32.dll", SetLastError = true)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(
        [MarshalAs(UnmanagedType.LPWStr)] string appId);

    /// <summary>
    /// Failure is swallowed so an unsupported shell never blocks startup.
    /// </summary>
    private static void PinTaskbarIdentity()
    {
        try { SetCurrentProcessExplicitAppUserModelID("qualaza.Bridge"); }
        catch { /* pre-Win7 or headless: harmless, Windows falls back to its own id */ }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Single shared identity before any window exists -- see
        // PinTaskbarIdentity above for why this must be the first statement.
        PinTaskbarIdentity();

        // FIRST check: if we were launched as an apply-mode child of the
        // running Hub, we run a self-contained window — no single-instance
        // handshake, no account. Deliberately before the mutex below: the
        // spawning Hub is still alive when this process starts, and a normal
        // startup would see "Hub already running" and just activate it.
        if (e.Args.Length >= 4
            && string.Equals(e.Args[0], "--apply-hub-update", StringComparison.OrdinalIgnoreCase))
        {
            // Args: --apply-hub-update <staged-setup-path> <parent-pid> <installed-exe-path>
            RunApplyUpdateMode(e.Args[1], e.Args[2], e.Args[3]);
            // Apply mode never reaches the mutex, activation listener or account setup.
            return;
        }

        // The flag may appear anywhere in the argument list.
        LaunchedAtStartup = e.Args.Any(a =>
            string.Equals(a, "--autostart", StringComparison.OrdinalIgnoreCase));
        var launchArg = ParseLaunchArg(e.Args);

        // Disable GPU hardware acceleration when the user has opted out. WPF
        // otherwise renders through the GPU (DirectX) by default. Software
        // rendering trades some smoothness for full GPU independence -- useful
        // on weak/virtual GPUs or to dodge rendering glitches. Must be set
        // before the first window is created, hence it lives this early here.
        if (!HubSettings.Current.HardwareAcceleration)
            System.Windows.Media.RenderOptions.ProcessRenderMode =
                System.Windows.Interop.RenderMode.SoftwareOnly;

        // Single-instance guard. The global mutex claim is race-free, unlike
        // probing Process.GetProcessesByName().
        _singleInstance = new Mutex(false, MutexName, out bool created);
        // Another instance already holds the mutex: pass the request on and exit.
        if (!created)
        {
            if (launchArg != null)
            {
                // Durable file handoff FIRST: if the Hub is on its login screen
                // or runs elevated, no event-to-window path can reach it — the
                // launch would just be lost.
                WritePendingLaunchFile(launchArg);
            }
            try
            {
                // The event exists only while a running Hub listens; if it is absent, only the
                // file reaches the other instance later.
                if (EventWaitHandle.TryOpenExisting(ActivateEventName, out var h))
                {
                    h.Set();
                    h.Dispose();
                }
            }
            catch { /* best effort — the file handoff above is the backstop */ }

            // The mutex handle is still released in OnExit.
            Shutdown();
            return;
        }

        // Must be set before the listener starts, so an activation that arrives during startup
        // does not lose this id.
        PendingLaunchAppId = launchArg;
        StartActivationListener();
        // Called only by the first instance, after the mutex is won.
        ShortcutService.EnsureHubShortcut();
        // Self-heal stale shortcuts; a no-op when nothing is wrong.
        ShortcutService.RepairExistingShortcuts();

        // Ensure invariant culture throughout the application
        // This prevents locale-specific issues with decimal/thousands separators
        Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        // Sets both the current thread and the defaults for threads created later.
        Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;

        // Force all WPF elements to use invariant culture for formatting
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(
                System.Globalization.CultureInfo.InvariantCulture.IetfLanguageTag)));

        // Integrity gate — must run AFTER the single-instance handshake (so a
        // second instance still punts cleanly to the running Hub) but BEFORE
        // any login or hub window is created: a damaged install goes straight
        // to self-repair.
        string integrityReason;
        // A failed check leaves the mutex held, so a second launch during repair still hands off
        // to this process.
        if (!VerifyInstallIntegrity(out integrityReason))
        {
            RunSelfRepairMode(integrityReason);
            return;
        }

        // Reached only for a verified install.
        base.OnStartup(e);

        // Global exception handler to show error messages
        DispatcherUnhandledException += (s, args) =>
        {
            var msg = $"Error: {args.Exception.Message}\n\n{args.Exception.StackTrace}";
            System.Windows.MessageBox.Show(msg, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            // Handled errors keep the app running instead of terminating it.
            args.Handled = true;
        };

        // Keep alive while the login window is swapping in the hub.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Created once, then shared by the silent launch window, the login and the hub.
        Account = new AccountService();

        // Launched for a specific app (`--launch <id>` or the handoff file):
        // play it on a silent launch window first, and only go on to the hub
        // when that asks for it.
        if (launchArg == null)
            launchArg = DrainPendingLaunchFile();

        // When this branch is taken, no login or hub is shown unless a silent launch returns
        // OpenBridge.
        if (launchArg != null)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Play each pending request in turn; the first one that asks for the
            // hub stops the loop and is adopted by the hub.
            string? requestedApp = ConsumePendingLaunchAppId() ?? launchArg;
            // Cancelled is the default, so an empty loop ends in shutdown.
            SilentLaunchWindow.SilentOutcome outcome = SilentLaunchWindow.SilentOutcome.Cancelled;
            // Requests that arrive during a silent launch are played next, one after another.
            while (requestedApp != null)
            {
                outcome = SilentLaunchWindow.Run(Account, requestedApp);
                if (outcome == SilentLaunchWindow.SilentOutcome.OpenBridge)
                {
                    // Storing it again lets the hub claim it through ConsumePendingLaunchAppId.
                    PendingLaunchAppId = requestedApp;   // hub adopts this keyed launch
                    break;
                }
                requestedApp = ConsumePendingLaunchAppId();
            }
            // Kept explicit in both outcomes, so closing the login dialog cannot end the app before
            // the hub is shown; the login flow below sets its own mode.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            if (outcome != SilentLaunchWindow.SilentOutcome.OpenBridge)
            {
                // No request asked for the hub: nothing more to show.
                Shutdown();
                return;
            }
            // OpenBridge: fall through to the login flow below so the hub
            // plays the keyed launch.
        }

        var loginWindow = new LoginWindow(Account);
        AppHubWindow? hubWindow = null;
        // The hub can be shown while the login dialog is still open; the login is then brought
        // back in front.
        loginWindow.HandOffReady += () =>
        {
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            // The hub becomes MainWindow, so closing it ends the app under OnMainWindowClose.
            hubWindow = new AppHubWindow(Account, loginWindow.IsRomanian);
            MainWindow = hubWindow;
            hubWindow.Show();
            loginWindow.Activate();
        };

        var result = loginWindow.ShowDialog();
        // Both are required: a true dialog result without a logged-in account still shuts down.
        if (result == true && Account.IsLoggedIn)
        {
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            // The hub was already created if HandOffReady fired; this avoids a second hub.
            if (hubWindow == null)
            {
                hubWindow = new AppHubWindow(Account, loginWindow.IsRomanian);
                MainWindow = hubWindow;
                hubWindow.Show();
            }
            // Best-effort silent update check. Not awaited, so a slow server
            // can never stall sign-in -- the app is already usable by now.
            HubUpdater.CheckOnStartupAsync(Account.ServerUrl);
        }
        else
        {
            // No sign-in: exit explicitly, because the mode is still OnExplicitShutdown.
            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Each dispose is wrapped so one failure does not skip the other or base.OnExit.
        try { _singleInstance?.Dispose(); } catch { }
        try { _activateEvent?.Dispose(); } catch { }
        base.OnExit(e);
    }

    /// <summary>
    /// Listens for a signal from a second instance (e.g. the launcher) and
    /// brings the existing main window to the foreground.
    /// </summary>
    private void StartActivationListener()
    {
        try
        {
            // AutoReset, so each Set from a second instance wakes exactly one wait.
            _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
            var thread = new Thread(() =>
            {
                // Runs for the life of the process; the thread is background, so it does not keep
                // the app alive.
                while (true)
                {
                    try
                    {
                        // A disposed handle throws here, which ends the loop through the catch
                        // below.
                        _activateEvent.WaitOne();
                        // Marshal onto the UI thread.
                        Dispatcher.Invoke(() =>
                        {
                            ActivateMainWindow();
                            // The file is drained only after activation, so a launch request sent
                            // before the signal is honoured.
                            var appId = DrainPendingLaunchFile();
                            if (appId == null)
                                return;

                            // Before the hub exists, the id is kept for the startup or login flow
                            // to claim.
                            if (MainWindow is AppHubWindow hub)
                                hub.LaunchFromExternal(appId);
                            else
                                PendingLaunchAppId = appId;
                        });
                    }
                    catch { break; }
                }
            })
            { IsBackground = true, Name = "qualaza-activation-listener" };
            thread.Start();
        }
        catch { /* activation is best-effort */ }
    }

    private void ActivateMainWindow()
    {
        // Null while only the login or a silent launch window exists; activation then does
        // nothing.
        var win = MainWindow;
        if (win == null) return;
        if (win.WindowState == WindowState.Minimized)
            win.WindowState = WindowState.Normal;
        win.Show();
        win.Activate();
        win.Topmost = true;   // brief topmost toggle to force foreground
        win.Topmost = false;
        win.Focus();
    }
}
