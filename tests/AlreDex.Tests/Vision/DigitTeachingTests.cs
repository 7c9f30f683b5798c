/*
 * Teaches DratebexVisionEngine digit templates from a rendered board showing 0 to 9. It then
 * checks that the engine, using only those templates, reads a different digit string from a second
 * board.
 */
using AlreDex.Desktop.Vision;
using OpenCvSharp;

namespace AlreDex.Tests.Vision;

[Trait("Category", "OpenCv")]
public class DigitTeachingTests
{
    private static Mat Board(string digits)
    {
        // Font digits (not 7-segment), clearly spaced so each one segments on its own.
        var board = new Mat(340, 600, MatType.CV_8UC3, Scalar.Black);
        string spaced = string.Join(" ", digits.ToCharArray());
        Cv2.PutText(board, spaced, new Point(20, 190), HersheyFonts.HersheySimplex, 1.6, Scalar.White, 5);
        return board;
    }

    [Fact]
    public void TaughtTemplatesReadOtherDigitsAfterwards()
    {
        var engine = new DratebexVisionEngine();
        engine.Fields.Clear();
        // This is the only field. Its region spans x 5 to 595 and y 140 to 210, which covers text
        // drawn on the baseline at y 190.
        var field = new DratebexFieldRegion { Name = "HomeScore", TimeFormat = "Custom", RecognizeDelimiters = false, Regions = new() { new Rect(5, 140, 590, 70) } };
        engine.Fields.Add(field);

        // Each digit gives one template, so ten are learned.
        using (var teachBoard = Board("0123456789"))
        using (var teachBinary = engine.Preprocess(teachBoard))
            Assert.Equal(10, engine.TeachField(field, teachBinary, "0123456789"));
        Assert.True(engine.Templates.IsUsable);

        using var board = Board("5702");
        using var binary = engine.Preprocess(board);
        Dictionary<string, string> values = new();
        // Four frames 200 ms apart are processed, and the assertion uses the last result.
        for (long frame = 1; frame <= 4; frame++)
        {
            values = engine.ProcessFields(board, binary, null, null, out var a, out var b, renderAnnotations: false, nowMs: frame * 200, frameNumber: frame);
            a.Dispose(); b.Dispose();
        }
        Assert.Equal("5702", values["HomeScore"]);
    }
}
