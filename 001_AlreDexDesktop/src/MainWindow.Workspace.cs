/*
 * Saves and restores the whole main-window workspace as one indented JSON document: the OCR
 * profile, the chosen input radio button, capture settings, protocol configuration,
 * field-to-output mapping, output channels, team names, theme and language. Export starts from the
 * OCR pipeline's own profile JSON and adds keys to that object. Import passes the same text first
 * to the OCR pipeline, then to the output and protocol services, then applies the UI keys while
 * _isInitializing is set. The radio helpers convert between the checked input button and the
 * lowercase string id stored under selected_input_source. The last session is written silently to
 * two paths and read back on startup, preferring _lastSessionPath.
 */
using System;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using OpenCvSharp.WpfExtensions;
using AlreDex.Desktop.Services;
using AlreDex.Desktop.Vision;

namespace AlreDex.Desktop
{
    public partial class MainWindow : Window
    {
        // ==========================================
        // DYNAMIC RADIO ID MAPPING HELPERS
        // ==========================================
        private string GetSelectedInputRadioId()
        {
            // The buttons are tested in a fixed order and the first checked one wins; if none is
            // checked, or every one tested is null, the result is "local_device".
            if (RbInputProtoBinary40?.IsChecked == true) return "proto_binary40";
            if (RbInputProtoAscii26?.IsChecked == true) return "proto_ascii26";
            if (RbInputProtoFibaJson?.IsChecked == true) return "proto_fiba_json";
            if (RbInputProtoStramatel?.IsChecked == true) return "proto_stramatel";
            if (RbInputProtoBodet?.IsChecked == true) return "proto_bodet";
            if (RbInputProtoDaktronics?.IsChecked == true) return "proto_daktronics";
            if (RbInputProtoSwissTiming?.IsChecked == true) return "proto_swisstiming";
            if (RbInputProtoCustomAuto?.IsChecked == true) return "proto_custom_auto";
            if (RbInputNdi?.IsChecked == true) return "ndi";
            if (RbInputOmt?.IsChecked == true) return "omt";
            if (RbInputRtsp?.IsChecked == true) return "rtsp";
            if (RbInputRtmp?.IsChecked == true) return "rtmp";
            if (RbInputSrt?.IsChecked == true) return "srt";
            if (RbInputDeckLink?.IsChecked == true) return "decklink";
            if (RbInputSimulation?.IsChecked == true) return "simulation";
            return "local_device";
        }

        /// <summary>
        /// Inverse of GetSelectedInputRadioId: checks the button for an id so a stored
        /// selected_input_source can be put back on screen.
        /// </summary>
        private void ApplySelectedInputRadioId(string id)
        {
            // A null or blank id leaves the current selection as it is, unlike an unknown id,
            // which falls to the default case.
            if (string.IsNullOrWhiteSpace(id)) return;
            // Matching is case-insensitive, so "RTSP" lowercases to "rtsp" and checks the RTSP
            // button.
            switch (id.ToLowerInvariant())
            {
                case "proto_binary40":
                    if (RbInputProtoBinary40 != null) RbInputProtoBinary40.IsChecked = true;
                    break;
                case "proto_ascii26":
                    if (RbInputProtoAscii26 != null) RbInputProtoAscii26.IsChecked = true;
                    break;
                case "proto_fiba_json":
                    if (RbInputProtoFibaJson != null) RbInputProtoFibaJson.IsChecked = true;
                    break;
                case "proto_stramatel":
                    if (RbInputProtoStramatel != null) RbInputProtoStramatel.IsChecked = true;
                    break;
                case "proto_bodet":
                    if (RbInputProtoBodet != null) RbInputProtoBodet.IsChecked = true;
                    break;
                case "proto_daktronics":
                    if (RbInputProtoDaktronics != null) RbInputProtoDaktronics.IsChecked = true;
                    break;
                case "proto_swisstiming":
                    if (RbInputProtoSwissTiming != null) RbInputProtoSwissTiming.IsChecked = true;
                    break;
                case "proto_custom_auto":
                    if (RbInputProtoCustomAuto != null) RbInputProtoCustomAuto.IsChecked = true;
                    break;
                case "ndi":
                    if (RbInputNdi != null) RbInputNdi.IsChecked = true;
                    break;
                case "omt":
                    if (RbInputOmt != null) RbInputOmt.IsChecked = true;
                    break;
                case "rtsp":
                    if (RbInputRtsp != null) RbInputRtsp.IsChecked = true;
                    break;
                case "rtmp":
                    if (RbInputRtmp != null) RbInputRtmp.IsChecked = true;
                    break;
                case "srt":
                    if (RbInputSrt != null) RbInputSrt.IsChecked = true;
                    break;
                case "decklink":
                    if (RbInputDeckLink != null) RbInputDeckLink.IsChecked = true;
                    break;
                case "simulation":
                    if (RbInputSimulation != null) RbInputSimulation.IsChecked = true;
                    break;
                // Covers "local_device" itself and any unrecognised id; for example "usb" checks
                // the local device button.
                default:
                    if (RbInputLocalDevice != null) RbInputLocalDevice.IsChecked = true;
                    break;
            }
        }

        // ==========================================
        // FULL WORKSPACE PROFILE PERSISTENCE CONTROLLERS
        // ==========================================
        private string ExportFullWorkspaceJson()
        {
            // Runs before _protocolService is read for protocol_config further down.
            SyncProtocolServiceConnectionFromUi(false);

            // The OCR profile becomes the root object. If it parses to null, an empty object is
            // used instead. Every key set below is added to that root or replaces a key of the
            // same name.
            var rootNode = System.Text.Json.Nodes.JsonNode.Parse(_ocrPipeline.ExportProfileJson(_corners))?.AsObject() ?? new System.Text.Json.Nodes.JsonObject();

            rootNode["selected_input_source"] = GetSelectedInputRadioId();

            // The fallbacks 1, 4, 0 and 0 are written only when the matching combo box is null; a
            // missing text control gives an empty string.
            var captureSettingsNode = new System.Text.Json.Nodes.JsonObject
            {
                ["selected_device_text"] = CmbCaptureSourceList?.Text ?? "",
                ["stream_url"] = TxtCaptureStreamUrl?.Text ?? "",
                ["resolution_index"] = CmbCaptureResolution?.SelectedIndex ?? 1,
                ["fps_index"] = CmbCaptureFps?.SelectedIndex ?? 4,
                ["format_index"] = CmbCaptureFormat?.SelectedIndex ?? 0,
                ["rtsp_protocol_index"] = CmbRtspProtocol?.SelectedIndex ?? 0
            };
            rootNode["capture_settings"] = captureSettingsNode;

            rootNode["protocol_config"] = _protocolService.ExportConfigToJsonNode();

            // The live GlobalFieldMapping is refreshed before it is copied, so exporting also
            // changes the mapping the output service holds. Keys already in it that match no
            // current field are kept and exported too.
            var fullMapping = new System.Text.Json.Nodes.JsonObject();
            foreach (var field in _ocrPipeline.Fields)
            {
                // A field with no output name gets Name + ".Text"; for example a field named
                // HomeScore maps to "HomeScore.Text".
                string fieldId = !string.IsNullOrWhiteSpace(field.VmixFieldName) ? field.VmixFieldName : field.Name + ".Text";
                _outputService.GlobalFieldMapping[field.Name] = fieldId;
            }
            // Protocol fields are written after OCR fields, so a protocol key equal to an OCR
            // field name replaces that entry. Protocol fields with a blank name add nothing.
            foreach (var pf in _protocolService.ActiveFields)
            {
                if (!string.IsNullOrWhiteSpace(pf.VmixFieldName))
                    _outputService.GlobalFieldMapping[pf.Key] = pf.VmixFieldName;
            }
            foreach (var kvp in _outputService.GlobalFieldMapping)
            {
                fullMapping[kvp.Key] = kvp.Value;
            }
            rootNode["global_field_mapping"] = fullMapping;

            // Channels are serialized with the default serializer options, so property names
            // follow the channel type's own members.
            rootNode["output_channels"] = System.Text.Json.JsonSerializer.SerializeToNode(_outputService.Channels);

            // These keys are left out when the text boxes are null; import treats a missing key as
            // "leave unchanged".
            if (TxtHomeTeamName != null) rootNode["home_team_name"] = TxtHomeTeamName.Text;
            if (TxtAwayTeamName != null) rootNode["away_team_name"] = TxtAwayTeamName.Text;
            rootNode["ui_theme"] = ThemeManager.CurrentTheme;
            rootNode["ui_language"] = I18nService.CurrentLanguage;

            return rootNode.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Returns false for blank input, when the OCR pipeline rejects the profile, or when the
        /// restore block throws; otherwise true. The OCR import runs outside the try, so its
        /// changes, including a replaced _corners, stay even if a later step fails.
        /// </summary>
        private bool ImportFullWorkspaceJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return false;

            // _corners is passed by ref, so the pipeline can replace the corner set with the one
            // from the profile.
            if (!_ocrPipeline.ImportProfileJson(json, ref _corners)) return false;

            if (TxtTaughtDigits != null)
            {
                UpdateTaughtDigitsText();
            }

            // The earlier flag value is kept and put back in finally, so a call made while already
            // initializing leaves the flag set afterwards.
            bool prev = _isInitializing;
            _isInitializing = true;
            bool restored = true;
            try
            {

                // Any parse or type error in this block, for example GetInt32 on a string, ends
                // the rest of the restore. Settings applied before the error stay applied, and
                // the method returns false, so no success is reported.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Output channels and the global mapping are loaded first, because the field loops
                // below read that mapping.
                _outputService.ImportFromJsonElement(root);
                foreach (var ch in _outputService.Channels.Where(c => c.OutputType == ScoreboardOutputType.FirebaseRealtimeDb))
                {
                    // Firebase channel targets are normalized against the live service's database
                    // URL right after loading.
                    ch.TargetHostOrUrl = FirebaseLiveService.NormalizePath(ch.TargetHostOrUrl, _firebaseLive.DatabaseUrl, true);
                }

                // A non-blank saved name wins over the field's current name. With no usable saved
                // entry, the field's existing name is written into the mapping, so the next export
                // keeps it.
                foreach (var field in _ocrPipeline.Fields)
                {
                    if (_outputService.GlobalFieldMapping.TryGetValue(field.Name, out string? savedField) && !string.IsNullOrWhiteSpace(savedField))
                    {
                        field.VmixFieldName = savedField;
                    }
                    else if (!string.IsNullOrWhiteSpace(field.VmixFieldName))
                    {
                        _outputService.GlobalFieldMapping[field.Name] = field.VmixFieldName;
                    }
                }
                // Protocol config is imported after the mapping is loaded, so the saved names can
                // then be applied to the active protocol fields. A protocol field with no saved
                // entry keeps its name and is not written back.
                _protocolService.ImportConfigFromJsonElement(root);
                foreach (var pf in _protocolService.ActiveFields)
                {
                    if (_outputService.GlobalFieldMapping.TryGetValue(pf.Key, out string? savedProtoField) && !string.IsNullOrWhiteSpace(savedProtoField))
                    {
                        pf.VmixFieldName = savedProtoField;
                    }
                }
                // When the key is missing or JSON null, the radio is derived from the protocol's
                // active mode. CameraOcr leaves the current radio untouched, and a mode outside
                // the listed cases maps to local_device. A non-string, non-null value makes
                // GetString throw, which ends the restore.
                if (root.TryGetProperty("selected_input_source", out var srcProp) && srcProp.GetString() is string selectedId)
                {
                    ApplySelectedInputRadioId(selectedId);
                }
                else if (_protocolService.ActiveMode != ScoreboardDataSourceMode.CameraOcr)
                {
                    string id = "local_device";
                    switch (_protocolService.ActiveMode)
                    {
                        case ScoreboardDataSourceMode.Binary40Basketball: id = "proto_binary40"; break;
                        case ScoreboardDataSourceMode.Ascii26Protocol: id = "proto_ascii26"; break;
                        case ScoreboardDataSourceMode.FibaJsonProtocol: id = "proto_fiba_json"; break;
                        case ScoreboardDataSourceMode.StramatelProtocol: id = "proto_stramatel"; break;
                        case ScoreboardDataSourceMode.BodetProtocol: id = "proto_bodet"; break;
                        case ScoreboardDataSourceMode.DaktronicsProtocol: id = "proto_daktronics"; break;
                        case ScoreboardDataSourceMode.SwissTimingProtocol: id = "proto_swisstiming"; break;
                        case ScoreboardDataSourceMode.CustomAutoProtocol: id = "proto_custom_auto"; break;
                    }
                    ApplySelectedInputRadioId(id);
                }
                // Settings are applied only when capture_settings is an object. A missing key
                // leaves its control unchanged.
                if (root.TryGetProperty("capture_settings", out var capProp) && capProp.ValueKind == JsonValueKind.Object)
                {
                    if (capProp.TryGetProperty("stream_url", out var urlProp))
                    {
                        if (urlProp.GetString() is string url && TxtCaptureStreamUrl != null) TxtCaptureStreamUrl.Text = url;
                    }
                    // Saved indexes are clamped to the combo's item count. For example,
                    // resolution_index 9 with 5 items becomes 4, and -2 becomes 0. An empty combo
                    // is skipped, and a non-numeric value makes GetInt32 throw.
                    if (capProp.TryGetProperty("resolution_index", out var resProp) && CmbCaptureResolution != null && CmbCaptureResolution.Items.Count > 0)
                    {
                        CmbCaptureResolution.SelectedIndex = Math.Clamp(resProp.GetInt32(), 0, CmbCaptureResolution.Items.Count - 1);
                    }
                    if (capProp.TryGetProperty("fps_index", out var fpsProp) && CmbCaptureFps != null && CmbCaptureFps.Items.Count > 0)
                    {
                        CmbCaptureFps.SelectedIndex = Math.Clamp(fpsProp.GetInt32(), 0, CmbCaptureFps.Items.Count - 1);
                    }
                    if (capProp.TryGetProperty("format_index", out var fmtProp) && CmbCaptureFormat != null && CmbCaptureFormat.Items.Count > 0)
                    {
                        CmbCaptureFormat.SelectedIndex = Math.Clamp(fmtProp.GetInt32(), 0, CmbCaptureFormat.Items.Count - 1);
                    }
                    if (capProp.TryGetProperty("rtsp_protocol_index", out var rtspProp) && CmbRtspProtocol != null && CmbRtspProtocol.Items.Count > 0)
                    {
                        CmbRtspProtocol.SelectedIndex = Math.Clamp(rtspProp.GetInt32(), 0, CmbRtspProtocol.Items.Count - 1);
                    }
                    // A blank device text does not clear the current entry.
                    if (capProp.TryGetProperty("selected_device_text", out var devProp))
                    {
                        if (devProp.GetString() is string devText && !string.IsNullOrWhiteSpace(devText) && CmbCaptureSourceList != null)
                        {
                            CmbCaptureSourceList.Text = devText;
                        }
                    }
                }
                // Blank names are ignored, so the current team names stay.
                if (root.TryGetProperty("home_team_name", out var homeProp))
                {
                    if (homeProp.GetString() is string homeText && !string.IsNullOrWhiteSpace(homeText) && TxtHomeTeamName != null)
                        TxtHomeTeamName.Text = homeText;
                }
                if (root.TryGetProperty("away_team_name", out var awayProp))
                {
                    if (awayProp.GetString() is string awayText && !string.IsNullOrWhiteSpace(awayText) && TxtAwayTeamName != null)
                        TxtAwayTeamName.Text = awayText;
                }
                if (root.TryGetProperty("ui_theme", out var themeProp))
                {
                    // A blank theme leaves the current theme in place.
                    if (themeProp.GetString() is string t && !string.IsNullOrWhiteSpace(t)) ThemeManager.ApplyTheme(t);
                }
                if (root.TryGetProperty("ui_language", out var langProp))
                {
                    if (langProp.GetString() is string lang && !string.IsNullOrWhiteSpace(lang))
                    {
                        // The language is set before the combo is synced. If no item's Tag equals
                        // lang exactly (case-sensitive), the language still changes but the combo
                        // selection does not.
                        I18nService.SetLanguage(lang);
                        if (CmbLanguage != null)
                        {
                            for (int i = 0; i < CmbLanguage.Items.Count; i++)
                            {
                                if ((CmbLanguage.Items[i] as System.Windows.Controls.ComboBoxItem)?.Tag is string tag && tag == lang)
                                {
                                    CmbLanguage.SelectedIndex = i;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch { restored = false; }
            finally
            {
                _isInitializing = prev;
            }

            // The refresh steps below run whether or not the restore succeeded, so the UI shows
            // whatever was actually applied.
            SyncFilterSlidersFromConfig();
            SyncProtocolUiFromService();
            UpdateCaptureDialogLayout();
            // Set after every import, since the OCR import may have replaced _corners.
            _warpNeedsPrepare = true;
            if (GridOcrFields != null) GridOcrFields.Items.Refresh();
            if (GridProtocolFields != null) GridProtocolFields.Items.Refresh();
            if (GridProtocolFieldsPreviewTab1 != null) GridProtocolFieldsPreviewTab1.Items.Refresh();
            // Selects the first OCR row only when fields exist and no row is selected, so an
            // existing selection survives.
            if (_ocrPipeline.Fields.Count > 0 && GridOcrFields != null && GridOcrFields.SelectedIndex < 0)
            {
                GridOcrFields.SelectedIndex = 0;
            }
            SyncSelectedFieldToInlineEditor();
            RefreshOutputsListUi();
            RebuildVmixFieldMappingRows();
            UpdateDrawModeUi();
            return restored;
        }

        // Sync sliders and configuration flags after loading any profile file
        private void SyncFilterSlidersFromConfig()
        {
            // ChkMaxGrayscale is the only null check. When it exists, the other checkboxes,
            // sliders and labels below are used without checks.
            if (ChkMaxGrayscale == null) return;
            bool prev = _isInitializing;
            _isInitializing = true;
            try
            {
                ChkAutoThreshold.IsChecked = _ocrPipeline.Config.AutoThreshold;
                // Reads AutoThreshold from the config rather than from the checkbox, so the
                // enabled state matches the loaded profile.
                UpdateManualFilterControlsEnabled();
                ChkMaxGrayscale.IsChecked = _ocrPipeline.Config.UseMaxGrayscale;
                ChkInvertColors.IsChecked = _ocrPipeline.Config.InvertColors;
                ChkFieldAutoInvert.IsChecked = _ocrPipeline.Config.FieldAutoInvert;

                // Slider values and their text labels are both set from the config, under the
                // _isInitializing flag.
                SldBlackLevel.Value = _ocrPipeline.Config.BlackLevel;
                SldWhiteLevel.Value = _ocrPipeline.Config.WhiteLevel;
                SldPixelConn.Value = _ocrPipeline.Config.PixelConnectivity;
                SldErode.Value = _ocrPipeline.Config.ErodeLevel;
                SldDilate.Value = _ocrPipeline.Config.DilateLevel;
                SldItalic.Value = _ocrPipeline.Config.ItalicCorrection;

                ValBlackLevel.Text = _ocrPipeline.Config.BlackLevel.ToString();
                ValWhiteLevel.Text = _ocrPipeline.Config.WhiteLevel.ToString();
                ValPixelConn.Text = _ocrPipeline.Config.PixelConnectivity.ToString();
                ValErode.Text = _ocrPipeline.Config.ErodeLevel.ToString();
                ValDilate.Text = _ocrPipeline.Config.DilateLevel.ToString();
                ValItalic.Text = _ocrPipeline.Config.ItalicCorrection.ToString();
            }
            finally
            {
                _isInitializing = prev;
            }
        }

        /// <summary>
        /// Skipped while _isInitializing is set, so an import in progress is never saved
        /// half-applied. All errors are swallowed, so a failed save shows nothing to the user.
        /// </summary>
        private void SaveLastSessionSilently()
        {
            if (_isInitializing) return;
            try
            {
                string json = ExportFullWorkspaceJson();
                // GetDirectoryName can return null or empty for a bare file name. The directory is
                // then not created, and the write uses the path as given.
                string dir = Path.GetDirectoryName(_lastSessionPath)!;
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(_lastSessionPath, json);
                // The second copy has its own catch, so a failure there is ignored on its own.
                try { File.WriteAllText(_localBaseSessionPath, json); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Uses _lastSessionPath when it exists, otherwise _localBaseSessionPath, otherwise loads
        /// nothing. _savedSessionLoaded is set once a file was read and the import returned without
        /// throwing, whatever its result.
        /// </summary>
        private void LoadLastSessionOnStartup()
        {
            try
            {
                string? target = File.Exists(_lastSessionPath) ? _lastSessionPath : (File.Exists(_localBaseSessionPath) ? _localBaseSessionPath : null);
                if (target != null)
                {
                    string json = File.ReadAllText(target);
                    ImportFullWorkspaceJson(json);
                    _savedSessionLoaded = true;
                }
            }
            catch (Exception ex)
            {
                // Read or import exceptions are logged, and the current defaults stay in place.
                AppLog.Error("Saved session could not be loaded; using defaults", ex);
            }
        }

        // UI Callbacks for profile save/load
        private void BtnSaveFieldsJson_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                FileName = "scoreboard_profile.json",
                Filter = "Scoreboard Profile JSON (*.json)|*.json|All Files (*.*)|*.*"
            };

            // Cancelling the dialog writes nothing. On confirm, the same export also refreshes the
            // last-session files.
            if (dialog.ShowDialog() == true)
            {
                string json = ExportFullWorkspaceJson();
                File.WriteAllText(dialog.FileName, json);
                SaveLastSessionSilently();
                MessageBox.Show(I18nService.T("ocr.msg_profile_saved") + "\n" + dialog.FileName, I18nService.T("ocr.profile_persistence_title"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnLoadFieldsJson_Click(object sender, RoutedEventArgs e)
        {
            // The open dialog starts in the application's base directory.
            string defaultDir = AppDomain.CurrentDomain.BaseDirectory;
            var dialog = new OpenFileDialog
            {
                InitialDirectory = defaultDir,
                FileName = "scoreboard_profile.json",
                Filter = "Scoreboard Profile JSON (*.json)|*.json|All Files (*.*)|*.*"
            };

            if (dialog.ShowDialog() == true)
            {
                string json = File.ReadAllText(dialog.FileName);
                // The last session is saved and the confirmation shown only when the import
                // reports success. A failed import shows no message, but any settings applied
                // before the failure remain.
                if (ImportFullWorkspaceJson(json))
                {
                    SaveLastSessionSilently();
                    MessageBox.Show(I18nService.T("ocr.msg_profile_loaded") + "\n" + dialog.FileName, I18nService.T("ocr.profile_persistence_title"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        private void UpdateManualFilterControlsEnabled()
        {
            // With auto threshold on, the five manual sliders are disabled and dimmed to 0.35
            // opacity; with it off, they are enabled at full opacity. SldItalic is not in the
            // list, so this method leaves it unchanged.
            bool manual = !_ocrPipeline.Config.AutoThreshold;
            foreach (var s in new[] { SldBlackLevel, SldWhiteLevel, SldPixelConn, SldErode, SldDilate })
            {
                s.IsEnabled = manual;
                s.Opacity = manual ? 1.0 : 0.35;
            }
        }
    }
}
