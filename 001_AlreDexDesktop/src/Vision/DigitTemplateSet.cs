/*
 * Keeps up to twelve learned samples of each digit 0–9 and recognises a digit crop by its nearest
 * sample. Add and Recognize both pass crops through Normalize, which turns them into the same
 * 24×32 vector of 0/1 pixels. Distance compares two such vectors. Export and Import store samples
 * as base64 bit strings, and Import replaces whatever was taught before.
 */
using OpenCvSharp;

namespace AlreDex.Desktop.Vision;

public sealed class DigitTemplateSet
{
    public const int Width = 24;
    public const int Height = 32;
    private const int MaxSamplesPerDigit = 12;
    private const double AcceptDistance = 0.2;
    private const double SureDistance = 0.12;
    private const double MinMarginToOtherDigit = 0.06;
    private const double SureMarginToOtherDigit = 0.1;

    /// <summary>
    /// Holds one list per digit, indexed by the digit itself, so Add expects a digit from 0 to 9.
    /// </summary>
    private readonly List<byte[]>[] _samples =
        Enumerable.Range(0, 10).Select(_ => new List<byte[]>()).ToArray();

    /// <summary>Matching needs at least six taught digits.</summary>
    public bool IsUsable => TaughtDigits.Count() >= 6;
    public IEnumerable<int> TaughtDigits => Enumerable.Range(0, 10).Where(d => _samples[d].Count > 0);

    public void Clear()
    {
        foreach (var list in _samples) list.Clear();
    }

    /// <param name="binaryCrop">Any crop of one digit; it is scaled and binarised again.</param>
    public void Add(int digit, Mat binaryCrop)
    {
        var list = _samples[digit];
        var sample = Normalize(binaryCrop);
        // A sample differing from a stored one in under 1% of the 768 pixels (fewer than 8) counts
        // as a duplicate and is skipped. When a list is full, the oldest sample is evicted first.
        if (list.Any(s => Distance(s, sample) < 0.01)) return;
        if (list.Count >= MaxSamplesPerDigit) list.RemoveAt(0);
        list.Add(sample);
    }

    /// <summary>'?' when nothing matches well enough; a wrong digit is worse than waiting for the next frame.</summary>
    public (char Character, double Confidence) Recognize(Mat binaryCrop)
    {
        var probe = Normalize(binaryCrop);
        int bestDigit = -1;
        double best = double.MaxValue, runnerUp = double.MaxValue;
        for (int d = 0; d < 10; d++)
        {
            if (_samples[d].Count == 0) continue;
            double distance = _samples[d].Min(s => Distance(s, probe));
            // The runner-up is the best distance of a different digit, so the margin measures how
            // clearly one digit beats the others. For example, best 0.10 and runner-up 0.25 give
            // margin 0.15, which is sure and scores 0.99. Best 0.18 with margin 0.07 scores 0.75,
            // and a margin of 0.05 gives '?'.
            if (distance < best) { runnerUp = best; best = distance; bestDigit = d; }
            else if (distance < runnerUp) runnerUp = distance;
        }
        double margin = runnerUp - best;
        if (bestDigit < 0 || best > AcceptDistance || margin < MinMarginToOtherDigit)
            return ('?', 0);
        bool sure = best <= SureDistance && margin >= SureMarginToOtherDigit;
        return ((char)('0' + bestDigit), sure ? 0.99 : 0.75);
    }

    private static byte[] Normalize(Mat crop)
    {
        using var canvas = new Mat(Height, Width, MatType.CV_8UC1, Scalar.All(0));
        if (crop.Width > 0 && crop.Height > 0)
        {
            // The crop is scaled to full height, keeping its aspect ratio, then centred
            // horizontally; crops wider than the aspect allows are squeezed to 24 columns. For
            // example, a 10×40 crop gets scale 0.8, width 8, left offset 8.
            double scale = (double)Height / crop.Height;
            int scaledWidth = Math.Clamp((int)Math.Round(crop.Width * scale), 1, Width);
            using var scaled = new Mat();
            Cv2.Resize(crop, scaled, new Size(scaledWidth, Height), interpolation: InterpolationFlags.Area);
            // Area resizing blends edge pixels into grey, so the result is thresholded back to
            // pure black and white.
            Cv2.Threshold(scaled, scaled, 127, 255, ThresholdTypes.Binary);
            int left = (Width - scaledWidth) / 2;
            scaled.CopyTo(new Mat(canvas, new Rect(left, 0, scaledWidth, Height)));
        }
        var bits = new byte[Width * Height];
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                bits[y * Width + x] = canvas.At<byte>(y, x) > 0 ? (byte)1 : (byte)0;
        return bits;
    }

    private static double Distance(byte[] a, byte[] b)
    {
        int differing = 0;
        // Because every element is 0 or 1, XOR adds exactly one per differing pixel.
        for (int i = 0; i < a.Length; i++) differing += a[i] ^ b[i];
        return (double)differing / a.Length;
    }

    // ---------- Persistence ---------------------------------------------------

    public Dictionary<string, List<string>> Export()
    {
        var saved = new Dictionary<string, List<string>>();
        for (int d = 0; d < 10; d++)
            if (_samples[d].Count > 0)
                saved[d.ToString()] = _samples[d].Select(Pack).ToList();
        return saved;
    }

    public void Import(Dictionary<string, List<string>> saved)
    {
        Clear();
        foreach (var (key, samples) in saved)
        {
            // Keys that are not digits 0–9 are skipped, and only each digit's first twelve samples
            // are read.
            if (!int.TryParse(key, out int digit) || digit is < 0 or > 9) continue;
            foreach (var s in samples.Take(MaxSamplesPerDigit))
            {
                var bits = Unpack(s);
                if (bits is not null) _samples[digit].Add(bits);
            }
        }
    }

    private static string Pack(byte[] bits)
    {
        // The 768 bits pack into 96 bytes, lowest bit first within each byte. Unpack rejects any
        // other byte length.
        var bytes = new byte[(bits.Length + 7) / 8];
        for (int i = 0; i < bits.Length; i++) if (bits[i] != 0) bytes[i / 8] |= (byte)(1 << (i % 8));
        return Convert.ToBase64String(bytes);
    }

    private static byte[]? Unpack(string packed)
    {
        try
        {
            var bytes = Convert.FromBase64String(packed);
            if (bytes.Length != Width * Height / 8) return null;
            var bits = new byte[Width * Height];
            for (int i = 0; i < bits.Length; i++) bits[i] = (byte)((bytes[i / 8] >> (i % 8)) & 1);
            return bits;
        }
        catch (FormatException) { return null; }
    }
}
