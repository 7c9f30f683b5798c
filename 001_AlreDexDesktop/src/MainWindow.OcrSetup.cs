/*
 * Lets the user set up OCR fields in the main window: pick and resize drawn boxes, edit the
 * selected field's settings inline, switch draw modes, teach digit templates, and add, edit or
 * delete fields through an overlay dialog. Each edit goes from a control handler into
 * SelectedField, _ocrPipeline.Fields or _outputService.GlobalFieldMapping. It then refreshes the
 * grid or the mapping rows and calls SaveLastSessionSilently. _isInitializing makes handlers
 * ignore control changes made in code. _activeDrawMode and _forceRedrawMode decide what
 * UpdateDrawModeUi shows. _editingDialogField tells the dialog's confirm step whether it is
 * editing an existing field or adding a new one, so it must be set before the overlay is shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AlreDex.Desktop.Services;
using AlreDex.Desktop.Vision;
using OpenCvSharp;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using Point = OpenCvSharp.Point;
using Rect = OpenCvSharp.Rect;

namespace AlreDex.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Finds which drawn box lies under a point, using two passes over every field. The first pass
    /// tests only edges, calling HitTestRectEdges with tolerance 10 for Regions and 9 for
    /// ManualDigits. The second pass tests interiors. An edge hit on any field therefore wins over
    /// being inside the selected field's box. isRegion tells which list boxIndex points into.
    /// </summary>
    private bool TryHitTestExistingBox(Point pt, out DratebexFieldRegion? hitField, out bool isRegion, out int boxIndex, out ResizeEdge resizeEdge)
    {
        // These defaults are what the caller gets when the method returns false: no field, index
        // -1 and no edge.
        hitField = null;
        isRegion = true;
        boxIndex = -1;
        resizeEdge = ResizeEdge.None;

        // f == SelectedField is a bool, and descending order puts true first, so the selected
        // field is tested first. LINQ ordering is stable, so the other fields keep their list
        // order.
        var orderedFields = _ocrPipeline.Fields.OrderByDescending(f => f == SelectedField).ToList();

        foreach (var f in orderedFields)
        {
            // Boxes are walked from the highest index down, so when boxes overlap, the one added
            // later in the list is the one hit.
            for (int i = f.Regions.Count - 1; i >= 0; i--)
            {
                var edge = HitTestRectEdges(f.Regions[i], pt, 10);
                if (edge != ResizeEdge.None)
                {
                    hitField = f;
                    isRegion = true;
                    boxIndex = i;
                    resizeEdge = edge;
                    return true;
                }
            }
            for (int i = f.ManualDigits.Count - 1; i >= 0; i--)
            {
                var edge = HitTestRectEdges(f.ManualDigits[i], pt, 9);
                if (edge != ResizeEdge.None)
                {
                    hitField = f;
                    isRegion = false;
                    boxIndex = i;
                    resizeEdge = edge;
                    return true;
                }
            }
        }

        // This pass is reached only when no edge of any box was hit. It returns ResizeEdge.None so
        // the caller can tell an interior hit from an edge hit.
        foreach (var f in orderedFields)
        {
            for (int i = f.Regions.Count - 1; i >= 0; i--)
            {
                var r = f.Regions[i];
                if (r.Contains(pt))
                {
                    hitField = f;
                    isRegion = true;
                    boxIndex = i;
                    resizeEdge = ResizeEdge.None;
                    return true;
                }
            }

            for (int i = f.ManualDigits.Count - 1; i >= 0; i--)
            {
                var r = f.ManualDigits[i];
                if (r.Contains(pt))
                {
                    hitField = f;
                    isRegion = false;
                    boxIndex = i;
                    resizeEdge = ResizeEdge.None;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Reacts to a new grid selection. It sets the redraw flag first, then loads the field into the
    /// editor, then updates the instruction text, which uses SelectedField for its prefix.
    /// </summary>
    private void GridOcrFields_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        // Selecting a field with no boxes turns redraw mode on. Selecting a field that has boxes,
        // or selecting nothing, turns it off.
        _forceRedrawMode = SelectedField != null && !SelectedField.HasAnyBoxes;
        SyncSelectedFieldToInlineEditor();
        UpdateDrawModeUi();
    }

    private void GridOcrFields_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
    }

    /// <summary>
    /// Turns on redraw mode for the selected field without removing its existing boxes.
    /// </summary>
    private void GridOcrFields_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SelectedField == null) return;
        _forceRedrawMode = true;
        UpdateDrawModeUi();
    }

    /// <summary>
    /// Loads the selected field into the inline editor controls. With nothing selected, only the
    /// header changes, and the other controls keep the values of the previous field.
    /// </summary>
    private void SyncSelectedFieldToInlineEditor()
    {
        var field = SelectedField;
        if (field == null)
        {
            LblSelectedFieldHeader.Text = I18nService.T("ocr.selected_field") + " -";
            return;
        }

        // Setting the controls below fires their change handlers. The flag makes those handlers
        // return early, so loading a field never writes back into it or saves the session. The
        // flag is put back as found, because this also runs inside the constructor's session load.
        bool wasInitializing = _isInitializing;
        _isInitializing = true;
        LblSelectedFieldHeader.Text = I18nService.T("ocr.selected_field") + " " + field.DisplayName;

        // The format combo is matched by comparing each item's Tag to TimeFormat, ignoring case.
        // If no Tag matches, the first item is shown.
        int formatIndex = 0;
        for (int i = 0; i < CmbFieldFormatInline.Items.Count; i++)
        {
            if (CmbFieldFormatInline.Items[i] is ComboBoxItem cbi && string.Equals(cbi.Tag as string, field.TimeFormat, StringComparison.OrdinalIgnoreCase))
            {
                formatIndex = i;
                break;
            }
        }
        CmbFieldFormatInline.SelectedIndex = formatIndex;

        if (CmbFieldVmixNameInline != null)
        {
            CmbFieldVmixNameInline.Text = field.VmixFieldName;
        }
        ChkFieldDelimiters.IsChecked = field.RecognizeDelimiters;
        ChkFieldIgnoreEmpty.IsChecked = field.IgnoreEmptyValues;

        _isInitializing = wasInitializing;
    }

    /// <summary>
    /// Writes the chosen format to the field. IsSymbol is true only for the exact Tag "Symbols".
    /// Unlike the dialog's confirm step, this leaves RecognizeDelimiters unchanged.
    /// </summary>
    private void CmbFieldFormatInline_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || SelectedField == null) return;
        if (CmbFieldFormatInline.SelectedItem is ComboBoxItem cbi && cbi.Tag is string fmt)
        {
            SelectedField.TimeFormat = fmt;
            SelectedField.IsSymbol = (fmt == "Symbols");
            SelectedField.NotifyMetadataChanged();
            SaveLastSessionSilently();
        }
    }

    private void CmbFieldVmixNameInline_LostFocus(object sender, RoutedEventArgs e)
    {
        ApplyInlineVmixFieldName();
    }

    /// <summary>
    /// Only string items count as a selection. The item is copied into Text because
    /// ApplyInlineVmixFieldName reads Text, not SelectedItem.
    /// </summary>
    private void CmbFieldVmixNameInline_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || SelectedField == null || CmbFieldVmixNameInline?.SelectedItem is not string item) return;
        CmbFieldVmixNameInline.Text = item;
        ApplyInlineVmixFieldName();
    }

    private void CmbFieldVmixNameInline_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ApplyInlineVmixFieldName();
        }
    }

    /// <summary>
    /// Shared by the lost-focus, Enter-key and selection handlers, so one edit may apply the same
    /// value more than once. A blank entry falls back to the field name plus ".Text"; for example,
    /// a field named "Time" gets "Time.Text". The value is stored on the field and also in the
    /// global mapping, keyed by the field's Name.
    /// </summary>
    private void ApplyInlineVmixFieldName()
    {
        if (_isInitializing || SelectedField == null || CmbFieldVmixNameInline == null) return;
        string val = CmbFieldVmixNameInline.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(val))
        {
            val = SelectedField.Name + ".Text";
        }
        SelectedField.VmixFieldName = val;
        _outputService.GlobalFieldMapping[SelectedField.Name] = val;
        GridOcrFields?.Items.Refresh();
        RebuildVmixFieldMappingRows();
        SaveLastSessionSilently();
    }

    /// <summary>
    /// Copies both checkboxes onto the field. It also sets LastBinaryChecksum to 0, the same step
    /// taken for every field when taught templates are cleared.
    /// </summary>
    private void FieldInlineSettings_Changed(object sender, RoutedEventArgs e)
    {
        if (_isInitializing || SelectedField == null) return;
        SelectedField.RecognizeDelimiters = ChkFieldDelimiters.IsChecked == true;
        SelectedField.IgnoreEmptyValues = ChkFieldIgnoreEmpty.IsChecked == true;
        SelectedField.LastBinaryChecksum = 0UL;
        SaveLastSessionSilently();
    }

    /// <summary>
    /// Each of the three draw buttons sets its mode and also turns on redraw mode, so the redraw
    /// instruction shows until that flag is cleared elsewhere.
    /// </summary>
    private void BtnDrawAutomatic_Click(object sender, RoutedEventArgs e)
    {
        _activeDrawMode = FieldDrawMode.AutomaticRegion;
        _forceRedrawMode = true;
        UpdateDrawModeUi();
    }

    private void BtnDrawOneDigit_Click(object sender, RoutedEventArgs e)
    {
        _activeDrawMode = FieldDrawMode.OneDigit;
        _forceRedrawMode = true;
        UpdateDrawModeUi();
    }

    private void BtnDrawSymbol_Click(object sender, RoutedEventArgs e)
    {
        _activeDrawMode = FieldDrawMode.Symbol;
        _forceRedrawMode = true;
        UpdateDrawModeUi();
    }

    /// <summary>
    /// Clears every box list of the selected field and returns it to automatic-region drawing.
    /// Unlike the clear button, it also resets the draw mode and picks a field when none is
    /// selected.
    /// </summary>
    private void BtnResetSelectedAndRedraw_Click(object sender, RoutedEventArgs e)
    {
        // With no selection, the first field is selected so the reset has a target. Setting
        // SelectedIndex can run GridOcrFields_SelectionChanged before the clearing below. With
        // zero fields, nothing happens.
        if (SelectedField == null && _ocrPipeline.Fields.Count > 0)
        {
            GridOcrFields.SelectedIndex = 0;
        }

        if (SelectedField != null)
        {
            SelectedField.Regions.Clear();
            SelectedField.ManualDigits.Clear();
            SelectedField.AutoSegmentedDigits.Clear();
            SelectedField.LastValidValue = I18nService.T("ocr.no_digits");
            _activeDrawMode = FieldDrawMode.AutomaticRegion;
            _forceRedrawMode = true;
            UpdateDrawModeUi();
            GridOcrFields.Items.Refresh();
            SaveLastSessionSilently();
        }
    }

    /// <summary>
    /// Gives the active draw button the accent background with white text, and the others the card
    /// background. FindResource throws if any of the three brush keys is missing.
    /// </summary>
    private void UpdateDrawModeUi()
    {
        var accentBrush = (Brush)FindResource("AccentCyanBrush");
        var defaultBrush = (Brush)FindResource("BgCardBrush");
        var primaryText = (Brush)FindResource("TextPrimaryBrush");

        BtnDrawAutomatic.Background = _activeDrawMode == FieldDrawMode.AutomaticRegion ? accentBrush : defaultBrush;
        BtnDrawAutomatic.Foreground = _activeDrawMode == FieldDrawMode.AutomaticRegion ? Brushes.White : primaryText;

        BtnDrawOneDigit.Background = _activeDrawMode == FieldDrawMode.OneDigit ? accentBrush : defaultBrush;
        BtnDrawOneDigit.Foreground = _activeDrawMode == FieldDrawMode.OneDigit ? Brushes.White : primaryText;

        BtnDrawSymbol.Background = _activeDrawMode == FieldDrawMode.Symbol ? accentBrush : defaultBrush;
        BtnDrawSymbol.Foreground = _activeDrawMode == FieldDrawMode.Symbol ? Brushes.White : primaryText;

        var prefix = SelectedField != null ? $"[{SelectedField.DisplayName}] " : "";

        // Redraw mode overrides the per-mode instruction. The idle text in the default branch gets
        // no field-name prefix.
        if (_forceRedrawMode)
        {
            TxtDrawInstruction.Text = prefix + I18nService.T("ocr.draw_instruction_redraw");
            return;
        }
        TxtDrawInstruction.Text = _activeDrawMode switch
        {
            FieldDrawMode.AutomaticRegion => prefix + I18nService.T("ocr.draw_instruction_auto"),
            FieldDrawMode.OneDigit => prefix + I18nService.T("ocr.draw_instruction_digit"),
            FieldDrawMode.Symbol => prefix + I18nService.T("ocr.draw_instruction_symbol"),
            _ => I18nService.T("ocr.draw_instruction_idle") ?? ""
        };
    }

    /// <summary>
    /// Same clearing as the reset button, but it keeps the current draw mode and does nothing when
    /// no field is selected.
    /// </summary>
    private void BtnClearSelectedFieldBoxes_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedField != null)
        {
            SelectedField.Regions.Clear();
            SelectedField.ManualDigits.Clear();
            SelectedField.AutoSegmentedDigits.Clear();
            SelectedField.LastValidValue = I18nService.T("ocr.no_digits");
            _forceRedrawMode = true;
            UpdateDrawModeUi();
            GridOcrFields.Items.Refresh();
            SaveLastSessionSilently();
        }
    }

    /// <summary>
    /// Teaches templates from the last binary frame using the typed value. It needs a selected
    /// field, non-blank text and a non-empty frame.
    /// </summary>
    private void BtnTeachDigits_Click(object sender, RoutedEventArgs e)
    {
        var field = SelectedField;
        if (field == null || string.IsNullOrWhiteSpace(TxtTeachValue.Text))
        {
            return;
        }
        if (_lastBinaryFrame == null || _lastBinaryFrame.Empty())
        {
            TxtTaughtDigits.Text = I18nService.T("ocr.teach_no_image");
            return;
        }
        int learned = _ocrPipeline.TeachField(field, _lastBinaryFrame, TxtTeachValue.Text);
        // A negative count is reported as a mismatch, and the typed value is kept so it can be
        // corrected. A count of 0 is treated as success and clears the box.
        if (learned < 0)
        {
            TxtTaughtDigits.Text = I18nService.T("ocr.teach_mismatch");
            return;
        }
        TxtTeachValue.Clear();
        UpdateTaughtDigitsText();
        SaveLastSessionSilently();
    }

    /// <summary>
    /// Templates belong to the pipeline, not to one field, so this clears them for every field and
    /// zeroes every field's checksum.
    /// </summary>
    private void BtnClearTaughtDigits_Click(object sender, RoutedEventArgs e)
    {
        _ocrPipeline.Templates.Clear();
        foreach (var f in _ocrPipeline.Fields) f.LastBinaryChecksum = 0UL;
        UpdateTaughtDigitsText();
        SaveLastSessionSilently();
    }

    /// <summary>
    /// For example, if digits 1, 2 and 3 are taught, "digits" becomes "1 2 3" and "count" becomes
    /// "3". Which message is used depends on Templates.IsUsable.
    /// </summary>
    private void UpdateTaughtDigitsText()
    {
        var taught = _ocrPipeline.Templates.TaughtDigits.ToList();
        TxtTaughtDigits.Text = taught.Count == 0
            ? I18nService.T("ocr.teach_none")
            : I18nService.T(_ocrPipeline.Templates.IsUsable ? "ocr.teach_in_use" : "ocr.teach_more_needed",
                new Dictionary<string, string> { ["digits"] = string.Join(" ", taught), ["count"] = taught.Count.ToString() });
    }

    /// <summary>
    /// Replaces the field list with the pipeline's defaults and turns redraw mode off. The editor
    /// sync is called directly so the editor matches even if selecting index 0 raises no
    /// SelectionChanged.
    /// </summary>
    private void BtnRestoreDefaultFields_Click(object sender, RoutedEventArgs e)
    {
        _ocrPipeline.InitializeDefaultFields();
        _forceRedrawMode = false;
        GridOcrFields.Items.Refresh();
        if (_ocrPipeline.Fields.Count > 0)
        {
            GridOcrFields.SelectedIndex = 0;
        }
        SyncSelectedFieldToInlineEditor();
        RebuildVmixFieldMappingRows();
        UpdateDrawModeUi();
        SaveLastSessionSilently();
    }

    /// <summary>
    /// Opens the dialog in add mode; a null _editingDialogField is what marks add mode.
    /// </summary>
    private void BtnAddField_Click(object sender, RoutedEventArgs e)
    {
        _editingDialogField = null;
        LblFieldDialogTitle.Text = I18nService.T("ocr.field_dialog_title") ?? "";
        // Uses the first standard name that no field has yet, ignoring case. If every standard
        // name is taken, it builds a name from the count; for example, 3 fields give
        // "CustomField4".
        var defaultVal = DratebexVisionEngine.StandardFieldNames
            .FirstOrDefault(n => !_ocrPipeline.Fields.Any(f => string.Equals(f.Name, n, StringComparison.OrdinalIgnoreCase)))
            ?? $"CustomField{_ocrPipeline.Fields.Count + 1}";
        // The name box shows the localized name, while the vMix name is built from the canonical
        // name plus ".Text".
        CmbDialogFieldName.Text = DratebexVisionEngine.GetLocalizedFieldName(defaultVal);
        if (CmbDialogVmixFieldName != null)
        {
            CmbDialogVmixFieldName.Text = defaultVal + ".Text";
        }
        AutoSelectDialogFormatByFieldName(defaultVal);
        FieldDialogOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Opens the dialog in edit mode for the selected field. The format radio is set from the
    /// stored TimeFormat, not guessed from the name.
    /// </summary>
    private void BtnEditField_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedField == null) return;
        _editingDialogField = SelectedField;
        LblFieldDialogTitle.Text = $"{I18nService.T("ocr.btn_edit_field")}: {SelectedField.DisplayName}";
        CmbDialogFieldName.Text = SelectedField.DisplayName;
        if (CmbDialogVmixFieldName != null)
        {
            CmbDialogVmixFieldName.Text = SelectedField.VmixFieldName;
        }
        SetDialogRadioFormat(SelectedField.TimeFormat);
        FieldDialogOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Removes the selected field and keeps the selection at the same position where possible.
    /// </summary>
    private void BtnDeleteField_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedField == null) return;
        int currentIndex = GridOcrFields.SelectedIndex;
        _ocrPipeline.Fields.Remove(SelectedField);
        GridOcrFields.Items.Refresh();
        if (_ocrPipeline.Fields.Count > 0)
        {
            // For example, deleting the field at index 2 of 3 leaves 2 fields, so the index is
            // clamped to 1.
            GridOcrFields.SelectedIndex = Math.Clamp(currentIndex, 0, _ocrPipeline.Fields.Count - 1);
        }
        SyncSelectedFieldToInlineEditor();
        RebuildVmixFieldMappingRows();
        SaveLastSessionSilently();
    }

    /// <summary>
    /// The item's Tag is preferred over its Content. The vMix name is rewritten only in add mode,
    /// so editing a field keeps its existing mapping.
    /// </summary>
    private void CmbDialogFieldName_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CmbDialogFieldName.SelectedItem is ComboBoxItem cbi)
        {
            var currentNameOrTag = cbi.Tag as string ?? cbi.Content as string ?? "";
            AutoSelectDialogFormatByFieldName(currentNameOrTag);

            if (_editingDialogField == null && CmbDialogVmixFieldName != null && !string.IsNullOrWhiteSpace(currentNameOrTag))
            {
                CmbDialogVmixFieldName.Text = DratebexVisionEngine.ResolveCanonicalFieldName(currentNameOrTag) + ".Text";
            }
        }
    }

    /// <summary>
    /// Maps a canonical field name to a default format radio. ShotClock gets the tenths variant,
    /// Possession gets Symbols, and any other name gets Custom.
    /// </summary>
    private void AutoSelectDialogFormatByFieldName(string fieldName)
    {
        string resolved = DratebexVisionEngine.ResolveCanonicalFieldName(fieldName);
        if (resolved.Equals("Time", StringComparison.OrdinalIgnoreCase))
        {
            RbFormatMMSS.IsChecked = true;
        }
        else if (resolved.Equals("ShotClock", StringComparison.OrdinalIgnoreCase))
        {
            RbFormatShotSSD.IsChecked = true;
        }
        else if (resolved.Equals("Period", StringComparison.OrdinalIgnoreCase))
        {
            RbFormatPeriod.IsChecked = true;
        }
        else if (resolved.Equals("Possession", StringComparison.OrdinalIgnoreCase))
        {
            RbFormatSymbols.IsChecked = true;
        }
        else
        {
            RbFormatCustom.IsChecked = true;
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so these strings must stay identical to the ones
    /// GetSelectedDialogRadioFormat returns. Any other value selects Custom.
    /// </summary>
    private void SetDialogRadioFormat(string fmt)
    {
        switch (fmt)
        {
            case "Time (mm:ss)":
                RbFormatMMSS.IsChecked = true;
                break;
            case "Time (mm:ss, ss.d)":
                RbFormatMMSS_SSD.IsChecked = true;
                break;
            case "Time (hh:mm:ss.d)":
                RbFormatHHMMSSD.IsChecked = true;
                break;
            case "Shot Clock (ss)":
                RbFormatShotSS.IsChecked = true;
                break;
            case "Shot Clock (ss, s.d)":
                RbFormatShotSSD.IsChecked = true;
                break;
            case "Period (1st, 2nd, 3rd, 4th, OT)":
                RbFormatPeriod.IsChecked = true;
                break;
            case "Period Custom (1st, 2nd, .., 9th)":
                RbFormatPeriodCustom.IsChecked = true;
                break;
            case "Symbols":
                RbFormatSymbols.IsChecked = true;
                break;
            default:
                RbFormatCustom.IsChecked = true;
                break;
        }
    }

    /// <summary>
    /// The first checked radio wins, and "Custom" is returned when none is checked. A stored format
    /// that is not one of these eight therefore becomes "Custom" on confirm.
    /// </summary>
    private string GetSelectedDialogRadioFormat()
    {
        if (RbFormatMMSS.IsChecked == true) return "Time (mm:ss)";
        if (RbFormatMMSS_SSD.IsChecked == true) return "Time (mm:ss, ss.d)";
        if (RbFormatHHMMSSD.IsChecked == true) return "Time (hh:mm:ss.d)";
        if (RbFormatShotSS.IsChecked == true) return "Shot Clock (ss)";
        if (RbFormatShotSSD.IsChecked == true) return "Shot Clock (ss, s.d)";
        if (RbFormatPeriod.IsChecked == true) return "Period (1st, 2nd, 3rd, 4th, OT)";
        if (RbFormatPeriodCustom.IsChecked == true) return "Period Custom (1st, 2nd, .., 9th)";
        if (RbFormatSymbols.IsChecked == true) return "Symbols";
        return "Custom";
    }

    /// <summary>
    /// Closing drops the dialog's inputs. _editingDialogField is left as it is, and
    /// BtnAddField_Click resets it before the next add.
    /// </summary>
    private void BtnCloseFieldDialog_Click(object sender, RoutedEventArgs e)
    {
        FieldDialogOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Applies the dialog. The name is first resolved to its canonical form, so a localized entry
    /// and its canonical name count as the same field.
    /// </summary>
    private void BtnConfirmFieldDialog_Click(object sender, RoutedEventArgs e)
    {
        var inputName = CmbDialogFieldName.Text.Trim();
        string rawName = DratebexVisionEngine.ResolveCanonicalFieldName(inputName);

        if (string.IsNullOrWhiteSpace(rawName))
        {
            MessageBox.Show(I18nService.T("ocr.err_empty_field_name"), I18nService.T("ocr.field_dialog_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The field being edited is excluded, so confirming an edit without changing the name is
        // allowed. Adding "time" when "Time" exists is rejected.
        if (_ocrPipeline.Fields.Any(f => f != _editingDialogField && string.Equals(f.Name, rawName, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(I18nService.T("ocr.err_duplicate_field_name"), I18nService.T("ocr.field_dialog_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string fmt = GetSelectedDialogRadioFormat();
        string vmixMapValue = CmbDialogVmixFieldName?.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(vmixMapValue)) vmixMapValue = rawName + ".Text";

        if (_editingDialogField != null)
        {
            _editingDialogField.Name = rawName;
            _editingDialogField.VmixFieldName = vmixMapValue;
            _editingDialogField.TimeFormat = fmt;
            _editingDialogField.IsSymbol = (fmt == "Symbols");
            // The format decides delimiter recognition here: any format starting with "Time" turns
            // it on, and this overwrites the inline checkbox setting.
            _editingDialogField.RecognizeDelimiters = fmt.StartsWith("Time");
            // The mapping is written under the new name. Re-selecting the edited field keeps it
            // selected after the grid refresh.
            _outputService.GlobalFieldMapping[rawName] = vmixMapValue;
            GridOcrFields.Items.Refresh();
            GridOcrFields.SelectedItem = _editingDialogField;
        }
        else
        {
            var newField = new DratebexFieldRegion
            {
                Name = rawName,
                VmixFieldName = vmixMapValue,
                TimeFormat = fmt,
                IsSymbol = (fmt == "Symbols"),
                RecognizeDelimiters = fmt.StartsWith("Time"),
                LastValidValue = I18nService.T("ocr.no_digits"),
            };
            _outputService.GlobalFieldMapping[rawName] = vmixMapValue;
            _ocrPipeline.Fields.Add(newField);
            GridOcrFields.Items.Refresh();
            GridOcrFields.SelectedItem = newField;
            // A new field has no boxes yet, so drawing starts right away in symbol mode or
            // automatic-region mode, depending on the format.
            _activeDrawMode = newField.IsSymbol ? FieldDrawMode.Symbol : FieldDrawMode.AutomaticRegion;
            _forceRedrawMode = true;
        }

        // These steps run for both add and edit, after the selection is set, so the editor,
        // mapping rows and instruction text all reflect the final field.
        FieldDialogOverlay.Visibility = Visibility.Collapsed;
        SyncSelectedFieldToInlineEditor();
        RebuildVmixFieldMappingRows();
        UpdateDrawModeUi();
        SaveLastSessionSilently();
    }
}
