using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AlreDex.Desktop.Services;

public partial class ScoreboardProtocolService : IDisposable
{
    // ==========================================
    // PROTOCOL: Custom / auto-detect
    // ==========================================

    private static readonly char[] CustomTokenSeparators = { ',', ';', '|', '\t', '\r', '\n', '\u0002', '\u0003' };

    public int LastLearnAmbiguousCount { get; private set; }

    /// <summary>A known layout (Binary40, Stramatel) anywhere in the frame is read as such; anything else by the custom rules.</summary>
    public bool ParseCustomOrAutoFrame(byte[] frame)
    {
        if (frame == null || frame.Length == 0) return false;
        for (int i = 0; i + 40 <= frame.Length; i++)
        {
            if (!IsPlausibleBinary40Frame(frame, i)) continue;
            return ParseBinary40BasketballFrame(frame.Skip(i).Take(40).ToArray());
        }
        for (int i = 0; i + StramatelFrameLength <= frame.Length; i++)
        {
            if (frame[i] != 248 || frame[i + StramatelFrameLength - 1] != 13) continue;
            return ParseStramatel54Frame(frame.Skip(i).Take(StramatelFrameLength).ToArray());
        }
        return ApplyCustomRulesToFrame(frame);
    }

    public bool ParseCustomOrAutoFromText(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        return ParseCustomOrAutoFrame(TryParseHexByteString(text, 4, out var bytes) ? bytes : Encoding.Latin1.GetBytes(text));
    }

    /// <summary>
    /// Keeps the frame as the last raw frame (learning reads it) and, when rules exist, sets
    /// each rule's field from it; a frame with no rules to apply is not counted as decoded.
    /// </summary>
    private bool ApplyCustomRulesToFrame(byte[] frame)
    {
        _lastRawFrameBytes = frame;
        LastRawPacket = ToHexText(frame);
        if (CustomRules.Count == 0) return false;
        ReceivedPacketsCount++;
        foreach (var (key, rule) in CustomRules.ToList())
        {
            var value = ExtractCustomRuleValue(frame, rule);
            if (value != null) SetFieldValue(key, value);
        }
        FieldsUpdated?.Invoke();
        return true;
    }

    private static string[] SplitCustomTokens(byte[] frame) =>
        Encoding.Latin1.GetString(frame).Split(CustomTokenSeparators, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>The rule's value read from the frame, or null when the frame is too short for it.</summary>
    private static string? ExtractCustomRuleValue(byte[] frame, CustomProtocolFieldRule rule)
    {
        if (rule.Mode == CustomFieldExtractMode.DelimitedToken)
        {
            var tokens = SplitCustomTokens(frame);
            return rule.StartOffset >= 0 && rule.StartOffset < tokens.Length ? tokens[rule.StartOffset].Trim() : null;
        }
        if (rule.StartOffset < 0 || rule.StartOffset >= frame.Length) return null;
        int length = Math.Min(Math.Max(1, rule.Length), frame.Length - rule.StartOffset);
        switch (rule.Mode)
        {
            case CustomFieldExtractMode.BinaryInt:
                long value = 0;
                for (int i = 0; i < length && i < 8; i++) value = (value << 8) | frame[rule.StartOffset + i];
                return value.ToString(CultureInfo.InvariantCulture);
            case CustomFieldExtractMode.BcdBytes:
                var digits = new StringBuilder();
                for (int i = 0; i < length; i++)
                {
                    byte b = frame[rule.StartOffset + i];
                    digits.Append((char)('0' + ((b >> 4) & 0x0F))).Append((char)('0' + (b & 0x0F)));
                }
                return FormatNumericField(digits.ToString(), true, "0");
            default:
                return Encoding.Latin1.GetString(frame, rule.StartOffset, length).Trim();
        }
    }

    /// <summary>
    /// Searches the last raw frame for each known value and keeps the fields found at exactly one
    /// place as custom rules; values found at several places are counted as ambiguous.
    /// </summary>
    public (int learned, int ambiguous) LearnCustomRulesFromKnownValues(IReadOnlyDictionary<string, string> known)
    {
        lock (_stateLock)
        {
            var frame = _lastRawFrameBytes;
            int learned = 0, ambiguous = 0;
            _learnCandidates.Clear();
            if (frame.Length > 0 && known != null)
            {
                foreach (var (key, raw) in known)
                {
                    var value = (raw ?? "").Trim();
                    if (value.Length == 0) continue;
                    var candidates = FindCustomRuleCandidates(frame, key, value);
                    if (candidates.Count == 1)
                    {
                        CustomRules[key] = candidates[0];
                        learned++;
                    }
                    else if (candidates.Count > 1)
                    {
                        _learnCandidates[key] = candidates;
                        ambiguous++;
                    }
                }
                _learnFrameLength = frame.Length;
            }
            LastLearnAmbiguousCount = ambiguous;
            if (learned > 0)
            {
                // The rebuild shows the new rule specs and, in custom mode, re-parses the last frame.
                RebuildProtocolFieldsForCurrentMode();
            }
            return (learned, ambiguous);
        }
    }

    private static List<CustomProtocolFieldRule> FindCustomRuleCandidates(byte[] frame, string key, string value)
    {
        var found = new List<CustomProtocolFieldRule>();

        // Delimited text ("09:47,78,74") is matched by column, which survives changing widths.
        var tokens = SplitCustomTokens(frame);
        if (tokens.Length >= 3)
        {
            for (int i = 0; i < tokens.Length; i++)
            {
                if (tokens[i].Trim() == value)
                    found.Add(new CustomProtocolFieldRule { FieldKey = key, StartOffset = i, Length = 1, Mode = CustomFieldExtractMode.DelimitedToken });
            }
            if (found.Count > 0) return found;
        }

        // Fixed-width ASCII: the match grows left over padding spaces, so a score of 78 in " 78"
        // still reads 100 later.
        var needle = Encoding.Latin1.GetBytes(value);
        int width = Math.Max(needle.Length, value.Contains(':') ? 5 : 3);
        for (int at = 0; at + needle.Length <= frame.Length; at++)
        {
            if (!frame.AsSpan(at, needle.Length).SequenceEqual(needle)) continue;
            int start = at;
            while (start > 0 && frame[start - 1] == ' ' && at + needle.Length - start < width) start--;
            found.Add(new CustomProtocolFieldRule { FieldKey = key, StartOffset = start, Length = at + needle.Length - start, Mode = CustomFieldExtractMode.AsciiBytes });
        }
        if (found.Count > 0) return found;

        // A small number may be sent as one raw byte or one BCD byte.
        if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n <= 255)
        {
            for (int at = 0; at < frame.Length; at++)
            {
                if (frame[at] == n)
                    found.Add(new CustomProtocolFieldRule { FieldKey = key, StartOffset = at, Length = 1, Mode = CustomFieldExtractMode.BinaryInt });
                else if (n <= 99 && frame[at] == ((n / 10) << 4 | (n % 10)))
                    found.Add(new CustomProtocolFieldRule { FieldKey = key, StartOffset = at, Length = 1, Mode = CustomFieldExtractMode.BcdBytes });
            }
        }
        return found;
    }

    public void SetManualCustomRule(string fieldKey, int offset, int length, CustomFieldExtractMode mode)
    {
        if (string.IsNullOrWhiteSpace(fieldKey)) return;
        lock (_stateLock)
        {
            CustomRules[fieldKey] = new CustomProtocolFieldRule { FieldKey = fieldKey, StartOffset = offset, Length = length, Mode = mode };
            _learnCandidates.Remove(fieldKey);
            RebuildProtocolFieldsForCurrentMode();
        }
    }

    public void ResetCustomRules()
    {
        lock (_stateLock)
        {
            CustomRules.Clear();
            _learnCandidates.Clear();
            LastLearnAmbiguousCount = 0;
            RebuildProtocolFieldsForCurrentMode();
        }
    }

    /// <summary>
    /// Looks for AutoDetectFramesToLock whole frames of one known protocol in the probe buffer.
    /// FIBA is never chosen: its locked consumer takes no bytes. CameraOcr means nothing yet.
    /// </summary>
    private ScoreboardDataSourceMode DetectProtocolInBuffer()
    {
        var b = _binaryBuffer;
        bool Found(Func<int, int> frameLengthAt)
        {
            int frames = 0;
            for (int i = 0; i < b.Count;)
            {
                int length = frameLengthAt(i);
                if (length <= 0) { i++; continue; }
                if (++frames >= AutoDetectFramesToLock) return true;
                i += length;
            }
            return false;
        }

        if (Found(i => i + 40 <= b.Count && IsPlausibleBinary40Frame(b, i) ? 40 : 0))
            return ScoreboardDataSourceMode.Binary40Basketball;
        if (Found(i => i + StramatelFrameLength <= b.Count && b[i] == 248 && b[i + StramatelFrameLength - 1] == 13 ? StramatelFrameLength : 0))
            return ScoreboardDataSourceMode.StramatelProtocol;
        if (Found(i => b[i] == 0x01 && TryReadBodetFrame(b, i, out var length, out _) ? length : 0))
            return ScoreboardDataSourceMode.BodetProtocol;
        if (Found(i => b[i] == 0x16 && TryReadDaktronicsPacket(b, i, out var length, out _, out _) ? length : 0))
            return ScoreboardDataSourceMode.DaktronicsProtocol;
        if (Found(i => IsValidSwissMainFrame(b, i) ? SwissMainFrameLength : 0))
            return ScoreboardDataSourceMode.SwissTimingProtocol;
        var text = Encoding.Latin1.GetString(b.ToArray());
        if (Found(i => text[i] == ':' && i + 26 <= text.Length && IsPlausibleAscii26Frame(text.Substring(i, 26)) ? 26 : 0))
            return ScoreboardDataSourceMode.Ascii26Protocol;
        return ScoreboardDataSourceMode.CameraOcr;
    }

    private static string GetProtocolDisplayName(ScoreboardDataSourceMode mode) => mode switch
    {
        ScoreboardDataSourceMode.Binary40Basketball => "Binary40 Basketball",
        ScoreboardDataSourceMode.Ascii26Protocol => "ASCII 26",
        ScoreboardDataSourceMode.FibaJsonProtocol => "FIBA JSON",
        ScoreboardDataSourceMode.StramatelProtocol => "Stramatel",
        ScoreboardDataSourceMode.BodetProtocol => "Bodet",
        ScoreboardDataSourceMode.DaktronicsProtocol => "Daktronics RTD",
        ScoreboardDataSourceMode.SwissTimingProtocol => "Swiss Timing",
        _ => mode.ToString()
    };

    /// <summary>
    /// Unknown device: measures the frame period from a two-byte marker that repeats at a fixed
    /// spacing, then cuts the stream into frames of that length for the custom rules. The buffer
    /// is trimmed so a stream without a period cannot grow it without end.
    /// </summary>
    private void ConsumeUnknownFrames()
    {
        var b = _binaryBuffer;
        if (_unknownFramePeriod == 0) MeasureUnknownFramePeriod();
        if (_unknownFramePeriod > 0)
        {
            var anchor = _unknownFrameAnchor;
            while (true)
            {
                int start = -1;
                for (int i = 0; i + anchor.Length <= b.Count; i++)
                {
                    if (b[i] == anchor[0] && b[i + 1] == anchor[1]) { start = i; break; }
                }
                if (start < 0)
                {
                    if (b.Count > 1) b.RemoveRange(0, b.Count - 1);
                    break;
                }
                if (start > 0) b.RemoveRange(0, start);
                if (b.Count < _unknownFramePeriod) break;
                var frame = b.Take(_unknownFramePeriod).ToArray();
                b.RemoveRange(0, _unknownFramePeriod);
                ApplyCustomRulesToFrame(frame);
            }
        }
        if (b.Count > AutoDetectMaxProbeBytes) b.RemoveRange(0, b.Count - MaxUnknownFramePeriod);
    }

    private void MeasureUnknownFramePeriod()
    {
        var b = _binaryBuffer;
        // Markers led by a control or high byte (STX, 0xF8, ...) are tried before printable ones.
        foreach (bool controlOnly in new[] { true, false })
        {
            for (int s = 0; s + 1 < b.Count && s < MaxUnknownFramePeriod; s++)
            {
                if (controlOnly && b[s] >= 0x20 && b[s] < 0x7F) continue;
                byte m0 = b[s], m1 = b[s + 1];
                int next = -1;
                for (int i = s + 1; i + 1 < b.Count && i - s <= MaxUnknownFramePeriod; i++)
                {
                    if (b[i] == m0 && b[i + 1] == m1) { next = i; break; }
                }
                if (next < 0) continue;
                int period = next - s;
                // The marker must recur once more at the same spacing, and not sooner.
                if (period < 4 || s + 2 * period + 1 >= b.Count) continue;
                if (b[s + 2 * period] != m0 || b[s + 2 * period + 1] != m1) continue;
                bool between = false;
                for (int i = next + 1; i < s + 2 * period && !between; i++) between = b[i] == m0 && b[i + 1] == m1;
                if (between) continue;

                _unknownFramePeriod = period;
                _unknownFrameAnchor = new[] { m0, m1 };
                _learnFrameLength = period;
                b.RemoveRange(0, s);
                AppLog.Info($"Unknown protocol: frame period {period} bytes");
                return;
            }
        }
    }
}
