using System.Text.Json;

namespace AlreDex.Desktop.Vision
{
    // OCR preprocessing and output stabilisation settings, kept as a
    // serialisable configuration.
    public class OcrProcessingConfig
    {
        public bool InvertColors { get; set; } = false;
        public bool UseMaxGrayscale { get; set; } = true;
        public bool FieldAutoInvert { get; set; } = true;

        // Black and white levels, range [0..255].
        public int BlackLevel { get; set; } = 35;
        /// <summary>
        /// Values between the black and white levels are stretched over the full range.
        /// </summary>
        public int WhiteLevel { get; set; } = 225;

        public int PixelConnectivity { get; set; } = 2;

        // Dilation strength; thickens thin digit strokes.
        public int DilateLevel { get; set; } = 1;

        // Size digits are normalised to.
        public int NormDigitWidth { get; set; } = 40;
        public int NormDigitHeight { get; set; } = 48;

        public int ErodeLevel { get; set; } = 0;

        // Correction for italic seven-segment digits.
        public int ItalicCorrection { get; set; } = 0;

        public int BinaryThresholdFloor { get; set; } = 20;

        public bool AutoThreshold { get; set; } = true;
        /// <summary>
        /// Auto-threshold strength is a 0 to 1 factor; the minimum contrast is on the 0-255 scale.
        /// </summary>
        public double AutoThresholdStrength { get; set; } = 0.9;
        public int AutoThresholdMinContrast { get; set; } = 40;

        // Output stabilisation and its hold times, in milliseconds.
        public bool StabilizeOutput { get; set; } = true;
        /// <summary>
        /// Hold times differ by how suspicious a change is: a normal clock step waits 60 ms, an
        /// unusual change 1500 ms.
        /// </summary>
        public int ClockStepHoldMs { get; set; } = 60;
        public int ValueChangeHoldMs { get; set; } = 200;
        public int BlankHoldMs { get; set; } = 500;
        public int ClockJumpHoldMs { get; set; } = 600;
        public int UnusualChangeHoldMs { get; set; } = 1500;
        public int UnsureDigitHoldMs { get; set; } = 800;
    }
}
