/*
 * Tests that a VideoCaptureManager finds and reads NDI and OMT sources fed from inside the test
 * process: NDI through a native library built from the repository's stubs/ndi folder, OMT through
 * libomtnet's sender. Each sent picture is a 960x540 BGRA pattern, and the frame the manager
 * returns must equal it as BGR byte for byte, which shows rows were copied at the right stride.
 * The NDI test also checks that a read without a new send keeps the frame number and that a quiet
 * sender loses its signal.
 */
using System.Runtime.InteropServices;
using AlreDex.Desktop.Services;
using libomtnet;
using OpenCvSharp;
using static AlreDex.Tests.Capture.CaptureTestKit;

namespace AlreDex.Tests.Capture;

[Trait("Category", "OpenCv")]
public class NdiAndOmtCaptureTests : IDisposable
{
    /// <summary>
    /// The resolver matches this exact string, the name every DllImport below carries.
    /// </summary>
    private const string NdiDll = "Native\\DratebexNdiRuntime64.dll";
    private readonly VideoCaptureManager _manager = new();

    // The desktop's NDI P/Invoke (compiled into this assembly) is pointed at the native stand-in
    // that .ci/run builds from stubs/ndi.
    static NdiAndOmtCaptureTests()
    {
        // Walks up from the output folder to the first folder holding stubs/ndi; when none is
        // found dir is null and "." is used, and the first native call then throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "ndi"))) dir = dir.Parent;
        var library = Path.Combine(dir?.FullName ?? ".", "stubs", "ndi", "bin", "libndistub.so");
        // One resolver per assembly; the static constructor runs once, so it is set once.
        NativeLibrary.SetDllImportResolver(typeof(NdiAndOmtCaptureTests).Assembly, (name, _, _) =>
        {
            // IntPtr.Zero hands other libraries back to the runtime's default probing.
            if (name != NdiDll) return IntPtr.Zero;
            if (!File.Exists(library))
                throw new DllNotFoundException($"{library} is missing: build it as .ci/run does (gcc ... stubs/ndi/ndi_stub.c)");
            return NativeLibrary.Load(library);
        });
    }

    /// <summary>
    /// Native entry points: make a named sender, send one BGRX picture of the given size, destroy
    /// the sender.
    /// </summary>
    [DllImport(NdiDll)] private static extern IntPtr ndistub_send_create([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(NdiDll)] private static extern void ndistub_send_video(IntPtr sender, int xres, int yres, byte[] bgrx);
    [DllImport(NdiDll)] private static extern void ndistub_send_destroy(IntPtr sender);

    public void Dispose() => _manager.Dispose();

    // A 960x540 BGRA picture that differs in every row and column, so a row copied at the wrong stride shows.
    private static Mat Pattern(int seed)
    {
        // Bytes run row by row, four per pixel: at x = 2, y = 1 with seed 1 the pixel is B 3, G 4,
        // R 2 ^ 1 = 3, A 255; values above 255 wrap through the byte cast.
        var bytes = new byte[960 * 540 * 4];
        for (int y = 0, i = 0; y < 540; y++)
            for (int x = 0; x < 960; x++, i += 4)
                (bytes[i], bytes[i + 1], bytes[i + 2], bytes[i + 3]) = ((byte)(x + seed), (byte)(3 * y + seed), (byte)(x ^ y), 255);
        var mat = new Mat(540, 960, MatType.CV_8UC4);
        // A newly allocated Mat is continuous, so one copy fills it.
        Marshal.Copy(bytes, 0, mat.Data, bytes.Length);
        return mat;
    }

    private static void AssertSamePicture(Mat bgra, Mat frame)
    {
        using var expected = new Mat();
        // Alpha is dropped to compare with the manager's three-channel frames.
        Cv2.CvtColor(bgra, expected, ColorConversionCodes.BGRA2BGR);
        Assert.Equal(new Size(960, 540), frame.Size());
        // The INF norm is the largest absolute difference, so 0 means every byte matches.
        Assert.Equal(0, Cv2.Norm(expected, frame, NormTypes.INF));
    }

    private static byte[] Bytes(Mat bgra)
    {
        // Total() is 960 x 540 = 518,400 pixels, so 2,073,600 bytes, read as one continuous block.
        var bytes = new byte[bgra.Total() * 4];
        Marshal.Copy(bgra.Data, bytes, 0, bytes.Length);
        return bytes;
    }

    [Fact]
    public void NdiSenderIsFoundAndItsFramesComeThroughTheStrideCopyIntact()
    {
        // A GUID in the name keeps this source apart from any other one present.
        string name = $"TEST ({Guid.NewGuid():N})";
        IntPtr sender = ndistub_send_create(name);
        try
        {
            using var first = Pattern(1);
            // The first picture is sent before discovery, so the source already has a frame when
            // capture starts.
            ndistub_send_video(sender, 960, 540, Bytes(first));

            Assert.Contains(name, _manager.DiscoverNdiSources(2000u));
            Assert.True(_manager.StartNdiCapture(name));
            Assert.Equal(CaptureInputType.NdiStream, _manager.ActiveInputType);

            using (var frame = WaitForFrame(_manager, n => n != null)) AssertSamePicture(first, frame!);
            long firstNumber = _manager.LastFrameNumber!.Value;
            // No new picture was sent, so this read must keep the same frame number.
            using (var repeated = _manager.ReadFrame()) Assert.Equal(firstNumber, _manager.LastFrameNumber);

            using var second = Pattern(2);
            ndistub_send_video(sender, 960, 540, Bytes(second));
            // Seed 2 changes blue and green by one, so the second picture is told apart from the
            // first.
            using (var frame = WaitForFrame(_manager, n => n > firstNumber)) AssertSamePicture(second, frame!);

            // The sender goes quiet: after about two seconds the source has no signal and no frame.
            var quiet = System.Diagnostics.Stopwatch.StartNew();
            while (_manager.HasSignal && quiet.ElapsedMilliseconds < 4000) Thread.Sleep(20);
            // The loop stops at 4000 ms, outside this range, so a signal that never drops fails
            // too.
            Assert.InRange(quiet.ElapsedMilliseconds, 1500, 3000);
            Assert.Null(_manager.ReadFrame());
            Assert.Null(_manager.LastFrameNumber);
        }
        finally
        {
            // In finally, so the native sender is destroyed even when an assertion fails.
            ndistub_send_destroy(sender);
        }
    }

    [Fact]
    public void OmtSourceIsFoundAndItsFramesAreDelivered()
    {
        // Disposing the sender at the end takes its address out of discovery; the GUID keeps the
        // address unique.
        using var sender = new OMTSend($"test-{Guid.NewGuid():N}");
        using var picture = Pattern(3);
        // 3872 bytes a row, 32 past the 3840 of pixel data, so a reader that ignores Stride gets
        // skewed rows.
        int stride = 960 * 4 + 32;
        var padded = new byte[stride * 540];
        var packed = Bytes(picture);
        // Row y goes from offset y x 3840 in the packed bytes to y x 3872 in the padded buffer.
        for (int y = 0; y < 540; y++) Buffer.BlockCopy(packed, y * 960 * 4, padded, y * stride, 960 * 4);
        var handle = GCHandle.Alloc(padded, GCHandleType.Pinned);
        try
        {
            sender.Send(new OMTMediaFrame
            {
                Type = OMTFrameType.Video, Codec = OMTCodec.BGRA, Width = 960, Height = 540,
                Stride = stride, Data = handle.AddrOfPinnedObject(), DataLength = padded.Length
            });
        }
        finally
        {
            // Send has already copied the bytes into the sender's own array, so the pin can go
            // now.
            handle.Free();
        }

        Assert.Contains(sender.Address, _manager.DiscoverOmtSources(2000));
        Assert.True(_manager.StartOmtCapture(sender.Address));

        using var frame = WaitForFrame(_manager, n => n != null);
        // The manager must have removed the 32 padding bytes of each row.
        AssertSamePicture(picture, frame!);
    }
}
