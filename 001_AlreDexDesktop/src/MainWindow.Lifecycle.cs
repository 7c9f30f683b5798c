/*
 * Builds the main window, reacts to its load and close events, and applies the setup wizard's
 * choices. The constructor creates the services and seeds the default corner points and simulation
 * values. It wires lists and events, restores the last session, and keeps _isInitializing raised
 * until its final steps. Loaded starts the timers, hooks the live database service and the license
 * UI, and runs an optional snapshot pass that renders tabs and dialogs to PNG files and shuts
 * down. Otherwise it opens the setup wizard when no saved session was loaded. Closing is held back
 * by a confirmation overlay until _confirmedExit is set, unless a snapshot run is active.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using OpenCvSharp;
using AlreDex.Desktop.Services;
using AlreDex.Desktop.Vision;

namespace AlreDex.Desktop
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Walks forward from the selected OCR field, wrapping past the end, and selects the first
        /// field with no boxes. It returns false when every field has boxes. Example: with 5 fields
        /// and index 3 selected, it checks 4, 0, 1, 2 and then 3 itself. With no selection (-1),
        /// the first step lands on index 0. With zero fields the loop never runs, so the modulo by
        /// zero is never reached.
        /// </summary>
        private bool TryAutoAdvanceToNextEmptyField()
        {
            int startIndex = GridOcrFields.SelectedIndex;
            int fieldsCount = _ocrPipeline.Fields.Count;
            for (int step = 1; step <= fieldsCount; step++)
            {
                int candidateIndex = (startIndex + step) % fieldsCount;
                var candidate = _ocrPipeline.Fields[candidateIndex];
                if (!candidate.HasAnyBoxes)
                {
                    // The selection is changed with _isInitializing raised, and the inline editor
                    // is then synced explicitly on the next lines.
                    _isInitializing = true;
                    GridOcrFields.SelectedIndex = candidateIndex;
                    _isInitializing = false;
                    SyncSelectedFieldToInlineEditor();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each dimension falls back on its own: 600 wide and 340 high are used while the warp
        /// engine reports a size of zero or less.
        /// </summary>
        private int CurrentWarpedWidth => _warpEngine.OutputSize.Width > 0 ? _warpEngine.OutputSize.Width : 600;
        private int CurrentWarpedHeight => _warpEngine.OutputSize.Height > 0 ? _warpEngine.OutputSize.Height : 340;

        /// <summary>
        /// Services and state are set up before InitializeComponent, so the control wiring below
        /// can rely on them being non-null.
        /// </summary>
        public MainWindow()
        {
            _licenseService = App.License;
            _licenseMonitor = App.LicenseMonitor;
            _captureManager = new VideoCaptureManager();
            _outputService = new ScoreboardOutputService();
            _firebaseLive = new FirebaseLiveService(null);
            _protocolService = new ScoreboardProtocolService();
            _warpEngine = new DratebexPerspectiveMapper();
            _ocrPipeline = new DratebexVisionEngine();
            _boardShift = new BoardShiftMonitor();
            _boardShiftSource = "";

            _frameTimer = new DispatcherTimer();
            _clockTimer = new DispatcherTimer();

            // Default quad in the order top-left, top-right, bottom-right, bottom-left, judging by
            // the coordinates.
            _corners = new Point2f[] { new Point2f(170, 58), new Point2f(770, 90), new Point2f(748, 428), new Point2f(150, 398) };
            // -1 lies outside the corner indices 0 to 3.
            _draggingCornerIndex = -1;
            _warpNeedsPrepare = true;
            _activeDrawMode = FieldDrawMode.AutomaticRegion;
            _interactingIsRegion = true;
            _interactingBoxIndex = -1;
            // 165 seconds is 2:45 on the simulated game clock.
            _simTotalSeconds = 165;
            _simShotClock = 18;
            _simHomeScore = 78;
            _simAwayScore = 74;
            _simPeriod = 4;
            _simRunning = true;
            _lastLiveSyncSignature = "";
            // Stays raised through all of the control setup below and is cleared just before the
            // first tab switch.
            _isInitializing = true;
            _activeTabIndex = 1;
            _lastOutputPreviewUtc = DateTime.MinValue;
            // An environment variable overrides the session path. Otherwise the file lives in a
            // SyraLia folder under the user's local application data.
            _lastSessionPath = Environment.GetEnvironmentVariable("DRATEBEX_SNAPSHOT_SESSION")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyraLia", "last_session.json");
            // A second session path that sits next to the executable.
            _localBaseSessionPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "last_session.json");

            // Seeded list of title field names offered for mapping before any inputs are
            // discovered.
            DiscoveredVmixFieldNames = new ObservableCollection<string>
            {
                "Time.Text", "Clock.Text", "GameClock.Text", "ShotClock.Text", "Shot.Text",
                "HomeScore.Text", "Score1.Text", "HomePoints.Text", "AwayScore.Text", "GuestScore.Text", "Score2.Text", "AwayPoints.Text",
                "Period.Text", "Quarter.Text", "HomeName.Text", "Team1.Text", "HomeTeam.Text", "AwayName.Text", "Team2.Text", "AwayTeam.Text",
                "HomeFouls.Text", "AwayFouls.Text", "Headline.Text", "Description.Text"
            };
            VmixFieldMappingRows = new ObservableCollection<VmixFieldMappingRow>();
            _discoveredVmixInputs = new List<VmixTitleInputInfo>();

            // Named controls exist only after InitializeComponent. Setting DataContext to the
            // window lets XAML bindings reach properties such as DiscoveredVmixFieldNames.
            InitializeComponent();
            DataContext = this;

            if (GridProtocolFieldsPreviewTab1 != null)
            {
                GridProtocolFieldsPreviewTab1.ItemsSource = _protocolService.ActiveFields;
            }

            if (GridProtocolFields != null)
            {
                GridProtocolFields.ItemsSource = _protocolService.ActiveFields;
            }

            // The pending flag is cleared before OnProtocolFieldsUpdated runs. An update that
            // arrives during the refresh therefore queues one more refresh instead of being lost.
            _protocolService.FieldsUpdated += () =>
            {
                // Coalesce: at most one UI refresh pending, marshaled onto the UI thread.
                if (Interlocked.Exchange(ref _protocolRefreshPending, 1) == 0)
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        Interlocked.Exchange(ref _protocolRefreshPending, 0);
                        OnProtocolFieldsUpdated();
                    });
                }
            };

            // The combo lists are filled before the session restore, so restored selections have
            // items to match.
            PopulateSerialPorts();
            PopulateInlineFormats();
            PopulateCaptureParameters();
            InitializeOutputTabUi();

            // restore the last session before deciding whether the setup wizard needs to open
            LoadLastSessionOnStartup();

            // Applied after the session restore. When no language was chosen at start, the current
            // language is kept.
            string? langArg = App.LanguageChosenAtStart;
            if (langArg != null)
            {
                I18nService.SetLanguage(langArg);
            }

            // Selects the combo item whose Tag equals the current language code. There is no
            // break, so the last match wins, and no match leaves the selection as it was.
            for (int i = 0; i < CmbLanguage.Items.Count; i++)
            {
                if ((CmbLanguage.Items[i] as ComboBoxItem)?.Tag as string == I18nService.CurrentLanguage)
                {
                    CmbLanguage.SelectedIndex = i;
                }
            }

            SyncFilterSlidersFromConfig();
            SyncProtocolUiFromService();

            UpdateCaptureDialogLayout();
            RebuildVmixFieldMappingRows();

            // The first field is selected only when at least one exists. An empty list leaves
            // SelectedIndex at -1.
            GridOcrFields.ItemsSource = _ocrPipeline.Fields;
            if (_ocrPipeline.Fields.Count > 0)
            {
                GridOcrFields.SelectedIndex = 0;
            }

            CmbDialogFieldName.SelectionChanged += CmbDialogFieldName_SelectionChanged;
            I18nService.LanguageChanged += ApplyTranslations;
            UpdateHeaderLogo();
            // A theme switch refreshes every themed element and then saves the session, so the
            // theme choice persists.
            ThemeManager.ThemeChanged += theme =>
            {
                UpdateThemeButtonLabel();
                UpdateHeaderLogo();
                UpdateTabButtonsStyle();
                UpdateDrawModeUi();
                SaveLastSessionSilently();
            };

            _frameTimer.Interval = TimeSpan.FromMilliseconds(50); // 20 fps
            _frameTimer.Tick += FrameTimer_Tick;

            // Both timers are only configured here. They start in MainWindow_Loaded.
            _clockTimer.Interval = TimeSpan.FromSeconds(1);
            _clockTimer.Tick += ClockTimer_Tick;

            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;

            // Cleared before the tab switch and editor sync, so these run as normal,
            // non-initializing updates.
            _isInitializing = false;
            SwitchStudioTab(1);
            SyncSelectedFieldToInlineEditor();
            UpdateDrawModeUi();
        }

        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Every normal exit is confirmed first - during a snapshot run the
            // confirmation is skipped, so the rendering loop can shut the app down.
            if (!_confirmedExit && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DRATEBEX_SNAPSHOT_DIR")))
            {
                e.Cancel = true;
                if (ExitConfirmModalOverlay != null)
                {
                    ExitConfirmModalOverlay.Visibility = Visibility.Visible;
                }
                return;
            }

            // The session is saved before the services are disposed, while their state is still
            // readable.
            SaveLastSessionSilently();
            _firebaseLive.Dispose();
            _captureManager.Dispose();
            _protocolService.Dispose();
        }

        /// <summary>
        /// Hides the overlay and leaves the window open. Closing stays cancelled because
        /// _confirmedExit is unchanged.
        /// </summary>
        private void BtnCancelExitModal_Click(object sender, RoutedEventArgs e)
        {
            if (ExitConfirmModalOverlay != null)
            {
                ExitConfirmModalOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Close raises Closing again. With the flag set, it passes the confirmation check and
        /// reaches the save and disposal steps.
        /// </summary>
        private void BtnConfirmExitModal_Click(object sender, RoutedEventArgs e)
        {
            _confirmedExit = true;
            Close();
        }

        /// <summary>
        /// An async void event handler. Everything before the await runs synchronously on load, and
        /// the wizard check runs only after any snapshot pass returns.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyTranslations();
            ResumeSavedSourceOnStartup();
            _frameTimer.Start();
            _clockTimer.Start();

            // Status events can arrive off the UI thread, so the card update is queued on the
            // dispatcher.
            _firebaseLive.StatusChanged += () => Dispatcher.BeginInvoke(UpdateFirebaseCard);
            SyncFirebaseOutputChannelState();
            UpdateFirebaseCard();
            // In a snapshot run the live service is configured but never started, so it sends
            // nothing.
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DRATEBEX_SNAPSHOT_DIR")))
            {
                _firebaseLive.Start();
            }

            _licenseMonitor.Changed += () => Dispatcher.BeginInvoke(UpdateLicenseUi);
            UpdateLicenseUi();

            // Returns at once unless DRATEBEX_SNAPSHOT_DIR is set. When it is set, the pass ends
            // in Application.Shutdown.
            await RunDevSnapshotIfRequestedAsync();

            // First launch (or a fresh config): walk the operator through the setup wizard.
            if (!_savedSessionLoaded)
            {
                OpenSetupWizard();
            }
        }

        private void BtnOpenWizard_Click(object sender, RoutedEventArgs e)
        {
            OpenSetupWizard();
        }

        /// <summary>
        /// The callback receives the path chosen in the dialog. It updates every live database
        /// channel, enabled or not. When the output editor is showing that channel type, it also
        /// splits the path into the base and sub-branch boxes. After the modal dialog closes, the
        /// service state and card are resynced.
        /// </summary>
        private void BtnFirebaseSetup_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var window = new FirebaseSetupWindow(_firebaseLive, path =>
            {
                // keep the Firebase output channel pointed at the (wizard-updated) path - and refresh the UI
                foreach (var firebaseChannel in _outputService.Channels.Where(c => c.OutputType == ScoreboardOutputType.FirebaseRealtimeDb))
                {
                    firebaseChannel.TargetHostOrUrl = path;
                }

                if (CmbOutputType?.SelectedIndex == (int)ScoreboardOutputType.FirebaseRealtimeDb)
                {
                    FirebaseLiveService.SplitPathAndSubBranch(path, out string baseBranch, out string subBranch, _firebaseLive.DatabaseUrl);
                    if (TxtOutputHostOrUrl != null) TxtOutputHostOrUrl.Text = baseBranch;
                    if (TxtFirebaseSubPath != null) TxtFirebaseSubPath.Text = subBranch;
                }

                RefreshOutputsListUi();
                SaveLastSessionSilently();
            })
            {
                Owner = this
            };

            window.ShowDialog();
            SyncFirebaseOutputChannelState();
            UpdateFirebaseCard();
        }

        private void SyncFirebaseOutputChannelState()
        {
            var firebaseChannel = _outputService.Channels.FirstOrDefault(c => c.Enabled && c.OutputType == ScoreboardOutputType.FirebaseRealtimeDb);
            var targetPath = firebaseChannel?.TargetHostOrUrl;

            if (string.IsNullOrWhiteSpace(targetPath) || targetPath == "127.0.0.1:8088")
            {
                targetPath = _firebaseLive.TargetPath;
                if (firebaseChannel != null) firebaseChannel.TargetHostOrUrl = targetPath;
            }
            else if (firebaseChannel != null)
            {
                targetPath = FirebaseLiveService.NormalizePath(targetPath, _firebaseLive.DatabaseUrl, true);
                firebaseChannel.TargetHostOrUrl = targetPath;
            }

            // Snapshot runs stop here, before the live service's state is changed.
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DRATEBEX_SNAPSHOT_DIR"))) return;
            // Activity and path are captured before SetOutputChannelState, so the check below can
            // tell whether anything changed.
            bool wasActive = _firebaseLive.HasActiveOutputChannel;
            string previousPath = _firebaseLive.TargetPath;
            _firebaseLive.SetOutputChannelState(firebaseChannel != null, targetPath);

            // A freshly enabled channel pushes the whole output block right away instead of
            // waiting for the next clock tick or app restart.
            if (firebaseChannel != null && _firebaseLive.IsConfigured && _firebaseLive.Enabled &&
                (!wasActive || previousPath != _firebaseLive.TargetPath || _firebaseLive.WriteCount == 0))
            {
                ObserveForFirebase(BuildCurrentOutputFieldsDictionary(), forceImmediate: true);
            }
        }

        /// <summary>
        /// Mirrors the live service's status onto every live database channel row.
        /// ConsecutiveFailures is used as a 0/1 flag. The checks run in order: disabled, then not
        /// configured, then Live (shows the last write time), then Retrying or AccessDenied (marked
        /// failing), and any other status. The list is refreshed only when at least one such
        /// channel exists.
        /// </summary>
        private void UpdateFirebaseCard()
        {
            TxtFirebaseCardStatus.Text = FirebaseSetupWindow.StatusText(_firebaseLive);
            BtnFirebaseSetup.Content = I18nService.T(_firebaseLive.IsConfigured ? "firebase.manage" : "firebase.set_up");

            bool changed = false;
            foreach (var channel in _outputService.Channels.Where(c => c.OutputType == ScoreboardOutputType.FirebaseRealtimeDb))
            {
                changed = true;
                channel.SentPacketsCount = _firebaseLive.WriteCount;
                if (!channel.Enabled)
                {
                    channel.ConsecutiveFailures = 0;
                    channel.LastStatus = I18nService.T("firebase.status_disabled");
                }
                else if (!_firebaseLive.IsConfigured)
                {
                    channel.ConsecutiveFailures = 1;
                    channel.LastStatus = I18nService.T("firebase.status_not_configured");
                }
                else if (_firebaseLive.Status == FirebaseLiveStatus.Live)
                {
                    channel.ConsecutiveFailures = 0;
                    channel.LastStatus = $"OK ({_firebaseLive.LastWriteMs} ms)";
                }
                else if (_firebaseLive.Status is FirebaseLiveStatus.Retrying or FirebaseLiveStatus.AccessDenied)
                {
                    channel.ConsecutiveFailures = 1;
                    channel.LastStatus = FirebaseSetupWindow.StatusText(_firebaseLive);
                }
                else
                {
                    channel.ConsecutiveFailures = 0;
                    channel.LastStatus = FirebaseSetupWindow.StatusText(_firebaseLive);
                }
            }

            if (changed)
            {
                ListActiveOutputs?.Items.Refresh();
            }
        }

        /// <summary>
        /// Does nothing unless some enabled live database channel exists.
        /// </summary>
        private void ObserveForFirebase(Dictionary<string, string> fields, bool forceImmediate = false)
        {
            bool enabled = _outputService.Channels.Any(c => c.Enabled && c.OutputType == ScoreboardOutputType.FirebaseRealtimeDb);
            if (!enabled) return;

            // A forced push confirms a value on its first reading. Simulation mode needs 3 equal
            // readings, since its values change every clock tick, and every other source needs 1.
            int confirmReadings = forceImmediate ? 1 : ((_protocolService.ActiveMode == ScoreboardDataSourceMode.CameraOcr ? _captureManager.IsSimulationSource : _protocolService.TransportType == ProtocolTransportType.Simulation) ? 3 : 1);
            var sport = _protocolService.SportBranch.ToString();
            _firebaseLive.Observe(fields, _protocolService.ReadClockRunningFlag(fields), confirmReadings, sport);
        }

        /// <summary>
        /// The wizard is modal. Its choices arrive through ApplyWizardSelection while it is open,
        /// and a null FinishedOnTab leaves the current tab unchanged.
        /// </summary>
        private void OpenSetupWizard()
        {
            var wizard = new SetupWizardWindow(_captureManager, _protocolService, SportDisplayNames(), ApplyWizardSelection)
            {
                Owner = this
            };
            wizard.ShowDialog();

            if (wizard.FinishedOnTab is int tab)
            {
                SwitchStudioTab(tab);
            }
        }

        private System.Collections.Generic.List<string> SportDisplayNames()
        {
            // the sport names exactly as the protocol/OCR combo has them
            return CmbProtocolSportBranch.Items.OfType<ComboBoxItem>()
                .Select(i => i.Content?.ToString() ?? "")
                .ToList();
        }

        /// <summary>
        /// Uses the sport enum value directly as the combo index, so the combo items must stay in
        /// enum order. The service is told the sport as well, not only the combo.
        /// </summary>
        private void ApplyWizardSelection(WizardSelection sel)
        {
            // --- sport template ---
            CmbProtocolSportBranch.SelectedIndex = (int)sel.Sport;
            _protocolService.SetSportBranch(sel.Sport);

            if (sel.Source == WizardSourceKind.Camera)
            {
                // Adds the sport's OCR fields. The grid is refreshed by hand because Items.Refresh
                // is what redraws the bound list here.
                _ocrPipeline.AddSportFields(sel.Sport);
                GridOcrFields.Items.Refresh();

                // A combined SRT/RTMP choice becomes the RTMP radio only when the source starts
                // with "rtmp", in any case. Otherwise it becomes SRT. A video file maps to the
                // simulation input, and any unlisted kind falls back to the local device.
                RadioButton inputRb = sel.CameraInput switch
                {
                    WizardCameraInput.DeckLink => RbInputDeckLink,
                    WizardCameraInput.Ndi => RbInputNdi,
                    WizardCameraInput.Omt => RbInputOmt,
                    WizardCameraInput.Rtsp => RbInputRtsp,
                    WizardCameraInput.SrtOrRtmp => sel.CameraSource.StartsWith("rtmp", StringComparison.OrdinalIgnoreCase) ? RbInputRtmp : RbInputSrt,
                    WizardCameraInput.VideoFile => RbInputSimulation,
                    _ => RbInputLocalDevice
                };
                CheckInputRadio(inputRb);

                // Stream inputs and a video file take the URL/path box. Device inputs (and NDI/OMT
                // sources) pick a matching list item, or fall back to typing the name when it is
                // not listed now.
                if (sel.CameraInput is WizardCameraInput.Rtsp or WizardCameraInput.SrtOrRtmp or WizardCameraInput.VideoFile)
                {
                    TxtCaptureStreamUrl.Text = sel.CameraSource;
                }
                else
                {
                    // The match is on exact, case-sensitive ToString text.
                    var match = CmbCaptureSourceList.Items.Cast<object>().FirstOrDefault(i => i.ToString() == sel.CameraSource);
                    if (match != null)
                    {
                        CmbCaptureSourceList.SelectedItem = match;
                    }
                    else
                    {
                        CmbCaptureSourceList.Text = sel.CameraSource;
                    }
                }
            }
            else
            {
                // --- a protocol cable ---
                RadioButton protoRb = sel.Protocol switch
                {
                    ScoreboardDataSourceMode.Binary40Basketball => RbInputProtoBinary40,
                    ScoreboardDataSourceMode.Ascii26Protocol => RbInputProtoAscii26,
                    ScoreboardDataSourceMode.FibaJsonProtocol => RbInputProtoFibaJson,
                    ScoreboardDataSourceMode.StramatelProtocol => RbInputProtoStramatel,
                    ScoreboardDataSourceMode.BodetProtocol => RbInputProtoBodet,
                    ScoreboardDataSourceMode.DaktronicsProtocol => RbInputProtoDaktronics,
                    ScoreboardDataSourceMode.SwissTimingProtocol => RbInputProtoSwissTiming,
                    _ => RbInputProtoCustomAuto
                };
                CheckInputRadio(protoRb);

                bool isNetwork = sel.Source == WizardSourceKind.NetworkCable;
                // The TCP client maps to index 1 and the UDP listener to index 2. Any other
                // transport maps to 0.
                CmbProtocolLinkMode.SelectedIndex = isNetwork ? 1 : 0; // 0 = COM/USB/Serial, 1 = TCP/UDP
                if (isNetwork)
                {
                    CmbProtocolTransport.SelectedIndex = sel.NetworkTransport switch
                    {
                        ProtocolTransportType.TcpClient => 1,
                        ProtocolTransportType.UdpListener => 2,
                        _ => 0
                    };
                    TxtProtocolHost.Text = sel.NetworkTransport == ProtocolTransportType.TcpClient ? sel.NetworkHost : "0.0.0.0";
                    TxtProtocolPort.Text = sel.NetworkPort.ToString();
                }
                else
                {
                    CmbProtocolComPort.Text = sel.ComPort;
                }
            }

            // The source starts only after every control reflects the wizard's choice. The field
            // mappings are then rebuilt and the session saved.
            StartSelectedSource(false);
            RebuildVmixFieldMappingRows();
            SaveLastSessionSilently();
        }

        /// <summary>
        /// Checking a radio that is already checked raises no Checked, so the layout is refreshed
        /// here the way CaptureInputType_Changed would.
        /// </summary>
        private void CheckInputRadio(RadioButton radio)
        {
            if (radio.IsChecked == true) CaptureInputType_Changed(radio, new RoutedEventArgs());
            else radio.IsChecked = true;
        }

        /// <summary>Renders each studio tab into DRATEBEX_SNAPSHOT_DIR (a side channel for verifying /
        /// fixing the UI render) and exits. No effect unless that environment variable is set.</summary>
        private async System.Threading.Tasks.Task RunDevSnapshotIfRequestedAsync()
        {
            // Each of tabs 1 to 5 is shown, given 1200 ms to lay out and render, and saved as
            // tabN.png.
            string? dir = Environment.GetEnvironmentVariable("DRATEBEX_SNAPSHOT_DIR");
            if (string.IsNullOrWhiteSpace(dir)) return;
            System.IO.Directory.CreateDirectory(dir);

            // DRATEBEX_SNAPSHOT_THEME=light renders a light-appearance variant
            if (Environment.GetEnvironmentVariable("DRATEBEX_SNAPSHOT_THEME") == "light")
            {
                ThemeManager.ApplyTheme("light");
            }

            for (int tab = 1; tab <= 5; tab++)
            {
                SwitchStudioTab(tab);
                await System.Threading.Tasks.Task.Delay(1200);

                var root = (FrameworkElement)Content;
                var dpi = VisualTreeHelper.GetDpi(this);
                // The bitmap is sized in device pixels. Example: a 1280-wide root at a 1.5 scale
                // gives 1920 pixels at 144 dpi, so the PNG matches the screen sharpness.
                var bmp = new RenderTargetBitmap((int)(root.ActualWidth * dpi.DpiScaleX), (int)(root.ActualHeight * dpi.DpiScaleY), 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
                bmp.Render(root);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmp));
                // The using declaration closes each file at the end of its loop pass, before the
                // next tab is shown.
                using var fs = System.IO.File.Create(System.IO.Path.Combine(dir, $"tab{tab}.png"));
                encoder.Save(fs);
            }

            // The wizard and the live database setup dialog are captured after the tabs, then the
            // whole application shuts down.
            await SnapshotWizardAsync(dir);
            await SnapshotFirebaseSetupAsync(dir);

            Application.Current.Shutdown();
        }

        /// <summary>
        /// Opened modeless with no path callback, so the method can await the 400 ms render delay
        /// and then capture it.
        /// </summary>
        private async System.Threading.Tasks.Task SnapshotFirebaseSetupAsync(string dir)
        {
            var window = new FirebaseSetupWindow(_firebaseLive, null) { Owner = this };
            window.ShowRulesStepForSnapshot();
            window.Show();
            await System.Threading.Tasks.Task.Delay(400);

            var root = (FrameworkElement)window.Content;
            // Fixed at 96 dpi, so the image size equals the content size in device-independent
            // units, unlike the tab shots.
            var bmp = new RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            var drawingVisual = new DrawingVisual();
            using (var dc = drawingVisual.RenderOpen())
            {
                // The window background is painted first and the content drawn over it through a
                // VisualBrush, so transparent areas of the content show that background in the
                // PNG.
                dc.DrawRectangle(window.Background, null, new System.Windows.Rect(0, 0, root.ActualWidth, root.ActualHeight));
                dc.DrawRectangle(new VisualBrush(root), null, new System.Windows.Rect(0, 0, root.ActualWidth, root.ActualHeight));
            }
            bmp.Render(drawingVisual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using var fs = System.IO.File.Create(System.IO.Path.Combine(dir, "firebase_setup.png"));
            encoder.Save(fs);
            window.Close();
        }

        /// <summary>
        /// The wizard gets a no-op selection callback, so a snapshot never changes the real
        /// configuration.
        /// </summary>
        private async System.Threading.Tasks.Task SnapshotWizardAsync(string dir)
        {
            var wizard = new SetupWizardWindow(_captureManager, _protocolService, SportDisplayNames(), _ => { })
            {
                Owner = this
            };
            wizard.Show();

            // Each entry is a wizard step, the source kind that step depends on, and the file name
            // suffix. The seven entries produce seven wizard_*.png files.
            var pages = new[]
            {
                (1, WizardSourceKind.Camera, "source"),
                (2, WizardSourceKind.Camera, "sport"),
                (3, WizardSourceKind.Camera, "camera"),
                (3, WizardSourceKind.SerialCable, "console"),
                (4, WizardSourceKind.SerialCable, "serial"),
                (4, WizardSourceKind.NetworkCable, "network"),
                (5, WizardSourceKind.SerialCable, "live")
            };
            foreach (var (step, source, name) in pages)
            {
                wizard.ShowStepForSnapshot(step, source);
                await System.Threading.Tasks.Task.Delay(400);

                var root = (FrameworkElement)wizard.Content;
                var bmp = new RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                var drawingVisual = new DrawingVisual();
                using (var dc = drawingVisual.RenderOpen())
                {
                    dc.DrawRectangle(wizard.Background, null, new System.Windows.Rect(0, 0, root.ActualWidth, root.ActualHeight));
                    dc.DrawRectangle(new VisualBrush(root), null, new System.Windows.Rect(0, 0, root.ActualWidth, root.ActualHeight));
                }
                bmp.Render(drawingVisual);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmp));
                using var fs = System.IO.File.Create(System.IO.Path.Combine(dir, "wizard_" + name + ".png"));
                encoder.Save(fs);
            }

            wizard.Close();
        }

        /// <summary>
        /// Lists the machine's serial ports. When none are found, "COM1" and "COM3" are offered so
        /// the combo is never empty. The first entry is then selected.
        /// </summary>
        private void PopulateSerialPorts()
        {
            CmbProtocolComPort?.Items.Clear();
            var ports = SerialPort.GetPortNames();
            if (ports.Length == 0)
            {
                CmbProtocolComPort?.Items.Add("COM1");
                CmbProtocolComPort?.Items.Add("COM3");
            }
            else
            {
                foreach (var port in ports)
                {
                    CmbProtocolComPort?.Items.Add(port);
                }
            }

            if (CmbProtocolComPort != null && CmbProtocolComPort.Items.Count > 0)
            {
                CmbProtocolComPort.SelectedIndex = 0;
            }
        }
    }
}
