/*
 * Installs the application from a zip stored as a manifest resource into a chosen folder, then
 * adds shortcuts, an uninstall script and an uninstall registry entry. The constructor sets the
 * default folder, loads the Turkish strings and reads command-line switches: /D= overrides the
 * folder, --no-system-integration skips shortcuts, registry entry and auto-launch, and /S or
 * --auto-install starts installing once the window has loaded. RunInstallationAsync runs the steps
 * in order: stop a copy running from the target folder, remove the old version while keeping
 * exports, extract, create shortcuts, write the uninstall script, register it. All UI text goes
 * through T, which reads the table filled by LoadEmbeddedLanguage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace AlreDex.Installer;

/// <summary>
/// Multilingual setup wizard window; extracts the embedded package and creates the shortcuts and the uninstall entry.
/// </summary>
public partial class InstallerWindow : Window
{
    /// <summary>
    /// Set only after a successful run; from then on the main button launches the installed exe,
    /// and ApplyUiTranslations shows the launch and completed texts.
    /// </summary>
    private bool _installFinished;
    /// <summary>
    /// Written under LocalMachine or, failing that, CurrentUser; the uninstall script deletes this
    /// same path under both hives.
    /// </summary>
    private const string UninstallKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\AlreDexPro";
    private string _lang = "tr";
    /// <summary>
    /// Holds clones of the properties of the "installer" object from the language JSON; cloning
    /// keeps them usable after the JsonDocument is disposed.
    /// </summary>
    private Dictionary<string, JsonElement> _translations = new Dictionary<string, JsonElement>();
    /// <summary>
    /// Empty until extraction has finished; LaunchInstalledApp checks that the file exists, so an
    /// earlier call starts nothing.
    /// </summary>
    private string _installedExePath = "";
    /// <summary>
    /// False when --no-system-integration is passed; then no shortcuts, registry entry or
    /// auto-launch are made, and the uninstall script skips removing them.
    /// </summary>
    private bool _systemIntegration = true;

    public InstallerWindow()
    {
        InitializeComponent();
        
        // The product folder name is appended to Program Files; BtnBrowse_Click appends the same
        // name to whatever folder the user picks.
        string defaultDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DRATEBEX Scoreboard Pro");
        TxtInstallDir.Text = defaultDir;
        
        LoadEmbeddedLanguage("tr");
        ApplyUiTranslations();
        
        // Logged before the /D= switch is read, so the log shows the default even when the switch
        // overrides it.
        AppendLog("Hedef kurulum dizini: " + defaultDir);

        string[] args = Environment.GetCommandLineArgs();
        // Example: /D="C:\Apps\X" keeps everything after the first three characters, and Trim('"')
        // removes the surrounding quotes, leaving C:\Apps\X. Only the first matching argument is
        // used.
        string customDirArg = Array.Find(args, a => a.StartsWith("/D=", StringComparison.OrdinalIgnoreCase));
        if (customDirArg != null)
        {
            TxtInstallDir.Text = customDirArg[3..].Trim('"');
        }

        _systemIntegration = !Array.Exists(args, a => a.Equals("--no-system-integration", StringComparison.OrdinalIgnoreCase));

        // Silent mode waits for Loaded and passes autoMode true, which skips the running-app
        // question and the media warning box; errors are still shown in a message box.
        if (Array.Exists(args, a => a.Equals("/S", StringComparison.OrdinalIgnoreCase) || a.Equals("--auto-install", StringComparison.OrdinalIgnoreCase)))
        {
            Loaded += async (_, _) =>
            {
                await RunInstallationAsync(true);
            };
        }
    }

    private void LoadEmbeddedLanguage(string langCode)
    {
        // _lang changes even when no matching resource is found.
        _lang = langCode;
        try
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Matches by suffix, so "tr" selects the first resource whose name ends in "tr.json".
            string? resourceName = Array.Find(assembly.GetManifestResourceNames(), n => n.EndsWith(langCode + ".json", StringComparison.OrdinalIgnoreCase));
            // When nothing is found the old translations stay, so the UI keeps the previous
            // language's texts.
            if (resourceName == null) return;

            using Stream? stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null) return;

            using JsonDocument doc = JsonDocument.Parse(stream);
            // The table is cleared only when an "installer" object exists; otherwise the previous
            // strings stay.
            if (doc.RootElement.TryGetProperty("installer", out JsonElement inst) && inst.ValueKind == JsonValueKind.Object)
            {
                _translations.Clear();
                foreach (JsonProperty prop in inst.EnumerateObject())
                {
                    // Cloned because JsonElement values point into the document, which is disposed
                    // at the end of this block.
                    _translations[prop.Name] = prop.Value.Clone();
                }
            }
        }
        catch { /* Offline JSON corrupt fallback */ }
    }

    /// <summary>
    /// Returns the string stored under key. A missing key or a non-string value gives the fallback,
    /// or the key itself when the fallback is empty, e.g. T("x") with no entry returns "x".
    /// </summary>
    private string T(string key, string fallback = "")
    {
        if (_translations.TryGetValue(key, out var val) && val.ValueKind == JsonValueKind.String)
        {
            return val.GetString() ?? fallback;
        }
        return string.IsNullOrEmpty(fallback) ? key : fallback;
    }

    private void ApplyUiTranslations()
    {
        // Returns without changes if any of these controls is not yet created.
        if (TxtTitle == null || LblInstallDir == null || TxtStatus == null || BtnInstall == null || BtnClose == null) return;
        // The current text is passed as the fallback, so a key missing from the JSON keeps what is
        // already shown.
        Title = T("window_title", Title);
        TxtTitle.Text = T("window_title", TxtTitle.Text);
        TxtSubtitle.Text = T("subtitle", TxtSubtitle.Text);
        LblInstallDir.Text = T("install_dir_label", LblInstallDir.Text);
        BtnBrowse.Content = T("btn_browse", "Gözat...");
        ChkDesktopShortcut.Content = T("chk_desktop_shortcut", "Masaüstü kısayolu oluştur");
        ChkStartMenuShortcut.Content = T("chk_start_menu", "Başlat Menüsü kısayolu oluştur");
        ChkLaunchAfter.Content = T("chk_launch_after", "Kurulum tamamlandığında başlat");
        BtnInstall.Content = _installFinished ? T("btn_launch_now", "Uygulamayı Başlat") : T("btn_install", "Kurulumu Başlat");
        BtnClose.Content = T("btn_close", "Kapat");

        if (!_installFinished)
        {
            TxtStatus.Text = T("status_ready", TxtStatus.Text);
        }
        else
        {
            TxtStatus.Text = T("status_completed", TxtStatus.Text);
        }
    }

    private void CmbLang_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Selection changes raised before the window has loaded are ignored, so the "tr" strings
        // loaded by the constructor stay in place.
        if (!IsLoaded) return;
        // Each combo item's Tag holds the language code that is matched against the resource name.
        if (CmbLang?.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Tag is string langCode)
        {
            LoadEmbeddedLanguage(langCode);
            ApplyUiTranslations();
        }
    }

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            InitialDirectory = Directory.Exists(TxtInstallDir.Text) ? TxtInstallDir.Text : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
        };

        if (dialog.ShowDialog() == true)
        {
            // Picking C:\Apps gives C:\Apps plus the product folder name, so files never go
            // straight into the chosen folder.
            TxtInstallDir.Text = Path.Combine(dialog.FolderName, "DRATEBEX Scoreboard Pro");
        }
    }

    private async void BtnInstall_Click(object sender, RoutedEventArgs e)
    {
        // After a finished install the same button launches the app and closes the wizard.
        if (_installFinished)
        {
            LaunchInstalledApp();
            Close();
            return;
        }

        await RunInstallationAsync(false);
    }

    private async Task RunInstallationAsync(bool autoMode)
    {
        string targetDir = TxtInstallDir.Text.Trim();
        // A blank path returns quietly without touching the controls.
        if (string.IsNullOrWhiteSpace(targetDir)) return;

        // Disabled for the whole run so a second click cannot start a parallel installation.
        BtnInstall.IsEnabled = false;
        BtnBrowse.IsEnabled = false;
        TxtInstallDir.IsEnabled = false;

        try
        {
            TxtStatus.Text = T("status_extracting", "Dosyalar çıkarılıyor...");
            // In manual mode the user may decline closing the running app; the controls are then
            // re-enabled and nothing is changed on disk.
            if (!autoMode && !ConfirmClosingRunningApp(targetDir))
            {
                TxtStatus.Text = T("status_ready", TxtStatus.Text);
                BtnInstall.IsEnabled = true;
                BtnBrowse.IsEnabled = true;
                TxtInstallDir.IsEnabled = true;
                return;
            }

            // Called after confirmation or in auto mode; it kills only processes whose executable
            // lies under targetDir.
            CloseRunningApp(targetDir);
            WarnIfMediaFeaturesMissing(autoMode);

            // An old version is detected by the exe alone; its removal runs on the thread pool,
            // and any exception goes to the catch below.
            if (File.Exists(Path.Combine(targetDir, "AlreDexPro.exe")))
            {
                AppendLog("Önceki sürüm kaldırılıyor...");
                await Task.Run(() => RemovePreviousVersion(targetDir));
            }

            Directory.CreateDirectory(targetDir);
            AppendLog("Klasör hazırlandı: " + targetDir);
            
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Takes the first resource whose name ends in payload.zip; the install stops with an
            // error if none exists.
            string? resourceName = Array.Find(assembly.GetManifestResourceNames(), n => n.EndsWith("payload.zip", StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
                throw new InvalidOperationException("Kurulum paketi (payload.zip) bulunamadı.");

            using (Stream? zipStream = assembly.GetManifestResourceStream(resourceName))
            {
                if (zipStream == null)
                    throw new InvalidOperationException("Kurulum akışı açılamadı.");

                using ZipArchive archive = new(zipStream, ZipArchiveMode.Read);
                // Math.Max(1, …) avoids a division by zero in the progress calculation when the
                // archive is empty.
                int total = Math.Max(1, archive.Entries.Count);
                int current = 0;

                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    current++;
                    // Entries whose resolved path lies outside targetDir are skipped, e.g.
                    // "..\x.dll" resolves to the parent folder and fails the prefix test. The
                    // added separator keeps C:\AppX from matching C:\App.
                    string fullDest = Path.GetFullPath(Path.Combine(targetDir, entry.FullName));
                    if (fullDest.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetDir)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        // An entry with an empty Name is a folder entry, since its FullName ends
                        // in a slash.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(fullDest);
                        }
                        else
                        {
                            string dirName = Path.GetDirectoryName(fullDest) ?? "";
                            if (!string.IsNullOrEmpty(dirName)) Directory.CreateDirectory(dirName);

                            // Each entry is extracted on the thread pool and awaited, so files are
                            // written one at a time while the UI stays responsive.
                            await Task.Run(() => entry.ExtractToFile(fullDest, overwrite: true));

                            // Extraction fills 0–85% of the bar, e.g. entry 30 of 120 gives 21.25;
                            // only every 15th entry and the last one are logged.
                            PbProgress.Value = (current * 85.0) / total;
                            if (current % 15 == 0 || current == total)
                                AppendLog($"[{current}/{total}] {entry.FullName}");
                        }
                    }
                }
            }

            _installedExePath = Path.Combine(targetDir, "AlreDexPro.exe");
            string iconPath = Path.Combine(targetDir, "Assets", "app_icon.ico");
            // Falls back to the icon embedded in the exe when the package has no .ico file.
            if (!File.Exists(iconPath))
            {
                iconPath = _installedExePath;
            }

            TxtStatus.Text = T("status_shortcuts", "Kısayollar oluşturuluyor...");
            PbProgress.Value = 92;

            if (_systemIntegration && ChkDesktopShortcut.IsChecked == true)
            {
                // Placed on the shared desktop of all users, which is the same path the uninstall
                // script removes.
                string lnkPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "DRATEBEX Scoreboard Pro.lnk");
                CreateWindowsShortcut(lnkPath, _installedExePath, targetDir, iconPath, "DRATEBEX Scoreboard Pro");
                AppendLog("Masaüstü kısayolu oluşturuldu: " + lnkPath);
            }

            if (_systemIntegration && ChkStartMenuShortcut.IsChecked == true)
            {
                // The Start menu subfolder is removed as a whole by the uninstall script.
                string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "DRATEBEX Media");
                Directory.CreateDirectory(startMenuDir);
                string lnkPath = Path.Combine(startMenuDir, "DRATEBEX Scoreboard Pro.lnk");
                CreateWindowsShortcut(lnkPath, _installedExePath, targetDir, iconPath, "DRATEBEX Scoreboard Pro");
                AppendLog("Başlat Menüsü kısayolu oluşturuldu: " + lnkPath);
            }

            // The script is written even without system integration, so the folder can still be
            // removed by running it.
            string uninstallScript = WriteUninstallScript(targetDir, _systemIntegration);
            if (_systemIntegration)
            {
                RegisterWindowsUninstallEntry(targetDir, _installedExePath, uninstallScript);
                AppendLog("Windows Yüklü Uygulamalar (Registry) kaydı tamamlandı.");
            }

            PbProgress.Value = 100;
            _installFinished = true;
            TxtStatus.Text = T("status_completed", "✓ Kurulum başarıyla tamamlandı!");
            TxtStatus.Foreground = System.Windows.Media.Brushes.SpringGreen;

            BtnInstall.Content = T("btn_launch_now", "Uygulamayı Başlat");
            BtnInstall.Background = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            BtnInstall.IsEnabled = true;

            // Auto-launch happens only with system integration and a ticked box; the short delay
            // lets the log and status update before the window closes.
            if (_systemIntegration && ChkLaunchAfter.IsChecked == true)
            {
                AppendLog("DRATEBEX Scoreboard Pro başlatılıyor...");
                await Task.Delay(500);
                LaunchInstalledApp();
                Close();
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged and shown, and the controls are re-enabled so the user can
            // retry; the progress bar keeps its last value.
            AppendLog("HATA: " + ex.Message);
            MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            BtnInstall.IsEnabled = true;
            BtnBrowse.IsEnabled = true;
            TxtInstallDir.IsEnabled = true;
        }
    }

    private void LaunchInstalledApp()
    {
        if (File.Exists(_installedExePath))
        {
            // Starts the exe through explorer.exe, passing the quoted path as the argument.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{_installedExePath}\"",
                UseShellExecute = true
            });
        }
    }

    private static void CreateWindowsShortcut(string lnkPath, string targetExe, string workingDir, string iconPath, string description)
    {
        try
        {
            // Creates the .lnk through the WScript.Shell COM object in a PowerShell script; single
            // quotes are doubled because every value sits inside a single-quoted PowerShell
            // string.
            string ps = $@"
$ws = New-Object -ComObject WScript.Shell
$s = $ws.CreateShortcut('{lnkPath.Replace("'", "''")}')
$s.TargetPath = '{targetExe.Replace("'", "''")}'
$s.WorkingDirectory = '{workingDir.Replace("'", "''")}'
$s.IconLocation = '{iconPath.Replace("'", "''")}'
$s.Description = '{description.Replace("'", "''")}'
$s.Save()";
            var startInfo = new ProcessStartInfo("powershell.exe", $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"{ps}\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };
            using var p = Process.Start(startInfo);
            // Waits at most four seconds; any error is swallowed, so a failed shortcut never stops
            // the installation.
            p?.WaitForExit(4000);
        }
        catch { }
    }

    private static void RemovePreviousVersion(string targetDir)
    {
        // Delete only the application files, keep the exports folder!
        foreach (string dir in Directory.GetDirectories(targetDir))
        {
            // Only a top-level folder named exports survives, so user exports are kept across
            // reinstalls.
            if (!Path.GetFileName(dir).Equals("exports", StringComparison.OrdinalIgnoreCase))
                Directory.Delete(dir, true);
        }
        // Every top-level file is deleted, including uninstall.ps1, which is written again after
        // extraction.
        foreach (string file in Directory.GetFiles(targetDir))
        {
            File.Delete(file);
        }
    }

    private static List<Process> FindRunningApp(string targetDir)
    {
        // The trailing separator makes the prefix test match only processes inside the folder, as
        // in the extraction check.
        string fullTargetDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetDir))
            + Path.DirectorySeparatorChar;
        List<Process> matches = new();

        foreach (Process process in Process.GetProcessesByName("AlreDexPro"))
        {
            try
            {
                // Reading MainModule can throw for processes that are protected or have already
                // exited; those are skipped.
                string? processPath = process.MainModule?.FileName;
                if (processPath != null &&
                    processPath.StartsWith(fullTargetDir, StringComparison.OrdinalIgnoreCase))
                    matches.Add(process);
            }
            catch
            {
                // Permission or PID errors do not break detection of the running app.
            }
        }

        return matches;
    }

    private bool ConfirmClosingRunningApp(string targetDir)
    {
        // Returns true at once when no copy runs from targetDir, so the question appears only when
        // needed.
        if (FindRunningApp(targetDir).Count == 0) return true;
        MessageBoxResult result = MessageBox.Show(
            T("confirm_close_app", "DRATEBEX Scoreboard Pro şu anda çalışıyor. Kuruluma devam edilirse kapatılacak. Canlı yayındaysanız önce yayını bitirin. Devam edilsin mi?"),
            Title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        return result == MessageBoxResult.Yes;
    }

    private void CloseRunningApp(string targetDir)
    {
        foreach (Process process in FindRunningApp(targetDir))
        {
            AppendLog("Çalışan uygulama kapatılıyor...");
            try
            {
                // Waits up to three seconds after Kill; if the process has not exited yet, writing
                // its files may fail, and that error reaches the catch in RunInstallationAsync.
                process.Kill();
                process.WaitForExit(3000);
            }
            catch
            {
                // If the process slips out of reach while closing, the file writing step shows the error.
            }
        }
    }

    private void WarnIfMediaFeaturesMissing(bool autoMode)
    {
        // The presence of mfplat.dll in the system folder is the only check; a missing file
        // produces a warning but does not stop the installation.
        if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "mfplat.dll"))) return;
        string warning = T("media_pack_warning", "Bu Windows sürümünde Media Feature Pack yüklü değil. Uygulamanın açılması için Ayarlar > Uygulamalar > İsteğe bağlı özellikler bölümünden yüklemeniz gerekir.");
        AppendLog(warning);
        if (!autoMode) MessageBox.Show(warning, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private static string WriteUninstallScript(string installDir, bool systemIntegration)
    {
        // Wraps a value in single quotes and doubles inner ones, giving a literal PowerShell
        // string.
        static string Quote(string value) => "'" + value.Replace("'", "''") + "'";

        string desktopShortcut = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            "DRATEBEX Scoreboard Pro.lnk");
        string startMenuDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
            "DRATEBEX Media");

        var script = new System.Text.StringBuilder();
        script.AppendLine("$ErrorActionPreference = 'SilentlyContinue'");
        script.AppendLine($"$dir = {Quote(Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDir)))}");
        // Kills only processes whose path matches the install folder followed by a backslash and
        // anything.
        script.AppendLine("Get-Process AlreDexPro | Where-Object { $_.Path -like ($dir + '\\*') } | ForEach-Object { $_.Kill(); $_.WaitForExit(3000) | Out-Null }");
        if (systemIntegration)
        {
            script.AppendLine($"Remove-Item -LiteralPath {Quote(desktopShortcut)} -Force");
            script.AppendLine($"Remove-Item -LiteralPath {Quote(startMenuDir)} -Recurse -Force");
            script.AppendLine("Remove-Item -LiteralPath 'HKLM:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\AlreDexPro' -Recurse -Force");
            script.AppendLine("Remove-Item -LiteralPath 'HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\AlreDexPro' -Recurse -Force");
        }
        // Leaves the install folder as the working directory so the shell does not hold it open.
        script.AppendLine("Set-Location $env:TEMP");
        // A hidden cmd waits about two seconds via three pings, then deletes the whole folder,
        // including exports and the script itself.
        script.AppendLine("Start-Process cmd.exe -WindowStyle Hidden -ArgumentList ('/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"' + $dir + '\"')");

        string scriptPath = Path.Combine(installDir, "uninstall.ps1");
        // Written with a byte order mark so Windows PowerShell reads non-ASCII paths in the script
        // correctly.
        File.WriteAllText(scriptPath, script.ToString(), new System.Text.UTF8Encoding(true));
        return scriptPath;
    }

    private static void RegisterWindowsUninstallEntry(string installDir, string exePath, string uninstallScript)
    {
        try
        {
            using RegistryKey? machineKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(UninstallKeyPath);
            // On success the CurrentUser entry is skipped, so at most one of the two keys is
            // written.
            if (machineKey != null)
            {
                WriteUninstallValues(machineKey, installDir, exePath, uninstallScript);
                return;
            }
        }
        catch
        {
            // If standard user rights are not enough for the LocalMachine uninstall entry, the CurrentUser entry is used.
        }

        try
        {
            using RegistryKey? userKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UninstallKeyPath);
            if (userKey != null)
            {
                WriteUninstallValues(userKey, installDir, exePath, uninstallScript);
            }
        }
        catch
        {
            // The Windows uninstall entry is not a critical error that would keep the app from running.
        }
    }

    private static void WriteUninstallValues(
        RegistryKey key,
        string installDir,
        string exePath,
        string uninstallScript)
    {
        var info = new DirectoryInfo(installDir);
        long totalSize = 0;
        // Adds up the sizes of all installed files, including subfolders.
        foreach (FileInfo file in info.EnumerateFiles("*", SearchOption.AllDirectories))
            totalSize += file.Length;

        key.SetValue("DisplayName", "DRATEBEX Scoreboard Pro");
        key.SetValue("DisplayVersion", "1.0.0");
        key.SetValue("Publisher", "DRATEBEX Media");
        key.SetValue("DisplayIcon", exePath);
        key.SetValue("InstallLocation", installDir);
        // Windows runs this command when the user uninstalls; the script path is quoted because it
        // may contain spaces.
        key.SetValue(
            "UninstallString",
            $"powershell.exe -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{uninstallScript}\"");
        // Stored in kilobytes and clamped to the DWORD range, e.g. 52,428,800 bytes become 51200.
        key.SetValue("EstimatedSize", (int)Math.Min(totalSize / 1024, int.MaxValue), RegistryValueKind.DWord);
        // These two flags hide the Modify and Repair actions for this entry in the Windows apps
        // list.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    private void AppendLog(string line)
    {
        // Each line gets a local HH:mm:ss time stamp, and the box scrolls so the newest line stays
        // visible.
        TxtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}");
        TxtLog.ScrollToEnd();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
