/*
 * Wires the output and field-box controls of the main window. Output handlers edit the output
 * service's channels and field mappings, or send sample values. They then refresh the channel
 * list, rebuild the live preview from the current field dictionary and save the session. The
 * box-drawing handlers map mouse positions on the warped preview into board pixels. They then
 * draw, move, resize or delete the selected field's region and digit boxes. Mouse down fills the
 * interaction fields and captures the mouse, mouse move edits the box from those fields, and mouse
 * up commits the box, clears the state and releases capture.
 */
using AlreDex.Desktop.Services;
using AlreDex.Desktop.Vision;
using Microsoft.Win32;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Point = OpenCvSharp.Point;

namespace AlreDex.Desktop;

public partial class MainWindow
{
    private void TxtOutputVmixInput_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Skips events raised while the window is still being set up, so loading saved values does
        // not rewrite the discovered field list.
        if (_isInitializing) return;
        if (TxtOutputVmixInput.SelectedItem is VmixTitleInputInfo info)
        {
            // An input with no text fields leaves the previously discovered names in place rather
            // than clearing them.
            PopulateDiscoveredFieldsFromInput(info);
            // Ensure text shows the clean number
            Dispatcher.BeginInvoke(new Func<string>(() => TxtOutputVmixInput.Text = info.Number));
        }
    }

    private void PopulateDiscoveredFieldsFromInput(VmixTitleInputInfo info)
    {
        if (info.TextFields.Count == 0) return;
        
        // The collection is cleared and refilled in place, so any control bound to it stays bound.
        DiscoveredVmixFieldNames.Clear();
        foreach (var field in info.TextFields)
        {
            DiscoveredVmixFieldNames.Add(field);
        }
    }

    /// <summary>
    /// In protocol modes, each active field is reset to "Key.Text" and copied into the global
    /// mapping. CameraOcr resets the service defaults from the OCR field names instead.
    /// </summary>
    private void BtnResetVmixFieldMappings_Click(object sender, RoutedEventArgs e)
    {
        if (_protocolService.ActiveMode != AlreDex.Desktop.Services.ScoreboardDataSourceMode.CameraOcr)
        {
            // Reset all active protocol fields to "FieldName.Text"
            foreach (var p in _protocolService.ActiveFields)
            {
                // Both the protocol field and the global mapping get the same value, so the grid
                // and the output service agree after a reset.
                p.VmixFieldName = $"{p.Key}.Text";
                _outputService.GlobalFieldMapping[p.Key] = p.VmixFieldName;
            }
            // Refresh makes the grid pick up the changed VmixFieldName values, since they were set
            // on the row objects directly.
            GridProtocolFields?.Items.Refresh();
            RebuildVmixFieldMappingRows();
            UpdateLiveOutputPreviewText(BuildCurrentOutputFieldsDictionary(null));
            SaveLastSessionSilently();
        }
        else
        {
            _outputService.ResetDefaultMappings(_ocrPipeline.Fields.Select(f => f.Name));
            foreach (var f in _ocrPipeline.Fields)
            {
                f.VmixFieldName = $"{f.Name}.Text";
            }
            RebuildVmixFieldMappingRows();
            SyncSelectedFieldToInlineEditor();
            UpdateLiveOutputPreviewText(BuildCurrentOutputFieldsDictionary(null));
            SaveLastSessionSilently();
        }
    }

    private void VmixMappingBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Each mapping combo box carries its field key in Tag; boxes without a string Tag are
        // ignored.
        if (_isInitializing || sender is not System.Windows.Controls.ComboBox cmb || cmb.Tag is not string key) return;
        ApplySingleVmixFieldMapping(key, cmb.Text);
    }

    private void VmixMappingBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_isInitializing || sender is not System.Windows.Controls.ComboBox cmb || cmb.Tag is not string key) return;
        
        // Only a non-blank string selection is applied; typed text is applied on lost focus or
        // Enter instead.
        if (cmb.SelectedItem is string selected && !string.IsNullOrWhiteSpace(selected))
        {
            ApplySingleVmixFieldMapping(key, selected);
        }
    }

    private void VmixMappingBox_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (_isInitializing || sender is not System.Windows.Controls.ComboBox cmb || cmb.Tag is not string key) return;
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            ApplySingleVmixFieldMapping(key, cmb.Text);
        }
    }

    private void BtnToggleSelectedOutput_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no channel is selected. The checkbox is updated by hand so it matches
        // the toggled flag.
        if (ListActiveOutputs.SelectedItem is not ScoreboardOutputChannel channel) return;
        channel.Enabled = !channel.Enabled;
        ChkOutputEnabled.IsChecked = channel.Enabled;
        RefreshOutputsListUi();
        SaveLastSessionSilently();
    }

    private void BtnDeleteOutputChannel_Click(object sender, RoutedEventArgs e)
    {
        if (ListActiveOutputs.SelectedItem is not ScoreboardOutputChannel channel) return;
        _outputService.Channels.Remove(channel);
        RefreshOutputsListUi();
        UpdateLiveOutputPreviewText(BuildCurrentOutputFieldsDictionary(null));
        SaveLastSessionSilently();
    }

    private void BtnBrowseOutputPath_Click(object sender, RoutedEventArgs e)
    {
        // The type comes from the combo box position, clamped so that index -1 (nothing selected)
        // maps to 0.
        var type = (ScoreboardOutputType)Math.Clamp(CmbOutputType.SelectedIndex, 0, 14);
        // The multiple-file output writes into a folder, so a folder picker is shown; the other
        // types pick one file, filtered by extension.
        if (type == ScoreboardOutputType.MultipleTxtFiles)
        {
            var dlg = new OpenFolderDialog();
            dlg.InitialDirectory = _outputService.ExportDirectory;
            if (dlg.ShowDialog() == true)
            {
                TxtOutputFilePath.Text = dlg.FolderName;
            }
        }
        else
        {
            string filter = type switch
            {
                ScoreboardOutputType.XmlFile => "XML Files (*.xml)|*.xml|All Files (*.*)|*.*",
                ScoreboardOutputType.CsvFile => "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                _ => "Text Files (*.txt)|*.txt|All Files (*.*)|*.*"
            };
            var dlg = new SaveFileDialog();
            dlg.InitialDirectory = _outputService.ExportDirectory;
            dlg.Filter = filter;
            if (dlg.ShowDialog() == true)
            {
                TxtOutputFilePath.Text = dlg.FileName;
            }
        }
    }

    private void BtnOpenExportFolder_Click(object sender, RoutedEventArgs e)
    {
        // The folder is created first, so opening it in the shell does not fail on a fresh
        // install.
        System.IO.Directory.CreateDirectory(_outputService.ExportDirectory);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_outputService.ExportDirectory) { UseShellExecute = true });
    }

    private void BtnOpenLocalJsonEndpoint_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute hands the URL to the default browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("http://127.0.0.1:8090/results.json") { UseShellExecute = true });
    }

    private void BtnOpenLocalXmlEndpoint_Click(object sender, RoutedEventArgs e)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("http://127.0.0.1:8090/results.xml") { UseShellExecute = true });
    }

    private async void BtnSendTestData_Click(object sender, RoutedEventArgs e)
    {
        // Sample values plus the current team names. The case-insensitive comparer matches the
        // dictionaries built elsewhere in this file.
        var testFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Time"] = "08:42",
            ["ShotClock"] = "24",
            ["HomeScore"] = "88",
            ["AwayScore"] = "84",
            ["Period"] = "4th",
            ["HomeName"] = TxtHomeTeamName.Text,
            ["AwayName"] = TxtAwayTeamName.Text
        };
        // Both calls are made with their force flags set, so the sample goes out and the preview
        // shows exactly what was sent.
        ObserveForFirebase(testFields, forceImmediate: true);
        await _outputService.DispatchIfNeededAsync(testFields, forceSend: true);
        RefreshOutputsListUi();
        UpdateLiveOutputPreviewText(testFields);
    }

    private async void BtnClearTestData_Click(object sender, RoutedEventArgs e)
    {
        // The same seven keys are sent with empty values, so every output receives blanks rather
        // than missing fields.
        var emptyFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Time"] = "",
            ["ShotClock"] = "",
            ["HomeScore"] = "",
            ["AwayScore"] = "",
            ["Period"] = "",
            ["HomeName"] = "",
            ["AwayName"] = ""
        };
        ObserveForFirebase(emptyFields, forceImmediate: true);
        await _outputService.DispatchIfNeededAsync(emptyFields, forceSend: true);
        RefreshOutputsListUi();
        UpdateLiveOutputPreviewText(emptyFields);
    }

    /// <summary>
    /// For protocol modes, field values come from OCR or the protocol, and only missing or blank
    /// team names are filled from the UI. Where a dictionary is passed in, it is changed in place.
    /// For CameraOcr, values start from the big display boxes, and OCR values overwrite them
    /// unless blank or starting with "[".
    /// </summary>
    private Dictionary<string, string> BuildCurrentOutputFieldsDictionary(Dictionary<string, string>? ocrRecognized = null)
    {
        // In protocol modes the dictionary passed in, or the service's dictionary, is returned
        // after only the team names are topped up.
        if (_protocolService.ActiveMode != AlreDex.Desktop.Services.ScoreboardDataSourceMode.CameraOcr)
        {
            var dict = ocrRecognized ?? _protocolService.GetActiveFieldsDictionary();
            if (!dict.ContainsKey("HomeName") || string.IsNullOrWhiteSpace(dict["HomeName"]))
                dict["HomeName"] = TxtHomeTeamName?.Text ?? "DRATEBEX SPOR";
            if (!dict.ContainsKey("AwayName") || string.IsNullOrWhiteSpace(dict["AwayName"]))
                dict["AwayName"] = TxtAwayTeamName?.Text ?? "ANADOLU SK";
            return dict;
        }

        // Each big display box supplies its value; the literals are used only when a control or
        // its Text is null.
        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Time"] = TxtGameClockBig?.Text ?? "02:45",
            ["ShotClock"] = TxtShotClockBig?.Text ?? "18",
            ["HomeScore"] = TxtHomeScoreBig?.Text ?? "78",
            ["AwayScore"] = TxtAwayScoreBig?.Text ?? "74",
            ["Period"] = TxtPeriodBig?.Text ?? "4th",
            ["HomeName"] = TxtHomeTeamName?.Text ?? "DRATEBEX SPOR",
            ["AwayName"] = TxtAwayTeamName?.Text ?? "ANADOLU SK"
        };
        // Example: with OCR values {"HomeScore":"81","Period":"[?]"}, HomeScore becomes 81 and
        // Period keeps the display box text. Keys outside these seven are added as they come, and
        // matching is case-insensitive.
        if (ocrRecognized != null)
        {
            foreach (var kvp in ocrRecognized)
            {
                if (!string.IsNullOrWhiteSpace(kvp.Value) && !kvp.Value.StartsWith("["))
                    data[kvp.Key] = kvp.Value;
            }
        }
        return data;
    }

    private void UpdateLiveOutputPreviewText(Dictionary<string, string> fields)
    {
        // The preview box can be null before the layout exists, so nothing is built then.
        if (TxtLiveOutputPreview == null) return;
        var selectedCh = ListActiveOutputs?.SelectedItem as ScoreboardOutputChannel;
        string host = !string.IsNullOrWhiteSpace(TxtOutputHostOrUrl?.Text) ? TxtOutputHostOrUrl.Text.Trim() : "127.0.0.1:8088";
        if (!host.StartsWith("http", StringComparison.OrdinalIgnoreCase)) host = "http://" + host;
        host = host.TrimEnd('/');
        string vInput = ExtractCleanVmixInputValue(TxtOutputVmixInput?.Text ?? "1");

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"=== [1] {I18nService.T("output.preview_vmix_header")} ===");
        // Section 1 lists one SetText request per raw field. Field names are resolved for the
        // selected channel, which may be null, and all query values are URL-escaped.
        foreach (var kvp in fields)
        {
            string tField = _outputService.ResolveVmixFieldName(kvp.Key, selectedCh);
            sb.AppendLine($"GET {host}/api/?Function=SetText&Input={Uri.EscapeDataString(vInput)}&SelectedName={Uri.EscapeDataString(tField)}&Value={Uri.EscapeDataString(kvp.Value)}");
        }

        sb.AppendLine();
        // Sections 2 to 4 use the effective fields from the output service, so they can differ
        // from the raw fields listed in section 1.
        var effectiveFields = _outputService.BuildEffectiveFieldsForDataSources(fields, selectedCh);
        sb.AppendLine($"=== [2] {I18nService.T("output.preview_txt_header")} (exports/txt/*.txt) ===");
        foreach (var kvp in effectiveFields)
        {
            sb.AppendLine($"{kvp.Key}.txt  =>  {kvp.Value}");
        }

        sb.AppendLine();
        sb.AppendLine($"=== [3] {I18nService.T("output.preview_xml_header")} (exports/scoreboard.xml & http://127.0.0.1:8090/results.xml) ===");
        sb.AppendLine(AlreDex.Desktop.Services.ScoreboardOutputService.BuildXmlPayload(effectiveFields).TrimEnd());

        sb.AppendLine();
        sb.AppendLine($"=== [4] {I18nService.T("output.preview_json_header")} (http://127.0.0.1:8090/results.json) ===");
        sb.AppendLine(AlreDex.Desktop.Services.ScoreboardOutputService.BuildJsonPayload(effectiveFields));

        // The Firebase section appears only when that link is configured.
        if (_firebaseLive.IsConfigured)
        {
            sb.AppendLine();
            sb.AppendLine($"=== [5] Firebase Realtime Database ({_firebaseLive.ConnectionCode}) ===");
            sb.AppendLine($"Path: /{_firebaseLive.TargetPath}  |  Active Output Channel: {(_firebaseLive.HasActiveOutputChannel ? "ON" : "OFF")}");
        }

        TxtLiveOutputPreview.Text = sb.ToString();
    }

    private static Point GetImagePixelPoint(System.Windows.Controls.Image imgCtrl, MouseEventArgs e, int fallbackW, int fallbackH)
    {
        // Uses the bitmap's pixel size when the source is a BitmapSource of more than 1 pixel per
        // side; otherwise it uses the caller's fallback size.
        double srcW = (imgCtrl.Source as System.Windows.Media.Imaging.BitmapSource)?.PixelWidth ?? fallbackW;
        double srcH = (imgCtrl.Source as System.Windows.Media.Imaging.BitmapSource)?.PixelHeight ?? fallbackH;
        if (srcW <= 1) srcW = fallbackW;
        if (srcH <= 1) srcH = fallbackH;

        var pt = e.GetPosition(imgCtrl);
        // Control sizes are floored at 1 to avoid dividing by zero before layout.
        double viewW = Math.Max(1, imgCtrl.ActualWidth);
        double viewH = Math.Max(1, imgCtrl.ActualHeight);

        double viewRatio = viewW / viewH;
        double srcRatio = srcW / srcH;

        double displayW = viewW;
        double displayH = viewH;
        double offsetX = 0;
        double offsetY = 0;

        // With Uniform stretch the image is letterboxed, so the drawn area and its centering
        // offset are computed. Ratios within 0.01 are treated as filling the control. Other
        // stretch modes map the whole control onto the image.
        if (imgCtrl.Stretch == System.Windows.Media.Stretch.Uniform && Math.Abs(viewRatio - srcRatio) > 0.01)
        {
            double scale = Math.Min(viewW / srcW, viewH / srcH);
            displayW = srcW * scale;
            displayH = srcH * scale;
            offsetX = (viewW - displayW) * 0.5;
            offsetY = (viewH - displayH) * 0.5;
        }

        // Example: a 1280x720 image in an 800x400 control gives scale 0.5556, a drawn size of
        // 711x400 and offsetX 44.4. A click at (400,200) gives relX 0.5 and relY 0.5, which maps
        // to pixel (640,360).
        double relX = (pt.X - offsetX) / Math.Max(1, displayW);
        double relY = (pt.Y - offsetY) / Math.Max(1, displayH);

        int px = (int)Math.Round(relX * srcW);
        int py = (int)Math.Round(relY * srcH);

        // Clicks in the letterbox bars or past the edge are clamped to the nearest valid pixel, so
        // callers always get an in-image point.
        px = Math.Clamp(px, 0, Math.Max(0, (int)srcW - 1));
        py = Math.Clamp(py, 0, Math.Max(0, (int)srcH - 1));

        return new Point(px, py);
    }

    private Point GetWarpedBoardCoordinates(object sender, MouseEventArgs e)
    {
        // Events from the preprocessed container map through the preprocessed image; all other
        // senders use the warped preview. Both fall back to the current warped board size.
        var imgCtrl = (sender == PreprocessedPreviewContainer) ? ImgPreprocessedPreview : ImgWarpedPreview;
        return GetImagePixelPoint(imgCtrl, e, CurrentWarpedWidth, CurrentWarpedHeight);
    }

    // ---------------- Assisted Box Drawing Support ----------------
    private void WarpedPreview_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Point p = GetWarpedBoardCoordinates(sender, e);
        var uiEl = (sender as System.Windows.UIElement) ?? WarpedPreviewContainer;

        if (e.ChangedButton == MouseButton.Right)
        {
            // Right-click deletes the box under the pointer: a region when isReg is true,
            // otherwise a manual digit. The index is checked against the list before removal.
            if (TryHitTestExistingBox(p, out var field, out bool isReg, out int boxIdx, out _))
            {
                if (field != null)
                {
                    if (isReg && boxIdx >= 0 && boxIdx < field.Regions.Count) field.Regions.RemoveAt(boxIdx);
                    else if (!isReg && boxIdx >= 0 && boxIdx < field.ManualDigits.Count) field.ManualDigits.RemoveAt(boxIdx);

                    field.NotifyMetadataChanged();
                    GridOcrFields.SelectedItem = field;
                    // After a delete, redraw mode is forced so the next left drag draws a new box
                    // instead of editing one.
                    _forceRedrawMode = true;
                    UpdateDrawModeUi();
                    SaveLastSessionSilently();
                }
            }
            return;
        }

        if (e.ChangedButton != MouseButton.Left) return;

        bool isShift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        // Editing is tried only for the selected field's boxes. Shift or forced redraw mode skips
        // it, so a new box can be drawn over existing ones.
        if (!_forceRedrawMode && !isShift && SelectedField != null && (SelectedField.HasAnyBoxes))
        {
            if (TryHitTestFieldBoxes(SelectedField, p, out bool hitIsRegion, out int hitIndex, out ResizeEdge hitEdge))
            {
                // An edge or corner hit starts a resize; a hit inside the box starts a move.
                if (hitEdge != ResizeEdge.None)
                {
                    _boxInteraction = BoxInteractionType.ResizeExisting;
                    _activeResizeEdge = hitEdge;
                    _interactingField = SelectedField;
                    _interactingIsRegion = hitIsRegion;
                    _interactingBoxIndex = hitIndex;
                    // The original rectangle and start point are stored so each mouse move is
                    // applied from the drag start, not added up step by step.
                    _interactingOriginalRect = hitIsRegion ? SelectedField.Regions[hitIndex] : SelectedField.ManualDigits[hitIndex];
                    _dragStartWarpedPt = p;
                    _capturedMonitorContainer = uiEl;
                    // Capturing on the container keeps move and up events arriving even when the
                    // pointer leaves the preview.
                    _capturedMonitorContainer.CaptureMouse();
                    return;
                }
                else
                {
                    _boxInteraction = BoxInteractionType.MoveExisting;
                    _activeResizeEdge = ResizeEdge.None;
                    _interactingField = SelectedField;
                    _interactingIsRegion = hitIsRegion;
                    _interactingBoxIndex = hitIndex;
                    _interactingOriginalRect = hitIsRegion ? SelectedField.Regions[hitIndex] : SelectedField.ManualDigits[hitIndex];
                    _dragStartWarpedPt = p;
                    _capturedMonitorContainer = uiEl;
                    _capturedMonitorContainer.CaptureMouse();
                    return;
                }
            }
        }

        if (SelectedField == null)
        {
            // With no selection, the first field is selected when one exists.
            if (_ocrPipeline.Fields.Count > 0) GridOcrFields.SelectedIndex = 0;
        }

        if (SelectedField == null)
        {
            // If there are still no fields, this click adds a field and does not start drawing.
            BtnAddField_Click(sender, new RoutedEventArgs());
            return;
        }

        if (_activeDrawMode == FieldDrawMode.None)
        {
            // A left drag with no draw mode chosen defaults to drawing an automatic region.
            _activeDrawMode = FieldDrawMode.AutomaticRegion;
            UpdateDrawModeUi();
        }

        _boxInteraction = BoxInteractionType.DrawNew;
        _dragStartWarpedPt = p;
        // The rubber band starts as a 1x1 box at the press point and grows in MouseMove.
        _activeRubberBandRect = new OpenCvSharp.Rect(p.X, p.Y, 1, 1);

        _capturedMonitorContainer = uiEl;
        _capturedMonitorContainer.CaptureMouse();
    }

    private void WarpedPreview_MouseMove(object sender, MouseEventArgs e)
    {
        Point p = GetWarpedBoardCoordinates(sender, e);

        // Without an active interaction or a held left button, only the hover cursor changes.
        if (_boxInteraction == BoxInteractionType.None || e.LeftButton != MouseButtonState.Pressed)
        {
            UpdateMonitorCursor(p);
            return;
        }

        int wW = CurrentWarpedWidth, wH = CurrentWarpedHeight;

        if (_boxInteraction == BoxInteractionType.DrawNew)
        {
            // The rectangle is built from the smaller corner, so dragging in any direction works.
            // Example: start (100,50) and pointer (60,90) give Rect(60,50,40,40).
            int x0 = Math.Min(_dragStartWarpedPt.X, p.X);
            int y0 = Math.Min(_dragStartWarpedPt.Y, p.Y);
            int wc = Math.Abs(p.X - _dragStartWarpedPt.X);
            int hc = Math.Abs(p.Y - _dragStartWarpedPt.Y);
            _activeRubberBandRect = new OpenCvSharp.Rect(x0, y0, wc, hc);
        }
        else if (_boxInteraction == BoxInteractionType.MoveExisting && _interactingField != null)
        {
            int dx = p.X - _dragStartWarpedPt.X;
            int dy = p.Y - _dragStartWarpedPt.Y;

            // The box keeps its size and is clamped to stay fully on the board. Example: board
            // width 640, box width 80, original X 500 and dx 100 give 600, clamped to 560.
            int nx = Math.Clamp(_interactingOriginalRect.X + dx, 0, Math.Max(0, wW - _interactingOriginalRect.Width));
            int ny = Math.Clamp(_interactingOriginalRect.Y + dy, 0, Math.Max(0, wH - _interactingOriginalRect.Height));

            var newRect = new OpenCvSharp.Rect(nx, ny, _interactingOriginalRect.Width, _interactingOriginalRect.Height);

            // The index is checked against the list again, since the list may have shrunk since
            // mouse down.
            if (_interactingIsRegion && _interactingBoxIndex < _interactingField.Regions.Count)
                _interactingField.Regions[_interactingBoxIndex] = newRect;
            else if (!_interactingIsRegion && _interactingBoxIndex < _interactingField.ManualDigits.Count)
                _interactingField.ManualDigits[_interactingBoxIndex] = newRect;

            // The checksum is cleared after every geometry change to this field's box.
            _interactingField.LastBinaryChecksum = 0;
        }
        else if (_boxInteraction == BoxInteractionType.ResizeExisting && _interactingField != null)
        {
            int dx = p.X - _dragStartWarpedPt.X;
            int dy = p.Y - _dragStartWarpedPt.Y;

            // Edges are read from the original rectangle, and only the edges named by the active
            // flags move with the pointer delta.
            int left = _interactingOriginalRect.Left;
            int right = _interactingOriginalRect.Right;
            int top = _interactingOriginalRect.Top;
            int bottom = _interactingOriginalRect.Bottom;

            // Each moved edge stays at least 12 px from the opposite edge and inside the warped
            // board, so a resize can never flip or collapse the box. Beside a board edge with less
            // than 12 px left, the moved edge stops at the board edge; the rectangle below still
            // makes the box 12 px.
            if ((_activeResizeEdge & ResizeEdge.Left) != 0) left = Math.Clamp(_interactingOriginalRect.Left + dx, 0, Math.Max(0, right - 12));
            if ((_activeResizeEdge & ResizeEdge.Right) != 0) right = Math.Clamp(_interactingOriginalRect.Right + dx, Math.Min(left + 12, wW), wW);
            if ((_activeResizeEdge & ResizeEdge.Top) != 0) top = Math.Clamp(_interactingOriginalRect.Top + dy, 0, Math.Max(0, bottom - 12));
            if ((_activeResizeEdge & ResizeEdge.Bottom) != 0) bottom = Math.Clamp(_interactingOriginalRect.Bottom + dy, Math.Min(top + 12, wH), wH);

            var updatedRect = new OpenCvSharp.Rect(left, top, Math.Max(12, right - left), Math.Max(12, bottom - top));

            if (_interactingIsRegion && _interactingBoxIndex < _interactingField.Regions.Count)
                _interactingField.Regions[_interactingBoxIndex] = updatedRect;
            else if (!_interactingIsRegion && _interactingBoxIndex < _interactingField.ManualDigits.Count)
                _interactingField.ManualDigits[_interactingBoxIndex] = updatedRect;

            _interactingField.LastBinaryChecksum = 0;
        }
    }

    private void WarpedPreview_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_boxInteraction == BoxInteractionType.None) return;

        if (_boxInteraction == BoxInteractionType.DrawNew && _activeRubberBandRect.HasValue && SelectedField != null)
        {
            var r = _activeRubberBandRect.Value;
            // A release smaller than 8 px wide or 10 px high adds no box, though the state below
            // is still reset and the session saved.
            if (r.Width >= 8 && r.Height >= 10)
            {
                if (_activeDrawMode == FieldDrawMode.AutomaticRegion)
                {
                    // An automatic region replaces every existing box of the field with this one.
                    SelectedField.IsSymbol = false;
                    SelectedField.ManualDigits.Clear();
                    SelectedField.Regions.Clear();
                    SelectedField.Regions.Add(r);
                }
                else if (_activeDrawMode == FieldDrawMode.OneDigit)
                {
                    SelectedField.IsSymbol = false;
                    SelectedField.Regions.Clear();
                    // One-digit mode appends, so repeated drags build up several digit boxes; any
                    // automatic region is dropped.
                    SelectedField.ManualDigits.Add(r);
                }
                else if (_activeDrawMode == FieldDrawMode.Symbol)
                {
                    SelectedField.IsSymbol = true;
                    // The profile restores IsSymbol from this format.
                    SelectedField.TimeFormat = "Symbols";
                    SelectedField.Regions.Clear();
                    SelectedField.ManualDigits.Clear();
                    // A symbol is stored as a single manual-digit box, replacing all others.
                    SelectedField.ManualDigits.Add(r);
                }

                SelectedField.NotifyMetadataChanged();

                // In sequence drawing, every mode but one-digit moves on to the next empty field
                // and keeps redraw forced for it. When no empty field remains, or in one-digit
                // mode, the sequence ends.
                if (_sequenceDrawActive && _activeDrawMode != FieldDrawMode.OneDigit)
                {
                    var advanced = TryAutoAdvanceToNextEmptyField();
                    if (advanced)
                    {
                        _forceRedrawMode = true;
                    }
                    else
                    {
                        _sequenceDrawActive = false;
                        _forceRedrawMode = false;
                    }
                }
                else
                {
                    _sequenceDrawActive = false;
                    _forceRedrawMode = false;
                }
                UpdateDrawModeUi();
            }
        }
        else if (_interactingField != null)
        {
            // A finished move or resize only notifies, since the box was already updated during
            // MouseMove.
            _interactingField.NotifyMetadataChanged();
        }

        // Clearing all interaction state makes later moves fall back to cursor updates only.
        _activeRubberBandRect = null;
        _boxInteraction = BoxInteractionType.None;
        _activeResizeEdge = ResizeEdge.None;
        _interactingField = null;
        _interactingBoxIndex = -1;

        _capturedMonitorContainer?.ReleaseMouseCapture();
        _capturedMonitorContainer = null;

        // Saved on every release that ends an interaction, including discarded draws.
        SaveLastSessionSilently();
    }

    private void UpdateMonitorCursor(Point pt)
    {
        System.Windows.Input.Cursor hoverCursor = System.Windows.Input.Cursors.Cross;
        // In forced redraw mode the cursor stays a cross, matching MouseDown, which then always
        // draws.
        if (!_forceRedrawMode && SelectedField != null && (SelectedField.HasAnyBoxes))
        {
            if (TryHitTestFieldBoxes(SelectedField, pt, out _, out _, out ResizeEdge hoverEdge))
            {
                // Edge hits only ever combine one horizontal edge with one vertical edge, so the
                // corner cases cover every pair. A plain interior hit shows the move cursor.
                hoverCursor = hoverEdge switch
                {
                    ResizeEdge.Left | ResizeEdge.Top => System.Windows.Input.Cursors.SizeNWSE,
                    ResizeEdge.Right | ResizeEdge.Bottom => System.Windows.Input.Cursors.SizeNWSE,
                    ResizeEdge.Right | ResizeEdge.Top => System.Windows.Input.Cursors.SizeNESW,
                    ResizeEdge.Left | ResizeEdge.Bottom => System.Windows.Input.Cursors.SizeNESW,
                    ResizeEdge.Left => System.Windows.Input.Cursors.SizeWE,
                    ResizeEdge.Right => System.Windows.Input.Cursors.SizeWE,
                    ResizeEdge.Top => System.Windows.Input.Cursors.SizeNS,
                    ResizeEdge.Bottom => System.Windows.Input.Cursors.SizeNS,
                    _ => System.Windows.Input.Cursors.SizeAll
                };
            }
        }

        WarpedPreviewContainer.Cursor = hoverCursor;
        // Both preview containers get the same cursor, since either can be the one under the
        // pointer.
        if (PreprocessedPreviewContainer != null) PreprocessedPreviewContainer.Cursor = hoverCursor;
    }

    private static bool TryHitTestFieldBoxes(DratebexFieldRegion field, Point pt, out bool isRegion, out int boxIndex, out ResizeEdge resizeEdge)
    {
        isRegion = true;
        boxIndex = -1;
        resizeEdge = ResizeEdge.None;

        // Each list is scanned from the end, so the most recently added box wins where boxes
        // overlap.
        for (int i = field.Regions.Count - 1; i >= 0; i--)
        {
            var edge = HitTestRectEdges(field.Regions[i], pt, 10);
            if (edge != ResizeEdge.None)
            {
                isRegion = true; boxIndex = i; resizeEdge = edge; return true;
            }
        }

        // Region edges are tested first with 10 px tolerance, then digit edges with 9 px. Any edge
        // hit beats an interior hit, even when it belongs to a different box.
        for (int i = field.ManualDigits.Count - 1; i >= 0; i--)
        {
            var edge = HitTestRectEdges(field.ManualDigits[i], pt, 9);
            if (edge != ResizeEdge.None)
            {
                isRegion = false; boxIndex = i; resizeEdge = edge; return true;
            }
        }

        // Interior hits are checked only after no edge matched and report ResizeEdge.None, which
        // callers treat as a move.
        for (int i = field.Regions.Count - 1; i >= 0; i--)
        {
            if (field.Regions[i].Contains(pt))
            {
                isRegion = true; boxIndex = i; resizeEdge = ResizeEdge.None; return true;
            }
        }

        for (int i = field.ManualDigits.Count - 1; i >= 0; i--)
        {
            if (field.ManualDigits[i].Contains(pt))
            {
                isRegion = false; boxIndex = i; resizeEdge = ResizeEdge.None; return true;
            }
        }

        return false;
    }

    private static ResizeEdge HitTestRectEdges(OpenCvSharp.Rect r, Point pt, int tol = 10)
    {
        // The tolerance extends the hit area outside the box, so edges can be grabbed just beyond
        // the drawn line.
        if (pt.X < r.Left - tol || pt.X > r.Right + tol || pt.Y < r.Top - tol || pt.Y > r.Bottom + tol) return ResizeEdge.None;

        ResizeEdge edge = ResizeEdge.None;
        // When a box is narrow enough that a point is within tolerance of both sides, Left is
        // chosen over Right, and likewise Top over Bottom. Example: Rect(100,100,50,30) and point
        // (95,128) give Left and Bottom.
        if (Math.Abs(pt.X - r.Left) <= tol) edge |= ResizeEdge.Left;
        else if (Math.Abs(pt.X - r.Right) <= tol) edge |= ResizeEdge.Right;

        if (Math.Abs(pt.Y - r.Top) <= tol) edge |= ResizeEdge.Top;
        else if (Math.Abs(pt.Y - r.Bottom) <= tol) edge |= ResizeEdge.Bottom;

        // A point inside the box but farther than the tolerance from every edge returns None here;
        // the caller's Contains check handles that case.
        return edge;
    }
}
