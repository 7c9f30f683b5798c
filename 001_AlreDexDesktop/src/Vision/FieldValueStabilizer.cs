using System.Globalization;

namespace AlreDex.Desktop.Vision;

/// <summary>
/// Decides when a changed OCR reading earns the right to replace what a field has been
/// publishing. Raw reads (<see cref="DratebexFieldRegion.LastCandidate"/>) are kept for
/// inspection elsewhere; this owns the published <see cref="DratebexFieldRegion.LastValidValue"/>.
///
/// A clock's tenths glide needs no waiting, and a one-second tick only a short hold; larger
/// clock jumps are held longer. A period may only advance by one (17→18); any other period
/// change (4→17) is unusual. Everything unusual must persist.
/// </summary>
public static class FieldValueStabilizer
{
    /// <summary>
    /// Tenths glides only: 0.1 s steps pass, and a difference above 0.25 s is treated as at least a
    /// one-second tick.
    /// </summary>
    private const double MaxTenthsStepSeconds = 0.25;

    public static void Apply(DratebexFieldRegion field, string candidate, long nowMs, OcrProcessingConfig config,
        long? frameNumber = null)
    {
        // A null read leaves both the published and pending values untouched; only the state
        // changes.
        if (candidate == null)
        {
            field.ReadState = FieldReadState.Uncertain;
            return;
        }

        string published = field.LastValidValue;
        // Seeing the published value again drops any pending change, so a flicker to another value
        // and back never publishes.
        if (candidate == published)
        {
            field.PendingValue = null;
            field.ReadState = FieldReadState.Stable;
            return;
        }

        // With stabilizing off every non-null reading publishes at once, blanks included.
        if (!config.StabilizeOutput)
        {
            Publish(field, candidate);
            return;
        }

        // A new candidate resets the frame count to 1, but the hold clock restarts only when this
        // is not a tenths glide from the previous candidate.
        if (field.PendingValue != candidate)
        {
            // A tenths-second glide is not a new proposal — it continues the one it left,
            // so the hold keeps counting from when that value first appeared.
            if (!IsTenthsStep(field.PendingValue, candidate))
            {
                field.PendingSinceMs = nowMs;
            }
            field.PendingValue = candidate;
            field.PendingFrames = 1;
            field.PendingLastFrame = frameNumber ?? -1;
        }
        else if (frameNumber is null || frameNumber != field.PendingLastFrame)
        {
            field.PendingFrames++;
            field.PendingLastFrame = frameNumber ?? -1;
        }

        var (holdMs, minFrames) = Requirement(field, published, candidate, config);
        // Both conditions must hold: elapsed time since the candidate first appeared and distinct
        // frames seen. A TenthsStep needs 0 ms and one frame, so it publishes on first sight.
        if (nowMs - field.PendingSinceMs >= holdMs && field.PendingFrames >= minFrames)
        {
            Publish(field, candidate);
        }
        else
        {
            field.ReadState = FieldReadState.Changing;
        }
    }

    private static (int HoldMs, int MinFrames) Requirement(
        DratebexFieldRegion field, string published, string candidate, OcrProcessingConfig config)
    {
        // A blank reading is held, so a blackout or a panning camera cannot blink the scoreboard empty.
        if (candidate.Length == 0)
        {
            return (config.BlankHoldMs, 3);
        }

        var change = KindOf(field, published, candidate);
        var (holdMs, minFrames) = change switch
        {
            ChangeKind.TenthsStep => (0, 1),
            ChangeKind.ClockStep => (config.ClockStepHoldMs, 2),
            ChangeKind.ClockJump => (config.ClockJumpHoldMs, 4),
            ChangeKind.Unusual => (config.UnusualChangeHoldMs, 5),
            _ => (config.ValueChangeHoldMs, 3)
        };

        // A reading that already disagreed with itself doesn't earn the routine hold either.
        if (field.LastCandidateMinConfidence < DratebexVisionEngine.SureDigitConfidence && change is not (ChangeKind.TenthsStep or ChangeKind.ClockStep))
        {
            holdMs = Math.Max(holdMs, config.UnsureDigitHoldMs);
            minFrames = Math.Max(minFrames, 4);
        }

        return (holdMs, minFrames);
    }

    private static ChangeKind KindOf(DratebexFieldRegion field, string published, string candidate)
    {
        string format = field.TimeFormat ?? "";
        bool isShotClock = format.Contains("Shot Clock", StringComparison.OrdinalIgnoreCase);
        if (isShotClock || format.StartsWith("Time", StringComparison.Ordinal))
        {
            var from = FieldValueInterpreter.TryParseSeconds(published);
            var to = FieldValueInterpreter.TryParseSeconds(candidate);
            if (from is null || to is null)
            {
                return ChangeKind.Normal;
            }

            // Example: 12.3 to 12.2 is 0.1 (TenthsStep); 12.0 to 11.0 is 1.0 (ClockStep); 12.0 to
            // 10.0 is 2.0 (ClockJump).
            double step = Math.Abs(from.Value - to.Value);
            if (step <= MaxTenthsStepSeconds)
            {
                return ChangeKind.TenthsStep;
            }
            // 1.05 rather than 1.0 leaves room for floating-point error in the parsed seconds.
            if (step <= 1.05)
            {
                return ChangeKind.ClockStep;
            }

            // The shot clock restarts by jumping right back up, never by ticking back down.
            // 14 is below every legal reset (24/25/30).
            if (isShotClock && to > from && to >= 14)
            {
                return ChangeKind.Normal;
            }
            return ChangeKind.ClockJump;
        }

        if (format.StartsWith("Period", StringComparison.Ordinal))
        {
            var from = LeadingNumber(published);
            var to = LeadingNumber(candidate);
            if (from is null || to is null)
            {
                return ChangeKind.Normal;
            }
            // Example: 3 to 4 is Normal; 4 to 3, 4 to 4x or 4 to 17 is Unusual. Suffixes after the
            // number are ignored.
            return to == from + 1 ? ChangeKind.Normal : ChangeKind.Unusual;
        }

        // NumberStyles.None rejects signs and spaces, so only plain digit strings count as
        // counters.
        if (int.TryParse(published, NumberStyles.None, CultureInfo.InvariantCulture, out int f) &&
            int.TryParse(candidate, NumberStyles.None, CultureInfo.InvariantCulture, out int t))
        {
            int delta = t - f;
            bool isScore = field.Name.Contains("Score", StringComparison.OrdinalIgnoreCase);
            // Score-like counters may rise by one to three at a time; any drop on a score is
            // Unusual.
            if (delta >= 1 && delta <= 3) return ChangeKind.Normal;
            if (delta == -1 && !isScore) return ChangeKind.Normal;  // an administrative correction
            return ChangeKind.Unusual;
        }
        return ChangeKind.Normal;
    }

    private static int? LeadingNumber(string value)
    {
        // An empty or non-digit start yields null, which the caller treats as Normal.
        var digits = new string(value.TakeWhile(char.IsAsciiDigit).ToArray());
        return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : null;
    }

    private static bool IsTenthsStep(string? from, string? to)
    {
        var a = FieldValueInterpreter.TryParseSeconds(from);
        var b = FieldValueInterpreter.TryParseSeconds(to);
        // Equal values are not a step, so a repeated reading never counts as a glide.
        return a != null && b != null && a != b && Math.Abs(a.Value - b.Value) <= MaxTenthsStepSeconds;
    }

    private static void Publish(DratebexFieldRegion field, string value)
    {
        field.LastValidValue = value;
        field.ClockUnit.NotePublished(value);
        field.PendingValue = null;
        field.ReadState = FieldReadState.Stable;
    }

    private enum ChangeKind { TenthsStep, ClockStep, Normal, ClockJump, Unusual }
}
