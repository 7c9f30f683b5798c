/*
 * Starts the scoreboard input the operator chose, and runs the outputs tab: editing output
 * channels and mapping source fields to vMix field names. StartSelectedSource takes one of two
 * paths. Any non-OCR protocol mode starts a transport listener and returns early; camera OCR mode
 * starts one capture source chosen by the input radio buttons. Output channels live in
 * _outputService.Channels and ListActiveOutputs mirrors them. Selecting a channel loads its values
 * into the editor while _isInitializing is raised, and Save/Add write the editor back through
 * ApplyUiToOutputChannel. Field mapping keeps GlobalFieldMapping, each channel's FieldMapping, the
 * OCR and protocol fields and the mapping rows in step, and most changes end with
 * SaveLastSessionSilently.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System;
using System.Windows;
using System.Windows.Controls;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using AlreDex.Desktop.Services;
using AlreDex.Desktop.Vision;

namespace AlreDex.Desktop
{
    public partial class MainWindow
    {
        /// <summary>
        /// The interactive flag decides whether problems pop up a message box and whether
        /// simulation outputs may turn on. When it is false, failures only update the summary text
        /// or return silently.
        /// </summary>
        private void StartSelectedSource(bool interactive)
        {
            bool started;
            // Every mode other than CameraOcr is a protocol data source. That path returns before
            // any capture setting below is read.
            if (_protocolService.ActiveMode != ScoreboardDataSourceMode.CameraOcr)
            {
                // Validation runs before anything is started. A non-null error is shown in the
                // summary and in the badge, if present, and nothing is started.
                string? protocolCheckError = ValidateProtocolConnection();
                if (protocolCheckError != null)
                {
                    TxtActiveCaptureSummary.Text = protocolCheckError;
                    if (TxtProtocolStatusBadge != null) TxtProtocolStatusBadge.Text = protocolCheckError;
                    if (interactive)
                        MessageBox.Show(protocolCheckError, I18nService.T("capture.title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Simulation outputs are switched off on this path whether or not the listener
                // then starts.
                _simulationOutputsEnabled = false;
                // The connection settings in the UI are pushed into the service before
                // StartTransportListener, so the listener uses what is shown on screen.
                SyncProtocolServiceConnectionFromUi(forceHardwareTransport: true);
                var (ok, message) = _protocolService.StartTransportListener();
                started = ok;

                TxtActiveCaptureSummary.Text = message;
                if (TxtProtocolStatusBadge != null) TxtProtocolStatusBadge.Text = message;
                // The session is saved even when the listener failed to start.
                SaveLastSessionSilently();

                if (!started && interactive)
                    MessageBox.Show(message, I18nService.T("capture.title"), MessageBoxButton.OK, MessageBoxImage.Warning);

                return;
            }

            // These fallbacks are used when a combo has no selection.
            string resolution = CmbCaptureResolution.SelectedItem?.ToString() ?? "1920x1080";
            string fps = CmbCaptureFps.SelectedItem?.ToString() ?? "30";
            string format = CmbCaptureFormat.SelectedItem?.ToString() ?? "Any";

            // Local devices and DeckLink share the device list and the start call; only the last
            // argument tells them apart.
            if (RbInputLocalDevice.IsChecked == true || RbInputDeckLink.IsChecked == true)
            {
                var selected = CmbCaptureSourceList.SelectedItem as CaptureDeviceInfo;
                if (selected == null)
                {
                    // With nothing selected, a non-interactive start returns without changing the
                    // summary or saving the session.
                    if (!interactive) return;
                    MessageBox.Show(RbInputDeckLink.IsChecked == true
                        ? I18nService.T("capture.bmd_not_found")
                        : I18nService.T("capture.device_not_found"), I18nService.T("capture.title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A negative DirectShowIndex means there is no DirectShow slot, so the list Index
                // is used instead. For example, DirectShowIndex -1 with Index 2 opens device 2.
                int capIndex = selected.DirectShowIndex >= 0 ? selected.DirectShowIndex : selected.Index;
                string capName = selected.Name;

                // Only the generic format choices are replaced by the device's preferred FourCC.
                // An explicit format, or a device with no preference, passes through unchanged.
                if (format == "Any" || format == "Automatic")
                {
                    if (!string.IsNullOrEmpty(selected.PreferredFourCc))
                        format = selected.PreferredFourCc;
                }

                started = _captureManager.StartLocalDeviceCapture(
                    capIndex, capName, resolution, fps, format, RbInputDeckLink.IsChecked == true);
            }
            else if (RbInputNdi.IsChecked == true)
            {
                // The name is read from the combo's text rather than its selected item, so a typed
                // name also works. The localized "not found" placeholder counts as no source.
                string sourceName = CmbCaptureSourceList.Text.Trim();
                if (string.IsNullOrWhiteSpace(sourceName) || sourceName == I18nService.T("capture.ndi_not_found"))
                {
                    if (!interactive) return;
                    MessageBox.Show(I18nService.T("capture.ndi_not_found"), I18nService.T("capture.title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                started = _captureManager.StartNdiCapture(sourceName);
            }
            else if (RbInputOmt.IsChecked == true)
            {
                // Same rule as the NDI branch, using the OMT placeholder text.
                string sourceName = CmbCaptureSourceList.Text.Trim();
                if (string.IsNullOrWhiteSpace(sourceName) || sourceName == I18nService.T("capture.omt_not_found"))
                {
                    if (!interactive) return;
                    MessageBox.Show(I18nService.T("capture.omt_not_found"), I18nService.T("capture.title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                started = _captureManager.StartOmtCapture(sourceName);
            }
            else if (RbInputRtsp.IsChecked == true)
            {
                // Only protocol index 1 selects TCP; every other index, including -1, gives false.
                bool isTcp = CmbRtspProtocol.SelectedIndex == 1;
                started = _captureManager.StartNetworkStreamCapture(CaptureInputType.RtspStream, TxtCaptureStreamUrl.Text.Trim(), isTcp);
            }
            else if (RbInputRtmp.IsChecked == true)
            {
                // RTMP and SRT always pass false for the TCP flag.
                started = _captureManager.StartNetworkStreamCapture(CaptureInputType.RtmpStream, TxtCaptureStreamUrl.Text.Trim(), false);
            }
            else if (RbInputSrt.IsChecked == true)
            {
                started = _captureManager.StartNetworkStreamCapture(CaptureInputType.SrtStream, TxtCaptureStreamUrl.Text.Trim(), false);
            }
            else
            {
                // When no input radio is checked, the URL box is treated as a file or sample path.
                started = _captureManager.StartFileOrSampleCapture(TxtCaptureStreamUrl.Text.Trim());
            }

            // Simulation outputs turn on only when an operator starts a simulation source by hand.
            // A non-interactive start, or one that failed, never enables them.
            _simulationOutputsEnabled = interactive && started && _captureManager.IsSimulationSource;
            // The summary comes from the capture manager whether or not the start succeeded.
            TxtActiveCaptureSummary.Text = _captureManager.ActiveSourceSummary;
            // Flags the warp to be prepared again, since the frames may now come from a different
            // source.
            _warpNeedsPrepare = true;
            SaveLastSessionSilently();

            if (!started && interactive)
                MessageBox.Show(I18nService.T("capture.err_open_failed"), I18nService.T("capture.title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    public partial class MainWindow
    {
        // =====================================================================
        // TAB 3: OUTPUTS
        // =====================================================================
        private void InitializeOutputTabUi()
        {
            // The combo is null before the window's controls exist, so nothing is set up in that
            // case.
            if (CmbOutputType == null) return;
            CmbOutputType.SelectedIndex = 0;
            RefreshOutputsListUi();
            if (ListActiveOutputs.Items.Count > 0)
            {
                ListActiveOutputs.SelectedIndex = 0;
            }
        }

        private void RefreshOutputsListUi()
        {
            if (ListActiveOutputs == null) return;
            // Firebase channel state is synced before the list is rebuilt, so the rebuilt items
            // reflect it.
            SyncFirebaseOutputChannelState();
            UpdateFirebaseCard();
            // The old selection index is kept and clamped into the new range. For example, index 4
            // with 3 items becomes 2, and -1 becomes 0.
            int previousIndex = ListActiveOutputs.SelectedIndex;
            ListActiveOutputs.Items.Clear();
            foreach (var ch in _outputService.Channels)
            {
                ListActiveOutputs.Items.Add(ch);
            }
            if (ListActiveOutputs.Items.Count > 0)
            {
                ListActiveOutputs.SelectedIndex = Math.Clamp(previousIndex, 0, ListActiveOutputs.Items.Count - 1);
            }
        }

        private void CmbOutputType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skipped during initialization or channel loading, and while the panels are still
            // null.
            if (_isInitializing || PanelOutputNetworkTarget == null || PanelOutputFileTarget == null) return;
            
            // The combo index is cast straight to the enum, so the item order must match
            // ScoreboardOutputType. Values outside 0..14 are clamped; for example, -1 becomes 0.
            var typeSelected = (ScoreboardOutputType)Math.Clamp(CmbOutputType.SelectedIndex, 0, 14);
            // Exactly these four types write files; every other type shows the network target
            // panel.
            bool isFileBased = (typeSelected == ScoreboardOutputType.TxtFile ||
                                typeSelected == ScoreboardOutputType.MultipleTxtFiles ||
                                typeSelected == ScoreboardOutputType.XmlFile ||
                                typeSelected == ScoreboardOutputType.CsvFile);

            PanelOutputFileTarget.Visibility = isFileBased ? Visibility.Visible : Visibility.Collapsed;
            PanelOutputNetworkTarget.Visibility = isFileBased ? Visibility.Collapsed : Visibility.Visible;

            if (LblOutputHostOrUrl != null)
            {
                LblOutputHostOrUrl.Text = typeSelected == ScoreboardOutputType.FirebaseRealtimeDb
                    ? I18nService.T("output.firebase_path_label")
                    : I18nService.T("output.host_or_url_label");
            }

            if (PanelFirebaseSubPath != null)
            {
                PanelFirebaseSubPath.Visibility = typeSelected == ScoreboardOutputType.FirebaseRealtimeDb
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (typeSelected == ScoreboardOutputType.FirebaseRealtimeDb)
            {
                // Splits the live service's target path into a base path and a sub-branch to
                // prefill the Firebase boxes.
                FirebaseLiveService.SplitPathAndSubBranch(_firebaseLive.TargetPath, out string basePath, out string subPath, _firebaseLive.DatabaseUrl);
                // The host box is overwritten only when it is empty, still holds the network
                // default, or contains '/', so a user-typed host without a slash is kept.
                if (string.IsNullOrWhiteSpace(TxtOutputHostOrUrl.Text) ||
                    TxtOutputHostOrUrl.Text == "127.0.0.1:8088" ||
                    TxtOutputHostOrUrl.Text.Contains('/'))
                {
                    TxtOutputHostOrUrl.Text = basePath;
                }

                if (TxtFirebaseSubPath != null && string.IsNullOrWhiteSpace(TxtFirebaseSubPath.Text))
                {
                    TxtFirebaseSubPath.Text = subPath;
                }

                // Only an empty name or the vMix default name is replaced by the Firebase title.
                if (string.IsNullOrWhiteSpace(TxtOutputChannelName.Text) || TxtOutputChannelName.Text == "vMix Live Scorebug")
                {
                    TxtOutputChannelName.Text = I18nService.T("firebase.title");
                }

                // e is null when ListActiveOutputs_SelectionChanged calls this after loading a
                // channel. Only a real combo change forces Enabled on, so a loaded channel keeps
                // its saved state.
                if (e != null && ChkOutputEnabled != null)
                {
                    ChkOutputEnabled.IsChecked = true;
                }
            }
            else if (!isFileBased)
            {
                // Leaving Firebase for a network type: if the host box still holds the Firebase
                // path and has neither ':' nor '.', it goes back to the local default.
                FirebaseLiveService.SplitPathAndSubBranch(_firebaseLive.TargetPath, out string basePath, out _, _firebaseLive.DatabaseUrl);
                if (TxtOutputHostOrUrl.Text == _firebaseLive.TargetPath || TxtOutputHostOrUrl.Text == basePath)
                {
                    if (!TxtOutputHostOrUrl.Text.Contains(':') && !TxtOutputHostOrUrl.Text.Contains('.'))
                    {
                        TxtOutputHostOrUrl.Text = "127.0.0.1:8088";
                    }
                }
            }

            if (PanelVmixInputNum != null)
                PanelVmixInputNum.Visibility = (typeSelected == ScoreboardOutputType.VmixApi || typeSelected == ScoreboardOutputType.VmixApi2) ? Visibility.Visible : Visibility.Collapsed;

            if (PanelHttpOrCasparExtra != null)
                PanelHttpOrCasparExtra.Visibility = (typeSelected == ScoreboardOutputType.CasparCgApi || typeSelected == ScoreboardOutputType.HttpClient) ? Visibility.Visible : Visibility.Collapsed;

            // Auto-fill a default name/path when a file type is selected and the box is empty
            if (isFileBased && string.IsNullOrWhiteSpace(TxtOutputFilePath.Text))
            {
                // MultipleTxtFiles gets a folder ("txt"); every other file type gets a single file
                // in the export directory. A path the user already typed is never replaced.
                TxtOutputFilePath.Text = typeSelected switch
                {
                    ScoreboardOutputType.MultipleTxtFiles => Path.Combine(_outputService.ExportDirectory, "txt"),
                    ScoreboardOutputType.XmlFile => Path.Combine(_outputService.ExportDirectory, "scoreboard.xml"),
                    ScoreboardOutputType.CsvFile => Path.Combine(_outputService.ExportDirectory, "scoreboard.csv"),
                    _ => Path.Combine(_outputService.ExportDirectory, "scoreboard.txt")
                };
            }
        }

        private void ListActiveOutputs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores any selection that is not a channel, including a cleared selection.
            if (ListActiveOutputs.SelectedItem is not ScoreboardOutputChannel ch) return;

            // Raising _isInitializing makes the type and enabled handlers ignore the changes made
            // below. The previous value is restored rather than cleared, so an outer
            // initialization stays in effect.
            bool prevInit = _isInitializing;
            _isInitializing = true;

            // Relies on the combo item order matching the enum, the same as the clamp in the type
            // handler.
            CmbOutputType.SelectedIndex = (int)ch.OutputType;
            TxtOutputChannelName.Text = ch.Name;
            if (ch.OutputType == ScoreboardOutputType.FirebaseRealtimeDb)
            {
                FirebaseLiveService.SplitPathAndSubBranch(ch.TargetHostOrUrl, out string basePath, out string subPath, _firebaseLive.DatabaseUrl);
                TxtOutputHostOrUrl.Text = basePath;
                if (TxtFirebaseSubPath != null)
                {
                    TxtFirebaseSubPath.Text = subPath;
                }
            }
            else
            {
                TxtOutputHostOrUrl.Text = ch.TargetHostOrUrl;
            }
            TxtOutputFilePath.Text = ch.TargetFilePathOrFolder;
            TxtOutputVmixInput.Text = ch.VmixInputNumberOrName;
            // The method combo shows the channel's own format, so saving keeps it.
            CmbOutputHttpMethod.SelectedItem = CmbOutputHttpMethod.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(item => item.Content?.ToString() == ch.HttpMethodFormat);
            // A CasparCG channel shows its channel-layer in the same box.
            if (ch.OutputType == ScoreboardOutputType.CasparCgApi) CmbOutputHttpMethod.Text = ch.CasparChannelLayer;
            // The padding combo index is taken to equal the OutputPaddingMode value.
            CmbOutputPadding.SelectedIndex = (int)ch.Padding;
            ChkOutputOncePerSec.IsChecked = ch.SendOncePerSecond;
            ChkOutputEnabled.IsChecked = ch.Enabled;

            _isInitializing = prevInit;
            // Called once the flag is restored, so the panel visibility matches the loaded type;
            // the null e keeps ChkOutputEnabled as loaded.
            CmbOutputType_SelectionChanged(sender, null);
        }

        private void ChkOutputEnabled_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            var selected = ListActiveOutputs?.SelectedItem as ScoreboardOutputChannel;
            // The checkbox writes to the channel only when the type combo still shows that
            // channel's type. A toggle made while the editor is set to another type changes
            // nothing stored.
            if (selected != null && (int)selected.OutputType == Math.Clamp(CmbOutputType.SelectedIndex, 0, 14))
            {
                selected.Enabled = ChkOutputEnabled.IsChecked == true;
                RefreshOutputsListUi();
                SaveLastSessionSilently();
            }
        }

        private void BtnSaveOutputChannel_Click(object sender, RoutedEventArgs e)
        {
            var selected = ListActiveOutputs.SelectedItem as ScoreboardOutputChannel;
            // With no channel selected, saving behaves like Add.
            if (selected == null)
            {
                BtnAddNewOutputChannel_Click(sender, e);
                return;
            }

            // Overwrites every setting of the selected channel from the editor, then rebuilds the
            // list and preview.
            ApplyUiToOutputChannel(selected);
            RefreshOutputsListUi();
            UpdateLiveOutputPreviewText(BuildCurrentOutputFieldsDictionary());
            SaveLastSessionSilently();
        }

        private void BtnAddNewOutputChannel_Click(object sender, RoutedEventArgs e)
        {
            // A new channel is forced on before the editor is read, so it starts enabled.
            if (ChkOutputEnabled != null) ChkOutputEnabled.IsChecked = true;
            var newCh = new ScoreboardOutputChannel();
            ApplyUiToOutputChannel(newCh);
            if (string.IsNullOrWhiteSpace(newCh.Name))
            {
                // An empty name falls back to the type's display name.
                newCh.Name = ScoreboardOutputService.GetOutputTypeDisplayName(newCh.OutputType);
            }
            _outputService.Channels.Add(newCh);
            RefreshOutputsListUi();
            // Selects the appended channel, which fires ListActiveOutputs_SelectionChanged and
            // reloads the editor from it.
            ListActiveOutputs.SelectedIndex = ListActiveOutputs.Items.Count - 1;
            UpdateLiveOutputPreviewText(BuildCurrentOutputFieldsDictionary());
            SaveLastSessionSilently();
        }

        private void ApplyUiToOutputChannel(ScoreboardOutputChannel ch)
        {
            // Called before any setting is written, for both existing and new channels.
            ch.ResetDeliveryState();
            ch.OutputType = (ScoreboardOutputType)Math.Clamp(CmbOutputType.SelectedIndex, 0, 14);
            ch.Name = TxtOutputChannelName.Text.Trim();
            // For Firebase, the host box and the sub-path box are combined into one stored target.
            // It is then split again so both boxes show the normalized parts, and the live service
            // is pointed at that target.
            ch.TargetHostOrUrl = ch.OutputType == ScoreboardOutputType.FirebaseRealtimeDb
                ? FirebaseLiveService.CombinePathAndSubBranch(
                    TxtOutputHostOrUrl.Text,
                    TxtFirebaseSubPath?.Text,
                    _firebaseLive.DatabaseUrl)
                : TxtOutputHostOrUrl.Text.Trim();
            if (ch.OutputType == ScoreboardOutputType.FirebaseRealtimeDb)
            {
                FirebaseLiveService.SplitPathAndSubBranch(ch.TargetHostOrUrl, out string basePath, out string subPath, _firebaseLive.DatabaseUrl);
                TxtOutputHostOrUrl.Text = basePath;
                if (TxtFirebaseSubPath != null)
                {
                    TxtFirebaseSubPath.Text = subPath;
                }
                _firebaseLive.SetTargetPath(ch.TargetHostOrUrl);
            }
            ch.TargetFilePathOrFolder = TxtOutputFilePath.Text.Trim();
            // Store only the input's number/ID (ignore metadata appended in the editable ComboBox)
            ch.VmixInputNumberOrName = ExtractCleanVmixInputValue(TxtOutputVmixInput.Text);
            // When no method item is selected, "POST JSON" is stored.
            ch.HttpMethodFormat = (CmbOutputHttpMethod.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "POST JSON";
            // For CasparCG the box carries the channel-layer text ("1-20"); a method item left
            // selected there is no layer, so the channel keeps its own.
            if (ch.OutputType == ScoreboardOutputType.CasparCgApi && CmbOutputHttpMethod.SelectedItem == null)
                ch.CasparChannelLayer = CmbOutputHttpMethod.Text.Trim();
            // An out-of-range padding index is clamped to 0..2; for example, -1 gives mode 0.
            ch.Padding = (OutputPaddingMode)Math.Clamp(CmbOutputPadding.SelectedIndex, 0, 2);
            ch.SendOncePerSecond = ChkOutputOncePerSec.IsChecked == true;
            ch.Enabled = ChkOutputEnabled.IsChecked == true;
        }

        /// <summary>
        /// Blank input gives "1". "3 - Scorebug" gives "3". Text without " - " is returned trimmed,
        /// for example "Scorebug".
        /// </summary>
        private static string ExtractCleanVmixInputValue(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "1";
            string trimmed = raw.Trim();
            // If it is a discovered item in the form "N - Title", extract the number
            int sep = trimmed.IndexOf(" - ", StringComparison.Ordinal);
            if (sep > 0) return trimmed.Substring(0, sep).Trim();
            return trimmed;
        }

        // =====================================================================
        // TAB 3: FIELD MAPPING
        // =====================================================================
        // Rebuilds the mapping rows safely, preserving the user's saved custom assignments
        private void RebuildVmixFieldMappingRows()
        {
            // Rows are always rebuilt from scratch; the saved assignments live in
            // GlobalFieldMapping, not in the rows.
            VmixFieldMappingRows.Clear();

            // Protocol fields use this precedence: the field's own name wins and is written to the
            // global map. Otherwise a non-blank global entry is copied back onto the field.
            // Otherwise the global map gets the default Key.Text and the field is left blank.
            if (_protocolService.ActiveMode != ScoreboardDataSourceMode.CameraOcr)
            {
                foreach (var field in _protocolService.ActiveFields)
                {
                    if (!string.IsNullOrWhiteSpace(field.VmixFieldName))
                    {
                        _outputService.GlobalFieldMapping[field.Key] = field.VmixFieldName;
                    }
                    else if (_outputService.GlobalFieldMapping.TryGetValue(field.Key, out var glob) && !string.IsNullOrWhiteSpace(glob))
                    {
                        field.VmixFieldName = glob;
                    }
                    else
                    {
                        _outputService.GlobalFieldMapping[field.Key] = field.Key + ".Text";
                    }

                    // Disabled fields still get a mapping entry but no row.
                    if (!field.Enabled) continue;

                    VmixFieldMappingRows.Add(new VmixFieldMappingRow
                    {
                        SourceKey = field.Key,
                        SourceDisplay = field.DisplayName,
                        // The global entry holds the target in all three cases, the default too.
                        TargetFieldName = _outputService.GlobalFieldMapping[field.Key]
                    });
                }
                return;
            }

            // Refresh the base mapping with the active OCR fields
            foreach (var f in _ocrPipeline.Fields)
            {
                // For OCR fields, the field's own name wins. An existing global entry is kept even
                // if it is blank, and only a missing key gets Name.Text.
                if (!string.IsNullOrWhiteSpace(f.VmixFieldName))
                {
                    _outputService.GlobalFieldMapping[f.Name] = f.VmixFieldName;
                }
                else if (!_outputService.GlobalFieldMapping.ContainsKey(f.Name))
                {
                    _outputService.GlobalFieldMapping[f.Name] = f.Name + ".Text";
                }
            }
            
            // Make sure the dynamic preset fields are registered
            if (!_outputService.GlobalFieldMapping.ContainsKey("HomeName")) _outputService.GlobalFieldMapping["HomeName"] = "HomeName.Text";
            if (!_outputService.GlobalFieldMapping.ContainsKey("AwayName")) _outputService.GlobalFieldMapping["AwayName"] = "AwayName.Text";

            // OCR names plus the two team-name keys, deduplicated case-insensitively, with the
            // first spelling kept. The team keys only add rows when no OCR field already uses
            // those names.
            var baseKeys = _ocrPipeline.Fields.Select(f => f.Name).Concat(new[] { "HomeName", "AwayName" }).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            foreach (var key in baseKeys)
            {
                // The team keys get a localized label with the key in brackets; other keys use the
                // vision engine's localized name.
                string displayName = key.Equals("HomeName", StringComparison.OrdinalIgnoreCase)
                    ? I18nService.T("scoreboard.home_team") + " (HomeName)"
                    : key.Equals("AwayName", StringComparison.OrdinalIgnoreCase)
                    ? I18nService.T("scoreboard.away_team") + " (AwayName)"
                    : DratebexVisionEngine.GetLocalizedFieldName(key);

                // A blank stored target shows as Key.Text in the row without changing the global
                // map.
                string assignedTarget = _outputService.GlobalFieldMapping.TryGetValue(key, out var mapped) && !string.IsNullOrWhiteSpace(mapped)
                    ? mapped
                    : key + ".Text";

                VmixFieldMappingRows.Add(new VmixFieldMappingRow
                {
                    SourceKey = key,
                    SourceDisplay = displayName,
                    TargetFieldName = assignedTarget
                });
            }
        }

        // Applies individual mapping changes
        private void ApplySingleVmixFieldMapping(string sourceKey, string? newTargetField)
        {
            // A blank key is ignored without saving.
            if (string.IsNullOrWhiteSpace(sourceKey)) return;

            // A blank target resets to the default; for example, key "Clock" with "" becomes
            // "Clock.Text". Otherwise the target is trimmed.
            string cleanedTarget = string.IsNullOrWhiteSpace(newTargetField) ? (sourceKey + ".Text") : newTargetField.Trim();

            // Update global
            _outputService.GlobalFieldMapping[sourceKey] = cleanedTarget;

            // Update all existing channels to keep them resilient
            foreach (var ch in _outputService.Channels)
            {
                // Every channel's own mapping is overwritten for this key, replacing any
                // per-channel value.
                ch.FieldMapping[sourceKey] = cleanedTarget;
            }

            // Sync the pipeline's active region so the name changes persist
            var regionMatch = _ocrPipeline.Fields.FirstOrDefault(f => string.Equals(f.Name, sourceKey, StringComparison.OrdinalIgnoreCase));
            if (regionMatch != null && regionMatch.VmixFieldName != cleanedTarget)
            {
                regionMatch.VmixFieldName = cleanedTarget;
            }

            var protoRegion = _protocolService.ActiveFields.FirstOrDefault(f => string.Equals(f.Key, sourceKey, StringComparison.OrdinalIgnoreCase));
            if (protoRegion != null && protoRegion.VmixFieldName != cleanedTarget)
            {
                protoRegion.VmixFieldName = cleanedTarget;
            }

            var matchingRow = VmixFieldMappingRows.FirstOrDefault(r => string.Equals(r.SourceKey, sourceKey, StringComparison.OrdinalIgnoreCase));
            if (matchingRow != null && matchingRow.TargetFieldName != cleanedTarget)
            {
                matchingRow.TargetFieldName = cleanedTarget;
            }
            
            // Ensure the resulting parameter is in the ComboBox's discovered list
            if (!DiscoveredVmixFieldNames.Contains(cleanedTarget))
            {
                DiscoveredVmixFieldNames.Add(cleanedTarget);
            }

            // The preview is rebuilt only while tab index 3 is active; the session is saved either
            // way.
            if (_activeTabIndex == 3)
            {
                UpdateLiveOutputPreviewText(BuildCurrentOutputFieldsDictionary());
            }
            SaveLastSessionSilently();
        }

        // =====================================================================
        // VMIX DISCOVERY FETCH (REAL API POLLING)
        // =====================================================================
        private async void BtnFetchVmixFields_Click(object sender, RoutedEventArgs e)
        {
            string host = TxtOutputHostOrUrl.Text.Trim();
            TxtVmixFetchStatus.Text = I18nService.T("output.vmix_fetching");

            var (success, statusMsg, inputs) = await _outputService.FetchVmixInputsAndFieldsAsync(host);

            // On failure the status shows the reason, and the input list and discovered names are
            // left as they were.
            if (!success)
            {
                TxtVmixFetchStatus.Text = I18nService.T("output.vmix_fetch_failed") + ": " + statusMsg;
                return;
            }

            // Keeps the fetched inputs for later use by other handlers.
            _discoveredVmixInputs = inputs;

            // The current choice is reduced to its number or ID before the combo items are
            // replaced, so it can be matched against the fetched inputs.
            string prevInput = ExtractCleanVmixInputValue(TxtOutputVmixInput.Text);

            // Fill the editable ComboBox with VmixTitleInputInfo objects (ToString returns "N - Title")
            TxtOutputVmixInput.Items.Clear();
            foreach (var inputInfo in inputs)
            {
                TxtOutputVmixInput.Items.Add(inputInfo);

                // Register each input's text fields in the discovered field list
                foreach (var fieldName in inputInfo.TextFields)
                {
                    if (!DiscoveredVmixFieldNames.Contains(fieldName))
                        DiscoveredVmixFieldNames.Add(fieldName);
                }
            }

            if (inputs.Count > 0)
            {
                // Matches the previous value by number or by title, ignoring case, and otherwise
                // takes the first input. For example, a previous "scorebug" matches the input
                // titled "Scorebug".
                var selectedMatch = inputs.FirstOrDefault(i => i.Number == prevInput || string.Equals(i.Title, prevInput, StringComparison.OrdinalIgnoreCase))
                                    ?? inputs[0];

                // The box gets the number alone, which ExtractCleanVmixInputValue leaves
                // unchanged.
                TxtOutputVmixInput.Text = selectedMatch.Number;

                PopulateDiscoveredFieldsFromInput(selectedMatch);

                TxtVmixFetchStatus.Text = $"✓ {statusMsg} — Input {selectedMatch.Number}: {selectedMatch.Title} " +
                    $"({I18nService.T("output.vmix_fields_loaded", new() { ["count"] = selectedMatch.TextFields.Count.ToString() })})";
            }
            else
            {
                // With no inputs returned, the earlier value is put back and only the status
                // message is shown.
                TxtOutputVmixInput.Text = prevInput;
                TxtVmixFetchStatus.Text = "✓ " + statusMsg;
            }
        }
    }
}
