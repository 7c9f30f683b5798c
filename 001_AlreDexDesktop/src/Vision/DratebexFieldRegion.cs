/*
 * Holds the settings and live read state of one OCR-read clock field and exposes them to WPF
 * bindings through INotifyPropertyChanged. Setters compare old and new values before raising
 * change events, and they also raise events for the computed properties that depend on them
 * (labels, brushes, display names) so that bound views refresh together. The boxes to read come
 * either from Regions (with AutoSegmentedDigits) or from ManualDigits, and PrimaryRect and
 * BoxSummary prefer Regions when both exist. Changing TimeFormat, or calling NotifyMetadataChanged
 * after a language switch, zeroes LastBinaryChecksum so the next frame is evaluated again.
 * Localized text comes from I18nService and DratebexVisionEngine.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Windows.Media;
using OpenCvSharp;

namespace AlreDex.Desktop.Vision
{
    // ════════════════════════════════════════════════════════════════════
    //  MODEL: one OCR field = one clock field
    // ════════════════════════════════════════════════════════════════════
    public class DratebexFieldRegion : System.ComponentModel.INotifyPropertyChanged
    {
        private string _name = "";
        private string _vmixFieldName = "";
        private string _timeFormat = "Custom";
        private FieldReadState _readState = FieldReadState.Uncertain;
        private string _lastValidValue = "[no digits]";
        private string _lastBoxSummary = "";

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public string Name
        {
            get => _name;
            set
            {
                // The equality guard means assigning the same name raises no events and leaves the
                // vMix field name untouched.
                if (_name != value)
                {
                    // Keep a default vMix field name in sync with the field name ONLY
                    // while it has not been customised yet; a stored "<old name>.Text" is
                    // still the default.
                    bool isDefault = string.IsNullOrWhiteSpace(_vmixFieldName) || _vmixFieldName == _name + ".Text";
                    _name = value;
                    // For example, a field named "Game_Clock" with a default of "Game_Clock.Text"
                    // that is renamed to "Shot" becomes "Shot.Text", while a customised
                    // "Scoreboard.Clock" keeps its value. A blank new name leaves the stored value
                    // as it was, so "Old.Text" stays, and a later rename no longer matches
                    // "<blank>.Text" and stops tracking.
                    if (isDefault && !string.IsNullOrWhiteSpace(_name))
                    {
                        _vmixFieldName = _name + ".Text";
                        OnPropertyChanged(nameof(VmixFieldName));
                    }
                    OnPropertyChanged(nameof(Name));
                    OnPropertyChanged(nameof(DisplayName));
                }
            }
        }

        /// <summary>
        /// vMix title field name receiving this clock, e.g. "Game_Clock.Text".
        /// Defaults to the field name followed by ".Text".
        /// </summary>
        public string VmixFieldName
        {
            // An empty stored value falls back to the current name plus ".Text". Because the
            // setter trims input, assigning null or whitespace returns the property to this
            // default.
            get => string.IsNullOrWhiteSpace(_vmixFieldName) ? _name + ".Text" : _vmixFieldName;
            set
            {
                // Null becomes empty and surrounding spaces are removed, so " A.Text " and
                // "A.Text" count as the same value and raise no second event.
                var v = (value ?? "").Trim();
                if (_vmixFieldName != v)
                {
                    _vmixFieldName = v;
                    OnPropertyChanged(nameof(VmixFieldName));
                }
            }
        }

        public string TimeFormat
        {
            get => _timeFormat;
            set
            {
                if (_timeFormat != value)
                {
                    _timeFormat = value;
                    // The unit tracker is reset so that state gathered under the old format is not
                    // carried into the new one.
                    ClockUnit.Reset();
                    LastBinaryChecksum = 0; // Force re-evaluation
                    OnPropertyChanged(nameof(TimeFormat));
                    OnPropertyChanged(nameof(DisplayFormat));
                }
            }
        }

        public bool IsSymbol { get; set; } = false;
        public bool RecognizeDelimiters { get; set; } = true;
        public bool RemoveDigitsAfterDelimiter { get; set; } = false;
        public bool IgnoreEmptyValues { get; set; } = false;
        public int ValidationMinSecs { get; set; } = 5;
        public int ValidationMaxSecs { get; set; } = 24;

        public List<Rect> Regions { get; set; } = new();

        public List<Rect> ManualDigits { get; set; } = new();

        public List<Rect> AutoSegmentedDigits { get; set; } = new();

        public ulong LastBinaryChecksum { get; set; } = 0;

        public string LastValidValue
        {
            get => _lastValidValue;
            set
            {
                if (_lastValidValue != value)
                {
                    _lastValidValue = value;
                    OnPropertyChanged(nameof(LastValidValue));
                }
            }
        }
        public double LastConfidence { get; set; } = 0.0;
        public string? LastCandidate { get; set; }
        public double LastCandidateMinConfidence { get; set; } = 1.0;

        // Transition validation state
        public string? PendingValue { get; set; }
        public long PendingSinceMs { get; set; } = 0;
        public long PendingLastFrame { get; set; } = -1;
        public int PendingFrames { get; set; } = 0;

        public ClockUnitTracker ClockUnit { get; } = new ClockUnitTracker();
        public DigitSlotMap Slots { get; } = new DigitSlotMap();

        // Static frozen brushes — shared across all instances, never GC'd
        private static System.Windows.Media.Brush CreateFrozenBrush(byte r, byte g, byte b)
        {
            var brush = new System.Windows.Media.SolidColorBrush(Color.FromRgb(r, g, b));
            // Freezing makes the brush immutable, which lets the same static instance be used by
            // every field and from any thread.
            brush.Freeze();
            return brush;
        }

        private static readonly System.Windows.Media.Brush StateBrushGreen  = CreateFrozenBrush(34, 197, 94);
        private static readonly System.Windows.Media.Brush StateBorderGreen  = CreateFrozenBrush(134, 239, 172);
        private static readonly System.Windows.Media.Brush StateBrushYellow = CreateFrozenBrush(250, 204, 21);
        private static readonly System.Windows.Media.Brush StateBorderYellow = CreateFrozenBrush(253, 224, 71);
        private static readonly System.Windows.Media.Brush StateBrushRed    = CreateFrozenBrush(239, 68, 68);
        private static readonly System.Windows.Media.Brush StateBorderRed    = CreateFrozenBrush(252, 165, 165);
        private static readonly System.Windows.Media.Brush StateBrushMuted  = CreateFrozenBrush(71, 85, 105);
        private static readonly System.Windows.Media.Brush StateBorderMuted  = CreateFrozenBrush(100, 116, 139);

        public FieldReadState ReadState
        {
            get => _readState;
            set
            {
                if (_readState != value)
                {
                    // The label and both brushes are computed from this state, so each one gets
                    // its own change event. Without these events, bound views would keep showing
                    // the old colour and text.
                    _readState = value;
                    OnPropertyChanged(nameof(ReadState));
                    OnPropertyChanged(nameof(ReadStateLabel));
                    OnPropertyChanged(nameof(ReadStateBrush));
                    OnPropertyChanged(nameof(ReadStateBorderBrush));
                }
            }
        }

        /// <summary>
        /// Stable, Changing and Uncertain each map to a translation key, and any other value yields
        /// an empty label.
        /// </summary>
        public string ReadStateLabel => _readState switch
        {
            FieldReadState.Stable   => Services.I18nService.T("ocr.read_state_stable"),
            FieldReadState.Changing => Services.I18nService.T("ocr.read_state_changing"),
            FieldReadState.Uncertain => Services.I18nService.T("ocr.read_state_uncertain"),
            _ => ""
        };

        // Cached brushes — frozen so shared across all field instances
        public System.Windows.Media.Brush ReadStateBrush => _readState switch
        {
            FieldReadState.Stable   => StateBrushGreen,
            FieldReadState.Changing => StateBrushYellow,
            FieldReadState.Uncertain => StateBrushRed,
            _ => StateBrushMuted
        };

        public System.Windows.Media.Brush ReadStateBorderBrush => _readState switch
        {
            FieldReadState.Stable   => StateBorderGreen,
            FieldReadState.Changing => StateBorderYellow,
            FieldReadState.Uncertain => StateBorderRed,
            _ => StateBorderMuted
        };

        /// <summary>
        /// Regions and ManualDigits are checked on their own. AutoSegmentedDigits is not counted,
        /// so segmented digits alone do not make this true.
        /// </summary>
        public bool HasAnyBoxes => Regions.Count > 0 || ManualDigits.Count > 0;
        /// <summary>
        /// Falls back from the first region to the first manual digit, and then to a zero-size rect
        /// at the origin when there are no boxes.
        /// </summary>
        public Rect PrimaryRect => Regions.Count > 0 ? Regions[0] : (ManualDigits.Count > 0 ? ManualDigits[0] : new Rect(0, 0, 0, 0));

        public string DisplayName => DratebexVisionEngine.GetLocalizedFieldName(Name);
        public string DisplayFormat => DratebexVisionEngine.GetLocalizedFormatName(TimeFormat);
        public string BoxSummary
        {
            get
            {
                if (Regions.Count > 0)
                {
                    // With regions present, the reported count is the number of auto-segmented
                    // digits, not the number of regions. For example, one region split into four
                    // digits shows 4, and an unsplit region shows 0.
                    return Services.I18nService.T("ocr.box_auto", new Dictionary<string, string> { { "count", AutoSegmentedDigits.Count.ToString() } });
                }
                if (ManualDigits.Count > 0)
                {
                    return Services.I18nService.T("ocr.box_manual", new Dictionary<string, string> { { "count", ManualDigits.Count.ToString() } });
                }
                return Services.I18nService.T("ocr.no_digits");
            }
        }

        /// <summary>Force-refresh all display + cache for localized fields. Call after language change.</summary>
        public void NotifyMetadataChanged()
        {
            // Zeroing the checksum matches what a TimeFormat change does, so the next frame is
            // evaluated again rather than skipped as unchanged.
            LastBinaryChecksum = 0;
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(VmixFieldName));
            OnPropertyChanged(nameof(DisplayFormat));
            OnPropertyChanged(nameof(BoxSummary));
            OnPropertyChanged(nameof(LastValidValue));
        }

        /// <summary>
        /// Only push BoxSummary if it changed.
        /// </summary>
        public void CheckAndNotifyBoxSummary()
        {
            // The current text is compared with the last text pushed to the view, so repeated
            // calls with unchanged boxes raise no event. Callers can therefore call this every
            // frame without flooding the bindings.
            var current = BoxSummary;
            if (current != _lastBoxSummary)
            {
                _lastBoxSummary = current;
                OnPropertyChanged(nameof(BoxSummary));
            }
        }

        private void OnPropertyChanged(string propName)
        {
            // Raising the event when nothing is subscribed does nothing, thanks to the
            // null-conditional invoke.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
        }
    }
}
