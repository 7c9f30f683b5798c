using OpenCvSharp;

namespace AlreDex.Desktop.Vision;

/// <summary>
/// Remembers where digits usually sit inside a field, so a position that is
/// lit but yielded no digit can be noticed.
/// </summary>
public sealed class DigitSlotMap
{
    private const int HitsToTrust = 3;
    private const double LitFractionOfLostDigit = 0.08;

    private readonly List<(Rect Rect, int Hits)> _slots = new();
    private string _layout = "";

    /// <summary>Starts a fresh map whenever the field's format or regions change.</summary>
    public void MatchLayout(DratebexFieldRegion field)
    {
        // The key joins the format with every region rectangle, so any edit starts a fresh map.
        string layout = field.TimeFormat + "|" +
                        string.Join(";", field.Regions.Select(r => $"{r.X},{r.Y},{r.Width},{r.Height}"));
        if (layout == _layout) return;
        _layout = layout;
        _slots.Clear();
    }

    /// <summary>Counts how often a digit was found at each position.</summary>
    public void Learn(IReadOnlyList<Rect> digits)
    {
        foreach (var digit in digits)
        {
            // A digit joins the first slot it overlaps by half the narrower width.
            int index = _slots.FindIndex(s => CoveredFraction(s.Rect, digit) >= 0.5);
            if (index >= 0)
            {
                // The slot takes the newest rectangle so it follows small drift; the hit count is
                // capped at 1000.
                _slots[index] = (digit, Math.Min(_slots[index].Hits + 1, 1000));
            }
            else
            {
                _slots.Add((digit, 1));
            }
        }
    }

    /// <summary>
    /// True when a trusted position holds lit pixels but none of the digits
    /// found in this read covers it.
    /// </summary>
    public bool HasLostDigit(Mat fieldBinary, Rect fieldBox, IReadOnlyList<Rect> digitsFound)
    {
        foreach (var (slot, hits) in _slots)
        {
            // Slots seen fewer than three times are ignored, so a single stray blob cannot flag a
            // lost digit.
            if (hits < HitsToTrust) continue;
            // Slots are in board coordinates; this moves them into the field crop and clips to it.
            var inField = new Rect(slot.X - fieldBox.X, slot.Y - fieldBox.Y, slot.Width, slot.Height) &
                          new Rect(0, 0, fieldBinary.Cols, fieldBinary.Rows);
            if (inField.Width < 2 || inField.Height < 2) continue;
            if (digitsFound.Any(d => CoveredFraction(slot, d) >= 0.3)) continue;
            using var crop = new Mat(fieldBinary, inField);
            double lit = (double)Cv2.CountNonZero(crop) / (inField.Width * inField.Height);
            // More than 8% lit with no digit covering it counts as a lost digit.
            if (lit > LitFractionOfLostDigit)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Horizontal overlap as a share of the narrower rectangle's width.</summary>
    private static double CoveredFraction(Rect slot, Rect digit)
    {
        int overlap = Math.Min(slot.Right, digit.Right) - Math.Max(slot.Left, digit.Left);
        return overlap <= 0 ? 0 : (double)overlap / Math.Max(1, Math.Min(slot.Width, digit.Width));
    }
}
