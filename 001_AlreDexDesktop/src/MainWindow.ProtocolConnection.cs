/*
 * Turns the checked input radio button into a scoreboard data source mode and keeps the protocol
 * service, the global field mapping and the window's controls in step with that mode.
 * UpdateCaptureDialogLayout is the central refresh. It switches the service mode, copies field
 * names between the service's fields and the global mapping, then configures either the protocol
 * panels or the video capture panels. The transport helpers read the same link-mode and transport
 * combo indices, so visibility, validation and transport resolution agree on what index 1 or 2
 * means. Most control references are null-checked, so steps are skipped when an element is absent,
 * and _isInitializing keeps handlers from applying defaults or saving during setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OpenCvSharp;
using System.Text.Json;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;
using AlreDex.Desktop.Services;

namespace AlreDex.Desktop
{
    public partial class MainWindow
    {

        // ----- Data source selection and protocol connection ------
        private ScoreboardDataSourceMode GetSelectedProtocolModeFromUi()
        {
            // The radio buttons are tested in a fixed order and the first checked one wins. If
            // none is checked, or all are null, the result falls back to CameraOcr, which every
            // caller treats as the video/OCR path.
            if (RbInputProtoBinary40?.IsChecked == true)
                return ScoreboardDataSourceMode.Binary40Basketball;
            if (RbInputProtoAscii26?.IsChecked == true)
                return ScoreboardDataSourceMode.Ascii26Protocol;
            if (RbInputProtoFibaJson?.IsChecked == true)
                return ScoreboardDataSourceMode.FibaJsonProtocol;
            if (RbInputProtoStramatel?.IsChecked == true)
                return ScoreboardDataSourceMode.StramatelProtocol;
            if (RbInputProtoBodet?.IsChecked == true)
                return ScoreboardDataSourceMode.BodetProtocol;
            if (RbInputProtoDaktronics?.IsChecked == true)
                return ScoreboardDataSourceMode.DaktronicsProtocol;
            if (RbInputProtoSwissTiming?.IsChecked == true)
                return ScoreboardDataSourceMode.SwissTimingProtocol;
            if (RbInputProtoCustomAuto?.IsChecked == true)
                return ScoreboardDataSourceMode.CustomAutoProtocol;
            return ScoreboardDataSourceMode.CameraOcr;
        }

        /// <summary>
        /// Rebuilds the whole capture area for the current selection. Protocol modes finish early
        /// in their own branch, and only camera/OCR reaches the video source logic further down.
        /// </summary>
        private void UpdateCaptureDialogLayout()
        {
            // Without these three panels the method does nothing at all, not even the mode switch
            // on the protocol service.
            if (PanelCaptureDeviceSelect == null || PanelCaptureUrlOrFile == null || PanelCaptureParams == null)
                return;

            ScoreboardDataSourceMode mode = GetSelectedProtocolModeFromUi();
            bool isProtocol = mode != ScoreboardDataSourceMode.CameraOcr;
            // The service is only reset when the selection really differs from its active mode, so
            // repeated layout refreshes do not redo the mode switch or the field-name copy.
            bool modeChanged = _protocolService.ActiveMode != mode;

            if (modeChanged)
            {
                _protocolService.SetMode(mode);
                foreach (ProtocolFieldItem field in _protocolService.ActiveFields)
                {
                    // A non-blank stored mapping wins over the field's own name. Otherwise the
                    // field's current VmixFieldName is written into the global mapping. Example:
                    // key "HomeScore" already mapped to "Score1" gets "Score1", while an unmapped
                    // key adds its field name to the mapping.
                    if (_outputService.GlobalFieldMapping.TryGetValue(field.Key, out string mapped) && !string.IsNullOrWhiteSpace(mapped))
                        field.VmixFieldName = mapped;
                    else
                        _outputService.GlobalFieldMapping[field.Key] = field.VmixFieldName;
                }
            }

            if (PanelProtocolTransportConfig != null)
                PanelProtocolTransportConfig.Visibility = isProtocol ? Visibility.Visible : Visibility.Collapsed;
            if (GridTab1CameraMonitors != null)
                GridTab1CameraMonitors.Visibility = isProtocol ? Visibility.Collapsed : Visibility.Visible;
            if (BorderTab1ProtocolOverview != null)
                BorderTab1ProtocolOverview.Visibility = isProtocol ? Visibility.Visible : Visibility.Collapsed;
            if (GridTab2CameraOcrView != null)
                GridTab2CameraOcrView.Visibility = isProtocol ? Visibility.Collapsed : Visibility.Visible;
            if (GridTab2ProtocolView != null)
                GridTab2ProtocolView.Visibility = isProtocol ? Visibility.Visible : Visibility.Collapsed;

            if (BtnLoadVideoFile != null)
            {
                BtnLoadVideoFile.Visibility = isProtocol ? Visibility.Collapsed : Visibility.Visible;
                // With the video button hidden, the grid drops to one column and the stop button
                // loses its right margin so it fills the row alone.
                if (GridStopAndVideoButtons != null)
                    GridStopAndVideoButtons.Columns = isProtocol ? 1 : 2;
                if (BtnStopCapture != null)
                    BtnStopCapture.Margin = isProtocol ? new Thickness(0) : new Thickness(0, 0, 4, 0);
            }

            if (BorderNdiSdkStatus != null)
                BorderNdiSdkStatus.Visibility = !isProtocol && RbInputNdi?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

            if (BtnStartCapture != null)
                BtnStartCapture.Content = isProtocol
                    ? I18nService.T("protocol.btn_start_connection", null)
                    : I18nService.T("capture.btn_start_capture", null);
            // The stop button gets the simulation caption in both camera and protocol modes.
            if (BtnStopCapture != null)
                BtnStopCapture.Content = I18nService.T("capture.btn_start_simulation", null);
            if (BtnNavTab2 != null)
                BtnNavTab2.Content = isProtocol
                    ? I18nService.T("tabs.tab2_protocol_fields", null)
                    : I18nService.T("tabs.tab2_ocr_digits", null);

            if (isProtocol)
            {
                // Protocol input needs none of the device, URL or capture-parameter panels. Only
                // the settings panel for the selected protocol, plus the custom learner for
                // CustomAutoProtocol, stays visible.
                PanelCaptureDeviceSelect.Visibility = Visibility.Collapsed;
                PanelCaptureUrlOrFile.Visibility = Visibility.Collapsed;
                PanelCaptureParams.Visibility = Visibility.Collapsed;

                if (PanelSettingsBinary40 != null)
                    PanelSettingsBinary40.Visibility = mode == ScoreboardDataSourceMode.Binary40Basketball ? Visibility.Visible : Visibility.Collapsed;
                if (PanelSettingsAscii26 != null)
                    PanelSettingsAscii26.Visibility = mode == ScoreboardDataSourceMode.Ascii26Protocol ? Visibility.Visible : Visibility.Collapsed;
                if (PanelSettingsFibaJson != null)
                    PanelSettingsFibaJson.Visibility = mode == ScoreboardDataSourceMode.FibaJsonProtocol ? Visibility.Visible : Visibility.Collapsed;
                if (BorderCustomProtocolLearner != null)
                    BorderCustomProtocolLearner.Visibility = mode == ScoreboardDataSourceMode.CustomAutoProtocol ? Visibility.Visible : Visibility.Collapsed;

                PopulateCustomRuleFieldsDropdown();
                // Defaults are pushed only on a real mode change after initialisation, so values
                // restored or edited by the user are not replaced on every refresh.
                if (!_isInitializing && modeChanged)
                    ApplyProtocolConnectionDefaults(mode);
                UpdateProtocolSportControls(mode);
                UpdateProtocolTransportVisibility();
                TxtActiveCaptureSummary.Text = _protocolService.StatusMessage;
                if (TxtProtocolRawPacketInput != null)
                    TxtProtocolRawPacketInput.Text = _protocolService.LastRawPacketPreview;
                OnProtocolFieldsUpdated();
                return;
            }

            bool isLocalDevice = RbInputLocalDevice.IsChecked == true;
            bool isNdi = RbInputNdi?.IsChecked == true;
            bool isOmt = RbInputOmt.IsChecked == true;
            bool isRtsp = RbInputRtsp.IsChecked == true;
            bool isRtmp = RbInputRtmp.IsChecked == true;
            bool isSrt = RbInputSrt.IsChecked == true;
            bool isDeckLink = RbInputDeckLink.IsChecked == true;
            bool isSimulation = RbInputSimulation.IsChecked == true;

            // Device-based sources use the device picker, relabelled for NDI or OMT. RTSP, RTMP,
            // SRT and simulation use the URL/file box instead.
            if (isLocalDevice || isNdi || isOmt || isDeckLink)
            {
                PanelCaptureDeviceSelect.Visibility = Visibility.Visible;
                PanelCaptureUrlOrFile.Visibility = Visibility.Collapsed;
                LblCaptureDeviceOrNdi.Text = isNdi
                    ? I18nService.T("capture.ndi_source_label", null)
                    : isOmt
                        ? I18nService.T("capture.omt_source_label", null)
                        : I18nService.T("capture.device_label", null);
            }
            else
            {
                PanelCaptureDeviceSelect.Visibility = Visibility.Collapsed;
                PanelCaptureUrlOrFile.Visibility = Visibility.Visible;
                BtnBrowseCaptureFile.Visibility = isSimulation ? Visibility.Visible : Visibility.Collapsed;
                LblCaptureUrlOrFile.Text = isSimulation
                    ? I18nService.T("capture.file_path_label", null)
                    : I18nService.T("capture.stream_url_label", null);

                if (isRtsp && !TxtCaptureStreamUrl.Text.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase))
                    TxtCaptureStreamUrl.Text = "rtsp://192.168.1.100:554/stream1";
                else if (isRtmp && !TxtCaptureStreamUrl.Text.StartsWith("rtmp://", StringComparison.OrdinalIgnoreCase))
                    TxtCaptureStreamUrl.Text = "rtmp://scoreboard.example/live/arena1";
                else if (isSrt && !TxtCaptureStreamUrl.Text.StartsWith("srt://", StringComparison.OrdinalIgnoreCase))
                    TxtCaptureStreamUrl.Text = "srt://192.168.1.100:9000?mode=caller&latency=120000";
                else if (isSimulation && TxtCaptureStreamUrl.Text.Contains("://"))
                    TxtCaptureStreamUrl.Text = "";
            }

            // The old selections are carried across the list rebuild and clamped into the new
            // list. Example: index 5 becomes the last index of a shorter list, and -1 (no
            // selection) becomes the branch's default of 0 or 1.
            int previousResolution = CmbCaptureResolution.SelectedIndex;
            int previousFormat = CmbCaptureFormat.SelectedIndex;

            // Only DeckLink and local devices repopulate these combos. Other sources keep whatever
            // lists are already loaded.
            if (isDeckLink)
            {
                CmbCaptureResolution.Items.Clear();
                foreach (string displayMode in VideoCaptureManager.SupportedBmdDisplayModes)
                    CmbCaptureResolution.Items.Add(displayMode);
                CmbCaptureResolution.SelectedIndex = Math.Clamp(previousResolution >= 0 ? previousResolution : 0, 0, CmbCaptureResolution.Items.Count - 1);

                CmbCaptureFormat.Items.Clear();
                foreach (string pixelFormat in VideoCaptureManager.SupportedBmdPixelFormats)
                    CmbCaptureFormat.Items.Add(pixelFormat);
                CmbCaptureFormat.SelectedIndex = Math.Clamp(previousFormat >= 0 ? previousFormat : 1, 0, CmbCaptureFormat.Items.Count - 1);
            }
            else if (isLocalDevice)
            {
                CmbCaptureResolution.Items.Clear();
                foreach (string resolution in VideoCaptureManager.SupportedResolutions)
                    CmbCaptureResolution.Items.Add(resolution);
                CmbCaptureResolution.SelectedIndex = Math.Clamp(previousResolution >= 0 ? previousResolution : 1, 0, CmbCaptureResolution.Items.Count - 1);

                CmbCaptureFormat.Items.Clear();
                foreach (string pixelFormat in VideoCaptureManager.SupportedPixelFormats)
                    CmbCaptureFormat.Items.Add(pixelFormat);
                CmbCaptureFormat.SelectedIndex = Math.Clamp(previousFormat >= 0 ? previousFormat : 0, 0, CmbCaptureFormat.Items.Count - 1);
            }

            // Capture parameters apply only to local devices, DeckLink and RTSP.
            PanelCaptureParams.Visibility = isLocalDevice || isDeckLink || isRtsp ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Fills the connection controls from the service's per-mode defaults. Link mode index 1 is
        /// network and 0 is serial. Transport index 0 is TcpServer, and any other default transport
        /// selects index 1.
        /// </summary>
        private void ApplyProtocolConnectionDefaults(ScoreboardDataSourceMode mode)
        {
            ProtocolConnectionDefaults defaults = ScoreboardProtocolService.GetConnectionDefaults(mode);

            if (CmbProtocolLinkMode != null)
                CmbProtocolLinkMode.SelectedIndex = defaults.UsesNetwork ? 1 : 0;

            SelectProtocolBaud(defaults.BaudRate, defaults.AutoBaud);

            if (CmbProtocolTransport != null)
                CmbProtocolTransport.SelectedIndex = defaults.NetworkTransport == ProtocolTransportType.TcpServer ? 0 : 1;

            if (TxtProtocolPort != null)
            {
                // Only overwrite the port when it is empty/invalid or still one of the standard defaults
                if (!int.TryParse(TxtProtocolPort.Text.Trim(), out int currentPort) || StandardProtocolPorts.Contains(currentPort))
                    TxtProtocolPort.Text = defaults.NetworkPort.ToString();
            }
        }

        /// <summary>
        /// Auto baud selects CbiBaudAuto. Otherwise items are matched by their text against the
        /// number, for example 9600 against "9600". If nothing matches, the selection stays as it
        /// was; if several match, the last one wins.
        /// </summary>
        private void SelectProtocolBaud(int baud, bool auto)
        {
            if (CmbProtocolBaud == null)
                return;

            if (auto)
            {
                CmbProtocolBaud.SelectedItem = CbiBaudAuto;
                return;
            }

            string baudText = baud.ToString();
            foreach (ComboBoxItem item in CmbProtocolBaud.Items.OfType<ComboBoxItem>())
            {
                if (item.Content?.ToString() == baudText)
                    CmbProtocolBaud.SelectedItem = item;
            }
        }

        /// <summary>
        /// The sport combo is enabled only for protocols that offer a sport choice, and otherwise
        /// it is forced back to index 0. The note is shown when the service's current branch has no
        /// support for the mode.
        /// </summary>
        private void UpdateProtocolSportControls(ScoreboardDataSourceMode mode)
        {
            if (CmbProtocolSportBranch == null)
                return;

            bool hasSportChoice = ScoreboardProtocolService.ProtocolHasSportChoice(mode);
            CmbProtocolSportBranch.IsEnabled = hasSportChoice;
            if (!hasSportChoice && CmbProtocolSportBranch.SelectedIndex != 0)
                CmbProtocolSportBranch.SelectedIndex = 0;

            if (TxtProtoSportNote != null)
            {
                bool supported = ScoreboardProtocolService.GetSportSupport(mode, _protocolService.SportBranch) != ProtocolSportSupport.NotAvailable;
                TxtProtoSportNote.Text = supported ? "" : I18nService.T("protocol.support_none", null);
                TxtProtoSportNote.Visibility = supported ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private void UpdateProtocolTransportVisibility()
        {
            if (PanelProtoSerial == null || PanelProtoNetwork == null)
                return;

            // Link mode index 1 means network. If the combo is missing, only FIBA JSON counts as
            // network. ResolveHardwareTransportFromUi uses the same rule, so both must change
            // together.
            bool useNetwork = CmbProtocolLinkMode == null
                ? RbInputProtoFibaJson?.IsChecked == true
                : CmbProtocolLinkMode.SelectedIndex == 1;

            PanelProtoSerial.Visibility = useNetwork ? Visibility.Collapsed : Visibility.Visible;
            PanelProtoNetwork.Visibility = useNetwork ? Visibility.Visible : Visibility.Collapsed;

            if (LblProtoTransportTitle != null)
                LblProtoTransportTitle.Text = useNetwork
                    ? I18nService.T("protocol.transport_title_network", null)
                    : I18nService.T("protocol.transport_title_serial", null);

            UpdateProtocolNetworkFields(useNetwork);
        }

        private void UpdateProtocolNetworkFields(bool useNetwork)
        {
            if (PanelProtoHost == null || GridProtoHostPort == null || TxtProtoNetworkHint == null || CmbProtocolTransport == null)
                return;

            // Transport index 1 is TCP client. Only a client needs the host field and console
            // search, so the grid widens to two columns for it.
            bool isClient = CmbProtocolTransport.SelectedIndex == 1;
            PanelProtoHost.Visibility = isClient ? Visibility.Visible : Visibility.Collapsed;
            GridProtoHostPort.Columns = isClient ? 2 : 1;

            if (LblProtoHostIp != null)
                LblProtoHostIp.Text = I18nService.T("protocol.host_console_label", null);
            if (BtnProtoFindConsole != null)
                BtnProtoFindConsole.Visibility = isClient ? Visibility.Visible : Visibility.Collapsed;

            if (isClient && TxtProtocolHost != null && TxtProtocolHost.Text.Trim() == "0.0.0.0")
                TxtProtocolHost.Text = "";

            // The listen hint is meant for server or UDP listener setups on the network. Client
            // and serial modes hide it.
            if (isClient || !useNetwork)
            {
                TxtProtoNetworkHint.Text = "";
                TxtProtoNetworkHint.Visibility = Visibility.Collapsed;
                return;
            }

            // When no local IPv4 address is found, the hint shows "?" in its place.
            string localAddress = ScoreboardProtocolService.GetLocalIpv4Address();
            TxtProtoNetworkHint.Text = I18nService.T("protocol.net_listen_hint", new Dictionary<string, string>
            {
                ["address"] = string.IsNullOrEmpty(localAddress) ? "?" : localAddress,
                ["port"] = TxtProtocolPort?.Text.Trim() ?? ""
            });
            TxtProtoNetworkHint.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Disables the button while the network search runs and restores its state and caption in
        /// finally, even when the search throws.
        /// </summary>
        private async void BtnProtoFindConsole_Click(object sender, RoutedEventArgs e)
        {
            // An unparsable port leaves 0, which is passed to the search unchanged.
            int.TryParse(TxtProtocolPort.Text.Trim(), out int port);

            BtnProtoFindConsole.IsEnabled = false;
            BtnProtoFindConsole.Content = I18nService.T("wizard.finding", null);
            try
            {
                List<(string, int)> consoles = await ScoreboardProtocolService.FindConsolesOnNetworkAsync(port, CancellationToken.None);
                TxtProtoNetworkHint.Visibility = Visibility.Visible;

                if (consoles.Count == 0)
                {
                    TxtProtoNetworkHint.Text = I18nService.T("wizard.found_none", null);
                    return;
                }

                // The first console found fills host and port, and all results are listed with
                // three spaces between them. Example: "hostA:4001   hostB:4001".
                TxtProtocolHost.Text = consoles[0].Item1;
                TxtProtocolPort.Text = consoles[0].Item2.ToString();
                TxtProtoNetworkHint.Text = string.Join("   ", consoles.Select(c => $"{c.Item1}:{c.Item2}"));
            }
            finally
            {
                BtnProtoFindConsole.IsEnabled = true;
                BtnProtoFindConsole.Content = I18nService.T("wizard.find_button", null);
            }
        }

        private string ValidateProtocolConnection()
        {
            switch (ResolveHardwareTransportFromUi())
            {
                case ProtocolTransportType.SerialPort:
                    if (!string.IsNullOrWhiteSpace(CmbProtocolComPort?.Text))
                        return null;
                    return I18nService.T("protocol.err_no_com", null);

                case ProtocolTransportType.TcpClient:
                    {
                        string host = TxtProtocolHost?.Text.Trim() ?? "";
                        if (host.Length == 0 || host == "0.0.0.0")
                            return I18nService.T("protocol.err_no_host", null);
                        break;
                    }
            }

            if (!int.TryParse(TxtProtocolPort?.Text.Trim(), out int port) || port < 1 || port > 65535)
                return I18nService.T("protocol.err_bad_port", null);

            return null;
        }

        private ProtocolTransportType ResolveHardwareTransportFromUi()
        {
            bool useNetwork = CmbProtocolLinkMode == null
                ? RbInputProtoFibaJson?.IsChecked == true
                : CmbProtocolLinkMode.SelectedIndex == 1;

            if (!useNetwork)
                return ProtocolTransportType.SerialPort;

            // The index is clamped to 0..2. Index 1 is TCP client, 2 is UDP listener, and 0 or no
            // selection (-1) becomes TcpServer.
            int transportIndex = CmbProtocolTransport != null ? Math.Clamp(CmbProtocolTransport.SelectedIndex, 0, 2) : 0;
            switch (transportIndex)
            {
                case 1:
                    return ProtocolTransportType.TcpClient;
                case 2:
                    return ProtocolTransportType.UdpListener;
                default:
                    return ProtocolTransportType.TcpServer;
            }
        }

        private void CmbProtocolSportBranch_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || CmbProtocolSportBranch == null)
                return;

            // The index is clamped to 0..6 before the cast, so an empty selection (-1) becomes
            // branch 0.
            ScoreboardSportBranch branch = (ScoreboardSportBranch)Math.Clamp(CmbProtocolSportBranch.SelectedIndex, 0, 6);
            _protocolService.SetSportBranch(branch);
            UpdateProtocolSportControls(_protocolService.ActiveMode);

            // The name sync from UpdateCaptureDialogLayout runs again after the branch change,
            // over the service's current ActiveFields.
            foreach (ProtocolFieldItem field in _protocolService.ActiveFields)
            {
                if (_outputService.GlobalFieldMapping.TryGetValue(field.Key, out string mapped) && !string.IsNullOrWhiteSpace(mapped))
                    field.VmixFieldName = mapped;
                else
                    _outputService.GlobalFieldMapping[field.Key] = field.VmixFieldName;
            }

            PopulateCustomRuleFieldsDropdown();
            if (TxtProtocolRawPacketInput != null)
                TxtProtocolRawPacketInput.Text = _protocolService.LastRawPacketPreview;
            // After the names are synced, the mapping rows and field views are rebuilt, and the
            // session is saved without prompting.
            RebuildVmixFieldMappingRows();
            OnProtocolFieldsUpdated();
            SaveLastSessionSilently();
        }

        /// <summary>
        /// Ignored during initialisation. Otherwise it refreshes the serial/network panels, passes
        /// the UI settings to the service and saves the session.
        /// </summary>
        private void CmbProtocolLinkMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing)
                return;

            UpdateProtocolTransportVisibility();
            SyncProtocolServiceConnectionFromUi(false);
            SaveLastSessionSilently();
        }

        private void PopulateCustomRuleFieldsDropdown()
        {
            if (CmbCustomRuleField == null)
                return;

            // The previous choice is remembered by its Tag key, because the item objects are
            // recreated below.
            string previousKey = (CmbCustomRuleField.SelectedItem as ComboBoxItem)?.Tag as string;
            CmbCustomRuleField.Items.Clear();

            int selectedIndex = 0;
            int index = 0;
            foreach (ProtocolFieldItem field in _protocolService.ActiveFields)
            {
                CmbCustomRuleField.Items.Add(new ComboBoxItem
                {
                    Tag = field.Key,
                    Content = field.DisplayName + " (" + field.Key + ")"
                });
                // The key is matched case-insensitively. With no match the first field is
                // selected, and an empty field list leaves the combo without a selection.
                if (previousKey != null && string.Equals(previousKey, field.Key, StringComparison.OrdinalIgnoreCase))
                    selectedIndex = index;
                index++;
            }

            if (CmbCustomRuleField.Items.Count > 0)
                CmbCustomRuleField.SelectedIndex = selectedIndex;
        }
    }
}
