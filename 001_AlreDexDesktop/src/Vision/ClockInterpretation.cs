using System.Globalization;
using OpenCvSharp;

namespace AlreDex.Desktop.Vision;

/// <summary>
/// Learns whether a clock display counts in tenths or in whole seconds from
/// how quickly its last digit steps.
/// </summary>
public sealed class ClockUnitTracker
{
    private const int MinTenthsStepMs = 60;
    private const int MaxTenthsStepMs = 220;
    private const int MinSecondsStepMs = 700;
    private const int MaxSecondsStepMs = 1400;
    private const int MaxPlausibleStep = 2;
    private const int TenthsStepsToConfirm = 4;
    private const int SecondsStepsToConfirm = 3;

    private string _lastRaw = "";
    private char _lastDigit;
    private long _lastStepMs = -1;
    private int _tenthsSteps;
    private int _secondsSteps;

    public ClockDisplayUnit Unit { get; set; }

    /// <summary>Forget everything when the display restarts, so the next run trains afresh.</summary>
    public void Reset()
    {
        _lastRaw = "";
        _lastDigit = '\0';
        _lastStepMs = -1;
        _tenthsSteps = 0;
        _secondsSteps = 0;
        Unit = ClockDisplayUnit.Unknown;
    }

    public void NotePublished(string value)
    {
        if (value.Length == 0 || !char.IsAsciiDigit(value[0])) return;
        Unit = value.Contains('.') ? ClockDisplayUnit.Tenths : ClockDisplayUnit.WholeSeconds;
    }

    /// <summary>
    /// Follows the clock's last digit: the time per step between two changes
    /// tells which unit the display counts in.
    /// </summary>
    public void Observe(string rawDigits, long nowMs)
    {
        if (rawDigits.Length == 0 || rawDigits == _lastRaw || !rawDigits.All(char.IsAsciiDigit)) return;
        _lastRaw = rawDigits;
        char digit = rawDigits[^1];
        if (digit == _lastDigit) return;
        // The first change has no earlier step time, so it only starts timing.
        if (_lastDigit != '\0' && _lastStepMs >= 0)
        {
            int distance = Math.Abs(digit - _lastDigit);
            // Wraps round, so 0 after 9 is one step and 8 after 1 is three.
            int steps = Math.Min(distance, 10 - distance);
            // Divided by steps to spread the time across skipped frames; steps is at least 1
            // because equal digits returned earlier.
            long msPerStep = (nowMs - _lastStepMs) / steps;
            // Two confirmed-unit counters reset each other, so only consecutive steps of one kind
            // confirm a unit.
            if (steps <= MaxPlausibleStep && msPerStep >= MinTenthsStepMs && msPerStep <= MaxTenthsStepMs)
            {
                _secondsSteps = 0;
                if (++_tenthsSteps >= TenthsStepsToConfirm) Unit = ClockDisplayUnit.Tenths;
            }
            else if (steps == 1 && msPerStep >= MinSecondsStepMs && msPerStep <= MaxSecondsStepMs)
            {
                _tenthsSteps = 0;
                if (++_secondsSteps >= SecondsStepsToConfirm) Unit = ClockDisplayUnit.WholeSeconds;
            }
        }
        _lastDigit = digit;
        _lastStepMs = nowMs;
    }
}

/// <summary>
/// Turns raw digits read from a display into the value that should be
/// published, following the field's own <c>TimeFormat</c>.
/// </summary>
public static class FieldValueInterpreter
{
    /// <summary>
    /// Marks a digit whose glyph could not be identified; a read holding it
    /// is never published.
    /// </summary>
    public const char UnreadableDigit = '?';

    /// <summary>More than this between two tenths reads in either direction is a misread.</summary>
    private const double MaxTimeTenthsJumpSeconds = 2.0;

    /// <summary>More than this between two shot-clock tenths reads is a misread.</summary>
    private const double MaxShotTenthsJumpSeconds = 1.5;

    public static string? Interpret(DratebexFieldRegion field, string rawDigits, bool hasDecimalPoint, string? previous)
    {
        if (string.IsNullOrWhiteSpace(rawDigits))
        {
            return field.IgnoreEmptyValues ? null : "";
        }
        // A read with an unidentified glyph is held back rather than published.
        if (rawDigits.Contains(UnreadableDigit)) return null;  // never publish a number with a hole in it

        string format = field.TimeFormat ?? "Custom";
        // Order matters: "Time (hh" and "Time (mm:ss, ss.d" must be tested before the plain "Time"
        // prefix.
        if (format.StartsWith("Time (hh", StringComparison.Ordinal))
            return InterpretLongTime(rawDigits);

        if (format.StartsWith("Time (mm:ss, ss.d", StringComparison.Ordinal))
            return InterpretTimeWithTenths(field.ClockUnit, rawDigits, hasDecimalPoint, previous);

        if (format.StartsWith("Time", StringComparison.Ordinal))
            return InterpretMinutesSeconds(rawDigits);

        if (format.Contains("Shot Clock", StringComparison.OrdinalIgnoreCase))
            return InterpretShotClock(field.ClockUnit, rawDigits, format.Contains("s.d"), hasDecimalPoint, previous, Math.Max(24, field.ValidationMaxSecs));

        if (format.StartsWith("Period", StringComparison.Ordinal))
            return InterpretPeriod(rawDigits, format.Contains("OT"));

        // Other fields with delimiters get a separator before the last two digits.
        if (field.RecognizeDelimiters && rawDigits.Length >= 3)
        {
            return rawDigits.All(char.IsDigit) ? rawDigits.Insert(rawDigits.Length - 2, ":") : rawDigits;
        }
        return rawDigits;
    }

    private static string? InterpretMinutesSeconds(string d)
    {
        // The tens of seconds digit must be 0-5, e.g. "1234" gives "12:34", "1274" null.
        if (d.Length < 3 || !d.All(char.IsDigit) || d[^2] > '5') return null;
        return d.Insert(d.Length - 2, ":");
    }

    private static string? InterpretTimeWithTenths(ClockUnitTracker tracker, string d, bool hasDecimalPoint, string? previous)
    {
        if (!d.All(char.IsDigit)) return null;
        // "45" reads as "0:45" or "4.5"; "123" as "1:23" or "12.3"; four digits can only be
        // minutes.
        string? seconds = d.Length < 2 || d[^2] > '5' ? null
            : d.Length == 2 ? "0:" + d : d.Insert(d.Length - 2, ":");
        string? tenths = d.Length is 2 or 3 && (d.Length == 2 || d[0] <= '5')
            ? d.Insert(d.Length - 1, ".") : null;
        // A lit decimal point settles it; otherwise the tracked unit and continuity with the last
        // value decide.
        if ((hasDecimalPoint && tenths is not null) || seconds is null) return tenths;
        if (tenths is null) return seconds;
        return tracker.Unit == ClockDisplayUnit.Tenths && IsTenthsContinuation(previous, tenths, MaxTimeTenthsJumpSeconds, countsDownOnly: false)
            ? tenths : seconds;
    }

    /// <summary>
    /// Rejects a tenths reading that cannot follow <paramref name="previous"/>:
    /// a jump that is too large, or a rise on a clock that only counts down.
    /// </summary>
    private static bool IsTenthsContinuation(string? previous, string tenths, double maxJump, bool countsDownOnly)
    {
        if (previous is null || !previous.Contains('.'))
        {
            return true;
        }
        if (TryParseSeconds(previous) is not double from ||
            TryParseSeconds(tenths) is not double to)
        {
            return true;
        }
        // Allows 0.2 s of read jitter upward on a count-down clock.
        if (countsDownOnly && to > from + 0.2)
        {
            return false;
        }

        return Math.Abs(to - from) <= maxJump;
    }

    private static string? InterpretLongTime(string d)
    {
        if (!d.All(char.IsDigit) || d.Length < 3) return null;
        if (d.Length <= 4) return InterpretMinutesSeconds(d);
        if (d[^2] > '5' || d[^4] > '5') return null;
        // Inserting at the end first keeps the earlier index valid: "12345" gives "1:23:45".
        return d.Insert(d.Length - 2, ":").Insert(d.Length - 4, ":");
    }

    private static string? InterpretShotClock(ClockUnitTracker tracker, string d, bool allowTenths, bool hasDecimalPoint, string? previous, int maxSeconds)
    {
        if (!d.All(char.IsDigit) || d.Length > 3 || !int.TryParse(d, out int value)) return null;
        string? seconds = value <= maxSeconds ? value.ToString(CultureInfo.InvariantCulture) : null;
        // Tenths on a shot clock stay under 5 s, e.g. "37" gives "3.7".
        string? tenths = allowTenths && d.Length == 2 && d[0] <= '4' ? d.Insert(1, ".") : null;
        if (hasDecimalPoint && tenths is not null)
        {
            double? from = TryParseSeconds(previous);
            double? to = TryParseSeconds(tenths);
            // A reading of 24 or 14 after a lower tenths value looks like a reset, so it publishes
            // whole seconds despite the decimal point.
            if (seconds is not null && (value == 24 || value == 14) && from is not null && to is not null && to > from + 0.2)
            {
                return seconds;
            }
            return tenths;
        }
        if (seconds is null) return tenths;
        if (tenths is null) return seconds;
        return tracker.Unit == ClockDisplayUnit.Tenths && IsTenthsContinuation(previous, tenths, MaxShotTenthsJumpSeconds, countsDownOnly: true)
            ? tenths : seconds;
    }

    /// <summary>"1" -> "1st", "2" -> "2nd", "3" -> "3rd", others "4th" and so on; "OT" from five when requested.</summary>
    private static string? InterpretPeriod(string d, bool useOvertimeLabel)
    {
        // Non-digit characters are dropped before parsing; only 1-9 are accepted.
        if (!int.TryParse(new string(d.Where(char.IsDigit).ToArray()), out int period) || period is < 1 or > 9) return null;
        if (useOvertimeLabel && period >= 5) return "OT";
        return period switch { 1 => "1st", 2 => "2nd", 3 => "3rd", _ => $"{period}th" };
    }

    public static double? TryParseSeconds(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        double total = 0;
        foreach (var part in value.Split(':'))
        {
            if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return null;
            // Each colon part is base 60, e.g. "1:02:03.5" gives 3723.5 seconds.
            total = total * 60 + number;
        }
        return total;
    }
}
