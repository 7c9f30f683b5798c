/*
 * A WPF window that walks the user through connecting a live-broadcast service with a
 * service-account JSON file, then manages the connected state. It has two cards: a setup card
 * shown while the service reports it is not configured, and a connected card with project, status,
 * target path, connection code and an enable switch. Refresh rebuilds the visible state from the
 * service after each local action and on the service's StatusChanged event, which it marshals to
 * the UI thread. Actions that change the target path report the new path through the optional
 * callback, so the caller can move its output channels.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using AlreDex.Desktop.Services;
using Microsoft.Win32;

namespace AlreDex.Desktop
{
    /// <summary>
    /// Firebase live broadcast setup window: connecting with a service-account JSON,
    /// the rules check, and managing the target path and the connection code.
    /// </summary>
    public partial class FirebaseSetupWindow : Window
    {
        private const string ConsoleUrl = "https://console.firebase.google.com/";

        /// <summary>
        /// Shared service that the window reads and changes but does not own; the window only
        /// subscribes to its StatusChanged event and unsubscribes when it closes.
        /// </summary>
        private readonly FirebaseLiveService _service;
        // Called with the new path when the target path is saved.
        private readonly Action<string>? _onPathSaved;

        /// <summary>
        /// Fills every label from I18nService and seeds the setup boxes from the service's current
        /// target path. It then subscribes to status changes and runs Refresh once so the right
        /// card shows from the start.
        /// </summary>
        public FirebaseSetupWindow(FirebaseLiveService service, Action<string>? onPathSaved = null)
        {
            InitializeComponent();
            _service = service;
            _onPathSaved = onPathSaved;
            Title = I18nService.T("firebase.title");

            // Translations
            TxtTitle.Text = I18nService.T("firebase.title");
            TxtIntro.Text = I18nService.T("firebase.intro");
            TxtStepsTitle.Text = I18nService.T("firebase.steps_title");
            TxtSteps.Text = I18nService.T("firebase.steps");
            // The setup boxes start from the path the service already holds, so a reconnect
            // targets the same node unless the user edits it.
            FirebaseLiveService.SplitPathAndSubBranch(_service.TargetPath, out var setupPath, out var setupSub, _service.DatabaseUrl);
            LblSetupPath.Text = I18nService.T("firebase.path_label");
            LblSetupSubPath.Text = I18nService.T("firebase.subpath_label");
            TxtSetupPath.Text = setupPath;
            TxtSetupSubPath.Text = setupSub;
            BtnOpenConsole.Content = I18nService.T("firebase.open_console");
            BtnChooseJson.Content = I18nService.T("firebase.choose_json");
            LblManualUrl.Text = I18nService.T("firebase.manual_url");
            BtnRetry.Content = I18nService.T("firebase.retry");
            TxtRulesTitle.Text = I18nService.T("firebase.rules_title");
            TxtRulesHelp.Text = I18nService.T("firebase.rules_help");
            TxtRules.Text = _service.RequiredRules;
            BtnCopyRules.Content = I18nService.T("firebase.copy_rules");
            BtnRecheckRules.Content = I18nService.T("firebase.recheck_rules");
            ChkEnabled.Content = I18nService.T("firebase.enabled");
            LblPath.Text = I18nService.T("firebase.path_label");
            LblSubPath.Text = I18nService.T("firebase.subpath_label");
            TxtPathHelp.Text = I18nService.T("firebase.path_help");
            BtnSavePath.Content = I18nService.T("firebase.save_path");
            LblCode.Text = I18nService.T("firebase.code_label");
            TxtCodeHelp.Text = I18nService.T("firebase.code_help");
            BtnCopyCode.Content = I18nService.T("firebase.copy_code");
            BtnRenewCode.Content = I18nService.T("firebase.renew_code");
            BtnRemove.Content = I18nService.T("firebase.remove");
            TxtKeyNote.Text = I18nService.T("firebase.key_note");
            BtnClose.Content = I18nService.T("firebase.close");

            _service.StatusChanged += OnServiceStatusChanged;
            // Without this, the service would keep calling Refresh on a closed window and keep a
            // reference to it.
            Closed += (_, _) => _service.StatusChanged -= OnServiceStatusChanged;

            Refresh();
        }

        /// <summary>
        /// Refresh can show the rules card but never hides it, so once shown here it stays until a
        /// recheck succeeds or the connection is removed.
        /// </summary>
        internal void ShowRulesStepForSnapshot()
        {
            CardRules.Visibility = Visibility.Visible;
        }

        private void OnServiceStatusChanged()
        {
            // Refresh touches controls, so it is queued on this window's dispatcher instead of
            // running on whatever thread raised the event; BeginInvoke returns without waiting.
            Dispatcher.BeginInvoke(new Action(Refresh));
        }

        private void Refresh()
        {
            bool configured = _service.IsConfigured;
            CardSetup.Visibility = configured ? Visibility.Collapsed : Visibility.Visible;
            CardConnected.Visibility = configured ? Visibility.Visible : Visibility.Collapsed;
            if (!configured)
            {
                // Connected-card fields are left as they were, since that card is hidden.
                return;
            }

            TxtProject.Text = I18nService.T("firebase.project_prefix") + " " + _service.ProjectId;
            TxtLiveStatus.Text = StatusText(_service);
            // The fields are not overwritten while the user is typing
            if (!TxtPath.IsKeyboardFocusWithin && !TxtSubPath.IsKeyboardFocusWithin)
            {
                FirebaseLiveService.SplitPathAndSubBranch(_service.TargetPath, out var path, out var subPath,
                    _service.DatabaseUrl);
                TxtPath.Text = path;
                TxtSubPath.Text = subPath;
            }
            TxtCode.Text = _service.ConnectionCode;
            ChkEnabled.IsChecked = _service.Enabled;
            TxtRules.Text = _service.RequiredRules;
            // A rules problem reveals the card; clearing it is left to BtnRecheckRules_Click and
            // BtnRemove_Click.
            if (_service.RulesNeedManualStep)
            {
                CardRules.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Builds one status line. The missing-output-channel message, shown when configured and
        /// enabled with no active channel, replaces everything else, including the warnings.
        /// Otherwise the status text gets each warning appended after two spaces. For example, Live
        /// with rules pending and another writer seen gives the live text, the rules warning and
        /// the other-writer note in that order.
        /// </summary>
        public static string StatusText(FirebaseLiveService service)
        {
            if (service.IsConfigured && service.Enabled && !service.HasActiveOutputChannel)
            {
                return I18nService.T("firebase.status_no_output_channel",
                    new System.Collections.Generic.Dictionary<string, string>
                    {
                        ["path"] = service.TargetPath
                    });
            }

            // LastWriteMs and WriteCount fill format slots {0} and {1} of the live text; any
            // status not listed, including not configured, falls to the last arm.
            string main = service.Status switch
            {
                FirebaseLiveStatus.Live => string.Format(I18nService.T("firebase.status_live"),
                    service.LastWriteMs, service.WriteCount),
                FirebaseLiveStatus.Connecting => I18nService.T("firebase.status_connecting"),
                FirebaseLiveStatus.Retrying => I18nService.T("firebase.status_retrying"),
                FirebaseLiveStatus.AccessDenied => I18nService.T("firebase.status_denied"),
                FirebaseLiveStatus.Disabled => I18nService.T("firebase.status_disabled"),
                _ => I18nService.T("firebase.status_not_configured")
            };
            if (service.RulesNeedManualStep)
            {
                main += "  " + I18nService.T("firebase.rules_warning");
            }
            return service.OtherWriterSeen
                ? main + "  " + I18nService.T("firebase.other_writer")
                : main;
        }

        private void BtnOpenConsole_Click(object sender, RoutedEventArgs e)
        {
            // Shell execute hands the address to the default browser instead of trying to start it
            // as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ConsoleUrl)
            {
                UseShellExecute = true
            });
        }

        // Once a service-account JSON has been chosen and read, a connection is attempted.
        private async void BtnChooseJson_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "JSON (*.json)|*.json"
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                // If reading fails, the assignment never happens, so _pendingJson keeps any
                // earlier file's content, and no connection is attempted.
                _pendingJson = File.ReadAllText(dialog.FileName);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                ShowSetupMessage(ex.Message, isError: true);
                return;
            }

            await ConnectAsync();
        }

        private async void BtnRetry_Click(object sender, RoutedEventArgs e)
        {
            // Resends whatever _pendingJson holds, which is empty until a file has been read
            // successfully.
            await ConnectAsync();
        }

        /// <summary>
        /// Text of the last service-account file read; it survives failed attempts so Retry can
        /// reuse it.
        /// </summary>
        private string _pendingJson = "";
        private async System.Threading.Tasks.Task ConnectAsync()
        {
            // Retry is re-enabled only when there is something to send. For example, with no file
            // read and HasSetupJson false, Retry stays disabled after the attempt.
            void SetConnectBusy(bool busy)
            {
                BtnChooseJson.IsEnabled = !busy;
                BtnRetry.IsEnabled = busy
                    ? false
                    : !string.IsNullOrWhiteSpace(_pendingJson) || _service.HasSetupJson;
            }

            SetConnectBusy(true);
            // The setup card's path boxes name the node to write to; while nothing is configured
            // the service keeps it as the pending path that the connect below saves.
            _service.SetTargetPath(FirebaseLiveService.CombinePathAndSubBranch(TxtSetupPath.Text, TxtSetupSubPath.Text, _service.DatabaseUrl));
            // After 20 seconds the token cancels, and the resulting OperationCanceledException
            // lands in the catch below as an ordinary connect failure.
            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
            FirebaseSetupResult result;
            try
            {
                // A manual address is passed only while its panel is visible; within this class
                // that panel is revealed only after a database_not_found failure.
                result = await _service.ConnectWithJsonAsync(
                    _pendingJson,
                    AlreDex.Desktop.Services.ScoreboardSettings.HistoryUploadEnabled,
                    timeout.Token,
                    PanelManualUrl.Visibility == Visibility.Visible ? TxtManualUrl.Text : null);
            }
            catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException or FirebaseSetupException)
            {
                // No computed address answered: the database's own address can be typed in.
                if (ex is FirebaseSetupException { Code: "database_not_found" })
                {
                    PanelManualUrl.Visibility = Visibility.Visible;
                }
                // Every caught failure shows the same localized message; the exception's own text
                // is not shown.
                result = FirebaseSetupResult.Failed(I18nService.T("firebase.error_connect"));
            }
            finally
            {
                // The buttons are restored whether the attempt succeeded, failed or threw.
                SetConnectBusy(false);
            }

            // As after saving the path, the main window's channels follow the connected path.
            if (result.Success) _onPathSaved?.Invoke(_service.TargetPath);
            // The message appears on both success and failure, coloured as an error only on
            // failure.
            ShowSetupMessage(result.Message, !result.Success);
        }

        private void BtnSavePath_Click(object sender, RoutedEventArgs e)
        {
            ApplyCustomPath();
        }

        private void TxtPath_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter in the path box applies the path the same way as the Save button.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                ApplyCustomPath();
            }
        }

        /// <summary>
        /// Combines the two boxes into one target path and hands it to the service. It then writes
        /// the service's stored path back into the boxes, so they show exactly what was kept.
        /// Finally it reads the connection code again, notifies the caller and refreshes.
        /// </summary>
        private void ApplyCustomPath()
        {
            var combined = FirebaseLiveService.CombinePathAndSubBranch(TxtPath.Text, TxtSubPath.Text, _service.DatabaseUrl);
            _service.SetTargetPath(combined);
            FirebaseLiveService.SplitPathAndSubBranch(_service.TargetPath, out var resetPath, out var resetSub,
                _service.DatabaseUrl);
            // These direct assignments are needed because the path box usually still has keyboard
            // focus here, for example after Enter, and Refresh skips focused boxes.
            TxtPath.Text = resetPath;
            TxtSubPath.Text = resetSub;
            TxtCode.Text = _service.ConnectionCode;
            _onPathSaved?.Invoke(_service.TargetPath);
            Refresh();
        }

        private void ShowSetupMessage(string text, bool isError)
        {
            TxtSetupMessage.Text = text;
            TxtSetupMessage.Visibility = Visibility.Visible;
            // A resource reference, unlike a fixed brush, follows later changes to the named brush
            // resource.
            TxtSetupMessage.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
                isError ? "AccentRoseBrush" : "TextSecondaryBrush");
        }

        private void BtnCopyRules_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(_service.RequiredRules);
        }

        private async void BtnRecheckRules_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled during the check, so clicks cannot start overlapping
            // rechecks; finally re-enables it on every path out.
            BtnRecheckRules.IsEnabled = false;
            try
            {
                using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
                var outcome = await _service.RecheckRulesAsync(timeout.Token);
                // Any outcome other than NeedsManualStep hides the card; only a still-missing
                // rules step keeps it open with a message.
                if (outcome != FirebaseRulesOutcome.NeedsManualStep)
                {
                    CardRules.Visibility = Visibility.Collapsed;
                    return;
                }

                MessageBox.Show(this, I18nService.T("firebase.rules_still_missing"),
                    Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) when (
                ex is HttpRequestException ||
                ex is TaskCanceledException ||
                ex is FirebaseSetupException)
            {
                // HTTP, cancellation and setup failures all show the same network warning.
                MessageBox.Show(this, I18nService.T("firebase.error_network"),
                    Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                BtnRecheckRules.IsEnabled = true;
            }
        }

        private void ChkEnabled_Click(object sender, RoutedEventArgs e)
        {
            // The Click event fires for user clicks but not when Refresh sets IsChecked, so
            // refreshing never writes back to the service.
            _service.SetEnabled(ChkEnabled.IsChecked == true);
        }

        private void BtnCopyCode_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(_service.ConnectionCode);
        }

        private async void BtnRenewCode_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(this, I18nService.T("firebase.renew_confirm"),
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
            // The renewal has 15 seconds before the token cancels.
            await _service.RenewConnectionCodeAsync(timeout.Token);
            // The output channel follows the new path, or closing this window would move it back.
            _onPathSaved?.Invoke(_service.TargetPath);
            // Refresh picks up the renewed connection code from the service.
            Refresh();
        }

        private async void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(this, I18nService.T("firebase.remove_confirm"),
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
            await _service.RemoveAsync(timeout.Token);
            // The rules card is hidden here because Refresh never hides it; Refresh then shows the
            // setup card if the service now reports it is not configured.
            CardRules.Visibility = Visibility.Collapsed;
            Refresh();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
