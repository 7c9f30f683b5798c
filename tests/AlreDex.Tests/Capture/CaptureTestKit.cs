/*
 * Helpers shared by the capture tests: a poll loop that pulls frames from a VideoCaptureManager
 * until one carries an accepted frame number, a new temporary folder on each call, and a writer
 * that turns a sequence of Mats into an MJPG clip.
 */
using System.Diagnostics;
using AlreDex.Desktop.Services;
using OpenCvSharp;

namespace AlreDex.Tests.Capture;

internal static class CaptureTestKit
{
    /// <summary>Polls ReadFrame until a frame whose number passes <paramref name="accept"/> comes; null after the timeout.</summary>
    public static Mat? WaitForFrame(VideoCaptureManager manager, Func<long?, bool> accept, int timeoutMs = 5000)
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < timeoutMs)
        {
            var frame = manager.ReadFrame();
            // accept sees LastFrameNumber as it stands after this read, so a null number (a still,
            // or no source) can be rejected.
            if (frame != null && accept(manager.LastFrameNumber)) return frame;
            // Rejected frames are disposed here; only the returned frame belongs to the caller.
            frame?.Dispose();
            Thread.Sleep(5);
        }
        return null;
    }

    public static string TempDir()
    {
        // Format "N" gives 32 hex digits without dashes, so each call gets a folder of its own.
        var dir = Path.Combine(Path.GetTempPath(), "alredex-capture-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Writes the frames as an MJPG .avi at the given rate.</summary>
    public static string WriteVideo(string dir, double fps, IEnumerable<Mat> frames)
    {
        var path = Path.Combine(dir, "clip.avi");
        VideoWriter? writer = null;
        foreach (var frame in frames)
        {
            // Each Mat is disposed once written, so the sequence hands its frames over to this
            // method.
            using (frame)
            {
                // The first frame fixes the clip size; with no frames no writer is made and the
                // path names a file never written.
                writer ??= new VideoWriter(path, FourCC.MJPG, fps, frame.Size());
                Assert.True(writer.IsOpened(), "OpenCV could not open an MJPG writer");
                writer.Write(frame);
            }
        }
        writer?.Dispose();
        return path;
    }
}
