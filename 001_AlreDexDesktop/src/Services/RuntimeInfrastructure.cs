using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.ComponentModel;

using AlreDex.Desktop.Services;


namespace AlreDex.Desktop.Services
{
    public readonly record struct LiveClockSnapshot(LiveClockState State, long Ms, int Direction);

    /// <summary>
    /// Follows the on-air clock from its readings. Between readings the value is predicted from the
    /// anchor in the known count direction; if the source stays silent for long the state becomes SourceLost.
    /// </summary>
    public sealed class LiveClockTracker
    {
        public int ConfirmReadings { get; set; } = 1;
        /// <summary>
        /// Incremented on every anchor or state change so readers can detect that a new snapshot is
        /// worth taking.
        /// </summary>
        public int Version { get; private set; }

        private readonly object _lock = new object();
        private bool _hasReading;
        private long _lastReading;
        private long _resolution = 1000;
        private long _lastObservedAt;
        private long _lastChangeAt;
        private long _frameInterval;
        private int _direction = -1;
        private long _pendingReading = -1;
        private System.Nullable<bool> _lastExplicit;

        // Anchor: prediction = anchorMs + direction * (now - anchorAt).
        private LiveClockState _state;
        private long _anchorMs;
        private long _anchorAt;

        private bool _directionKnown;
        private int _oppositeTicks;
        private int _pendingCount;

        // On a source without a running flag, the shortest wait with an unchanged reading before the clock is judged stopped.
        private const long SmallestStopWaitMs = 250;
        // While running, the source counts as lost when no reading arrives for this long (or three frame intervals);
        // while stopped, 10 s are waited.
        private const long LostWhileRunningMs = 3000;
        private const long LostWhileStoppedMs = 10000;
        private readonly bool _watchSource;

        public LiveClockTracker(bool watchSource = true)
        {
            _watchSource = watchSource;
        }

        /// <summary>
        /// A new clock reading. Text that cannot be parsed is ignored; large jumps are not applied until
        /// confirmed <see cref="ConfirmReadings"/> times.
        /// </summary>
        public void Observe(string text, System.Nullable<bool> explicitRunning, long now)
        {
            if (!TryParseClock(text, out long reading, out long resolution)) return;

            lock (_lock)
            {
                if (_hasReading)
                {
                    long observedInterval = now - _lastObservedAt;
                    // Exponential average with weight 1/8 for the newest interval: a 40 ms average
                    // followed by a 120 ms gap becomes (280 + 120) / 8 = 50 ms.
                    _frameInterval = _frameInterval == 0 ? observedInterval : (_frameInterval * 7 + observedInterval) / 8;
                }

                _lastExplicit = explicitRunning;

                if (!_hasReading)
                {
                    _hasReading = true;
                    _lastObservedAt = _lastChangeAt = now;
                    _lastReading = reading;
                    _resolution = resolution;
                    // The first reading only runs with an explicit running flag and a value above
                    // zero; without a flag the clock starts Stopped until ticks are seen.
                    SetAnchor(reading, now,
                        explicitRunning == true && reading > 0 ? LiveClockState.Running : LiveClockState.Stopped);
                    return;
                }

                long delta = reading - _lastReading;
                // A change counts as a normal tick when it is at most about one second plus the
                // smoothed frame interval; e.g. with a 40 ms interval, a change of up to 1140 ms
                // is a tick and anything larger must pass ConfirmJump.
                bool isTick = delta != 0 && Math.Abs(delta) <= 1100 + _frameInterval;

                // Large jump (e.g. 10.459→10.300): it may be false; it is not applied without several confirmations.
                if (delta != 0 && !isTick && !ConfirmJump(reading))
                {
                    // The rejected reading still counts as activity, so a source that keeps
                    // sending unconfirmed jumps is not marked lost.
                    _lastObservedAt = now;
                    return;
                }

                // Any accepted reading cancels a pending jump, so the confirmation count must be
                // reached by consecutive readings.
                _pendingReading = -1;
                _pendingCount = 0;
                _lastObservedAt = now;
                // A reading after source loss returns to Stopped first; the branches below then
                // decide whether it runs again.
                if (_state == LiveClockState.SourceLost)
                {
                    _state = LiveClockState.Stopped;
                    Version++;
                }

                if (delta == 0)
                    // Same reading; only follow the explicit flag, without resetting the time.
                    FollowExplicitFlag(reading, explicitRunning, now);
                else if (isTick)
                    ApplyTick(reading, resolution, explicitRunning, now);
                else
                {
                    // Large jump confirmed: anchor directly according to the current flag.
                    bool runBig = explicitRunning == true && reading > 0;
                    SetAnchor(reading, now,
                        runBig ? LiveClockState.Running : LiveClockState.Stopped);
                }

                if (delta != 0)
                {
                    _lastChangeAt = now;
                    _lastReading = reading;
                    _resolution = resolution;
                }

                // A countdown stops when it reaches 0.
                if (reading == 0 && _direction < 0
                    && (_state == LiveClockState.Running))
                    SetAnchor(0, now, LiveClockState.Stopped);
            }
        }
        /// <summary>Called periodically even when no number is read: follows freshness on its own.</summary>
        public void Tick(long now)
        {
            lock (_lock)
            {
                if (!_hasReading) return;

                // Once lost, only a new accepted reading in Observe leaves this state; Tick does
                // nothing until then.
                if (_state == LiveClockState.SourceLost) return;

                // Source freshness: after a silence longer than the set time the source counts as lost.
                if (_watchSource)
                {
                    // The running limit grows with slow sources: at a 1500 ms frame interval it
                    // becomes 4500 ms instead of 3000 ms.
                    long lostAfter = _state == LiveClockState.Running
                        ? Math.Max(LostWhileRunningMs, _frameInterval * 3)
                        : LostWhileStoppedMs;
                    if (now - _lastObservedAt > lostAfter)
                    {
                        // The predicted value is frozen as the anchor so the snapshot holds the
                        // last estimate while the source is lost.
                        _anchorMs = Predict(now);
                        _anchorAt = now;
                        _state = LiveClockState.SourceLost;
                        Version++;
                        return;
                    }
                }

                if (_state == LiveClockState.Running && _lastExplicit == null)
                {
                    // On sources without a flag: if the reading does not change for the resolution plus the
                    // wait, the clock is taken as stopped at the last value read.
                    long wait = _resolution + Math.Max(SmallestStopWaitMs, _frameInterval * 2);
                    if (now - _lastChangeAt > wait)
                        SetAnchor(_lastReading, now, LiveClockState.Stopped);
                }
                else if (_state == LiveClockState.Running && _direction < 0 && Predict(now) == 0)
                    SetAnchor(0, now, LiveClockState.Stopped);
            }
        }

        public LiveClockSnapshot Snapshot(long now)
        {
            lock (_lock) return new LiveClockSnapshot(_state, Predict(now), _direction);
        }

        public bool HasReading { get { lock (_lock) return _hasReading; } }

        /// <summary>
        /// A jump is taken only after the same value has been read ConfirmReadings times in a row;
        /// a different value restarts the count at 1. Values of 1 or less accept every jump at
        /// once.
        /// </summary>
        private bool ConfirmJump(long reading)
        {
            if (ConfirmReadings <= 1) return true;
            if (reading == _pendingReading) _pendingCount++;
            else { _pendingReading = reading; _pendingCount = 1; }
            return _pendingCount >= ConfirmReadings;
        }

        /// <summary>If the explicit running/stopped flag changed while the reading did not, brings the anchor to the new state:
        /// starting continues from the current anchor, stopping clamps the prediction into the resolution span of the value read.</summary>
        private void FollowExplicitFlag(long reading, bool? explicitRunning, long now)
        {
            if (explicitRunning == null) return;
            bool runBelieved = _state == LiveClockState.Running;
            if (explicitRunning == runBelieved) return;
            if (explicitRunning == true)
            {
                // A countdown already at 0 is not restarted by a running flag.
                if (reading > 0 || _direction > 0)
                    SetAnchor(_anchorMs, now, LiveClockState.Running);
            }
            else
            {
                SetAnchor(ClampToReading(Predict(now), reading), now, LiveClockState.Stopped);
            }
        }

        private void ApplyTick(long reading, long resolution, bool? explicitRunning, long now)
        {
            int tickDirection = reading > _lastReading ? 1 : -1;

            if (!_directionKnown)
            {
                _direction = tickDirection;
                _directionKnown = true;
            }
            else if (tickDirection != _direction)
            {
                // A single tick against the known direction only re-anchors; the direction flips
                // on the second opposite tick in a row, so one misread digit cannot reverse the
                // count.
                if (++_oppositeTicks < 2) { SetAnchor(reading, now, explicitRunning == true ? LiveClockState.Running : LiveClockState.Stopped); return; }
                _direction = tickDirection;
            }
            _oppositeTicks = 0;

            if (explicitRunning == false)
            {
                SetAnchor(reading, now, LiveClockState.Stopped);
                return;
            }
            if (_state != LiveClockState.Running) { SetAnchor(reading, now, LiveClockState.Running); return; }

            // While running, if the prediction strays from the value read by more than the tolerance, pull the anchor to the reading.
            long tolerance = Math.Max(resolution < 1000 ? 200 : 400, _frameInterval * 3 / 2);
            if (Math.Abs(Predict(now) - reading) > tolerance)
                SetAnchor(reading, now, LiveClockState.Running);
        }

        /// <summary>
        /// Stopping clamps the prediction into the span the shown reading can stand for: counting
        /// down from "10" with 1000 ms resolution the value stays within 9001..10000, counting up
        /// within 10000..10999; the lower bound never goes below 0.
        /// </summary>
        private long ClampToReading(long predicted, long reading) =>
            _direction >= 0
                ? Math.Clamp(predicted, reading, reading + _resolution - 1)
                : Math.Clamp(predicted, Math.Max(0, reading - _resolution + 1), reading);

        private long Predict(long now)
        {
            if (_state != LiveClockState.Running) return _anchorMs;
            long v = _anchorMs + _direction * (now - _anchorAt);
            // Predictions never fall below zero, so a countdown that overshoots shows 0.
            return v < 0 ? 0 : v;
        }

        private void SetAnchor(long ms, long now, LiveClockState state)
        {
            _anchorMs = ms;
            _anchorAt = now;
            _state = state;
            Version++;
        }

        // SS, SS.d, MM:SS and HH:MM:SS forms; the length of the decimal part sets the resolution.
        public static bool TryParseClock(string text, out long ms, out long resolution)
        {
            ms = 0; resolution = 1000;
            string raw = (text ?? "").Trim().Replace(',', '.');
            if (raw.Length == 0) return false;

            string deciVal = "";
            int dot = raw.IndexOf('.');
            if (dot >= 0)
            {
                deciVal = raw.Substring(dot + 1);
                raw = raw.Substring(0, dot);
                if (deciVal.Length == 0 || deciVal.Length > 3 || !deciVal.All(char.IsDigit)) return false;
            }

            string[] byColon = raw.Split(':');
            if (byColon.Length > 3) return false;

            // Seconds accumulate base-60 from the left, so "1:02:03" gives 3723 s; up to three
            // colon parts of at most four digits each are accepted.
            long ss = 0;
            foreach (var part in byColon)
            {
                string p = part.Trim();
                // A lone fraction such as ".5" is read as 0.5 s; an empty part anywhere else
                // rejects the text.
                if (p.Length == 0 && byColon.Length == 1 && deciVal.Length > 0) p = "0";
                if (p.Length == 0 || p.Length > 4 || !p.All(char.IsDigit)) return false;
                ss = ss * 60 + long.Parse(p, System.Globalization.CultureInfo.InvariantCulture);
            }

            ms = ss * 1000;
            if (deciVal.Length > 0)
            {
                // The fraction is padded to milliseconds: ".5" adds 500 with resolution 100, ".05"
                // adds 50 with resolution 10, ".123" adds 123 with resolution 1.
                ms += long.Parse(deciVal.PadRight(3, '0'), System.Globalization.CultureInfo.InvariantCulture);
                resolution = deciVal.Length == 1 ? 100 : deciVal.Length == 2 ? 10 : 1;
            }
            return true;
        }
    }
    public class VmixTitleInputInfo
    {
        public string Number { get; set; } = "1";
        public string Title { get; set; } = "";
        public string Key { get; set; } = "";
        public string Type { get; set; } = "";
        public List<string> TextFields { get; set; } = new();

        public string DisplayLabel
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Title)) return $"{Number} - {Title} ({TextFields.Count} alan)";
                return "Input " + Number;
            }
        }

        public override string ToString() => DisplayLabel;
    }

    public class VmixFieldMappingRow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public string SourceKey
        {
            get => _sourceKey;
            set { _sourceKey = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SourceKey))); }
        }
        public string SourceDisplay
        {
            get => _sourceDisplay;
            set { _sourceDisplay = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SourceDisplay))); }
        }

        // vMix SetText field name; leading and trailing spaces are trimmed.
        public string TargetFieldName
        {
            get => _targetFieldName;
            set
            {
                string trimmed = (value ?? "").Trim();
                // The event is raised only when the trimmed name differs; null is stored as an
                // empty string.
                if (_targetFieldName != trimmed) { _targetFieldName = trimmed; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TargetFieldName))); }
            }
        }

        // Live preview: the current value to be mapped to this field.
        public string CurrentValue
        {
            get => _currentValue;
            set { if (_currentValue != value) { _currentValue = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentValue))); } }
        }

        private string _sourceKey = "";
        private string _sourceDisplay = "";
        private string _targetFieldName = "";
        private string _currentValue = "";
    }

    public class ScoreboardOutputChannel
    {
        /// <summary>
        /// Eight hex characters from a new GUID give a short id that differs between channels in
        /// practice.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8);

        public ScoreboardOutputType OutputType { get; set; }

        public OutputPaddingMode Padding { get; set; }

        public string Name { get; set; } = "vMix API #1";
        public bool Enabled { get; set; } = true;

        public string TargetHostOrUrl { get; set; } = "127.0.0.1:8088";
        public string TargetFilePathOrFolder { get; set; } = "";

        public string VmixInputNumberOrName { get; set; } = "1";
        public string HttpMethodFormat { get; set; } = "POST JSON";
        public string CasparChannelLayer { get; set; } = "1-10";

        public Dictionary<string, string> FieldMapping { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        public string LastStatus { get; set; } = "Ready";

        // Number of consecutive send failures.
        internal int ConsecutiveFailures { get; set; }

        public bool HasDeliveryError => ConsecutiveFailures > 0;

        /// <summary>Resets the last send signature, the sent field values, the failure counter and the retry
        /// time.</summary>
        public void ResetDeliveryState()
        {
            // Clearing the signature and sent values forces the next send to carry every field
            // again.
            LastSentSignature = "";
            LastSentFieldValues.Clear();
            ConsecutiveFailures = 0;
            NextAttemptUtc = DateTime.MinValue;
        }
        public long SentPacketsCount { get; set; }
        public bool SendOncePerSecond { get; set; }

        internal int IsSending;

        internal string LastSentSignature { get; set; } = "";
        internal Dictionary<string, string> LastSentFieldValues { get; } = new(StringComparer.OrdinalIgnoreCase);

        // This channel's retry time
        internal DateTime NextAttemptUtc { get; set; } = DateTime.MinValue;

        // The channel's one-line status summary
        public string DisplaySummary
        {
            get
            {
                string stateText = Enabled ? I18nService.T("output.state_active", null) : I18nService.T("output.state_passive", null);
                // When the translation returns its own key the Turkish text is used instead.
                if (stateText == "output.state_active") stateText = "AKTİF";
                if (stateText == "output.state_passive") stateText = "PASİF";
                string activeBadge = Enabled ? "🟢 [" + stateText + "]" : "⚪ [" + stateText + "]";
                string typeStr = ScoreboardOutputService.GetOutputTypeDisplayName(OutputType);
                string targetStr = OutputType switch
                {
                    ScoreboardOutputType.VmixApi or ScoreboardOutputType.CasparCgApi => $"{TargetHostOrUrl} (Input: {VmixInputNumberOrName})",
                    ScoreboardOutputType.TxtFile or ScoreboardOutputType.MultipleTxtFiles or ScoreboardOutputType.XmlFile or ScoreboardOutputType.CsvFile => TargetFilePathOrFolder,
                    ScoreboardOutputType.FirebaseRealtimeDb => $"Path: /{FirebaseLiveService.NormalizePath(TargetHostOrUrl, null, true)}",
                    _ => TargetHostOrUrl
                };
                
                string suffix = I18nService.T("output.sent_count_suffix", null);
                if (suffix == "output.sent_count_suffix") suffix = "sent";
                string failSuffix = HasDeliveryError ? "  ⚠ " + LastStatus : "";
                return $"{activeBadge} [{typeStr}] {Name}  ➔  {targetStr}   ({SentPacketsCount} {suffix}){failSuffix}";
            }
        }

        public override string ToString() => DisplaySummary;
    }
}
