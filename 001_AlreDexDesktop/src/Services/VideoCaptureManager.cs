using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.RegularExpressions;
using libomtnet;
using OpenCvSharp;

namespace AlreDex.Desktop.Services;

/// <summary>
/// The camera-OCR frame source. One source runs at a time on a background reader, which keeps only
/// the newest frame, already in the 960x540 BGR frame space the corner code works in. ReadFrame
/// never blocks and never consumes, so the main frame timer and the setup wizard can read the same
/// manager at once. A live source that fails or goes quiet stays selected with no signal; it never
/// falls back to the simulation, whose values must not go on air.
/// </summary>
public sealed class VideoCaptureManager : IDisposable
{
    private const int FrameWidth = 960;
    private const int FrameHeight = 540;
    private const long SignalTimeoutMs = 2000;
    private const int ReconnectDelayMs = 2000;
    private const int ReceiveTimeoutMs = 500;
    // OpenCV's CAP_PROP_OPEN_TIMEOUT_MSEC and CAP_PROP_READ_TIMEOUT_MSEC, which OpenCvSharp does not name.
    private const int OpenTimeoutProperty = 53;
    private const int ReadTimeoutProperty = 54;
    private const int StreamTimeoutMs = 5000;
    private const uint NdiFourCcBgrx = 'B' | ('G' << 8) | ('R' << 16) | ('X' << 24);
    private const uint NdiFourCcBgra = 'B' | ('G' << 8) | ('R' << 16) | ('A' << 24);

    // The dialogs pick defaults by index: resolution 1 (1920x1080), rate 4 (30), pixel format 0 (Any),
    // DeckLink pixel format 1.
    public static IReadOnlyList<string> SupportedResolutions { get; } = new[]
    {
        "3840x2160", "1920x1080", "1280x720", "1024x576", "960x540", "720x576", "640x480"
    };

    public static IReadOnlyList<string> SupportedFrameRates { get; } = new[]
    {
        "23.976", "24", "25", "29.97", "30", "50", "59.94", "60"
    };

    public static IReadOnlyList<string> SupportedPixelFormats { get; } = new[]
    {
        "Any", "MJPG", "YUY2", "NV12", "UYVY", "H264"
    };

    /// <summary>Height, scan (p or i) and frame or field rate: StartLocalDeviceCapture parses them.</summary>
    public static IReadOnlyList<string> SupportedBmdDisplayModes { get; } = new[]
    {
        "1080i50", "1080i59.94", "1080p23.98", "1080p24", "1080p25", "1080p29.97", "1080p30",
        "1080p50", "1080p59.94", "1080p60", "720p50", "720p59.94", "720p60",
        "2160p23.98", "2160p24", "2160p25", "2160p29.97", "2160p30", "2160p50", "2160p59.94", "2160p60"
    };

    public static IReadOnlyList<string> SupportedBmdPixelFormats { get; } = new[]
    {
        "Automatic", "8-bit YUV", "10-bit YUV"
    };

    private static readonly Dictionary<string, string> BmdFourCc = new(StringComparer.OrdinalIgnoreCase)
    {
        ["8-bit YUV"] = "UYVY",
        ["10-bit YUV"] = "v210"
    };

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff", ".webp"
    };

    private static readonly string[] BroadcastCardNames = { "DeckLink", "Blackmagic", "Intensity", "UltraStudio", "AJA" };
    private static readonly Regex BmdMode = new(@"^(\d{3,4})([pi])(\d+(?:\.\d+)?)$", RegexOptions.IgnoreCase);
    private static readonly object StreamOptionsGate = new();

    private readonly object _sync = new();
    private Mat? _latest;
    private long _latestNumber;
    private long _latestTicks;
    private long _frameCounter;
    private bool _stillImage;
    private int _generation;
    private CancellationTokenSource? _cts;
    private Thread? _reader;

    public CaptureInputType ActiveInputType { get; private set; } = CaptureInputType.LocalSimulation;

    /// <summary>Fixed while one source runs (the board-shift baseline is keyed on it).</summary>
    public string ActiveSourceSummary { get; private set; } = "";

    /// <summary>The built-in sample, or a video or image file.</summary>
    public bool IsSimulationSource =>
        ActiveInputType is CaptureInputType.LocalSimulation or CaptureInputType.SimulationOrFile;

    /// <summary>A frame is there to read: a still image, or a frame delivered within the last two seconds.</summary>
    public bool HasSignal
    {
        get { lock (_sync) return FrameAvailable(); }
    }

    /// <summary>
    /// The number of the frame ReadFrame last returned: it only grows and repeats for a repeated
    /// frame; null after a null frame and for a still image.
    /// </summary>
    public long? LastFrameNumber { get; private set; }

    /// <summary>
    /// A copy of the newest frame (960x540 BGR, the caller disposes it), or null when there is none
    /// yet, the signal is lost, or the source is the built-in sample.
    /// </summary>
    public Mat? ReadFrame()
    {
        lock (_sync)
        {
            if (!FrameAvailable())
            {
                LastFrameNumber = null;
                return null;
            }
            LastFrameNumber = _stillImage ? null : _latestNumber;
            return _latest!.Clone();
        }
    }

    private bool FrameAvailable() =>
        _latest != null && (_stillImage || Environment.TickCount64 - _latestTicks <= SignalTimeoutMs);

    /// <summary>
    /// An empty path selects the built-in sample. An image is read once and repeated; a video plays
    /// at its own rate and loops. False when the file is missing or unreadable.
    /// </summary>
    public bool StartFileOrSampleCapture(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            StopCaptureToSimulation();
            return true;
        }

        var (generation, token) = BeginSource(CaptureInputType.SimulationOrFile, $"File: {Path.GetFileName(path)}");
        if (!File.Exists(path)) return false;

        if (ImageExtensions.Contains(Path.GetExtension(path)))
        {
            using var image = Cv2.ImRead(path, ImreadModes.Color);
            if (image.Empty()) return false;
            lock (_sync) _stillImage = true;
            Publish(generation, image);
            return true;
        }

        var capture = new VideoCapture(path);
        if (!capture.IsOpened())
        {
            capture.Dispose();
            return false;
        }
        StartReader(() => PlayFile(capture, path, generation, token));
        return true;
    }

    public void StopCaptureToSimulation() =>
        BeginSource(CaptureInputType.LocalSimulation, "Simulation: built-in sample");

    /// <summary>
    /// The machine's video input devices, in DirectShow's order, which is the index OpenCV opens;
    /// DeckLink and AJA cards are flagged. None outside Windows.
    /// </summary>
    public List<CaptureDeviceInfo> EnumerateLocalCaptureDevices(bool deckLinkOnly)
    {
        var devices = new List<CaptureDeviceInfo>();
        if (!OperatingSystem.IsWindows()) return devices;
        try
        {
            int index = 0;
            foreach (var (name, devicePath) in DirectShow.VideoInputs())
            {
                bool broadcast = BroadcastCardNames.Any(n => name.Contains(n, StringComparison.OrdinalIgnoreCase));
                if (!deckLinkOnly || broadcast)
                {
                    devices.Add(new CaptureDeviceInfo
                    {
                        Index = index,
                        DirectShowIndex = index,
                        Name = name,
                        DevicePath = devicePath,
                        IsDeckLinkOrBroadcast = broadcast
                    });
                }
                index++;
            }
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException)
        {
            AppLog.Warn($"Video device enumeration failed: {ex.Message}");
        }
        return devices;
    }

    /// <summary>
    /// Opens the device at its DirectShow index, then applies pixel format, size and rate. For a
    /// DeckLink card, size and rate come from the display mode string (e.g. "1080p29.97").
    /// </summary>
    public bool StartLocalDeviceCapture(int index, string name, string resolution, string fps, string pixelFormat, bool isDeckLink)
    {
        var (width, height) = ParseResolution(resolution);
        double rate = ParseRate(fps);
        if (isDeckLink && TryParseBmdMode(resolution, out var modeWidth, out var modeHeight, out var modeRate))
            (width, height, rate) = (modeWidth, modeHeight, modeRate);
        string? fourCc = pixelFormat != null && BmdFourCc.TryGetValue(pixelFormat, out var bmd) ? bmd
            : pixelFormat?.Length == 4 ? pixelFormat : null;

        var type = isDeckLink ? CaptureInputType.DeckLinkOrAja : CaptureInputType.LocalCaptureDevice;
        var (generation, token) = BeginSource(type, $"{(isDeckLink ? "DeckLink" : "Device")}: [{index}] {name}");

        VideoCapture? Open()
        {
            var capture = new VideoCapture(index, OperatingSystem.IsWindows() ? VideoCaptureAPIs.DSHOW : VideoCaptureAPIs.ANY);
            if (!capture.IsOpened())
            {
                capture.Dispose();
                return null;
            }
            if (fourCc != null) capture.Set(VideoCaptureProperties.FourCC, FourCC.FromString(fourCc).Value);
            if (width > 0 && height > 0)
            {
                capture.Set(VideoCaptureProperties.FrameWidth, width);
                capture.Set(VideoCaptureProperties.FrameHeight, height);
            }
            if (rate > 0) capture.Set(VideoCaptureProperties.Fps, rate);
            return capture;
        }

        var first = Open();
        StartReader(() => RunLive(Open, first, generation, token));
        return first != null;
    }

    /// <summary>
    /// RTSP, RTMP or SRT through OpenCV's FFmpeg backend (RTSP over TCP when asked). The stream
    /// opens in the background and reconnects; until it delivers, the source has no signal.
    /// </summary>
    public bool StartNetworkStreamCapture(CaptureInputType type, string url, bool useTcp)
    {
        string label = type switch
        {
            CaptureInputType.RtspStream => "RTSP",
            CaptureInputType.RtmpStream => "RTMP",
            CaptureInputType.SrtStream => "SRT",
            _ => type.ToString()
        };
        var (generation, token) = BeginSource(type, $"{label}: {url}");
        if (string.IsNullOrWhiteSpace(url)) return false;
        bool rtspOverTcp = type == CaptureInputType.RtspStream && useTcp;
        StartReader(() => RunLive(() => OpenStream(url, rtspOverTcp), null, generation, token));
        return true;
    }

    /// <summary>The NDI senders found within the timeout; none when the NDI runtime is absent.</summary>
    public List<string> DiscoverNdiSources(uint timeoutMs)
    {
        var names = new List<string>();
        try
        {
            if (!NativeNdiLib.Initialize()) return names;
            var settings = new NativeNdiLib.NDIlib_find_create_t { show_local_sources = true };
            IntPtr finder = NativeNdiLib.FindCreateV2(ref settings);
            if (finder == IntPtr.Zero) return names;
            try
            {
                NativeNdiLib.FindWaitForSources(finder, timeoutMs);
                IntPtr sources = NativeNdiLib.FindGetCurrentSources(finder, out uint count);
                int size = Marshal.SizeOf<NativeNdiLib.NDIlib_source_t>();
                for (int i = 0; i < count; i++)
                {
                    var source = Marshal.PtrToStructure<NativeNdiLib.NDIlib_source_t>(sources + i * size);
                    string? name = Marshal.PtrToStringUTF8(source.p_ndi_name);
                    if (!string.IsNullOrEmpty(name)) names.Add(name);
                }
            }
            finally
            {
                NativeNdiLib.FindDestroy(finder);
            }
        }
        catch (Exception ex) when (IsMissingRuntime(ex))
        {
            AppLog.Warn($"NDI runtime not available: {ex.Message}");
        }
        return names;
    }

    /// <summary>Receives the named NDI sender as BGRX; false when the NDI runtime is absent.</summary>
    public bool StartNdiCapture(string sourceName)
    {
        var (generation, token) = BeginSource(CaptureInputType.NdiStream, $"NDI: {sourceName}");
        IntPtr receiver;
        try
        {
            if (!NativeNdiLib.Initialize()) return false;
            IntPtr name = Marshal.StringToCoTaskMemUTF8(sourceName);
            try
            {
                var settings = new NativeNdiLib.NDIlib_recv_create_v3_t
                {
                    source_to_connect_to = new NativeNdiLib.NDIlib_source_t { p_ndi_name = name },
                    color_format = NativeNdiLib.NDIlib_recv_color_format_e.NDIlib_recv_color_format_BGRX_BGRA,
                    bandwidth = NativeNdiLib.NDIlib_recv_bandwidth_e.NDIlib_recv_bandwidth_highest,
                    allow_video_fields = false
                };
                receiver = NativeNdiLib.RecvCreateV3(ref settings);
            }
            finally
            {
                Marshal.FreeCoTaskMem(name);
            }
        }
        catch (Exception ex) when (IsMissingRuntime(ex))
        {
            AppLog.Warn($"NDI runtime not available: {ex.Message}");
            return false;
        }
        if (receiver == IntPtr.Zero) return false;
        StartReader(() => ReceiveNdi(receiver, generation, token));
        return true;
    }

    /// <summary>The OMT sources announced within the timeout (it returns as soon as one is there).</summary>
    public List<string> DiscoverOmtSources(int timeoutMs)
    {
        var discovery = OMTDiscovery.GetInstance();
        long deadline = Environment.TickCount64 + timeoutMs;
        string[] addresses = discovery.GetAddresses();
        while (addresses.Length == 0 && Environment.TickCount64 < deadline)
        {
            Thread.Sleep(50);
            addresses = discovery.GetAddresses();
        }
        return addresses.ToList();
    }

    /// <summary>Receives the OMT source at this address; the receiver connects in the background.</summary>
    public bool StartOmtCapture(string sourceName)
    {
        var (generation, token) = BeginSource(CaptureInputType.OmtStream, $"OMT: {sourceName}");
        var receiver = new OMTReceive(sourceName, OMTFrameType.Video);
        StartReader(() => ReceiveOmt(receiver, generation, token));
        return true;
    }

    public void Dispose()
    {
        StopReader();
        lock (_sync)
        {
            _generation++;
            _latest?.Dispose();
            _latest = null;
        }
    }

    /// <summary>Releases the previous source, then selects the new one with no frame yet.</summary>
    private (int Generation, CancellationToken Token) BeginSource(CaptureInputType type, string summary)
    {
        StopReader();
        int generation;
        lock (_sync)
        {
            generation = ++_generation;
            _latest?.Dispose();
            _latest = null;
            _stillImage = false;
        }
        ActiveInputType = type;
        ActiveSourceSummary = summary;
        LastFrameNumber = null;
        _cts = new CancellationTokenSource();
        return (generation, _cts.Token);
    }

    private void StartReader(Action body)
    {
        _reader = new Thread(() =>
        {
            try
            {
                body();
            }
            catch (Exception ex)
            {
                AppLog.Error("Video capture reader stopped", ex);
            }
        })
        { IsBackground = true, Name = "Video capture reader" };
        _reader.Start();
    }

    private void StopReader()
    {
        if (_cts == null) return;
        _cts.Cancel();
        // A reader still blocked in a read after the wait ends on its own at its next timeout; its
        // frames no longer count because the generation has moved on.
        bool ended = _reader?.Join(StreamTimeoutMs + 1000) ?? true;
        if (ended) _cts.Dispose();
        _cts = null;
        _reader = null;
    }

    /// <summary>Brings a frame into the frame space and makes it the newest, unless its source was replaced.</summary>
    private void Publish(int generation, Mat source)
    {
        var frame = ToFrameSpace(source);
        lock (_sync)
        {
            if (generation != _generation)
            {
                frame.Dispose();
                return;
            }
            _latest?.Dispose();
            _latest = frame;
            _latestNumber = ++_frameCounter;
            _latestTicks = Environment.TickCount64;
        }
    }

    private static Mat ToFrameSpace(Mat source)
    {
        using var bgr = new Mat();
        Mat input = source;
        if (source.Channels() != 3)
        {
            Cv2.CvtColor(source, bgr, source.Channels() == 4 ? ColorConversionCodes.BGRA2BGR : ColorConversionCodes.GRAY2BGR);
            input = bgr;
        }
        var frame = new Mat();
        if (input.Width == FrameWidth && input.Height == FrameHeight) input.CopyTo(frame);
        else Cv2.Resize(input, frame, new Size(FrameWidth, FrameHeight), 0, 0,
            input.Width > FrameWidth ? InterpolationFlags.Area : InterpolationFlags.Linear);
        return frame;
    }

    private void PlayFile(VideoCapture capture, string path, int generation, CancellationToken token)
    {
        using var _ = capture;
        using var frame = new Mat();
        double fps = capture.Fps is > 0 and <= 240 ? capture.Fps : 25;
        var clock = Stopwatch.StartNew();
        long shown = 0;
        int failedReads = 0;
        while (!token.IsCancellationRequested)
        {
            if (!capture.Read(frame) || frame.Empty())
            {
                // End of the file: rewind, and reopen when rewinding gives nothing.
                failedReads++;
                if (failedReads == 1)
                {
                    capture.Set(VideoCaptureProperties.PosFrames, 0);
                    continue;
                }
                if (failedReads > 2) token.WaitHandle.WaitOne(ReconnectDelayMs);
                if (!token.IsCancellationRequested) capture.Open(path);
                continue;
            }
            failedReads = 0;
            Publish(generation, frame);
            shown++;
            long wait = (long)(shown * 1000 / fps) - clock.ElapsedMilliseconds;
            if (wait > 0) token.WaitHandle.WaitOne((int)wait);
            else if (wait < -1000)
            {
                clock.Restart();
                shown = 0;
            }
        }
    }

    /// <summary>Reads a device or stream; after five failed reads in a row it reopens it.</summary>
    private void RunLive(Func<VideoCapture?> open, VideoCapture? capture, int generation, CancellationToken token)
    {
        using var frame = new Mat();
        int failedReads = 0;
        try
        {
            while (!token.IsCancellationRequested)
            {
                if (capture == null)
                {
                    capture = open();
                    if (capture == null) token.WaitHandle.WaitOne(ReconnectDelayMs);
                    continue;
                }
                if (capture.Read(frame) && !frame.Empty())
                {
                    failedReads = 0;
                    Publish(generation, frame);
                }
                else if (++failedReads >= 5)
                {
                    capture.Dispose();
                    capture = null;
                    failedReads = 0;
                    token.WaitHandle.WaitOne(ReconnectDelayMs);
                }
                else
                {
                    token.WaitHandle.WaitOne(20);
                }
            }
        }
        finally
        {
            capture?.Dispose();
        }
    }

    private static VideoCapture? OpenStream(string url, bool rtspOverTcp)
    {
        VideoCapture capture;
        // OpenCV's FFmpeg backend reads its options from the native environment when a stream opens.
        lock (StreamOptionsGate)
        {
            NativeEnvironment.Set("OPENCV_FFMPEG_CAPTURE_OPTIONS", rtspOverTcp ? "rtsp_transport;tcp" : null);
            capture = new VideoCapture(url, VideoCaptureAPIs.FFMPEG,
                new[] { OpenTimeoutProperty, StreamTimeoutMs, ReadTimeoutProperty, StreamTimeoutMs });
        }
        if (capture.IsOpened()) return capture;
        capture.Dispose();
        return null;
    }

    private void ReceiveNdi(IntPtr receiver, int generation, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                var type = NativeNdiLib.RecvCaptureV2(receiver, out var video, IntPtr.Zero, IntPtr.Zero, ReceiveTimeoutMs);
                if (type != NativeNdiLib.NDIlib_frame_type_e.NDIlib_frame_type_video) continue;
                Mat? bgra = null;
                try
                {
                    if (video.FourCC is NdiFourCcBgrx or NdiFourCcBgra && video.p_data != IntPtr.Zero)
                        bgra = CopyRows(video.p_data, video.xres, video.yres, video.line_stride_in_bytes, MatType.CV_8UC4);
                }
                finally
                {
                    NativeNdiLib.RecvFreeVideoV2(receiver, ref video);
                }
                if (bgra == null) continue;
                using (bgra) Publish(generation, bgra);
            }
        }
        finally
        {
            NativeNdiLib.RecvDestroy(receiver);
        }
    }

    private void ReceiveOmt(OMTReceive receiver, int generation, CancellationToken token)
    {
        using var _ = receiver;
        var frame = new OMTMediaFrame();
        while (!token.IsCancellationRequested)
        {
            if (!receiver.Receive(OMTFrameType.Video, ReceiveTimeoutMs, ref frame) || frame.Data == IntPtr.Zero) continue;
            if (frame.Codec == OMTCodec.BGRA)
            {
                using var bgra = CopyRows(frame.Data, frame.Width, frame.Height, frame.Stride, MatType.CV_8UC4);
                Publish(generation, bgra);
            }
            else if (frame.Codec == OMTCodec.UYVY)
            {
                using var uyvy = CopyRows(frame.Data, frame.Width, frame.Height, frame.Stride, MatType.CV_8UC2);
                using var bgr = new Mat();
                Cv2.CvtColor(uyvy, bgr, ColorConversionCodes.YUV2BGR_UYVY);
                Publish(generation, bgr);
            }
        }
    }

    /// <summary>Copies rows of a foreign buffer whose stride can exceed the row length.</summary>
    private static unsafe Mat CopyRows(IntPtr data, int width, int height, int stride, MatType type)
    {
        var mat = new Mat(height, width, type);
        long row = (long)width * mat.ElemSize();
        for (int y = 0; y < height; y++)
            Buffer.MemoryCopy((byte*)data + (long)y * stride, (void*)mat.Ptr(y), row, row);
        return mat;
    }

    private static bool IsMissingRuntime(Exception ex) =>
        ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException;

    private static (int Width, int Height) ParseResolution(string resolution)
    {
        var parts = (resolution ?? "").Split('x', 'X');
        return parts.Length == 2
            && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int width)
            && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int height)
            ? (width, height) : (0, 0);
    }

    private static double ParseRate(string fps) =>
        double.TryParse(fps, NumberStyles.Float, CultureInfo.InvariantCulture, out double rate) ? rate : 0;

    /// <summary>"1080i59.94" gives 1920x1080 at 29.97 frames a second (an interlaced rate counts fields).</summary>
    private static bool TryParseBmdMode(string mode, out int width, out int height, out double rate)
    {
        width = height = 0;
        rate = 0;
        var match = BmdMode.Match(mode ?? "");
        if (!match.Success) return false;
        height = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        width = height switch { 2160 => 3840, 1080 => 1920, 720 => 1280, _ => height * 16 / 9 };
        rate = double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
        // 23.98 and friends are the NTSC rates N x 1000/1001.
        if (rate % 1 != 0) rate = Math.Round(rate) * 1000 / 1001;
        if (match.Groups[2].Value.Equals("i", StringComparison.OrdinalIgnoreCase)) rate /= 2;
        return true;
    }

    /// <summary>Sets a variable in the C runtime's environment, which native libraries read.</summary>
    private static class NativeEnvironment
    {
        [DllImport("ucrtbase.dll", EntryPoint = "_putenv_s", CharSet = CharSet.Ansi)]
        private static extern int PutEnvWindows(string name, string value);

        [DllImport("libc", EntryPoint = "setenv")]
        private static extern int SetEnvUnix(string name, string value, int overwrite);

        [DllImport("libc", EntryPoint = "unsetenv")]
        private static extern int UnsetEnvUnix(string name);

        public static void Set(string name, string? value)
        {
            Environment.SetEnvironmentVariable(name, value);
            if (OperatingSystem.IsWindows()) PutEnvWindows(name, value ?? "");
            else if (value == null) UnsetEnvUnix(name);
            else SetEnvUnix(name, value, 1);
        }
    }

    /// <summary>DirectShow's video input category, listed through the system device enumerator.</summary>
    private static class DirectShow
    {
        private static readonly Guid SystemDeviceEnum = new("62BE5D10-60EB-11d0-BD3B-00A0C911CE86");
        private static readonly Guid VideoInputDeviceCategory = new("860BB310-5D01-11d0-BD3B-00A0C911CE86");

        [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICreateDevEnum
        {
            [PreserveSig]
            int CreateClassEnumerator([In] ref Guid deviceClass, out IEnumMoniker? enumMoniker, int flags);
        }

        [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPropertyBag
        {
            [PreserveSig]
            int Read([MarshalAs(UnmanagedType.LPWStr)] string propertyName, [MarshalAs(UnmanagedType.Struct)] out object? value, IntPtr errorLog);

            [PreserveSig]
            int Write([MarshalAs(UnmanagedType.LPWStr)] string propertyName, [MarshalAs(UnmanagedType.Struct)] ref object value);
        }

        public static List<(string Name, string DevicePath)> VideoInputs()
        {
            var inputs = new List<(string, string)>();
            var enumeratorType = Type.GetTypeFromCLSID(SystemDeviceEnum, throwOnError: true)!;
            var deviceEnum = (ICreateDevEnum)Activator.CreateInstance(enumeratorType)!;
            try
            {
                Guid category = VideoInputDeviceCategory;
                // S_FALSE (1) with no enumerator means the category is empty.
                if (deviceEnum.CreateClassEnumerator(ref category, out var monikers, 0) != 0 || monikers == null) return inputs;
                try
                {
                    var one = new IMoniker[1];
                    while (monikers.Next(1, one, IntPtr.Zero) == 0)
                    {
                        try
                        {
                            Guid bagId = typeof(IPropertyBag).GUID;
                            one[0].BindToStorage(null!, null, ref bagId, out object bagObject);
                            var bag = (IPropertyBag)bagObject;
                            string name = bag.Read("FriendlyName", out var friendly, IntPtr.Zero) == 0 ? friendly as string ?? "" : "";
                            string path = bag.Read("DevicePath", out var device, IntPtr.Zero) == 0 ? device as string ?? "" : "";
                            Marshal.ReleaseComObject(bag);
                            inputs.Add((name, path));
                        }
                        finally
                        {
                            Marshal.ReleaseComObject(one[0]);
                        }
                    }
                }
                finally
                {
                    Marshal.ReleaseComObject(monikers);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(deviceEnum);
            }
            return inputs;
        }
    }
}
