/*
 * xUnit tests that drive a VideoCaptureManager from files written into a temporary folder: a
 * looping clip, a still image, a missing file, a stop back to the simulation, an RTSP address
 * nobody answers and an OCR pass over rendered arena frames. xUnit makes a new instance for each
 * test, so every test has its own folder and manager, and Dispose removes both. Clip frames carry
 * their position in the blue channel, which lets a test tell which clip frame the manager
 * delivered.
 */
using System.Net;
using System.Net.Sockets;
using AlreDex.Desktop.Services;
using AlreDex.Desktop.Vision;
using OpenCvSharp;
using static AlreDex.Tests.Capture.CaptureTestKit;

namespace AlreDex.Tests.Capture;

[Trait("Category", "OpenCv")]
public class FileAndStreamCaptureTests : IDisposable
{
    private readonly string _dir = TempDir();
    private readonly VideoCaptureManager _manager = new();

    public void Dispose()
    {
        // The manager goes first; the recursive delete then removes the clip with its folder.
        _manager.Dispose();
        Directory.Delete(_dir, true);
    }

    // Frame i of the clip is filled with blue level 20 + 40 i, so a read frame tells its place in the clip.
    private string WriteNumberedClip(int frames) => WriteVideo(_dir, 30, Enumerable.Range(0, frames)
        .Select(i => new Mat(240, 320, MatType.CV_8UC3, new Scalar(20 + 40 * i, 90, 160))));

    [Fact]
    public void VideoFilePlaysInFrameSpaceWithGrowingNumbersAndLoops()
    {
        Assert.True(_manager.StartFileOrSampleCapture(WriteNumberedClip(5)));
        // A file source counts as a simulation source, unlike the network source in the RTSP test.
        Assert.True(_manager.IsSimulationSource);

        var places = new List<int>();
        long last = 0;
        bool looped = false;
        var until = Environment.TickCount64 + 5000;
        // Runs until a clip place drops below the one before, which means playback started over,
        // or 5 s pass.
        while (!looped && Environment.TickCount64 < until)
        {
            // A null number never passes n > last, and a repeated number does not either, so each
            // pass needs a newer frame.
            using var frame = WaitForFrame(_manager, n => n > last);
            Assert.NotNull(frame);
            // The 320x240 clip is expected back at 960x540.
            Assert.Equal(new Size(960, 540), frame.Size());
            Assert.Equal(MatType.CV_8UC3, frame.Type());
            last = _manager.LastFrameNumber!.Value;
            // Rounding absorbs the MJPG drift: frame 4 is drawn at blue 180, and a read of 178
            // gives (178 - 20) / 40 = 3.95, rounded to 4.
            int place = (int)Math.Round((frame.At<Vec3b>(270, 480).Item0 - 20) / 40.0);
            looped = places.Count > 0 && place < places[^1];
            places.Add(place);
        }
        Assert.True(looped, "the clip did not start again: " + string.Join(",", places));
        // Place 4 is the last of the five frames, so the whole clip was played before the wrap.
        Assert.Contains(4, places);
    }

    [Fact]
    public void StillImageRepeatsWithoutFrameNumber()
    {
        var path = Path.Combine(_dir, "board.png");
        using (var image = new Mat(300, 400, MatType.CV_8UC3, new Scalar(10, 200, 30))) Cv2.ImWrite(path, image);

        Assert.True(_manager.StartFileOrSampleCapture(path));
        // Two reads show that the still keeps coming, each time without a frame number.
        for (int i = 0; i < 2; i++)
        {
            using var frame = _manager.ReadFrame();
            Assert.NotNull(frame);
            Assert.Equal(new Size(960, 540), frame.Size());
            Assert.Null(_manager.LastFrameNumber);
        }
    }

    [Fact]
    public void MissingFileAnswersFalse()
    {
        Assert.False(_manager.StartFileOrSampleCapture(Path.Combine(_dir, "missing.avi")));
        Assert.Null(_manager.ReadFrame());
    }

    [Fact]
    public void StopReturnsToTheSampleWithNullFrames()
    {
        Assert.True(_manager.StartFileOrSampleCapture(WriteNumberedClip(3)));
        // A numbered frame proves the clip was running before the stop.
        using (var frame = WaitForFrame(_manager, n => n != null)) Assert.NotNull(frame);

        _manager.StopCaptureToSimulation();

        Assert.Equal(CaptureInputType.LocalSimulation, _manager.ActiveInputType);
        Assert.True(_manager.IsSimulationSource);
        // After the stop the simulation input is active but gives no frames.
        Assert.Null(_manager.ReadFrame());
        Assert.Null(_manager.LastFrameNumber);
    }

    [Fact]
    public void StreamThatCannotOpenStaysOnItsSourceWithoutSignal()
    {
        // Port 0 lets the system pick a free port; once the listener stops, nothing listens there
        // and a connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Starting a working clip first shows that the failed stream does not fall back to it.
        Assert.True(_manager.StartFileOrSampleCapture(WriteNumberedClip(3)));
        using (var frame = WaitForFrame(_manager, n => n != null)) Assert.NotNull(frame);

        _manager.StartNetworkStreamCapture(CaptureInputType.RtspStream, $"rtsp://127.0.0.1:{closedPort}/live", true);
        // The summary taken right after the call must still hold once the background open has
        // failed.
        string summary = _manager.ActiveSourceSummary;
        Thread.Sleep(300); // the background open fails at once on a closed port

        Assert.Equal(CaptureInputType.RtspStream, _manager.ActiveInputType);
        Assert.Equal(summary, _manager.ActiveSourceSummary);
        Assert.False(_manager.IsSimulationSource);
        Assert.False(_manager.HasSignal);
        Assert.Null(_manager.ReadFrame());
        Assert.Null(_manager.LastFrameNumber);
    }

    [Fact]
    public void CameraOcrReadsTheDrawnValuesFromFramesOfTheManager()
    {
        Point2f[] corners = Array.Empty<Point2f>();
        // The lambda runs while WriteVideo enumerates, so corners is set by the time the clip
        // exists; all four frames are drawn with the same values.
        var clip = WriteVideo(_dir, 10, Enumerable.Range(0, 4).Select(_ =>
            DratebexVisionEngine.RenderSyntheticArenaCameraFrame("07:31", 64, 58, 12, 2, out corners)));
        Assert.True(_manager.StartFileOrSampleCapture(clip));

        var engine = new DratebexVisionEngine();
        var mapper = new DratebexPerspectiveMapper();
        Dictionary<string, string> values = new();
        long last = 0;
        // Five passes over a four-frame clip: the later passes need the clip to loop, and n > last
        // needs growing numbers across the wrap.
        for (int i = 1; i <= 5; i++)
        {
            using var frame = WaitForFrame(_manager, n => n > last);
            Assert.NotNull(frame);
            last = _manager.LastFrameNumber!.Value;
            // The lookup map is built once, from the first frame and the corners the renderer
            // reported.
            if (!mapper.IsReady) mapper.BuildLookupMap(frame, corners, out _);
            using var board = mapper.RectifyBoard(frame, out _);
            using var binary = engine.Preprocess(board);
            // nowMs advances 200 ms a pass (200 to 1000), and the manager's frame number goes
            // along with it.
            values = engine.ProcessFields(board, binary, null, null, out var a, out var b,
                renderAnnotations: false, nowMs: i * 200, frameNumber: last);
            a.Dispose();
            b.Dispose();
        }

        // Only the last pass is checked, against the strings drawn into the frames.
        Assert.Equal("07:31", values["Time"]);
        Assert.Equal("64", values["HomeScore"]);
        Assert.Equal("58", values["AwayScore"]);
        Assert.Equal("12", values["ShotClock"]);
    }
}
