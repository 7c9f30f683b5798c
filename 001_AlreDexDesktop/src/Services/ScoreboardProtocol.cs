/*
 * Holds the settings types that describe how a scoreboard protocol is connected, where each output
 * field sits in an incoming frame, and per-protocol formatting options. ProtocolConnectionDefaults
 * is an immutable value that bundles the serial and network settings. CustomProtocolFieldRule
 * locates one field and renders that location as text through DescribeSpec. ProtocolFieldItem is a
 * bindable row that raises change notifications and takes its display name from
 * ScoreboardProtocolService. The three protocol config classes are plain option bags, and in them
 * several properties are second names that share one stored value.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;

namespace AlreDex.Desktop.Services
{
    /// <summary>
    /// If the last argument is left out when constructing this value, NetworkTransport is
    /// TcpClient.
    /// </summary>
    public readonly record struct ProtocolConnectionDefaults(
        int BaudRate,
        bool AutoBaud,
        bool UsesNetwork,
        int NetworkPort,
        ProtocolTransportType NetworkTransport = ProtocolTransportType.TcpClient);
    public class CustomProtocolFieldRule
    {
        public string FieldKey { get; set; } = "";

        public int StartOffset { get; set; } // Start byte

        public int Length { get; set; } = 2; // Extra: how many bytes are read (e.g. 2 for a score)
        public CustomFieldExtractMode Mode { get; set; }

        /// <summary>
        /// Builds a readable location: with StartOffset 4 and Length 2 in AsciiBytes mode it gives
        /// "Byte 4..5 (2B ASCII)". BCD mode has no single-byte case, so Length 1 gives "Byte 4..4
        /// (BCD)". DelimitedToken treats StartOffset as a column index rather than a byte offset,
        /// and any other mode shows only the start byte.
        /// </summary>
        public string DescribeSpec()
        {
            return Mode switch
            {
                CustomFieldExtractMode.AsciiBytes =>
                    Length <= 1 ? $"Byte {StartOffset} (ASCII)" : $"Byte {StartOffset}..{StartOffset + Length - 1} ({Length}B ASCII)",
                CustomFieldExtractMode.BinaryInt =>
                    Length <= 1 ? $"Byte {StartOffset} (Binary Int)" : $"Byte {StartOffset}..{StartOffset + Length - 1} ({Length}B Binary)",
                CustomFieldExtractMode.BcdBytes =>
                    $"Byte {StartOffset}..{StartOffset + Length - 1} (BCD)",
                CustomFieldExtractMode.DelimitedToken =>
                    $"Sütun #{StartOffset} (Ayraçlı)",
                _ =>
                    $"Byte {StartOffset}"
            };
        }
    }

    public class ProtocolFieldItem : INotifyPropertyChanged
    {
        private string _key = "";
        private string _sourceSpec = "";
        private string _currentValue = "";
        private string _vmixFieldName = "";
        private bool _enabled = true;
        private string _category = "Core";

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Key
        {
            get => _key;
            // Also raises DisplayName, because DisplayName is computed from the key. Unlike
            // CurrentValue, this setter notifies even when the value is unchanged.
            set { _key = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Key))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName))); }
        }

        public string SourceSpec
        {
            get => _sourceSpec;
            set { _sourceSpec = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SourceSpec))); }
        }

        public string Category
        {
            get => _category;
            set { _category = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Category))); }
        }

        /// <summary>
        /// Not stored, so bound views only refresh it when Key changes or NotifyLanguageChanged is
        /// called.
        /// </summary>
        public string DisplayName => ScoreboardProtocolService.GetLocalizedProtocolFieldName(_key);

        public string CurrentValue
        {
            get => _currentValue;
            // Raises PropertyChanged only on a real change, so repeating the same value causes no
            // UI update.
            set { if (_currentValue != value) { _currentValue = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentValue))); } }
        }

        public string VmixFieldName
        {
            // Falls back to the key plus ".Text", so key HomeScore maps to HomeScore.Text until a
            // non-blank name is set.
            get => string.IsNullOrWhiteSpace(_vmixFieldName) ? _key + ".Text" : _vmixFieldName;
            set
            {
                // Null becomes empty and whitespace is trimmed, so assigning "  " clears the
                // override and brings back the fallback name.
                string val = (value ?? "").Trim();
                if (_vmixFieldName != val)
                {
                    _vmixFieldName = val;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VmixFieldName)));
                }
            }
        }

        public bool Enabled
        {
            get => _enabled;
            set { if (_enabled != value) { _enabled = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Enabled))); } }
        }

        /// <summary>
        /// Call after the UI language changes so bound views re-read the localized DisplayName; no
        /// stored value changes.
        /// </summary>
        public void NotifyLanguageChanged()
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
    }

    /// <summary>
    /// Every option defaults to false. ValidateChecksum and ShowTimeoutInMainClock are second names
    /// for VerifyXorChecksum and ShowTimeoutClockInMainTime, so writing either name changes both.
    /// </summary>
    public class Binary40ProtocolConfig
    {
        public bool VerifyXorChecksum { get; set; }

        public bool ValidateChecksum
        {
            get => VerifyXorChecksum;
            set => VerifyXorChecksum = value;
        }

        public bool ConvertPenaltyPTo5 { get; set; }
        public bool ShowTimeoutClockInMainTime { get; set; }

        public bool ShowTimeoutInMainClock
        {
            get => ShowTimeoutClockInMainTime;
            set => ShowTimeoutClockInMainTime = value;
        }
        public bool FormatBonusAsSymbol { get; set; }
    }

    /// <summary>
    /// Only TrimLeadingZeroOnMinutes and FormatPeriodWithOrdinal default to false; the other
    /// options start enabled. FormatLastMinuteWithDecimal and FormatPeriodOrdinal forward to the
    /// property just above them.
    /// </summary>
    public class Ascii26ProtocolConfig
    {
        public bool TrimLeadingZeroOnMinutes { get; set; }
        public bool TrimLeadingZerosOnScores { get; set; } = true;
        public bool FormatLastMinuteWithDot { get; set; } = true;

        public bool FormatLastMinuteWithDecimal
        {
            get => FormatLastMinuteWithDot;
            set => FormatLastMinuteWithDot = value;
        }
        public bool FormatPeriodWithOrdinal { get; set; }

        public bool FormatPeriodOrdinal
        {
            get => FormatPeriodWithOrdinal;
            set => FormatPeriodWithOrdinal = value;
        }
        public bool HideShotClockWhenAA { get; set; } = true;
        public bool HoldTimeoutValueOnBlink { get; set; } = true;
    }

    /// <summary>
    /// All options default to true except UseTimeoutClockInMainTimeWhenActive, and
    /// MaxPlayersPerTeam starts at 5. Each property on the same line as its trailing-comment
    /// partner forwards to the property above it, so the two names always read the same value.
    /// </summary>
    public class FibaJsonProtocolConfig
    {
        public bool ShowTenthsInLastMinute { get; set; } = true; // FormatClockTenthsUnderOneMin
        public bool FormatClockTenthsUnderOneMin { get => ShowTenthsInLastMinute; set => ShowTenthsInLastMinute = value; }

        public bool ShowShotClockTenthsUnder5Sec { get; set; } = true; // FormatShotClockTenthsUnder5Sec
        public bool FormatShotClockTenthsUnder5Sec { get => ShowShotClockTenthsUnder5Sec; set => ShowShotClockTenthsUnder5Sec = value; }

        public bool HideShotClockWhenStateZero { get; set; } = true; // HideShotClockWhenZero
        public bool HideShotClockWhenZero { get => HideShotClockWhenStateZero; set => HideShotClockWhenStateZero = value; }

        public bool UseTimeoutClockInMainTimeWhenActive { get; set; } // ShowTimeoutClockInMainWhenActive
        public bool ShowTimeoutClockInMainWhenActive { get => UseTimeoutClockInMainTimeWhenActive; set => UseTimeoutClockInMainTimeWhenActive = value; }

        public bool IncludePlayerRosters { get; set; } = true;
        public int MaxPlayersPerTeam { get; set; } = 5;
    }
}
