using OpenCvSharp;

namespace AlreDex.Desktop.Vision;

/// <summary>
/// Checks that the rectified board still lines up with the view it was fitted on.
///
/// Phase correlation compares two small same-sized grayscale images while looking
/// for one global translation. That is exactly what a camera that has been knocked
/// produces: the whole board slides together.
/// </summary>
public sealed class BoardShiftMonitor : IDisposable
{
    private const int CompareWidth = 256;
    private const double MinResponse = 0.08;
    private const double MovedShareOfWidth = 0.025;
    private const int ChecksToConfirm = 3;
    private const long CheckEveryMs = 1000;

    private Mat? _reference;
    private Mat? _window;
    private long _lastCheckMs = long.MinValue;
    private int _strikes;

    public bool Moved { get; private set; }
    public double LastShiftPixels { get; private set; }

    public void Reset()
    {
        _reference?.Dispose();
        _reference = null;
        _strikes = 0;
        Moved = false;
        LastShiftPixels = 0;
    }

    /// <summary>Call once per analysed frame; throttles itself internally.</summary>
    public void Observe(Mat warpedBgr, long nowMs)
    {
        if (warpedBgr.Empty()) return;
        // Checks run at most once a second; the first frame with no reference is never throttled.
        if (_reference is not null && nowMs - _lastCheckMs < CheckEveryMs) return;
        _lastCheckMs = nowMs;

        using var current = Prepare(warpedBgr, out var scale);
        Mat? baseline = _reference;
        // A size change means the board was refitted, so the new view becomes the baseline.
        if (baseline is null || baseline.Size() != current.Size())
        {
            Reset();
            _reference = current.Clone();
            _window?.Dispose();
            _window = new Mat();
            // The window tapers the edges so the image borders do not dominate the correlation
            // peak.
            Cv2.CreateHanningWindow(_window, current.Size(), MatType.CV_32F);
            return;
        }

        Point2d shift = Cv2.PhaseCorrelate(baseline, current, _window, out double response);
        var pixels = Math.Sqrt(shift.X * shift.X + shift.Y * shift.Y);
        // Reported in the original warped image's pixels, not the 256-wide compare image.
        LastShiftPixels = pixels / scale;
        // A shift counts only when the correlation peak is clear and exceeds 2.5% of the 256-pixel
        // compare width, about 6.4 pixels.
        bool suspicious = response >= MinResponse && pixels >= CompareWidth * MovedShareOfWidth;
        // Any calm check clears the count, so three suspicious checks in a row are needed.
        _strikes = suspicious ? _strikes + 1 : 0;
        Moved = _strikes >= ChecksToConfirm;
    }

    private static Mat Prepare(Mat warpedBgr, out double scale)
    {
        // Height follows the aspect ratio but never drops below 16 rows.
        scale = (double)CompareWidth / warpedBgr.Cols;
        int height = Math.Max(16, (int)Math.Round(warpedBgr.Rows * scale));
        using var gray = new Mat();
        Cv2.CvtColor(warpedBgr, gray, ColorConversionCodes.BGR2GRAY);
        using var small = new Mat();
        Cv2.Resize(gray, small, new Size(CompareWidth, height), interpolation: InterpolationFlags.Area);
        Mat floating = new();
        small.ConvertTo(floating, MatType.CV_32F);
        return floating;
    }

    public void Dispose()
    {
        _reference?.Dispose();
        _window?.Dispose();
    }
}
