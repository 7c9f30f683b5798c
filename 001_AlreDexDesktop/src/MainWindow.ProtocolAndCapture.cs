/*
 * Event handlers for the protocol and capture settings of the main window, joining its controls to
 * _protocolService and _captureManager. Changes in the controls are pushed into the service by
 * SyncProtocolServiceConnectionFromUi and ProtocolOption_Changed. SyncProtocolUiFromService pulls
 * service values back into the controls while _isInitializing is set, so the change handlers that
 * test that flag return early instead of writing the same values back. Most handlers that change
 * rules refresh both field grids, call OnProtocolFieldsUpdated and persist with
 * SaveLastSessionSilently. The capture part fills the source list for the chosen input kind, stops
 * a running source back to simulation, and resumes the saved source at startup.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using AlreDex.Desktop.Services;

namespace AlreDex.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Parses the typed packet, if there is one, before learning runs, then passes the five
        /// values the user typed in to the learner. The learned count decides which message is
        /// shown.
        /// </summary>
        private void BtnCustomAutoLearn_Click(object sender, RoutedEventArgs e)
        {
            if (TxtProtocolRawPacketInput != null && !string.IsNullOrWhiteSpace(TxtProtocolRawPacketInput.Text))
            {
                _protocolService.ParseManualPacketString(TxtProtocolRawPacketInput.Text);
            }

            // Keys are matched without regard to case, and a missing textbox adds an empty string
            // rather than leaving its key out, so all five keys are always present.
            var known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Time"] = TxtLearnTime?.Text ?? "",
                ["ShotClock"] = TxtLearnShotClock?.Text ?? "",
                ["HomeScore"] = TxtLearnHomeScore?.Text ?? "",
                ["AwayScore"] = TxtLearnAwayScore?.Text ?? "",
                ["Period"] = TxtLearnPeriod?.Text ?? ""
            };
            var (learned, ambiguous) = _protocolService.LearnCustomRulesFromKnownValues(known);

            // Both grids are refreshed because learned rules can change the values they show, and
            // the session is saved so the rules survive a restart.
            GridProtocolFieldsPreviewTab1?.Items.Refresh();
            GridProtocolFields?.Items.Refresh();
            OnProtocolFieldsUpdated();
            SaveLastSessionSilently();

            if (TxtCustomDetectedInfo != null)
            {
                // With learned = 3 the "count" placeholder receives "3". With 0 the "none" message
                // is shown instead.
                TxtCustomDetectedInfo.Text = learned > 0
                    ? I18nService.T("protocol.custom_learned_ok", new Dictionary<string, string> { ["count"] = learned.ToString() })
                    : I18nService.T("protocol.custom_learned_none");
                // The ambiguity note depends on the service property LastLearnAmbiguousCount and
                // is added to whichever message was chosen.
                if (_protocolService.LastLearnAmbiguousCount > 0)
                {
                    TxtCustomDetectedInfo.Text += "  " + I18nService.T("protocol.custom_learned_ambiguous");
                }
            }
        }

        private void BtnCustomSaveManualRule_Click(object sender, RoutedEventArgs e)
        {
            // Returns without changing anything when no field is selected or its Tag is not a
            // string. The Tag holds the field key passed to the service.
            if (CmbCustomRuleField?.SelectedItem is not ComboBoxItem fieldItem || fieldItem.Tag is not string fieldKey)
            {
                return;
            }

            // Text that does not parse gives offset 0, and negative numbers are raised to 0, so
            // "-4" becomes 0.
            int offset = int.TryParse(TxtCustomRuleOffset?.Text?.Trim(), out int o) ? Math.Max(0, o) : 0;
            // Length is held to 1..32 and defaults to 2 when the text does not parse. For example
            // "40" becomes 32 and "0" becomes 1.
            int length = int.TryParse(TxtCustomRuleLength?.Text?.Trim(), out int l) ? Math.Clamp(l, 1, 32) : 2;
            // The combo index is cast to the enum by position, so the item order must match the
            // enum. No selection (-1) or a missing combo both give mode 0.
            var mode = (CustomFieldExtractMode)Math.Clamp(CmbCustomRuleMode?.SelectedIndex ?? 0, 0, 3);

            _protocolService.SetManualCustomRule(fieldKey, offset, length, mode);

            GridProtocolFieldsPreviewTab1?.Items.Refresh();
            GridProtocolFields?.Items.Refresh();
            OnProtocolFieldsUpdated();
            SaveLastSessionSilently();
        }

        private void BtnCustomResetRules_Click(object sender, RoutedEventArgs e)
        {
            _protocolService.ResetCustomRules();
            GridProtocolFieldsPreviewTab1?.Items.Refresh();
            GridProtocolFields?.Items.Refresh();
            OnProtocolFieldsUpdated();
            SaveLastSessionSilently();
        }

        private void CmbProtocolTransport_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skipped while controls are being filled from the service, so loading settings does
            // not rewrite the host or save the session.
            if (_isInitializing) return;
            if (TxtProtocolHost != null)
            {
                bool isClient = CmbProtocolTransport.SelectedIndex == 1;
                if (isClient && TxtProtocolHost.Text.Trim() == "0.0.0.0")
                    TxtProtocolHost.Text = "";
                else if (!isClient)
                    TxtProtocolHost.Text = "0.0.0.0";
            }
            UpdateProtocolTransportVisibility();
            SyncProtocolServiceConnectionFromUi();
            SaveLastSessionSilently();
        }

        private void BtnRefreshComPorts_Click(object sender, RoutedEventArgs e)
        {
            PopulateSerialPorts();
        }

        private void ProtocolConnectionSetting_Changed(object sender, EventArgs e)
        {
            if (_isInitializing) return;
            SyncProtocolServiceConnectionFromUi();
            UpdateProtocolTransportVisibility();
            SaveLastSessionSilently();
        }

        /// <summary>
        /// Copies the connection controls into the service. The transport type is overwritten only
        /// when the service is not in Simulation, or when the caller forces it, so editing settings
        /// alone does not pull a running simulation onto hardware.
        /// </summary>
        private void SyncProtocolServiceConnectionFromUi(bool forceHardwareTransport = false)
        {
            if (forceHardwareTransport || _protocolService.TransportType != ProtocolTransportType.Simulation)
            {
                _protocolService.TransportType = ResolveHardwareTransportFromUi();
            }
            // A blank port name, and further down a blank host, leave the service's previous value
            // in place.
            if (CmbProtocolComPort != null && !string.IsNullOrWhiteSpace(CmbProtocolComPort.Text))
            {
                _protocolService.SerialPortName = CmbProtocolComPort.Text.Trim();
            }
            if (ChkProtocolRts != null)
            {
                _protocolService.SerialAssertRts = ChkProtocolRts.IsChecked == true;
            }
            if (CmbProtocolBaud != null)
            {
                // Auto baud is true only when the Auto item is the one selected.
                _protocolService.SerialAutoBaud = CmbProtocolBaud.SelectedItem == CbiBaudAuto;
            }
            // SerialBaudRate changes only when the selected item's content parses as an integer.
            // Otherwise it keeps its earlier value.
            if (CmbProtocolBaud?.SelectedItem is ComboBoxItem baudItem && int.TryParse(baudItem.Content?.ToString(), out int baud))
            {
                _protocolService.SerialBaudRate = baud;
            }
            if (TxtProtocolHost != null && !string.IsNullOrWhiteSpace(TxtProtocolHost.Text))
            {
                _protocolService.NetworkHost = TxtProtocolHost.Text.Trim();
            }
            if (TxtProtocolPort != null && int.TryParse(TxtProtocolPort.Text.Trim(), out int port))
            {
                // Ports are held to 1..65535, so "70000" becomes 65535 and "0" becomes 1. Text
                // that does not parse leaves the port unchanged.
                _protocolService.NetworkPort = Math.Clamp(port, 1, 65535);
            }
        }

        /// <summary>
        /// Copies every option checkbox into the three format configs. An unchecked or missing
        /// checkbox both give false.
        /// </summary>
        private void ProtocolOption_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            _protocolService.Binary40Config.ValidateChecksum = ChkBin40Checksum?.IsChecked == true;
            _protocolService.Binary40Config.ConvertPenaltyPTo5 = ChkBin40PenaltyPTo5?.IsChecked == true;
            _protocolService.Binary40Config.ShowTimeoutInMainClock = ChkBin40TimeoutInMain?.IsChecked == true;
            _protocolService.Binary40Config.FormatBonusAsSymbol = ChkBin40BonusSymbol?.IsChecked == true;

            _protocolService.Ascii26Config.TrimLeadingZerosOnScores = ChkAsciiTrimScores?.IsChecked == true;
            _protocolService.Ascii26Config.TrimLeadingZeroOnMinutes = ChkAsciiTrimMins?.IsChecked == true;
            _protocolService.Ascii26Config.FormatLastMinuteWithDecimal = ChkAsciiLastMinDot?.IsChecked == true;
            _protocolService.Ascii26Config.HideShotClockWhenAA = ChkAsciiHideShotAA?.IsChecked == true;
            _protocolService.Ascii26Config.HoldTimeoutValueOnBlink = ChkAsciiHoldTimeoutBlink?.IsChecked == true;
            _protocolService.Ascii26Config.FormatPeriodOrdinal = ChkAsciiPeriodOrdinal?.IsChecked == true;

            _protocolService.FibaConfig.FormatClockTenthsUnderOneMin = ChkFibaTenthsLastMin?.IsChecked == true;
            _protocolService.FibaConfig.FormatShotClockTenthsUnder5Sec = ChkFibaShotTenths?.IsChecked == true;
            _protocolService.FibaConfig.HideShotClockWhenZero = ChkFibaHideShotZero?.IsChecked == true;
            // The old roster setting is kept before it is overwritten so the code can tell whether
            // this change toggled it.
            bool includeRosters = _protocolService.FibaConfig.IncludePlayerRosters;
            _protocolService.FibaConfig.IncludePlayerRosters = ChkFibaIncludePlayers?.IsChecked == true;
            _protocolService.FibaConfig.ShowTimeoutClockInMainWhenActive = ChkFibaTimeoutInMain?.IsChecked == true;

            // When the roster option toggles while FIBA JSON is active, SetMode is called again
            // for the same mode and the vMix mapping rows are rebuilt. For any other change, the
            // typed packet is parsed again so the new options show on it.
            if (includeRosters != _protocolService.FibaConfig.IncludePlayerRosters
                && _protocolService.ActiveMode == ScoreboardDataSourceMode.FibaJsonProtocol)
            {
                _protocolService.SetMode(ScoreboardDataSourceMode.FibaJsonProtocol);
                RebuildVmixFieldMappingRows();
            }
            else if (TxtProtocolRawPacketInput != null && !string.IsNullOrWhiteSpace(TxtProtocolRawPacketInput.Text))
            {
                _protocolService.ParseManualPacketString(TxtProtocolRawPacketInput.Text);
            }
            SaveLastSessionSilently();
        }

        /// <summary>
        /// Sets _isInitializing while controls are written, so change handlers fired by these
        /// assignments return early. The previous value is restored in finally, so a call made
        /// during startup keeps the flag on, and an exception cannot leave it stuck.
        /// </summary>
        private void SyncProtocolUiFromService()
        {
            bool wasInit = _isInitializing;
            _isInitializing = true;
            try
            {
                if (CmbProtocolSportBranch != null)
                    CmbProtocolSportBranch.SelectedIndex = Math.Clamp((int)_protocolService.SportBranch, 0, 6);

                if (CmbProtocolLinkMode != null)
                {
                    // The link mode shows as network (1) for TCP server, TCP client and UDP sources,
                    // and for FIBA JSON unless it runs over the serial port; as serial (0) otherwise.
                    CmbProtocolLinkMode.SelectedIndex = _protocolService.TransportType is ProtocolTransportType.TcpServer or ProtocolTransportType.TcpClient or ProtocolTransportType.UdpListener ||
                                                    (_protocolService.ActiveMode == ScoreboardDataSourceMode.FibaJsonProtocol && _protocolService.TransportType != ProtocolTransportType.SerialPort)
                        ? 1
                        : 0;
                }

                if (CmbProtocolTransport != null)
                {
                    // TcpServer maps to 0 and UdpListener to 2. Every other type, including serial
                    // and simulation, shows as 1, the client entry.
                    CmbProtocolTransport.SelectedIndex = _protocolService.TransportType switch
                    {
                        ProtocolTransportType.TcpServer => 0,
                        ProtocolTransportType.UdpListener => 2,
                        _ => 1
                    };
                }
                if (CmbProtocolComPort != null)
                {
                    CmbProtocolComPort.Text = _protocolService.SerialPortName;
                }
                if (CmbProtocolBaud != null)
                {
                    // The RTS checkbox is updated only when the baud combo exists, because it sits
                    // inside that check.
                    if (ChkProtocolRts != null)
                        ChkProtocolRts.IsChecked = _protocolService.SerialAssertRts;
                    // Auto baud and the fixed rate are applied together so the combo can pick the
                    // Auto item or the matching rate.
                    SelectProtocolBaud(_protocolService.SerialBaudRate, _protocolService.SerialAutoBaud);
                }
                if (TxtProtocolHost != null) TxtProtocolHost.Text = _protocolService.NetworkHost;
                if (TxtProtocolPort != null) TxtProtocolPort.Text = _protocolService.NetworkPort.ToString();

                if (ChkBin40Checksum != null) ChkBin40Checksum.IsChecked = _protocolService.Binary40Config.ValidateChecksum;
                if (ChkBin40PenaltyPTo5 != null) ChkBin40PenaltyPTo5.IsChecked = _protocolService.Binary40Config.ConvertPenaltyPTo5;
                if (ChkBin40TimeoutInMain != null) ChkBin40TimeoutInMain.IsChecked = _protocolService.Binary40Config.ShowTimeoutInMainClock;
                if (ChkBin40BonusSymbol != null) ChkBin40BonusSymbol.IsChecked = _protocolService.Binary40Config.FormatBonusAsSymbol;

                if (ChkAsciiTrimScores != null) ChkAsciiTrimScores.IsChecked = _protocolService.Ascii26Config.TrimLeadingZerosOnScores;
                if (ChkAsciiTrimMins != null) ChkAsciiTrimMins.IsChecked = _protocolService.Ascii26Config.TrimLeadingZeroOnMinutes;
                if (ChkAsciiLastMinDot != null) ChkAsciiLastMinDot.IsChecked = _protocolService.Ascii26Config.FormatLastMinuteWithDecimal;
                if (ChkAsciiHideShotAA != null) ChkAsciiHideShotAA.IsChecked = _protocolService.Ascii26Config.HideShotClockWhenAA;
                if (ChkAsciiHoldTimeoutBlink != null) ChkAsciiHoldTimeoutBlink.IsChecked = _protocolService.Ascii26Config.HoldTimeoutValueOnBlink;
                if (ChkAsciiPeriodOrdinal != null) ChkAsciiPeriodOrdinal.IsChecked = _protocolService.Ascii26Config.FormatPeriodOrdinal;

                if (ChkFibaTenthsLastMin != null) ChkFibaTenthsLastMin.IsChecked = _protocolService.FibaConfig.FormatClockTenthsUnderOneMin;
                if (ChkFibaShotTenths != null) ChkFibaShotTenths.IsChecked = _protocolService.FibaConfig.FormatShotClockTenthsUnder5Sec;
                if (ChkFibaHideShotZero != null) ChkFibaHideShotZero.IsChecked = _protocolService.FibaConfig.HideShotClockWhenZero;
                if (ChkFibaIncludePlayers != null) ChkFibaIncludePlayers.IsChecked = _protocolService.FibaConfig.IncludePlayerRosters;
                if (ChkFibaTimeoutInMain != null) ChkFibaTimeoutInMain.IsChecked = _protocolService.FibaConfig.ShowTimeoutClockInMainWhenActive;

                UpdateProtocolTransportVisibility();
            }
            finally
            {
                _isInitializing = wasInit;
            }
        }

        /// <summary>
        /// The sample's raw packet preview is put into the input box, so a later parse or
        /// auto-learn works on that same text.
        /// </summary>
        private void BtnSampleProto1_Click(object sender, RoutedEventArgs e)
        {
            _protocolService.LoadPresetSample(1);
            if (TxtProtocolRawPacketInput != null) TxtProtocolRawPacketInput.Text = _protocolService.LastRawPacketPreview;
            OnProtocolFieldsUpdated();
        }

        private void BtnSampleProto2_Click(object sender, RoutedEventArgs e)
        {
            _protocolService.LoadPresetSample(2);
            if (TxtProtocolRawPacketInput != null) TxtProtocolRawPacketInput.Text = _protocolService.LastRawPacketPreview;
            OnProtocolFieldsUpdated();
        }

        private void BtnParseManualPacket_Click(object sender, RoutedEventArgs e)
        {
            if (TxtProtocolRawPacketInput == null || string.IsNullOrWhiteSpace(TxtProtocolRawPacketInput.Text)) return;
            // The badge shows whether parsing succeeded, and the field display is updated in
            // either case.
            bool ok = _protocolService.ParseManualPacketString(TxtProtocolRawPacketInput.Text);
            if (TxtProtocolStatusBadge != null)
                TxtProtocolStatusBadge.Text = ok ? "✓ " + I18nService.T("protocol.packet_ok") : "⚠ " + I18nService.T("protocol.packet_invalid");
            OnProtocolFieldsUpdated();
        }

        /// <summary>
        /// Copies the trimmed vMix name of each active field into the global mapping, keyed by
        /// field key. A blank name leaves any existing entry for that key in place rather than
        /// removing it.
        /// </summary>
        private void ProtocolFieldMapping_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            foreach (var field in _protocolService.ActiveFields)
            {
                if (!string.IsNullOrWhiteSpace(field.VmixFieldName))
                {
                    _outputService.GlobalFieldMapping[field.Key] = field.VmixFieldName.Trim();
                }
            }
            RebuildVmixFieldMappingRows();
            SaveLastSessionSilently();
        }

        private void ProtocolFieldMapping_KeyUp(object sender, KeyEventArgs e)
        {
            // Pressing Enter applies the mapping just as the change event does.
            if (e.Key == Key.Enter) ProtocolFieldMapping_Changed(sender, e);
        }

        private void BtnScanCaptureSources_Click(object sender, RoutedEventArgs e)
        {
            RefreshCaptureSourceDropdown();
        }

        /// <summary>
        /// Clears the list, then fills it for the checked input: NDI, OMT, or local devices, with
        /// only DeckLink devices when that option is checked.
        /// </summary>
        private void RefreshCaptureSourceDropdown()
        {
            if (CmbCaptureSourceList == null) return;
            CmbCaptureSourceList.Items.Clear();

            if (RbInputNdi.IsChecked == true)
            {
                var sources = _captureManager.DiscoverNdiSources(500u);
                // When nothing is found a localized message is added as the only item, so
                // selecting index 0 may select that message text rather than a source.
                if (sources.Count == 0) CmbCaptureSourceList.Items.Add(I18nService.T("capture.ndi_not_found"));
                else foreach (string s in sources) CmbCaptureSourceList.Items.Add(s);
                CmbCaptureSourceList.SelectedIndex = 0;
            }
            else if (RbInputOmt.IsChecked == true)
            {
                var sources = _captureManager.DiscoverOmtSources(600);
                if (sources.Count == 0) CmbCaptureSourceList.Items.Add(I18nService.T("capture.omt_not_found"));
                else foreach (string s in sources) CmbCaptureSourceList.Items.Add(s);
                CmbCaptureSourceList.SelectedIndex = 0;
            }
            else
            {
                bool decklinkOnly = RbInputDeckLink.IsChecked == true;
                var devices = _captureManager.EnumerateLocalCaptureDevices(decklinkOnly);
                if (devices.Count == 0)
                {
                    CmbCaptureSourceList.Items.Add(decklinkOnly ? I18nService.T("capture.bmd_not_found") : I18nService.T("capture.device_not_found"));
                }
                else
                {
                    foreach (var device in devices) CmbCaptureSourceList.Items.Add(device);
                }
                CmbCaptureSourceList.SelectedIndex = 0;
            }
        }

        private void BtnBrowseCaptureFile_Click(object sender, RoutedEventArgs e)
        {
            // The chosen file path goes into the stream URL box, which serves for both network
            // URLs and local files.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Video & Image Files|*.mp4;*.avi;*.mkv;*.mov;*.jpg;*.jpeg;*.png|All Files|*.*"
            };
            if (dlg.ShowDialog() == true)
            {
                TxtCaptureStreamUrl.Text = dlg.FileName;
            }
        }

        private void BtnStopCapture_Click(object sender, RoutedEventArgs e)
        {
            // Simulation outputs are turned back on whichever branch runs below.
            _simulationOutputsEnabled = true;
            // In protocol modes, stopping closes the transport, switches to Simulation and starts
            // the simulated clock. The status goes to both the summary and the badge before
            // saving.
            if (_protocolService.ActiveMode != ScoreboardDataSourceMode.CameraOcr)
            {
                _protocolService.StopTransport();
                _protocolService.TransportType = ProtocolTransportType.Simulation;
                _simRunning = true;
                // The toggle button label is reset to match the clock, which is now running.
                BtnToggleSimClock.Content = I18nService.T("ocr.btn_toggle_sim_clock");
                _protocolService.StatusMessage = I18nService.T("protocol.status_sim_active");
                TxtActiveCaptureSummary.Text = _protocolService.StatusMessage;
                if (TxtProtocolStatusBadge != null)
                    TxtProtocolStatusBadge.Text = _protocolService.StatusMessage;
                SaveLastSessionSilently();
                return;
            }

            // In camera OCR mode the capture manager falls back to simulation and supplies its own
            // summary text.
            _captureManager.StopCaptureToSimulation();
            _simRunning = true;
            BtnToggleSimClock.Content = I18nService.T("ocr.btn_toggle_sim_clock");
            TxtActiveCaptureSummary.Text = _captureManager.ActiveSourceSummary;
            // Marks the warp step to be prepared again before the next source's frames are used.
            _warpNeedsPrepare = true;
            SaveLastSessionSilently();
        }

        private void BtnStartCapture_Click(object sender, RoutedEventArgs e)
        {
            // Interactive start, as opposed to the non-interactive start used when resuming at
            // startup.
            StartSelectedSource(interactive: true);
        }

        /// <summary>
        /// Runs only after a saved session was loaded. In protocol modes it restarts the listener
        /// unless the saved transport is Simulation.
        /// </summary>
        private void ResumeSavedSourceOnStartup()
        {
            if (!_savedSessionLoaded) return;
            try
            {
                if (_protocolService.ActiveMode != ScoreboardDataSourceMode.CameraOcr)
                {
                    if (_protocolService.TransportType != ProtocolTransportType.Simulation)
                    {
                        // Only the status text of the result is used, and it is shown in both the
                        // summary and the badge.
                        var (_, status) = _protocolService.StartTransportListener();
                        TxtActiveCaptureSummary.Text = status;
                        if (TxtProtocolStatusBadge != null)
                            TxtProtocolStatusBadge.Text = status;
                    }
                    return;
                }
                // In OCR mode the saved source is restarted unless it is simulation with no stream
                // URL, which needs no start.
                if (!(RbInputSimulation.IsChecked == true && string.IsNullOrWhiteSpace(TxtCaptureStreamUrl.Text)))
                {
                    StartSelectedSource(interactive: false);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged so a bad saved source does not stop the window from
                // starting.
                AppLog.Error("Saved source could not be resumed", ex);
            }
        }
    }
}
