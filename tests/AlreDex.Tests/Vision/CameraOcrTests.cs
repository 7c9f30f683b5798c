/*
 * Checks that DratebexVisionEngine reads back the values drawn into a synthetic arena camera image
 * once DratebexPerspectiveMapper has rectified the board. It also checks that a changed score
 * appears on later frames.
 */
using AlreDex.Desktop.Vision;
using OpenCvSharp;

namespace AlreDex.Tests.Vision;

[Trait("Category", "OpenCv")]
public class CameraOcrTests
{
    // Runs one frame through the same chain the frame timer uses: rectify at the corners, preprocess, read fields.
    private static Dictionary<string, string> ReadFrames(DratebexVisionEngine engine, DratebexPerspectiveMapper mapper,
        string clock, int home, int away, int shot, int period, ref long frame, int count = 4)
    {
        Dictionary<string, string> result = new();
        for (int i = 0; i < count; i++)
        {
            using var camera = DratebexVisionEngine.RenderSyntheticArenaCameraFrame(clock, home, away, shot, period, out var corners);
            // The lookup map is built once from the first frame's corners. Later passes and later
            // calls reuse it.
            if (!mapper.IsReady) mapper.BuildLookupMap(camera, corners, out _);
            using var board = mapper.RectifyBoard(camera, out _);
            using var binary = engine.Preprocess(board);
            // frame is passed by ref, so a second call continues the same timeline at 200 ms per
            // pass. The result holds only the last pass.
            frame++;
            result = engine.ProcessFields(board, binary, null, null, out var a, out var b, renderAnnotations: false, nowMs: frame * 200, frameNumber: frame);
            a.Dispose(); b.Dispose();
        }
        return result;
    }

    [Fact]
    public void SyntheticArenaFrameReadsBackTheDrawnValues()
    {
        var engine = new DratebexVisionEngine();
        var mapper = new DratebexPerspectiveMapper();
        long frame = 0;

        var values = ReadFrames(engine, mapper, "08:45", 56, 49, 17, 3, ref frame);
        Assert.Equal("08:45", values["Time"]);
        Assert.Equal("17", values["ShotClock"]);
        Assert.Equal("56", values["HomeScore"]);
        Assert.Equal("49", values["AwayScore"]);
        Assert.StartsWith("3", values["Period"]);

        // Only the home score changes, and the test checks that it moves from 56 to 58.
        values = ReadFrames(engine, mapper, "08:45", 58, 49, 17, 3, ref frame);
        Assert.Equal("58", values["HomeScore"]);
    }
}
