/*
 * Shared enums and native bindings for a desktop scoreboard capture app. The enums set where
 * scoreboard data comes from (camera OCR or a wired protocol), how it travels, which sport branch
 * it follows, where results are sent, and the license, clock and Firebase states. NativeNdiLib
 * binds the NDI runtime's C functions for finding network video sources and receiving their
 * frames. Callers must initialize the runtime, create a finder or receiver, capture frames and
 * free each one, then destroy the instance.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using OpenCvSharp;
using System.IO.Compression;
using OpenCvSharp.WpfExtensions;
using AlreDex.Desktop.Vision;
using System.Net.WebSockets;

namespace AlreDex.Desktop.Services;

public enum CaptureInputType
{
    SimulationOrFile,
    LocalCaptureDevice,
    NdiStream,
    RtspStream,
    RtmpStream,
    SrtStream,
    DeckLinkOrAja,
    OmtStream,
    LocalSimulation
}

public enum CustomFieldExtractMode
{
    AsciiBytes,
    BinaryInt,
    BcdBytes,
    DelimitedToken
}

public enum OutputPaddingMode
{
    None,
    SpacePad,
    ZeroPad
}

public enum ProtocolTransportType
{
    Simulation,
    SerialPort,
    TcpServer,
    TcpClient,
    UdpListener
}

public enum ProtocolSportSupport
{
    Verified,
    DocumentOnly,
    Unverified,
    NotAvailable
}

public enum ScoreboardSportBranch
{
    Basketball,
    Volleyball,
    Handball,
    Football,
    IceHockey,
    WaterPolo,
    Tennis
}

public enum ScoreboardDataSourceMode
{
    CameraOcr,
    Binary40Basketball,
    Ascii26Protocol,
    FibaJsonProtocol,
    StramatelProtocol,
    BodetProtocol,
    DaktronicsProtocol,
    SwissTimingProtocol,
    CustomAutoProtocol
}

public enum ScoreboardOutputType
{
    VmixApi,
    VmixApi2,
    TxtFile,
    MultipleTxtFiles,
    XmlFile,
    CsvFile,
    HttpService,
    HttpClient,
    CasparCgApi,
    NewTekTriCaster,
    UdpSocket,
    TcpSocket,
    FibaJsonTcp,
    Ascii26Out,
    FirebaseRealtimeDb
}

public enum LicenseStatus
{
    Unknown,
    TrialReady,
    Trial,
    Active,
    NeedsEmail,
    NoTrial,
    Expired,
    LicenseExpired,
    Suspended,
    Banned
}

public enum LicenseLock
{
    None,
    Banned,
    Offline
}

public enum LicenseCheckOutcome
{
    Ok,
    NoConnection,
    BadAnswer,
    UpdateRequired
}

public enum LiveClockState
{
    Stopped,
    Running,
    SourceLost
}

public enum FirebaseLiveStatus
{
    NotConfigured,
    Disabled,
    Connecting,
    Live,
    Retrying,
    AccessDenied
}

public enum FirebaseRulesOutcome
{
    Installed,
    AlreadyInstalled,
    NeedsManualStep
}

/// <summary>
/// Every import loads from the same relative DLL path with the Cdecl convention; if the DLL cannot
/// be found, the first call throws DllNotFoundException rather than failing at startup.
/// </summary>
internal static class NativeNdiLib
{
    private const string DllName = "Native\\DratebexNdiRuntime64.dll";

    public enum NDIlib_frame_type_e
    {
        NDIlib_frame_type_none = 0,
        NDIlib_frame_type_video = 1,
        NDIlib_frame_type_audio = 2,
        NDIlib_frame_type_metadata = 3,
        NDIlib_frame_type_error = 4,
        NDIlib_frame_type_status_change = 100
    }

    public enum NDIlib_recv_bandwidth_e
    {
        /// <summary>
        /// These values go to the native side as plain integers, so they must match the runtime's
        /// numbering; they are deliberately out of order, with metadata-only negative and highest
        /// at 100.
        /// </summary>
        NDIlib_recv_bandwidth_metadata_only = -10,
        NDIlib_recv_bandwidth_audio_only = 10,
        NDIlib_recv_bandwidth_lowest = 0,
        NDIlib_recv_bandwidth_highest = 100
    }

    public enum NDIlib_recv_color_format_e
    {
        NDIlib_recv_color_format_BGRX_BGRA = 0,
        NDIlib_recv_color_format_UYVY_BGRA = 1,
        NDIlib_recv_color_format_RGBX_RGBA = 2,
        NDIlib_recv_color_format_UYVY_RGBA = 3,
        /// <summary>
        /// The values 100 and 101 ask the runtime to pick a format, rather than naming a fixed
        /// pixel layout like the values 0 to 3.
        /// </summary>
        NDIlib_recv_color_format_fastest = 100,
        NDIlib_recv_color_format_best = 101
    }

    /// <summary>
    /// Field order, sequential layout and Pack = 8 must match the native struct exactly; reordering
    /// or retyping a field shifts every later offset and corrupts what the runtime reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NDIlib_find_create_t
    {
        /// <summary>
        /// I1 marshals the bool as a single byte to match the native field, instead of the default
        /// four-byte Win32 BOOL.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool show_local_sources;
        public IntPtr p_groups;
        public IntPtr p_extra_ips;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NDIlib_source_t
    {
        public IntPtr p_ndi_name;
        public IntPtr p_url_address;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NDIlib_recv_create_v3_t
    {
        public NDIlib_source_t source_to_connect_to;
        public NDIlib_recv_color_format_e color_format;
        public NDIlib_recv_bandwidth_e bandwidth;
        [MarshalAs(UnmanagedType.I1)]
        public bool allow_video_fields;
        public IntPtr p_ndi_recv_name;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct NDIlib_video_frame_v2_t
    {
        /// <summary>
        /// p_data holds yres rows spaced line_stride_in_bytes apart, so pixel rows should be walked
        /// by stride rather than by xres; for example, a 1920x1080 BGRA frame has a stride of at
        /// least 7680 and a buffer of at least 7680 * 1080 bytes.
        /// </summary>
        public int xres;
        public int yres;
        public uint FourCC;
        public int frame_rate_N;
        public int frame_rate_D;
        public float picture_aspect_ratio;
        public int frame_format_type;
        public long timecode;
        public IntPtr p_data;
        public int line_stride_in_bytes;
        public IntPtr p_metadata;
        public long timestamp;
    }

    [DllImport(DllName, EntryPoint = "NDIlib_initialize", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool Initialize();

    [DllImport(DllName, EntryPoint = "NDIlib_find_create_v2", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FindCreateV2(ref NDIlib_find_create_t p_create_settings);

    [DllImport(DllName, EntryPoint = "NDIlib_find_destroy", CallingConvention = CallingConvention.Cdecl)]
    public static extern void FindDestroy(IntPtr p_instance);

    [DllImport(DllName, EntryPoint = "NDIlib_find_wait_for_sources", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool FindWaitForSources(IntPtr p_instance, uint timeout_in_ms);

    /// <summary>
    /// The returned pointer is an array of p_no_sources NDIlib_source_t entries owned by the
    /// finder, so copy the names out before calling FindDestroy.
    /// </summary>
    [DllImport(DllName, EntryPoint = "NDIlib_find_get_current_sources", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr FindGetCurrentSources(IntPtr p_instance, out uint p_no_sources);

    [DllImport(DllName, EntryPoint = "NDIlib_recv_create_v3", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr RecvCreateV3(ref NDIlib_recv_create_v3_t p_create_settings);

    [DllImport(DllName, EntryPoint = "NDIlib_recv_destroy", CallingConvention = CallingConvention.Cdecl)]
    public static extern void RecvDestroy(IntPtr p_instance);

    /// <summary>
    /// Audio and metadata are taken as raw pointers so callers can pass IntPtr.Zero to skip them;
    /// the video struct is only meaningful when the result is the video frame type.
    /// </summary>
    [DllImport(DllName, EntryPoint = "NDIlib_recv_capture_v2", CallingConvention = CallingConvention.Cdecl)]
    public static extern NDIlib_frame_type_e RecvCaptureV2(IntPtr p_instance, out NDIlib_video_frame_v2_t p_video_data, IntPtr p_audio_data, IntPtr p_metadata, uint timeout_in_ms);

    /// <summary>
    /// Every captured video frame must be handed back here, with the same receiver and struct, or
    /// the runtime keeps its buffer allocated.
    /// </summary>
    [DllImport(DllName, EntryPoint = "NDIlib_recv_free_video_v2", CallingConvention = CallingConvention.Cdecl)]
    public static extern void RecvFreeVideoV2(IntPtr p_instance, ref NDIlib_video_frame_v2_t p_video_data);
}
