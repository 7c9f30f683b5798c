using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AlreDex.Desktop.Services;

namespace AlreDex.Desktop;

/// <summary>
/// Production entry point. Order of operations:
///  1. Enforce "only one copy" — second launch just focuses the running copy.
///  2. Install crash traps that write to the log.
///  3. Apply the saved theme/language at boot so the pre-flight pages look native.
///  4. Verify the license in the background while the pre-flight window is open;
///     once it's granted we open the main window.
/// </summary>
public partial class App
{
    /// <summary>"Choose video language before match start" answer, handed to the main window.</summary>
    public static string? LanguageChosenAtStart { get; set; }

    /// <summary>Single shared license client (main window + heartbeat).</summary>
    public static LicenseClientService? License { get; private set; }

    /// <summary>Periodic license re-check.</summary>
    public static LicenseSessionMonitor? LicenseMonitor { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // A snapshot session skips the single-copy guard.
        bool snapshotSession = Environment.GetEnvironmentVariable("DRATEBEX_SNAPSHOT_SESSION") != null;
        // A snapshot session never creates the mutex, so it neither blocks nor is blocked by a
        // normal copy.
        if (!snapshotSession && !TryBecomeOnlyCopy())
        {
            AppLog.Info("Another copy is already running; bringing it to the front");
            ActivateRunningCopy();
            Environment.Exit(0);
            return;
        }

        DispatcherUnhandledException += (_, args) =>
        {
            AppLog.Error("Unhandled UI exception", args.Exception);
            // Marked handled so one UI error is logged without ending the app.
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) => AppLog.Error("Fatal exception", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppLog.Error("Unobserved task exception", args.Exception);
            args.SetObserved();
        };

        base.OnStartup(e);
        AppLog.Info($"Started version {typeof(App).Assembly.GetName().Version}");

        // Light is applied first so a missing or unreadable session file still leaves a defined
        // theme; the saved theme overrides it.
        ThemeManager.ApplyTheme("light");                 // always boot on light
        ApplySavedThemeAndLanguage();

        // Built off the UI thread so the pre-flight window opens right away.
        Task<LicenseClientService> licenseTask = Task.Run(() => new LicenseClientService(DeviceIdentity.Load("AGBSP-K1", false), null, null));
        var launcher = new LicenseWindow(licenseTask, true);
        // The gate is the only window while it runs: closing it must not end the program before
        // the main window opens.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        if (launcher.ShowDialog() != true || launcher.Allowed is not { } allowed)
        {
            AppLog.Info("License not granted; closing");
            Shutdown();
            return;
        }

        // Result blocks the UI thread until the client is built, and rethrows any construction
        // error wrapped in AggregateException.
        OpenMainWindow(licenseTask.Result, allowed);
    }

    private void OpenMainWindow(LicenseClientService client, LicenseInfo allowed)
    {
        License = client;
        LicenseMonitor = new LicenseSessionMonitor(ct => client.CheckAsync("periodic", ct), allowed, null);

        var main = new MainWindow();
        MainWindow = main;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();
        LicenseMonitor.Start();
    }

    /// <summary>
    /// Apply the theme and video language the user last saved, at program boot.
    /// </summary>
    private static void ApplySavedThemeAndLanguage()
    {
        // GetString throws InvalidOperationException on a non-string value; the catch below covers
        // it, leaving the light theme in place.
        try
        {
            // The snapshot variable doubles as the session file path; without it the per-user file
            // is read.
            string path = Environment.GetEnvironmentVariable("DRATEBEX_SNAPSHOT_SESSION")
                          ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                          "SyraLia", "last_session.json");
            if (!File.Exists(path)) return;
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.TryGetProperty("ui_theme", out JsonElement theme))
            {
                string? value = theme.GetString();
                if (!string.IsNullOrEmpty(value)) ThemeManager.ApplyTheme(value);
            }
            if (doc.RootElement.TryGetProperty("ui_language", out JsonElement language))
            {
                string? value = language.GetString();
                if (!string.IsNullOrEmpty(value)) I18nService.SetLanguage(value);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException)
        {
            AppLog.Warn($"Saved theme and language not read: {ex.Message}");
        }
    }

    // ---- single copy ----------------------------------------------------

    private static Mutex? _singleCopy;
    private const int SwRestore = 9;

    /// <summary>
    /// Returns true for the first copy. The mutex lives in the user session ("Local\").
    /// </summary>
    private static bool TryBecomeOnlyCopy()
    {
        try
        {
            // Held in a static field so the mutex stays alive, and owned, for the whole process.
            // When createdNew is false another copy already has it and this one gets no ownership.
            _singleCopy = new Mutex(initiallyOwned: true, name: @"Local\SyraLia_SingleCopy", out bool createdNew);
            return createdNew;
        }
        catch (UnauthorizedAccessException)
        {
            // A name we may not open is treated as another copy already running.
            return false;
        }
    }

    private static void ActivateRunningCopy()
    {
        using var current = Process.GetCurrentProcess();
        // Matches by process name, so a copy running under another executable name is not found.
        Process[] others = Process.GetProcessesByName(current.ProcessName);
        IntPtr hwnd = others
            .Where(p => p.Id != current.Id)
            .Select(p => p.MainWindowHandle)
            .FirstOrDefault(h => h != IntPtr.Zero);
        foreach (Process p in others) p.Dispose();

        if (hwnd == IntPtr.Zero) return;
        // Restore a minimized window first; SetForegroundWindow alone leaves it minimized.
        if (IsIconic(hwnd)) ShowWindow(hwnd, SwRestore);
        SetForegroundWindow(hwnd);
    }

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
}
