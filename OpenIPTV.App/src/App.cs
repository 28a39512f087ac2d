using System.Windows;
using System.Windows.Threading;
using OpenIPTV.Core.Services;
using OpenIPTV.ViewModels;

namespace OpenIPTV.App;

/// <summary>
/// Start-up sequence: a splash window appears first, the services and the
/// playback engine are constructed on background tasks while the splash is
/// shown, and only then is the main window created.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Never show the main window before this much time has passed, even when
    /// everything initialises instantly (fast machines would otherwise flash
    /// the splash away in a few milliseconds).
    /// </summary>
    private static readonly TimeSpan MinimumSplash = TimeSpan.FromMilliseconds(1200);

    private AppHost? _host;
    private VlcPlayer? _player;
    private MainViewModel? _vm;

    /// <summary>
    /// async void is required by the override; every failure inside must be caught below, since
    /// nothing awaits this method.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Handlers are attached before anything larger can fail.
        DispatcherUnhandledException += OnUnhandled;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            _host?.Store.AppendLog("Unhandled (background): " + args.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            _host?.Store.AppendLog("Unobserved task exception: " + args.Exception);
            // Marking it observed stops the exception from being rethrown when the finalizer runs.
            args.SetObserved();
        };

        // The application must not shut down in the gap between the splash
        // closing and the main window opening (or while it fails to start at all).
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Timing starts before the splash is shown, so its own creation counts towards the minimum
        // duration.
        var started = System.Diagnostics.Stopwatch.StartNew();
        var splash = new SplashWindow(AppHost.Version);
        splash.Show();

        try
        {
            splash.Report("Opening data folder and loading channels …", 15);
            // Runs off the UI thread while the splash animates.
            _host = await Task.Run(() => new AppHost());

            // Created on the UI thread after the first await, because it captures this dispatcher.
            var windowsServices = new WpfUiServices(Dispatcher);
            windowsServices.ApplyTheme(_host.Settings.Theme);
            windowsServices.FollowWindowsTheme();

            var counts = _host.Catalog.Totals();
            splash.Report(counts.Total > 0
                ? $"Loaded {counts.Total:N0} channels ({counts.Active:N0} active)"
                : "First start: channels will be downloaded in the background", 45);

            splash.Report("Starting the VLC playback engine …", 55);
            // The playback engine is constructed off the UI thread as well.
            var log = _host.Store.AppendLog;
            _player = await Task.Run(() => new VlcPlayer(log));
            if (_player.InitError is not null)
                splash.Report("VLC engine unavailable — channels can still be browsed", 70);

            // The expensive objects have already been constructed above (in
            // background tasks); only WPF object creation remains here.
            splash.Report("Preparing the window …", 80);
            // Lets the splash repaint its 80% state before the blocking window construction.
            await Dispatcher.Yield(DispatcherPriority.Background);
            _vm = new MainViewModel(_host, windowsServices, _player);
            var window = new MainWindow(_vm, _player);
            splash.Report("Ready", 100);

            // With 400 ms already spent, the delay is 800 ms; past 1200 ms it is skipped.
            var remaining = MinimumSplash - started.Elapsed;
            if (remaining > TimeSpan.Zero)
                await Task.Delay(remaining);

            // Switched back only once the main window exists, so closing it ends the application.
            MainWindow = window;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();
            window.Activate();
            // Closed after the main window is active, so there is never a moment with no window
            // open.
            await splash.FadeOutAndCloseAsync();

            // Background work begins once the window is visible.
            _host.Start();
        }
        catch (Exception ex)
        {
            // _host may still be null if AppHost's constructor itself threw.
            _host?.Store.AppendLog($"Start-up failed: {ex}");
            splash.Close();
            MessageBox.Show($"OpenIPTV could not start:\n\n{ex.Message}",
                "OpenIPTV", MessageBoxButton.OK, MessageBoxImage.Error);
            // Explicit shutdown is needed because ShutdownMode is still OnExplicitShutdown here.
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposed in reverse order of creation; each step is isolated so one failure does not
        // skip the rest.
        try { _vm?.Dispose(); } catch { }
        try { _player?.Dispose(); } catch { }
        try { _host?.Dispose(); } catch { }
        base.OnExit(e);
    }

    private void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _host?.Store.AppendLog("Unhandled: " + e.Exception);
        MessageBox.Show("Something went wrong:\n\n" + e.Exception.Message +
                        "\n\nDetails are in openiptv.log in the data folder.",
            "OpenIPTV", MessageBoxButton.OK, MessageBoxImage.Warning);
        // The dispatcher keeps running after the message, so the application stays open.
        e.Handled = true;
    }
}
