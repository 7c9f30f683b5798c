/*
 * Drives the main window's live loop. ClockTimer_Tick refreshes health and license status,
 * advances the simulated game and shot clocks and syncs the score. FrameTimer_Tick either forwards
 * protocol values or, in camera OCR mode, reads a frame, warps it through a corner-based lookup
 * map, runs OCR and pushes the results to the big readouts and outputs. OnProtocolFieldsUpdated
 * follows the same readout-and-dispatch path for protocol updates. The four _corners points are
 * dragged by the tab 1 mouse handlers, and _warpNeedsPrepare makes the next frame rebuild the map.
 * _activeTabIndex, set by SwitchStudioTab, decides which previews are rendered, and license state
 * gates both timers and the lock overlay.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using AlreDex.Desktop.Vision;
using AlreDex.Desktop.Services;

namespace AlreDex.Desktop
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Fills the inline format and field-name combo boxes and binds the mapping lists.
        /// _isInitializing is raised for the duration so change handlers that check it, as
        /// CaptureInputType_Changed does, ignore these programmatic selections. It is then restored
        /// to its prior value rather than to false, so a caller already inside initialization keeps
        /// it set.
        /// </summary>
        private void PopulateInlineFormats()
        {
            bool oldInit = _isInitializing;
            _isInitializing = true;

            CmbFieldFormatInline.Items.Clear();
            foreach (string fmt in DratebexVisionEngine.SupportedFormats)
            {
                // Tag keeps the raw format code and Content the localized label, so code that
                // reads Tag gets the same code in every UI language.
                CmbFieldFormatInline.Items.Add(new ComboBoxItem { Tag = fmt, Content = DratebexVisionEngine.GetLocalizedFormatName(fmt) });
            }
            CmbFieldFormatInline.SelectedIndex = 0;

            CmbDialogFieldName.Items.Clear();
            foreach (string fieldName in DratebexVisionEngine.StandardFieldNames)
            {
                CmbDialogFieldName.Items.Add(new ComboBoxItem { Tag = fieldName, Content = DratebexVisionEngine.GetLocalizedFieldName(fieldName) });
            }

            // ItemsSource is assigned only while still null, so calling this method again leaves
            // an existing binding in place.
            if (CmbFieldVmixNameInline != null && CmbFieldVmixNameInline.ItemsSource == null)
            {
                CmbFieldVmixNameInline.ItemsSource = DiscoveredVmixFieldNames;
            }

            if (CmbDialogVmixFieldName != null && CmbDialogVmixFieldName.ItemsSource == null)
            {
                CmbDialogVmixFieldName.ItemsSource = DiscoveredVmixFieldNames;
            }

            if (ListVmixFieldMappings != null && ListVmixFieldMappings.ItemsSource == null)
            {
                ListVmixFieldMappings.ItemsSource = VmixFieldMappingRows;
            }

            _isInitializing = oldInit;
        }

        /// <summary>
        /// Null when no row is selected or the selected item is not a DratebexFieldRegion.
        /// </summary>
        private DratebexFieldRegion? SelectedField => GridOcrFields.SelectedItem as DratebexFieldRegion;

        // Known plan codes are translated; an unknown code is passed through verbatim.
        private static string LicensePlanName(string plan)
        {
            // Strips only a trailing currency suffix, case-insensitively: "pro_eur" becomes "pro"
            // and the lookup key is "licensing.plan_pro"; "PRO_USD" becomes "PRO".
            string baseKey = System.Text.RegularExpressions.Regex.Replace(plan, "_(usd|eur|try|gbp)$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            string localized = I18nService.T("licensing.plan_" + baseKey);
            // A lookup that comes back equal to its own key is treated as untranslated, and the
            // original code, including any currency suffix, is returned.
            return localized == "licensing.plan_" + baseKey ? plan : localized;
        }

        private void UpdateLicenseUi()
        {
            // The monitor's last reported info wins; the service's current info is the fallback,
            // and both may be null.
            LicenseInfo? info = _licenseMonitor.LastInfo ?? _licenseService.Current;
            // Placeholder values for the localized templates below; absent info yields "0" or "-",
            // and the plan defaults to "trial". Hours rounds the time until the offline lock up
            // and never shows less than 1: 2.1 h gives 3, 0.2 h gives 1, and a negative span also
            // gives 1.
            var vars = new System.Collections.Generic.Dictionary<string, string>
            {
                ["days"] = (info?.DaysLeft ?? 0).ToString(),
                // Local date; expiresAt on the wire is UTC.
                ["date"] = info?.ExpiresAtUtc?.ToLocalTime().ToString("d") ?? "-",
                ["plan"] = LicensePlanName(info?.Plan ?? "trial"),
                ["key"] = info?.LicenseKey ?? "-",
                ["hours"] = Math.Max(1, (int)Math.Ceiling(_licenseMonitor.UntilOfflineLock.TotalHours)).ToString(),
                ["no"] = (info?.DeviceNo ?? 0).ToString(),
                ["support"] = info?.SupportEmail ?? "support@scoreboard.example",
            };

            // Header status text
            string hdrText;
            // Checked in priority order: an offline warning overrides even an active license.
            // Active or trial only count when CanUse is true. Anything else, including null info,
            // falls to the "ended" text in amber.
            string hdrColor = "AccentEmeraldBrush";
            if (_licenseMonitor.OfflineWarning)
            {
                hdrText = I18nService.T("licensing.header_offline_warning", vars);
                hdrColor = "AccentAmberBrush";
            }
            else if (info != null && info.Status == LicenseStatus.Active && info.CanUse)
            {
                hdrText = I18nService.T("licensing.header_active", vars);
            }
            else if (info != null && info.Status == LicenseStatus.Trial && info.CanUse)
            {
                hdrText = I18nService.T("licensing.header_trial", vars);
            }
            else
            {
                hdrText = I18nService.T("licensing.header_ended", vars);
                hdrColor = "AccentAmberBrush";
            }

            TxtHeaderLicenseStatus.Text = hdrText;
            // Both brush keys must exist as resources, since FindResource throws when a key is not
            // found.
            TxtHeaderLicenseStatus.Foreground = (Brush)FindResource(hdrColor);

            TxtCardHwId.Text = I18nService.T("licensing.card_device", vars);
            // The license card mirrors the header's text and brush.
            TxtCardAuthTokenStatus.Text = hdrText;
            TxtCardAuthTokenStatus.Foreground = TxtHeaderLicenseStatus.Foreground;

            // With no lock the overlay is hidden and the workspace usable. Any other lock disables
            // and dims the workspace behind a modal. Banned gets its own texts, and every other
            // lock value uses the "offline" texts. Retry is offered only for an offline lock, and
            // the close button is always hidden, so the modal cannot be dismissed from here.
            if (_licenseMonitor.Lock == LicenseLock.None)
            {
                LicenseModalOverlay.Visibility = Visibility.Collapsed;
                MainWorkspaceGrid.IsEnabled = true;
                MainWorkspaceGrid.Opacity = 1.0;
            }
            else
            {
                string key = _licenseMonitor.Lock == LicenseLock.Banned ? "banned" : "offline";
                ModalLicenseTitle.Text = I18nService.T("licensing.lock_" + key + "_title");
                ModalLicenseDesc.Text = I18nService.T("licensing.lock_" + key + "_body", vars);
                ModalHwHash.Text = I18nService.T("licensing.device_no", vars);
                BtnLockRetry.Visibility = _licenseMonitor.Lock == LicenseLock.Offline ? Visibility.Visible : Visibility.Collapsed;
                BtnCloseLicenseModal.Visibility = Visibility.Collapsed;
                LicenseModalOverlay.Visibility = Visibility.Visible;
                MainWorkspaceGrid.IsEnabled = false;
                MainWorkspaceGrid.Opacity = 0.35;
            }
        }

        /// <summary>
        /// Health is refreshed on every tick. During an offline warning the license text is
        /// refreshed only on ticks that land on second 0 of the wall clock, which is about once a
        /// minute if the timer fires at least once per second.
        /// </summary>
        private void ClockTimer_Tick(object? sender, EventArgs e)
        {
            UpdateHealthStatus();
            if (_licenseMonitor.OfflineWarning && DateTime.Now.Second == 0) UpdateLicenseUi();

            // Don't drive the time while unlicensed.
            if (!_licenseMonitor.Allowed) return;

            // Each running tick counts down by one. At zero the main clock wraps to 600 s and the
            // shot clock to 24, so zero is shown for exactly one tick: 1 becomes 0, and the next
            // tick gives 600.
            if (_simRunning)
            {
                if (_simTotalSeconds > 0) _simTotalSeconds--;
                else _simTotalSeconds = 600; // reset main clock to 10:00

                if (_simShotClock > 0) _simShotClock--;
                else _simShotClock = 24; // reset shot clock
                
                // In protocol mode with the simulation transport, drive the simulated protocol state
                if (_protocolService.ActiveMode != ScoreboardDataSourceMode.CameraOcr && _protocolService.TransportType == ProtocolTransportType.Simulation)
                {
                    // Only protocol modes on the simulation transport receive the simulated
                    // values. Fixed default team names stand in when the name boxes are null.
                    _protocolService.UpdateSimulationState(_simTotalSeconds, _simShotClock, _simHomeScore, _simAwayScore, _simPeriod, TxtHomeTeamName?.Text ?? "DRATEBEX SPOR", TxtAwayTeamName?.Text ?? "ANADOLU SK");
                }
            }

            // Called on every licensed tick, whether or not the simulation is running; the result
            // is not awaited here.
            SyncScoreToBackendAsync();
        }

        /// <summary>Whether the values currently shown may be sent to outputs.</summary>
        private bool CurrentValuesMayGoOnAir
        {
            get
            {
                // In camera OCR mode any non-simulation capture source may go on air, even one
                // that has lost its signal. This is what lets FrameTimer_Tick re-send the last
                // camera values during a dropout. In protocol modes, live data from a real
                // transport is required.
                if (_simulationOutputsEnabled) return true; // simulation outputs explicitly enabled
                if (_protocolService.ActiveMode != ScoreboardDataSourceMode.CameraOcr)
                    return _protocolService.TransportType != ProtocolTransportType.Simulation && _protocolService.HasLiveData;
                return !_captureManager.IsSimulationSource;
            }
        }

        /// <summary>Camera OCR source that is no longer delivering frames
        /// (active capture, but the feed went away or timed out).</summary>
        private bool IsCameraSourceWithoutSignal =>
            _protocolService.ActiveMode == ScoreboardDataSourceMode.CameraOcr
            && !_captureManager.IsSimulationSource
            && !_captureManager.HasSignal;

        /// <summary>
        /// Log entries are written only on transitions, tracked by _reportedNoSignal and
        /// _reportedBoardMoved, so a lasting signal loss logs one warning instead of one per tick.
        /// </summary>
        private void UpdateHealthStatus()
        {
            bool noSignal = IsCameraSourceWithoutSignal;
            if (noSignal != _reportedNoSignal)
            {
                _reportedNoSignal = noSignal;
                if (noSignal) AppLog.Warn("Camera source has no signal; last values are kept on air");
                else AppLog.Info("Camera source signal restored");
            }

            // The status badge reflects the source that is actually delivering values.
            if (_protocolService.ActiveMode == ScoreboardDataSourceMode.CameraOcr && TxtActiveCaptureSummary != null)
            {
                // Skips empty status text and only assigns when it differs, so an unchanged badge
                // is not rewritten on every tick.
                string cameraStatus = noSignal ? I18nService.T("capture.status_no_signal") : _captureManager.ActiveSourceSummary;
                if (!string.IsNullOrEmpty(cameraStatus) && TxtActiveCaptureSummary.Text != cameraStatus)
                    TxtActiveCaptureSummary.Text = cameraStatus;
            }

            // Update Live Console tab protocol status badge
            if (_protocolService.ActiveMode != ScoreboardDataSourceMode.CameraOcr)
            {
                // Protocol modes show the same link status in both badges. noSignal is then
                // replaced by the staleness flag, because the camera-based value is always false
                // outside camera mode.
                string linkStatus = _protocolService.GetLinkStatusText();
                if (TxtActiveCaptureSummary != null && TxtActiveCaptureSummary.Text != linkStatus) TxtActiveCaptureSummary.Text = linkStatus;
                if (TxtProtocolStatusBadge != null && TxtProtocolStatusBadge.Text != linkStatus) TxtProtocolStatusBadge.Text = linkStatus;
                noSignal = _protocolService.IsLiveDataStale; // stale link/feed == no signal
            }

            // Camera board-shift detection applies to OCR sources only.
            bool boardMoved = _protocolService.ActiveMode == ScoreboardDataSourceMode.CameraOcr
                              && !noSignal && _boardShift.Moved;
            // Board movement is suppressed while there is no signal. Only the change to "moved" is
            // logged; a return to rest is silent.
            if (boardMoved != _reportedBoardMoved)
            {
                _reportedBoardMoved = boardMoved;
                if (boardMoved)
                    AppLog.Warn($"The board moved about {_boardShift.LastShiftPixels:F0} px since the corners were set");
            }

            // Update output error count in the status bar.
            if (TxtStatusLeft != null)
            {
                // Counts only enabled channels that report a delivery error; disabled channels
                // never add to the count.
                int outputErrors = 0;
                foreach (var channel in _outputService.Channels)
                {
                    if (channel.Enabled && channel.HasDeliveryError) outputErrors++;
                }

                // Prefixes are prepended in turn, so the last one added ends up first. With 2
                // output errors and no signal the text reads "<2 errors> | <no signal> | <base>".
                string baseText = I18nService.T("ocr.status_bar_left");
                if (boardMoved) baseText = I18nService.T("ocr.board_moved") + " | " + baseText;
                if (noSignal)
                {
                    string sigKey = _protocolService.ActiveMode == ScoreboardDataSourceMode.CameraOcr
                        ? "capture.status_no_signal"
                        : "protocol.status_no_data";
                    baseText = I18nService.T(sigKey) + " | " + baseText;
                }
                if (outputErrors > 0)
                {
                    baseText = I18nService.T("ocr.status_output_errors", new System.Collections.Generic.Dictionary<string, string>
                    {
                        ["count"] = outputErrors.ToString()
                    }) + " | " + baseText;
                }

                if (TxtStatusLeft.Text != baseText) TxtStatusLeft.Text = baseText;
            }
        }

        /// <summary>
        /// Ignored while unlicensed or in camera OCR mode, where FrameTimer_Tick owns the readouts.
        /// The raw packet box is not overwritten while it has keyboard focus, so text being edited
        /// there is kept.
        /// </summary>
        private void OnProtocolFieldsUpdated()
        {
            if (!_licenseMonitor.Allowed) return;
            if (_protocolService.ActiveMode == ScoreboardDataSourceMode.CameraOcr) return;

            // Protocol packet readouts
            if (TxtProtocolRawPacketInput != null && !TxtProtocolRawPacketInput.IsKeyboardFocusWithin)
                TxtProtocolRawPacketInput.Text = _protocolService.LastRawPacketPreview;
            if (TxtProtocolStatusBadge != null)
                TxtProtocolStatusBadge.Text = _protocolService.StatusMessage;
            if (TxtCustomDetectedInfo != null)
                TxtCustomDetectedInfo.Text = !string.IsNullOrWhiteSpace(_protocolService.DetectedSubProtocolName)
                    ? I18nService.T("protocol.custom_detected_prefix") + " " + _protocolService.DetectedSubProtocolName
                    : "";

            // Show protocol values on the big readouts
            var streamVals = _protocolService.GetActiveFieldsDictionary();
            // Empty Time, score and period values leave the readouts as they are. ShotClock is
            // assigned even when empty, so an empty value blanks that readout.
            if (streamVals.TryGetValue("Time", out var t) && !string.IsNullOrEmpty(t)) TxtGameClockBig.Text = t;
            if (streamVals.TryGetValue("ShotClock", out var s)) TxtShotClockBig.Text = s;
            if (streamVals.TryGetValue("HomeScore", out var hs) && !string.IsNullOrEmpty(hs)) TxtHomeScoreBig.Text = hs;
            if (streamVals.TryGetValue("AwayScore", out var aws) && !string.IsNullOrEmpty(aws)) TxtAwayScoreBig.Text = aws;
            if (streamVals.TryGetValue("Period", out var p) && !string.IsNullOrEmpty(p)) TxtPeriodBig.Text = p;

            // Dispatch protocol data to the outputs
            var mappedStreamVals = BuildCurrentOutputFieldsDictionary(streamVals);
            // When values may not go on air, nothing is dispatched to the outputs. They are still
            // observed for Firebase if it has an active output channel and the feed is not stale.
            if (CurrentValuesMayGoOnAir)
            {
                ObserveForFirebase(mappedStreamVals);
                _outputService.DispatchIfNeededAsync(mappedStreamVals);
            }
            else if (_firebaseLive.HasActiveOutputChannel && !_protocolService.IsLiveDataStale)
            {
                ObserveForFirebase(mappedStreamVals);
            }

            // Refresh the outputs tab preview at most every 500 ms
            if (_activeTabIndex == 3)
            {
                // _lastOutputPreviewUtc is shared with FrameTimer_Tick, so the 500 ms limit covers
                // both paths together, not each one separately.
                if ((DateTime.UtcNow - _lastOutputPreviewUtc).TotalMilliseconds >= 500)
                {
                    _lastOutputPreviewUtc = DateTime.UtcNow;
                    UpdateLiveOutputPreviewText(mappedStreamVals);
                }
            }
        }

        /// <summary>
        /// Updates the image's bitmap in place, reallocating it only when the frame size changes.
        /// </summary>
        private static void UpdateImageInPlace(System.Windows.Controls.Image imgCtrl, ref System.Windows.Media.Imaging.WriteableBitmap cachedBmp, Mat mat)
        {
            // An empty mat leaves both the image and the cache untouched. A size change, such as
            // moving from a 960x540 to a 1920x1080 frame, allocates a new bitmap and rebinds the
            // control. Otherwise the pixels are copied into the existing bitmap. The ref parameter
            // lets the caller's cache field follow any reallocation.
            if (mat.Empty()) return;
            if (cachedBmp == null || cachedBmp.PixelWidth != mat.Cols || cachedBmp.PixelHeight != mat.Rows)
            {
                cachedBmp = OpenCvSharp.WpfExtensions.WriteableBitmapConverter.ToWriteableBitmap(mat);
                imgCtrl.Source = cachedBmp;
            }
            else
            {
                OpenCvSharp.WpfExtensions.WriteableBitmapConverter.ToWriteableBitmap(mat, cachedBmp);
                if (imgCtrl.Source != cachedBmp) imgCtrl.Source = cachedBmp;
            }
        }

        /// <summary>
        /// _isProcessingFrame makes a tick return at once while an earlier one is still inside the
        /// body; the finally block always clears it.
        /// </summary>
        private void FrameTimer_Tick(object? sender, EventArgs e)
        {
            if (_isProcessingFrame || !_licenseMonitor.Allowed) return;

            // Protocol modes do no frame work. They hand the current values to the output service
            // on every tick, refresh the tab 3 preview under the same 500 ms limit, and return.
            if (_protocolService.ActiveMode != ScoreboardDataSourceMode.CameraOcr)
            {
                // Dispatch protocols output continuously
                if (CurrentValuesMayGoOnAir)
                {
                    _outputService.DispatchIfNeededAsync(BuildCurrentOutputFieldsDictionary(_protocolService.GetActiveFieldsDictionary()));
                }

                // Refresh Tab 3 previews from protocol streams
                if (_activeTabIndex == 3)
                {
                    if ((DateTime.UtcNow - _lastOutputPreviewUtc).TotalMilliseconds >= 500)
                    {
                        _lastOutputPreviewUtc = DateTime.UtcNow;
                        UpdateLiveOutputPreviewText(BuildCurrentOutputFieldsDictionary(_protocolService.GetActiveFieldsDictionary()));
                    }
                }
                return;
            }

            _isProcessingFrame = true;
            Mat? frame = null;
            try
            {
                // A frame counts as fresh only when the manager reports a frame number. On an
                // empty read, a live source re-sends the last camera values and stops. A
                // simulation source instead gets a synthetic frame drawn from the simulated
                // counters, for example 605 s drawn as "10:05". Synthetic frames are never fresh.
                frame = _captureManager.ReadFrame();
                long? frameNumber = _captureManager.LastFrameNumber;
                bool fresh = frameNumber.HasValue;
                if (frame is null || frame.Empty())
                {
                    frame?.Dispose();
                    frame = null;
                    frameNumber = null;
                    fresh = false;
                    if (!_captureManager.IsSimulationSource)
                    {
                        // Live source without a frame this tick: re-dispatch the
                        // last values so the outputs keep being fed.
                        if (_lastCameraOutputFields != null && CurrentValuesMayGoOnAir)
                            _outputService.DispatchIfNeededAsync(_lastCameraOutputFields);
                        return;
                    }
                    frame = DratebexVisionEngine.RenderSyntheticArenaCameraFrame(
                        $"{_simTotalSeconds / 60:D2}:{_simTotalSeconds % 60:D2}",
                        _simHomeScore, _simAwayScore, _simShotClock, _simPeriod, out _);
                }
                if (frame is null || frame.Empty()) return;

                // The lookup map is rebuilt when the corners changed or the frame size no longer
                // fits it. The board-shift baseline is reset at the same time, because the
                // rectified view has changed.
                if (_warpNeedsPrepare || !_warpEngine.IsMapValid(frame.Size()))
                {
                    _warpEngine.BuildLookupMap(frame, _corners, out _); // corners are already absolute full-frame pixels
                    _warpNeedsPrepare = false;
                    _boardShift.Reset();
                }
                // Perspective warp via the prepared lookup map.
                using Mat rectifiedBoard = _warpEngine.RectifyBoard(frame, out _);

                // Board-shift guard: (re)baseline per source; a fresh frame on a
                // stable source is observed, a stale/null one never is.
                string sourceSummary = _captureManager.ActiveSourceSummary;
                // A new source summary restarts the shift baseline. Only fresh frames are
                // observed, each stamped with the current tick count.
                if (sourceSummary != _boardShiftSource)
                {
                    _boardShiftSource = sourceSummary;
                    _boardShift.Reset();
                }
                if (fresh) _boardShift.Observe(rectifiedBoard, Environment.TickCount64);

                using Mat binary = _ocrPipeline.Preprocess(rectifiedBoard);

                // Annotated images are only rendered when something shows them:
                // Tab 2's preview or Tab 4's debug images.
                if (_activeTabIndex == 2)
                {
                    // Tab 2 keeps a clone of the binary image, because binary itself is disposed
                    // when this method leaves its scope; the previous clone is disposed first.
                    _lastBinaryFrame?.Dispose();
                    _lastBinaryFrame = binary.Clone();
                }
                bool wantAnnotatedPreview = _activeTabIndex == 2 || _activeTabIndex == 4;

                // The selected grid field's name, or null, goes to ProcessFields together with the
                // rubber-band rectangle and the frame number.
                string? forceName = SelectedField?.Name;
                var ocrValues = _ocrPipeline.ProcessFields(rectifiedBoard, binary, forceName, _activeRubberBandRect, out Mat annotatedWarp, out Mat annotatedBinary, wantAnnotatedPreview, null, frameNumber);
                // Both annotated mats are disposed at the end of this block, whether or not a tab
                // displayed them.
                using (annotatedWarp) using (annotatedBinary)
                {
                    // Update UI previews
                    if (_activeTabIndex == 1)
                    {
                        // Tab 1: Capture & Corners — colored original frame with corner overlay + rectified preview
                        using Mat origColored = frame.Clone();
                        // The overlay is drawn on a clone so the frame itself stays unmarked; that
                        // frame is disposed in the finally block.
                        DrawCornerCalibrationOverlay(origColored, _corners);
                        UpdateImageInPlace(ImgCameraSource, ref _bmpCameraSource, origColored);
                        UpdateImageInPlace(ImgWarpedPreviewTab1, ref _bmpPlainWarped, rectifiedBoard);
                    }
                    else if (_activeTabIndex == 2)
                    {
                        // Tab 2: OCR Digits — warp & binary in-place updates
                        UpdateImageInPlace(ImgWarpedPreview, ref _bmpAnnotatedWarped, annotatedWarp);
                        UpdateImageInPlace(ImgPreprocessedPreview, ref _bmpAnnotatedBinary, annotatedBinary);
                    }
                    else if (_activeTabIndex == 4)
                    {
                        // Tab 4 reuses tab 2's cached bitmaps, which works because only one of the
                        // two tabs is active at a time.
                        UpdateImageInPlace(ImgWarpedPreviewTab4, ref _bmpAnnotatedWarped, annotatedWarp);
                        UpdateImageInPlace(ImgPreprocessedPreviewTab4, ref _bmpAnnotatedBinary, annotatedBinary);
                    }

                    // Show OCR values on the big readouts
                    if (ocrValues.TryGetValue("Time", out var t) && !string.IsNullOrEmpty(t) && !t.StartsWith("[")) TxtGameClockBig.Text = t;
                    // As with Time, a value that is empty or begins with "[" leaves its readout
                    // unchanged. Unlike the protocol path, ShotClock is filtered here too.
                    if (ocrValues.TryGetValue("ShotClock", out var s) && !string.IsNullOrEmpty(s) && !s.StartsWith("[")) TxtShotClockBig.Text = s;
                    if (ocrValues.TryGetValue("HomeScore", out var hs) && !string.IsNullOrEmpty(hs) && !hs.StartsWith("[")) TxtHomeScoreBig.Text = hs;
                    if (ocrValues.TryGetValue("AwayScore", out var aws) && !string.IsNullOrEmpty(aws) && !aws.StartsWith("[")) TxtAwayScoreBig.Text = aws;
                    if (ocrValues.TryGetValue("Period", out var p) && !string.IsNullOrEmpty(p) && !p.StartsWith("[")) TxtPeriodBig.Text = p;

                    var mappedOcrValues = BuildCurrentOutputFieldsDictionary(ocrValues);
                    if (CurrentValuesMayGoOnAir)
                    {
                        // Only values allowed on air are remembered. These are what an empty read
                        // on a live source re-sends.
                        _lastCameraOutputFields = mappedOcrValues; // fresh signal re-anchors it
                        ObserveForFirebase(mappedOcrValues);
                        _outputService.DispatchIfNeededAsync(mappedOcrValues);
                    }
                    else if (_firebaseLive.HasActiveOutputChannel && !IsCameraSourceWithoutSignal)
                    {
                        ObserveForFirebase(mappedOcrValues);
                    }

                    // Real-time Format Tester
                    if (_activeTabIndex == 3)
                    {
                        if ((DateTime.UtcNow - _lastOutputPreviewUtc).TotalMilliseconds >= 500)
                        {
                            _lastOutputPreviewUtc = DateTime.UtcNow;
                            UpdateLiveOutputPreviewText(mappedOcrValues);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and ends only this tick; the finally block still disposes
                // the frame and clears the guard, so the next tick runs normally.
                AppLog.Error("Frame processing failed", ex);
            }
            finally
            {
                frame?.Dispose();
                _isProcessingFrame = false;
            }
        }

        /// <summary>
        /// Does nothing unless there are exactly four corners. Coordinates are truncated to ints,
        /// and the (i + 1) % 4 index closes the outline from P3 back to P0. Each label is drawn 12
        /// px right of and 6 px below its corner.
        /// </summary>
        private static void DrawCornerCalibrationOverlay(Mat img, Point2f[] corners)
        {
            if (corners.Length != 4) return;
            var pts = new OpenCvSharp.Point[]
            {
                new OpenCvSharp.Point((int)corners[0].X, (int)corners[0].Y),
                new OpenCvSharp.Point((int)corners[1].X, (int)corners[1].Y),
                new OpenCvSharp.Point((int)corners[2].X, (int)corners[2].Y),
                new OpenCvSharp.Point((int)corners[3].X, (int)corners[3].Y)
            };
            for (int i = 0; i < 4; i++)
            {
                Cv2.Line(img, pts[i], pts[(i + 1) % 4], new Scalar(212, 182, 6), 2, LineTypes.AntiAlias);
            }
            string[] cornerLabels = { "P0", "P1", "P2", "P3" };
            for (int i = 0; i < 4; i++)
            {
                Cv2.Circle(img, pts[i], 9, new Scalar(16, 185, 129), -1, LineTypes.AntiAlias);
                Cv2.Circle(img, pts[i], 10, new Scalar(255, 255, 255), 2, LineTypes.AntiAlias);
                DratebexVisionEngine.DrawCrispBadge(img, cornerLabels[i], pts[i].X + 12, pts[i].Y + 6, new Scalar(0, 215, 255));
            }
        }

        /// <summary>
        /// Picks the corner nearest the click, but only within 48 px. A click 30 px from P1 and 40
        /// px from P2 grabs P1, and a click farther than 48 px from every corner sets -1, so no
        /// drag starts.
        /// </summary>
        private void SourcePreview_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Tab 1 preview is the full absolute frame
            OpenCvSharp.Point pos = GetImagePixelPoint(ImgCameraSource, e, 960, 540);
            float mx = pos.X;
            float my = pos.Y;

            int closestIdx = -1;
            double closestDist = 48.0;

            for (int i = 0; i < 4; i++)
            {
                double dx = _corners[i].X - mx;
                double dy = _corners[i].Y - my;
                double dist = Math.Sqrt(dx * dx + dy * dy);
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closestIdx = i;
                }
            }
            _draggingCornerIndex = closestIdx;
        }

        private void SourcePreview_MouseMove(object sender, MouseEventArgs e)
        {
            if (_draggingCornerIndex >= 0 && e.LeftButton == MouseButtonState.Pressed)
            {
                OpenCvSharp.Point pos = GetImagePixelPoint(ImgCameraSource, e, 960, 540);
                // Corners are kept 5 pixels inside the shown frame (960x540 until one is shown),
                // i.e. X in 5..1915 and Y in 5..1075 for a 1920x1080 source.
                var shown = ImgCameraSource.Source as System.Windows.Media.Imaging.BitmapSource;
                // Math.Max keeps the upper bound at 5 or above, because Math.Clamp throws when the
                // minimum exceeds the maximum, as it would for an image under 10 px wide or tall.
                _corners[_draggingCornerIndex] = new Point2f(
                    Math.Clamp(pos.X, 5f, Math.Max(5f, (shown?.PixelWidth ?? 960) - 5f)),
                    Math.Clamp(pos.Y, 5f, Math.Max(5f, (shown?.PixelHeight ?? 540) - 5f)));
                // Each move step flags the map for rebuilding and zeroes every field's
                // LastBinaryChecksum.
                _warpNeedsPrepare = true; // board corners moved — rebuild the remap lookup map
                foreach (var field in _ocrPipeline.Fields) field.LastBinaryChecksum = 0;
            }
        }

        private void SourcePreview_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_draggingCornerIndex >= 0)
            {
                // The session is saved only when a drag was in progress, so a plain click that
                // grabbed no corner saves nothing.
                _draggingCornerIndex = -1;
                SaveLastSessionSilently();
            }
        }

        private void BtnResetCorners_Click(object sender, RoutedEventArgs e)
        {
            // Fixed default corners in P0..P3 order: top-left, top-right, bottom-right,
            // bottom-left. The map rebuild they trigger also resets the board-shift baseline on
            // the next frame.
            _corners = new Point2f[]
            {
                new Point2f(170, 58), new Point2f(770, 90), new Point2f(748, 428), new Point2f(150, 398)
            };
            _warpNeedsPrepare = true;
            SaveLastSessionSilently();
        }

        private void BtnAutoCorners_Click(object sender, RoutedEventArgs e)
        {
            // Currently identical to resetting the corners.
            BtnResetCorners_Click(sender, e);
        }

        private void BtnLoadVideoFile_Click(object sender, RoutedEventArgs e)
        {
            string videoDir = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            OpenFileDialog dlg = new OpenFileDialog { InitialDirectory = videoDir, Filter = "Video & Image Files|*.mp4;*.avi;*.mkv;*.mov;*.jpg;*.jpeg;*.png|All Files|*.*" };
            if (dlg.ShowDialog() == true)
            {
                // The radio and the path box describe the file, so a restart or the saved session
                // opens it again.
                CheckInputRadio(RbInputSimulation);
                TxtCaptureStreamUrl.Text = dlg.FileName;
                // The chosen file becomes the capture source, and the map is flagged because the
                // new source may have a different frame size.
                _captureManager.StartFileOrSampleCapture(dlg.FileName);
                TxtActiveCaptureSummary.Text = _captureManager.ActiveSourceSummary;
                _warpNeedsPrepare = true;
                SaveLastSessionSilently();
            }
        }

        private void BtnNavTab1_Click(object sender, RoutedEventArgs e) => SwitchStudioTab(1);
        private void BtnNavTab2_Click(object sender, RoutedEventArgs e) => SwitchStudioTab(2);
        private void BtnNavTab3_Click(object sender, RoutedEventArgs e) => SwitchStudioTab(3);
        private void BtnNavTab4_Click(object sender, RoutedEventArgs e) => SwitchStudioTab(4);
        private void BtnNavTab5_Click(object sender, RoutedEventArgs e) => SwitchStudioTab(5);

        private void SwitchStudioTab(int tabIndex)
        {
            // Out-of-range indexes are clamped to 1..5, so exactly one view is visible afterwards.
            // Entering tab 3 rebuilds the mapping rows and the outputs list, and renders the
            // preview from a null value dictionary.
            _activeTabIndex = Math.Clamp(tabIndex, 1, 5);

            ViewTab1CaptureCorners.Visibility = _activeTabIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            ViewTab2OcrDigits.Visibility = _activeTabIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
            ViewTab3Outputs.Visibility = _activeTabIndex == 3 ? Visibility.Visible : Visibility.Collapsed;
            ViewTab4LiveConsole.Visibility = _activeTabIndex == 4 ? Visibility.Visible : Visibility.Collapsed;
            ViewTab5LicenseSystem.Visibility = _activeTabIndex == 5 ? Visibility.Visible : Visibility.Collapsed;

            if (_activeTabIndex == 3)
            {
                RebuildVmixFieldMappingRows();
                RefreshOutputsListUi();
                UpdateLiveOutputPreviewText(BuildCurrentOutputFieldsDictionary(null));
            }

            UpdateTabButtonsStyle();
        }

        private void UpdateTabButtonsStyle()
        {
            var buttons = new[] { BtnNavTab1, BtnNavTab2, BtnNavTab3, BtnNavTab4, BtnNavTab5 };
            for (int i = 0; i < buttons.Length; i++)
            {
                // The current tab's button gets Tag "active" and every other one null, so exactly
                // one button is marked.
                buttons[i].Tag = (i + 1 == _activeTabIndex) ? "active" : null;
            }
        }

        private void PopulateCaptureParameters()
        {
            CmbCaptureResolution.Items.Clear();
            foreach (var res in VideoCaptureManager.SupportedResolutions) CmbCaptureResolution.Items.Add(res);
            // The default indexes 1, 4 and 0 refer to positions in each supported list as given,
            // not to particular values.
            CmbCaptureResolution.SelectedIndex = 1;

            CmbCaptureFps.Items.Clear();
            foreach (var fps in VideoCaptureManager.SupportedFrameRates) CmbCaptureFps.Items.Add(fps);
            CmbCaptureFps.SelectedIndex = 4;

            CmbCaptureFormat.Items.Clear();
            foreach (var fmt in VideoCaptureManager.SupportedPixelFormats) CmbCaptureFormat.Items.Add(fmt);
            CmbCaptureFormat.SelectedIndex = 0;

            // Capture falls back to simulation before the source list is refreshed.
            _captureManager.StopCaptureToSimulation();
            RefreshCaptureSourceDropdown();
        }

        private void CaptureInputType_Changed(object sender, RoutedEventArgs e)
        {
            // Ignored during initialization. Otherwise the dialog layout, source list and mapping
            // rows follow the new input type, and the session is saved.
            if (_isInitializing) return;
            UpdateCaptureDialogLayout();
            RefreshCaptureSourceDropdown();
            RebuildVmixFieldMappingRows();
            SaveLastSessionSilently();
        }
    }
}
