using System;
using System.Diagnostics;
using System.Threading.Tasks;
using OpenCvSharp;

namespace AlreDex.Desktop.Vision
{
    // Builds a per-pixel lookup map from the four corners of the board in the
    // camera frame, then warps frames into a flat, rectangular view of the
    // board. The map is built once; each frame is only remapped.
    public class DratebexPerspectiveMapper
    {
        /// <summary>
        /// Frame size the map was built for; a frame of any other size needs a new map.
        /// </summary>
        private OpenCvSharp.Size _srcSize;
        private OpenCvSharp.Size _outSize;
        // Lookup maps (float32): for every output pixel, the source X and Y.
        private Mat? _mapX;
        private Mat? _mapY;
        private bool _isReady;

        public OpenCvSharp.Size OutputSize { get { return _outSize; } }
        public bool IsReady { get { return _isReady; } }

        // Drops the map; it has to be built again before frames are warped.
        public void ResetMap()
        {
            // Disposes the native map memory now rather than leaving it to the finaliser.
            _isReady = false;
            _mapX?.Dispose();
            _mapY?.Dispose();
            _mapX = null;
            _mapY = null;
            _outSize = new OpenCvSharp.Size(0, 0);
        }

        public bool IsMapValid(OpenCvSharp.Size frameSize)
        {
            // A ready map is only reused for frames of the size it was built from.
            return _isReady && _srcSize.Width == frameSize.Width && _srcSize.Height == frameSize.Height;
        }

        // Corners are ordered top-left, top-right, bottom-right, bottom-left.
        // Returns the output rectangle, or an empty one (with an error key when
        // the corners are too close together) if no map could be built.
        public Rect BuildLookupMap(Mat srcFrame, Point2f[] corners, out string? errorKey)
        {
            errorKey = null;
            // Anything other than exactly four corners or a non-empty frame clears any earlier
            // map.
            if (srcFrame.Empty() || corners == null || corners.Length != 4)
            {
                ResetMap();
                return new Rect(0, 0, 0, 0);
            }

            // Output size follows the length of the top edge and the left edge.
            double topWidth = corners[1].X - corners[0].X;
            // Edge length from the top-left corner: the top edge to top-right, the left edge down
            // to bottom-left.
            double topHeight = corners[1].Y - corners[0].Y;
            double topEdge = Math.Sqrt(topWidth * topWidth + topHeight * topHeight);
            double leftWidth = corners[0].X - corners[3].X;
            double leftHeight = corners[3].Y - corners[0].Y;
            double leftEdge = Math.Sqrt(leftWidth * leftWidth + leftHeight * leftHeight);
            // Minimum edges of 16 horizontally and 12 vertically, in source pixels; shorter edges
            // give a map too small to read.
            if (topEdge < 16d)
            {
                errorKey = "ocr.corners_too_close_h";
                ResetMap();
                return new Rect(0, 0, 0, 0);
            }
            if (leftEdge < 12d)
            {
                errorKey = "ocr.corners_too_close_v";
                ResetMap();
                return new Rect(0, 0, 0, 0);
            }

            // Output size is the edge length rounded down and clamped: a 2500-pixel top edge gives
            // a width of 1920.
            int outW = Math.Clamp((int)Math.Floor(topEdge), 32, 1920);
            int outH = Math.Clamp((int)Math.Floor(leftEdge), 24, 1080);

            // Homography from output coordinates to source coordinates, so each
            // output pixel can look up where it comes from:
            // [ x ]   [ h00 h01 h02 ] [ u ]
            // [ y ] ~ [ h10 h11 h12 ] [ v ]
            // [ s ]   [ h20 h21 h22 ] [ 1 ]
            Point2d[] dstPoints = new Point2d[]
            {
                new Point2d(0, 0),
                new Point2d(outW, 0),
                new Point2d(outW, outH),
                new Point2d(0, outH)
            };
            Point2d[] srcPoints = new Point2d[]
            {
                new Point2d(corners[0].X, corners[0].Y),
                new Point2d(corners[1].X, corners[1].Y),
                new Point2d(corners[2].X, corners[2].Y),
                new Point2d(corners[3].X, corners[3].Y)
            };

            using Mat homography = Cv2.FindHomography(
                InputArray.Create(dstPoints),
                InputArray.Create(srcPoints),
                HomographyMethods.Ransac,
                3.0);
            // Degenerate corners, for example three in a line, can yield no homography.
            if (homography.Empty() || homography.Rows < 3 || homography.Cols < 3)
            {
                ResetMap();
                return new Rect(0, 0, 0, 0);
            }

            double h00 = homography.At<double>(0, 0);
            double h01 = homography.At<double>(0, 1);
            double h02 = homography.At<double>(0, 2);
            double h10 = homography.At<double>(1, 0);
            double h11 = homography.At<double>(1, 1);
            double h12 = homography.At<double>(1, 2);
            double h20 = homography.At<double>(2, 0);
            double h21 = homography.At<double>(2, 1);
            double h22 = homography.At<double>(2, 2);

            int srcW = srcFrame.Cols;
            int srcH = srcFrame.Rows;

            float[] xs = new float[outW * outH];
            float[] ys = new float[outW * outH];

            // Rows are independent: each iteration writes only its own row of
            // the lookup tables.
            Parallel.For(0, outH, y =>
            {
                int rowBase = y * outW;
                for (int x = 0; x < outW; x++)
                {
                    double den = h20 * x + h21 * y + h22;
                    // Points on the horizon line have a near-zero denominator; the divisor falls
                    // back to 1 instead of producing infinity.
                    double invDen = Math.Abs(den) > 1e-9 ? 1.0 / den : 1.0;
                    double sx = (h00 * x + h01 * y + h02) * invDen;
                    double sy = (h10 * x + h11 * y + h12) * invDen;
                    // Clamped to the frame, so source points outside it repeat the edge pixel.
                    xs[rowBase + x] = (float)Math.Clamp(sx, 0, srcW - 1);
                    ys[rowBase + x] = (float)Math.Clamp(sy, 0, srcH - 1);
                }
            });

            // Clone so the maps own their data instead of wrapping the arrays; the wrappers are
            // disposed, which unpins the arrays.
            ResetMap();
            using var wrapX = Mat.FromPixelData(outH, outW, MatType.CV_32FC1, xs);
            using var wrapY = Mat.FromPixelData(outH, outW, MatType.CV_32FC1, ys);
            _mapX = wrapX.Clone();
            _mapY = wrapY.Clone();
            _srcSize = srcFrame.Size();
            _outSize = new OpenCvSharp.Size(outW, outH);
            _isReady = true;

            return new Rect(0, 0, outW, outH);
        }

        // Warps a frame into the flat board view with linear interpolation.
        // Without a ready map, or for a frame that is not 8-bit 3-channel,
        // a copy of the frame is returned and the latency is zero.
        public Mat RectifyBoard(Mat srcFrame, out double latencyMilliseconds)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Only 8-bit three-channel frames are warped; others pass through as copies.
            if (!_isReady || _mapX == null || _mapY == null || srcFrame.Empty() || srcFrame.Type() != MatType.CV_8UC3)
            {
                latencyMilliseconds = 0;
                return srcFrame.Clone();
            }

            Mat dst = new Mat();
            // Replicate borders keep the edges from turning black where the lookup lands right on
            // the frame edge.
            Cv2.Remap(srcFrame, dst, _mapX, _mapY, InterpolationFlags.Linear, BorderTypes.Replicate);
            sw.Stop();
            latencyMilliseconds = sw.Elapsed.TotalMilliseconds;
            return dst;
        }
    }
}
