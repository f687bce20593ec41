/*
 * Starts the WPF app in a fixed order: a loading window is shown, a required-update check may end
 * startup, browser policies are applied off the UI thread, CefSharp is initialized with a
 * persistent cache, and only then is the main window shown. ShutdownMode is the shared state that
 * holds the process open during these steps and also stops the loading window from closing early.
 * Each step and failure is appended to a log file next to the executable, and OnExit shuts
 * CefSharp down if it was initialized.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using CefSharp;
using CefSharp.Wpf;
using KatipBrowser.Helpers;
using KatipBrowser.Services;
using Velopack;
using KatipBrowser.Views;

namespace KatipBrowser;

public partial class App : Application
{
    /// <summary>
    /// Lives in the app base directory, so every run appends to the same file rather than starting
    /// a new one.
    /// </summary>
    private static readonly string LogPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup_debug.log");
    public static BrowserPolicyResult StartupPolicyResult { get; private set; } = new();

    public static void Log(string msg)
    {
        // Any write failure is swallowed, so logging can never throw out of the startup path or
        // the exception handlers.
        try { System.IO.File.AppendAllText(LogPath, $"[{System.DateTime.Now:HH:mm:ss.fff}] {msg}\n"); } catch { }
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Log("=== App.OnStartup START ===");

        // Prevent WPF from shutting down before CefSharp initializes
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        AppDomain.CurrentDomain.UnhandledException += (s, args) =>
        {
            var ex = args.ExceptionObject as Exception;
            Log($"FATAL: {ex?.Message}\n{ex?.StackTrace}");
        };

        // Setting Handled keeps the app running after a UI-thread exception; it is only logged,
        // with one level of inner exception.
        DispatcherUnhandledException += (s, args) =>
        {
            Log($"UI ERROR: {args.Exception.Message}\n{args.Exception.StackTrace}");
            if (args.Exception.InnerException != null)
                Log($"  INNER: {args.Exception.InnerException.Message}");
            args.Handled = true;
        };

        AppDomain.CurrentDomain.ProcessExit += (s, args) => Log("ProcessExit event fired!");

        try
        {
            var loadingWindow = new StartupLoadingWindow();
            // The loading window refuses to close while ShutdownMode is OnExplicitShutdown, so the
            // Close call further down works only after the mode is switched to OnMainWindowClose.
            loadingWindow.Closing += (_, args) => args.Cancel = ShutdownMode == ShutdownMode.OnExplicitShutdown;
            loadingWindow.Show();

            // A false result ends startup here, before any policy or CefSharp work is done.
            if (!await RequiredUpdateService.EnsureCurrentAsync(loadingWindow.SetStatus))
            {
                Shutdown();
                return;
            }

            loadingWindow.SetStatus("Yükleniyor, lütfen bekleyin");

            // Runs the policy apply on the thread pool so the loading window stays responsive; the
            // elevation check decides what the service may apply.
            StartupPolicyResult = await Task.Run(async () =>
                await new BrowserPolicyService(
                    new WindowsBrowserPolicyStore(),
                    BrowserPolicyService.RefreshWindowsPoliciesAsync).ApplyAsync(AdministratorStartup.IsElevated()));
            Log($"Browser policy setup: {StartupPolicyResult.BlockPolicySucceeded}; {StartupPolicyResult.ErrorMessage}");

            string absRoot = AppDomain.CurrentDomain.BaseDirectory;
            string cachePath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OsgbKatipBrowser", "cef_cache");
            Directory.CreateDirectory(cachePath);

            var settings = new CefSharp.Wpf.CefSettings
            {
                CachePath = cachePath,
                PersistSessionCookies = true,
                Locale = "tr",
                LogSeverity = CefSharp.LogSeverity.Verbose,
                LogFile = System.IO.Path.Combine(absRoot, "cef_verbose.log"),
                BrowserSubprocessPath = System.IO.Path.Combine(absRoot, "CefSharp.BrowserSubprocess.exe")
            };

            settings.CefCommandLineArgs.Add("do-not-de-elevate");
            // Each of these flags is added only when the key is not already present, so it appears
            // once.
            if (!settings.CefCommandLineArgs.ContainsKey("no-sandbox")) settings.CefCommandLineArgs.Add("no-sandbox");
            if (!settings.CefCommandLineArgs.ContainsKey("allow-running-insecure-content")) settings.CefCommandLineArgs.Add("allow-running-insecure-content");
            if (!settings.CefCommandLineArgs.ContainsKey("disable-gpu")) settings.CefCommandLineArgs.Add("disable-gpu");
            if (!settings.CefCommandLineArgs.ContainsKey("disable-gpu-compositing")) settings.CefCommandLineArgs.Add("disable-gpu-compositing");

            Log($"BrowserSubprocessPath: {settings.BrowserSubprocessPath}");
            Log($"Exists: {File.Exists(settings.BrowserSubprocessPath)}");

            Log("Calling Cef.Initialize...");
            // IsInitialized is a nullable bool and null is treated as not initialized: null gives
            // true and false gives true, so Initialize runs; only true skips it.
            if (!Cef.IsInitialized ?? true)
            {
                bool initResult = Cef.Initialize(settings, performDependencyCheck: true, browserProcessHandler: null);
                Log($"Cef.Initialize result: {initResult}");

                if (!initResult)
                {
                    Log($"CefSharp FAILED! ExitCode={Cef.GetExitCode()}");
                    // A failed initialize exits with code 1, and the CEF exit code is logged
                    // first.
                    Shutdown(1);
                    return;
                }
            }

            Log("CefSharp OK. Creating MainWindow...");
            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            mainWindow.Show();
            mainWindow.Activate();

            // Now that MainWindow is visible, enable normal shutdown behavior
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Must follow the ShutdownMode switch above, or the Closing handler would cancel this
            // close.
            loadingWindow.Close();
            Log($"MainWindow shown. Handle: {new System.Windows.Interop.WindowInteropHelper(mainWindow).Handle}");
        }
        catch (Exception ex)
        {
            // Any startup exception is logged and shown in a message box with its inner exception,
            // then the app exits with code 1.
            string msg = $"STARTUP EXCEPTION: {ex.GetType().Name}: {ex.Message}\n\n{ex.StackTrace}";
            if (ex.InnerException != null) msg += $"\n\nINNER: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}";
            Log(msg);
            MessageBox.Show(msg, "KatipBrowser Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log($"=== App.OnExit === ExitCode={e.ApplicationExitCode}");
        // Null is treated as not initialized here, and errors from Cef.Shutdown are swallowed so
        // base.OnExit still runs.
        try { if (Cef.IsInitialized ?? false) Cef.Shutdown(); } catch { }
        base.OnExit(e);
    }
}
