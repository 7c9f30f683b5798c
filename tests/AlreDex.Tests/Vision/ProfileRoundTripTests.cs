/*
 * Checks that a vision engine's profile survives export to JSON and import into a fresh engine.
 * The test edits the default fields, adds a symbol field, moves every OCR config property off its
 * default, teaches four bar-shaped digit templates, and exports with four corner points. A new
 * engine imports that JSON. The test then compares the corners, the serialized fields, the config
 * and the exported templates, and recognizes a probe glyph with the loaded templates.
 */
using System.Text.Json;
using AlreDex.Desktop.Vision;
using OpenCvSharp;

namespace AlreDex.Tests.Vision;

/// <summary>
/// The category trait lets a test runner pick out or skip the tests that need OpenCV.
/// </summary>
[Trait("Category", "OpenCv")]
public class ProfileRoundTripTests
{
    // Everything the session file must bring back for a field.
    private static string DescribeFields(DratebexVisionEngine engine) => JsonSerializer.Serialize(engine.Fields.Select(f => new
    {
        f.Name, f.VmixFieldName, f.TimeFormat, f.IsSymbol, f.RecognizeDelimiters, f.RemoveDigitsAfterDelimiter,
        f.IgnoreEmptyValues, f.ValidationMinSecs, f.ValidationMaxSecs,
        Regions = f.Regions.Select(r => new[] { r.X, r.Y, r.Width, r.Height }),
        Digits = f.ManualDigits.Select(r => new[] { r.X, r.Y, r.Width, r.Height })
    }));

    // A white bar of the given width on black, standing in for a taught digit glyph.
    private static Mat Glyph(int barWidth)
    {
        var mat = new Mat(40, 30, MatType.CV_8UC1, Scalar.All(0));
        // The bar is centred on column 15 of the 30-wide image. A width of 18 starts at column 6,
        // and thickness -1 fills it.
        Cv2.Rectangle(mat, new Rect(15 - barWidth / 2, 4, barWidth, 32), Scalar.All(255), -1);
        return mat;
    }

    [Fact]
    public void ExportedProfileRestoresFieldsEveryOcrConfigValueAndTaughtDigitsOnAFreshEngine()
    {
        var saved = new DratebexVisionEngine();
        saved.Fields[0].VmixFieldName = "GameClock.Text";
        saved.Fields[0].RemoveDigitsAfterDelimiter = true;
        saved.Fields[1].ManualDigits.Add(new Rect(240, 150, 50, 80));
        saved.Fields[1].ManualDigits.Add(new Rect(300, 150, 50, 80));
        saved.Fields[1].IgnoreEmptyValues = true;
        saved.Fields[1].ValidationMinSecs = 3;
        saved.Fields[1].ValidationMaxSecs = 30;
        saved.Fields.Add(new DratebexFieldRegion
        {
            Name = "Possession", TimeFormat = "Symbols", IsSymbol = true,
            ManualDigits = new() { new Rect(280, 330, 40, 30) }
        });

        // Every config value moved off its default, so a value the import skips shows up as a difference.
        foreach (var prop in typeof(OcrProcessingConfig).GetProperties())
        {
            object value = prop.GetValue(saved.Config)!;
            // Bools flip, ints gain 7 and doubles halve. Any other property type throws with its
            // name.
            prop.SetValue(saved.Config, value switch
            {
                bool b => !b,
                int i => i + 7,
                double d => d / 2,
                _ => throw new InvalidOperationException(prop.Name)
            });
        }

        // Each digit gets a different bar width, so the four templates differ.
        foreach (var (digit, width) in new[] { (1, 4), (4, 10), (7, 18), (8, 26) })
        {
            // The glyph is disposed at the end of each pass, after Add returns.
            using var glyph = Glyph(width);
            saved.Templates.Add(digit, glyph);
        }

        var corners = new[] { new Point2f(160, 50), new Point2f(780, 80), new Point2f(750, 430), new Point2f(140, 400) };
        string json = saved.ExportProfileJson(corners);

        var loaded = new DratebexVisionEngine();
        var loadedCorners = new Point2f[4];
        // Import fills the corner array through ref and must report success.
        Assert.True(loaded.ImportProfileJson(json, ref loadedCorners));

        Assert.Equal(corners, loadedCorners);
        Assert.Equal(DescribeFields(saved), DescribeFields(loaded));
        Assert.True(loaded.Fields.Single(f => f.Name == "Possession").IsSymbol);
        Assert.Equal(JsonSerializer.Serialize(saved.Config), JsonSerializer.Serialize(loaded.Config));
        Assert.Equal(JsonSerializer.Serialize(saved.Templates.Export()), JsonSerializer.Serialize(loaded.Templates.Export()));
        using var probe = Glyph(18);
        // A width of 18 is the glyph taught for digit 7.
        Assert.Equal('7', loaded.Templates.Recognize(probe).Character);
    }
}
