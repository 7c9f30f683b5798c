using System.IO.Ports;
using System.Net.Sockets;
using System.Collections.ObjectModel;
using System.Text;

namespace AlreDex.Desktop.Services
{
    /// <summary>
    /// Manages serial and network ports reading and decoding the serial scoreboard protocol.
    /// </summary>
    public partial class ScoreboardProtocolService : IDisposable
    {
        private SerialPort? _serialPort;
        private System.Net.Sockets.TcpListener? _tcpListener;
        private System.Net.Sockets.UdpClient? _udpClient;
        private CancellationTokenSource? _cts;
        private System.Net.Sockets.TcpClient? _activeTcpClient;
        /// <summary>
        /// Set once a frame's checksum has passed verification.
        /// </summary>
        private bool _checksumSeenValid;

        // ------------------------------------------------------------------
        // Live-link state (read by the Operator pane to show a real connection
        // status with byte/frame counters instead of a static label).
        //   _liveBytes / _liveFrames : running counters, reset on Start()
        //   _lastLiveFrameTick       : Environment.TickCount64 of the last decoded
        //                              frame — used to flag a stalled feed
        //   _linkUp                  : TCP connected / serial port actively open
        // The counters are Interlocked so the UI thread can read them safely
        // while the reader thread keeps writing.
        // ------------------------------------------------------------------
        private const int LiveDataStaleMs = 3000;

        // Delay before re-attempting a broken/failed TCP connection, so
        // "Start Listening" while the console is down doesn't busy-loop on
        // instant connect failures.
        private const int ReconnectDelayMs = 2000;

        // How long one TCP connect attempt may block before it is treated as
        // failed — without a timeout a connect to a dead host/port hangs until
        // the OS gives up (seconds to minutes), which a UI "Stop" cannot
        // interrupt.
        private const int TcpConnectTimeoutMs = 5000;

        /// <summary>
        /// Reset on Start() and updated only through Interlocked.
        /// </summary>
        private long _liveBytes;
        private long _liveFrames;
        private long _lastLiveFrameTick;
        /// <summary>
        /// These fields are written by the reader thread and read by the UI thread, so they are
        /// volatile and need no lock.
        /// </summary>
        private volatile bool _linkUp;
        private volatile string _linkDetail = "";

        public const int DefaultNetworkPort = 9000;

        // Network scan: per-candidate connect timeout and how many probes run at once.
        private const int NetworkScanConnectTimeoutMs = 400;
        /// <summary>
        /// Higher values finish a /24 sweep sooner but open more sockets at the same time.
        /// </summary>
        private const int NetworkScanParallelism = 64;

        /// <summary>
        /// Defaults to asserting RTS on the serial line.
        /// </summary>
        public bool SerialAssertRts { get; set; } = true;

        public ScoreboardProtocolService()
        {
            // The service starts in the OCR mode, which runs SetMode's reset and field rebuild
            // once, so ActiveFields is filled before any transport starts.
            SetMode(ScoreboardDataSourceMode.CameraOcr);
        }

        /// <summary>
        /// Returns the baud rate, two serial flags, the network port and the transport for each
        /// mode. Bodet is the only one that defaults to TcpServer on port 4001, because the console
        /// connects in to this PC. Unlisted modes get 9600 over a TcpClient on DefaultNetworkPort.
        /// </summary>
        public static ProtocolConnectionDefaults GetConnectionDefaults(ScoreboardDataSourceMode mode)
        {
            return mode switch
            {
                ScoreboardDataSourceMode.Binary40Basketball => new ProtocolConnectionDefaults(
                    115200,
                    false,
                    false,
                    DefaultNetworkPort,
                    ProtocolTransportType.TcpClient),
                ScoreboardDataSourceMode.Ascii26Protocol => new ProtocolConnectionDefaults(
                    9600,
                    false,
                    false,
                    DefaultNetworkPort,
                    ProtocolTransportType.TcpClient),
                ScoreboardDataSourceMode.FibaJsonProtocol => new ProtocolConnectionDefaults(
                    115200,
                    false,
                    true,
                    DefaultNetworkPort,
                    ProtocolTransportType.TcpClient),
                ScoreboardDataSourceMode.StramatelProtocol => new ProtocolConnectionDefaults(
                    19200,
                    false,
                    false,
                    DefaultNetworkPort,
                    ProtocolTransportType.TcpClient),
                ScoreboardDataSourceMode.BodetProtocol => new ProtocolConnectionDefaults(
                    9600,
                    false,
                    false,
                    4001,
                    ProtocolTransportType.TcpServer),
                ScoreboardDataSourceMode.DaktronicsProtocol => new ProtocolConnectionDefaults(
                    19200,
                    false,
                    false,
                    DefaultNetworkPort,
                    ProtocolTransportType.TcpClient),
                ScoreboardDataSourceMode.SwissTimingProtocol => new ProtocolConnectionDefaults(
                    9600,
                    true,
                    false,
                    DefaultNetworkPort,
                    ProtocolTransportType.TcpClient),
                ScoreboardDataSourceMode.CustomAutoProtocol => new ProtocolConnectionDefaults(
                    9600,
                    true,
                    false,
                    DefaultNetworkPort,
                    ProtocolTransportType.TcpClient),
                _ => new ProtocolConnectionDefaults(
                    9600,
                    false,
                    false,
                    DefaultNetworkPort,
                    ProtocolTransportType.TcpClient)
            };
        }

        public ScoreboardDataSourceMode ActiveMode { get; private set; }

        /// <summary>
        /// Not reset by SetMode. GetConnectionDefaults only suggests a transport, and the caller
        /// has to apply it.
        /// </summary>
        public ProtocolTransportType TransportType { get; set; }

        public string ComPortName { get; set; } = "COM1";
        public int BaudRate { get; set; } = 115200;
        /// <summary>Host (console IP) for TcpClient, local bind address for
        /// TcpServer, local bind for UdpListener.</summary>
        public string NetworkHost { get; set; } = "0.0.0.0";
        public int NetworkPort { get; set; } = DefaultNetworkPort;

        /// <summary>The protocol family — decides whether the sport selector
        /// (Handball / Basketball / Ice Hockey) is relevant at all.</summary>
        public ScoreboardSportBranch SportBranch { get; private set; }

        /// <summary>One match clock running/stopped reading for the Coach's
        /// GameClock automation, shared by every provider whose console
        /// actually sends that state — FIBA's <c>TimerState</c> nibble, and the
        /// custom/OCR path's <c>ClockState</c>. Null whenever neither says
        /// anything (Stramatel/Swiss classes), so a later path never wrongly
        /// starts or stops the match clock.</summary>
        public bool? ReadClockRunningFlag(IReadOnlyDictionary<string, string> fields)
        {
            // In auto mode the flag has to be read by the encoding that was actually locked.
            // Before the probe finishes, _autoLockedMode still holds whatever value it had, so the
            // checks below go by that value.
            var mode = ActiveMode == ScoreboardDataSourceMode.CustomAutoProtocol
                ? _autoLockedMode
                : ActiveMode;
            if (mode == ScoreboardDataSourceMode.FibaJsonProtocol)
            {
                if (!fields.TryGetValue("TimerState", out var timer)) return null;
                // Only a leading '1' or '2' is taken as a state. Any other TimerState value gives
                // null, and null leaves the match clock untouched.
                if (timer.StartsWith('1')) return true;
                if (timer.StartsWith('2')) return false;
                return null;
            }

            // CustomAutoProtocol shows up here only when the locked mode is still the auto mode
            // itself. In that case the custom rules' ClockState field is used.
            if (mode == ScoreboardDataSourceMode.CameraOcr
                || mode == ScoreboardDataSourceMode.CustomAutoProtocol)
            {
                if (!fields.TryGetValue("ClockState", out var clock)) return null;
                // A prefix match, ignoring case, so text such as "Running 12:00" still counts as
                // running.
                if (clock.StartsWith("Running", StringComparison.OrdinalIgnoreCase)) return true;
                if (clock.StartsWith("Stopped", StringComparison.OrdinalIgnoreCase)) return false;
                return null;
            }

            return null;
        }

        /// <summary>Settings-dialog split of the single combined "port name + baud"
        /// control the app used to have: serial console reading keeps a
        /// COM-port name and a baud rate; network transports keep a host plus
        /// port. These are thin views over the existing properties, not a
        /// separate datum each.</summary>
        public string SerialPortName { get => ComPortName; set => ComPortName = value; }
        public int SerialBaudRate { get => BaudRate; set => BaudRate = value; }
        /// <summary>
        /// When true, the serial path tries baud rates by itself instead of using SerialBaudRate.
        /// </summary>
        public bool SerialAutoBaud { get; set; }
        /// <summary>
        /// Rule keys ignore case, so "HomeScore" and "homescore" refer to the same rule.
        /// </summary>
        public Dictionary<string, CustomProtocolFieldRule> CustomRules { get; } = new(StringComparer.OrdinalIgnoreCase);

        public Binary40ProtocolConfig Binary40Config { get; } = new Binary40ProtocolConfig();
        public Ascii26ProtocolConfig AsciiConfig { get; } = new Ascii26ProtocolConfig();
        /// <summary>
        /// Another name for the same AsciiConfig instance, not a second config.
        /// </summary>
        public Ascii26ProtocolConfig Ascii26Config => AsciiConfig;
        public FibaJsonProtocolConfig FibaConfig { get; } = new FibaJsonProtocolConfig();

        public ObservableCollection<ProtocolFieldItem> ActiveFields { get; } = new ObservableCollection<ProtocolFieldItem>();
        public string LastRawPacket { get; private set; } = "";
        public string LastRawPacketPreview => LastRawPacket;
        public string DetectedSubProtocolName { get; private set; } = "";
        public long ReceivedPacketsCount { get; private set; }

        // Raw bytes of the most recent decoded frame, unredacted — used by the custom
        // protocol's rule learning. LastRawPacket can't serve this
        // purpose because it's a lossy string that both substitutes spaces for
        // non-printable bytes and redacts the FIBA matchId/session tokens, neither of
        // which should reach a log file.
        private byte[] _lastRawFrameBytes = Array.Empty<byte>();

        // Current state and status
        public string ConnectionStatusText { get; set; } = I18nService.T("protocol.status_sim_active");
        /// <summary>
        /// Another name for ConnectionStatusText with the same backing value.
        /// </summary>
        public string StatusMessage { get => ConnectionStatusText; set => ConnectionStatusText = value; }
        public bool IsListening { get; private set; }

        /// <summary>True once at least one frame has been successfully decoded.</summary>
        public bool HasLiveData => Interlocked.Read(ref _liveFrames) > 0;
        /// <summary>True when a feed was seen before but nothing has decoded for a while (stalled link).</summary>
        public bool IsLiveDataStale => HasLiveData
            && (Environment.TickCount64 - Interlocked.Read(ref _lastLiveFrameTick)) > LiveDataStaleMs;

        /// <summary>A short, human-readable link state for the Operator pane.</summary>
        public string GetLinkStatusText()
        {
            // Checked in priority order: simulation, then stopped, then link down, then link up
            // with no decoded frames, then stale, then receiving. Reordering these would let a
            // later state hide an earlier one.
            if (TransportType == ProtocolTransportType.Simulation)
                return I18nService.T("protocol.status_sim_active");
            if (!IsListening)
                return I18nService.T("protocol.status_stopped");
            if (!_linkUp)
            {
                // TcpServer never "establishes": it just waits. Saying "Connecting…" reads
                // as if it's failing, so describe what it actually is doing — the console
                // connects to this PC's port, not the other way around.
                if (TransportType == ProtocolTransportType.TcpServer)
                {
                    return I18nService.T("protocol.status_tcp_listening",
                        new Dictionary<string, string> { ["port"] = NetworkPort.ToString() });
                }
                return string.IsNullOrEmpty(_linkDetail)
                    ? I18nService.T("protocol.status_connecting")
                    : I18nService.T("protocol.status_retrying", new Dictionary<string, string> { ["error"] = _linkDetail });
            }
            // Bytes arriving with no decoded frame means the link works but the selected protocol
            // does not match. That case gets its own message so it is not confused with silence.
            if (!HasLiveData)
                return Interlocked.Read(ref _liveBytes) > 0
                    ? I18nService.T("protocol.status_undecodable")
                    : I18nService.T("protocol.status_waiting_data", new Dictionary<string, string> { ["link"] = _linkDetail });
            // Stale means nothing has decoded for more than LiveDataStaleMs (3000 ms) since the
            // last frame. It can only be true after at least one frame has decoded.
            if (IsLiveDataStale)
                return I18nService.T("protocol.status_no_data");
            return I18nService.T("protocol.status_receiving",
                new Dictionary<string, string>
                {
                    ["link"] = _linkDetail,
                    ["count"] = Interlocked.Read(ref _liveFrames).ToString()
                });
        }

        // Last non-empty per-bar timeout digits, retained across frames.
        private string _lastNonEmptyHomeTimeout = "0";
        /// <summary>
        /// Starts at "0" so a bar reads zero timeouts until a frame carries a non-empty value.
        /// </summary>
        private string _lastNonEmptyAwayTimeout = "0";

        // Fired once per successfully decoded packet (after the new field values
        // are committed). Lets a runtime observer — such as the main window — watch the
        // raw data flow without this class needing to know about any specific
        // consumer. Fires on the reader thread, not the UI thread; subscribers
        // must marshal to the dispatcher themselves.
        public event Action? FieldsUpdated;

        // Locking object to protect concurrent model access from WPF dispatcher threads
        private readonly object _stateLock = new object();

        // Stream buffers
        private readonly List<byte> _binaryBuffer = new List<byte>();
        private readonly StringBuilder _textBuffer = new();
        /// <summary>
        /// A stateful decoder holds a multi-byte UTF-8 sequence that is split across two reads
        /// until its remaining bytes arrive, instead of emitting replacement characters.
        /// </summary>
        private readonly Decoder _utf8Decoder = Encoding.UTF8.GetDecoder();

        // Real Stramatel frame length including its two framing bytes and trailing CR.
        private const int StramatelFrameLength = 54;

        // Bodet emits a longer, variable-width frame (ASCII digits, not padded-decimal
        // runs). Capped above any realistic Bodet frame length.
        private const int MaxStramatelFrameLength = 64;
        private const int MaxBodetFrameLength = 96;

        // A Daktronics table is a fixed 2048-byte block with no delimiter — a
        // changing byte is the only sync.
        private const int DaktronicsTableSize = 2048;
        /// <summary>
        /// Upper bound on one Daktronics packet, separate from the 2048-byte table it updates.
        /// </summary>
        private const int MaxDaktronicsPacketLength = 512;
        private readonly char[] _daktronicsTable = NewDaktronicsTable();

        // Swiss-Timing's main per-second record. Continuation frames can add one
        // line/prefix and add a tail block; these offsets are applied relative to
        // the packet start the same way as the other fixed-prefix providers.
        private const int SwissMainFrameLength = 27;
        private const int MaxSwissFrameLength = 96;

        private const int AutoDetectFramesToLock = 3;
        /// <summary>
        /// Auto-detect stops probing after 4096 bytes or 4000 ms, whichever comes first. Locking
        /// needs 3 matching frames.
        /// </summary>
        private const int AutoDetectMaxProbeBytes = 4096;
        private const int AutoDetectMaxProbeMs = 4000;
        /// <summary>
        /// The largest byte period accepted as a guessed frame length for an unknown device.
        /// </summary>
        private const int MaxUnknownFramePeriod = 512;

        // Custom/OCR probing: which concrete encoding the camera text turned out
        // to be, and whether the one-time probe/learn pass has already finished.
        private ScoreboardDataSourceMode _autoLockedMode;
        private bool _autoProbeFinished;
        private long _autoProbeStartTick;

        // An unrecognized device may use any frame layout — not only the ones we
        // know. This measures the byte period between repeats of a fixed marker
        // and uses it as a guessed frame length, so the unknown device's own
        // fields can still be decoded.
        private int _unknownFramePeriod;
        /// <summary>
        /// Holds the repeated marker bytes whose spacing gave _unknownFramePeriod. It stays empty
        /// until a period has been measured.
        /// </summary>
        private byte[] _unknownFrameAnchor = Array.Empty<byte>();

        // True frame length of the device currently actually reporting; the
        // custom/OCR path auto-detects the real frame length on its own. Using this
        // instead of a static constant keeps field reads consistent with the actual
        // scan stride.
        private int _learnFrameLength;

        // ONE-time lock from the first decoded frame — deliberately never re-learned,
        // even if frames briefly stop or change shape. The runtime classifier can
        // return null on a failed decode, and recomputing the reference clock offset
        // or the custom/OCR schema layout every frame is what produced the drifting,
        // then-freezing clock and the zero-value OCR garbage seen in the video.
        private readonly Dictionary<string, List<CustomProtocolFieldRule>> _learnCandidates = new(StringComparer.OrdinalIgnoreCase);

        // Firmware pacing of the Auto-Connect cycle. A console cannot be auto-probed
        // blind: after a bare DTR+RTS assert it takes ~4 s to start transmitting.
        private const int AutoBaudWaitMs = 4000;

        /// <summary>
        /// Scans the local subnet(s) for scoreboard consoles by actually
        /// connecting to a candidate port and keeping it open until the device
        /// either sends something or fails. This answers "is a device listening
        /// and doesn't reject us?" — it does NOT identify which protocol it
        /// speaks; that still has to be selected by hand afterwards, since these
        /// protocols have no discovery/handshake message to send it with.
        /// </summary>
        public static async Task<List<(string ip, int port)>> FindConsolesOnNetworkAsync(int port, CancellationToken ct)
        {
            // The caller's port is put first and duplicates are removed, so a port that also
            // appears in CommonConsolePorts is probed only once. Values outside 1–65535 are
            // dropped before any socket work starts.
            var candidatePorts = CommonConsolePorts
                .Prepend(port)
                .Where(p => p > 0 && p <= 65535)
                .Distinct()
                .ToArray();

            var localAddrs = new HashSet<string>();
            var prefixes = new HashSet<string>();
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var text = addr.Address.ToString();
                    if (text.StartsWith("169.254.", StringComparison.Ordinal)) continue; // link-local, not routable here
                    localAddrs.Add(text);
                    prefixes.Add(text[..(text.LastIndexOf('.') + 1)]);
                }
            }

            var found = new List<(string ip, int port)>();
            using var gate = new SemaphoreSlim(NetworkScanParallelism);

            var tasks = new List<Task>();
            foreach (var prefix in prefixes)
            {
                for (int host = 1; host <= 254; host++)
                {
                    var candidate = prefix + host;
                    // The scan skips this machine's own addresses so that a local listener on the
                    // same port is not reported as a console.
                    if (localAddrs.Contains(candidate)) continue;

                    foreach (var candidatePort in candidatePorts)
                    {
                        tasks.Add(Task.Run(async () =>
                        {
                            // Waiting on the gate keeps at most NetworkScanParallelism probes
                            // connecting at once. One /24 prefix with three candidate ports queues
                            // 254 × 3 = 762 tasks, and only 64 of them are ever in flight.
                            await gate.WaitAsync(ct);
                            try
                            {
                                if (await TryProbeScoreboardConsoleAsync(candidate, candidatePort, ct))
                                {
                                    // Probe tasks finish on thread-pool threads at the same time,
                                    // so every access to the shared list goes through this lock.
                                    // That includes the final read below.
                                    lock (found) found.Add((candidate, candidatePort));
                                }
                            }
                            finally
                            {
                                gate.Release();
                            }
                        }, ct));
                    }
                }
            }

            try
            {
                // Cancellation shows up here as OperationCanceledException, either from a task
                // that was cancelled before it ran or from a probe waiting on the gate. It is
                // swallowed so that the consoles already found are still returned.
                await Task.WhenAll(tasks);
            }
            catch (OperationCanceledException)
            {
            }

            lock (found)
            {
                // Sorts only by the last octet, so hosts from different local prefixes interleave
                // (for example x.y.1.5 sorts before x.y.2.7 and before x.y.1.9). The port is not a
                // key, so two ports on one host keep the order in which their probes happened to
                // finish.
                return found
                    .OrderBy(f => System.Net.IPAddress.Parse(f.ip).GetAddressBytes(), Comparer<byte[]>.Create((a, b) => a[3].CompareTo(b[3])))
                    .ToList();
            }
        }

        /// <summary>
        /// The machine's outward (non-loopback) IPv4 address, or empty string.
        /// Used to tell the operator which IP/port to point an external console
        /// at when <see cref="ProtocolTransportType.TcpServer"/> is chosen.
        /// </summary>
        public static string GetLocalIpv4Address()
        {
            try
            {
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                    // Only an interface with a default gateway counts, which rules out host-only
                    // or disconnected virtual adapters. The first IPv4 address on the first such
                    // interface wins, and the result is empty when there is none.
                    if (nic.GetIPProperties().GatewayAddresses.Count == 0) continue;

                    foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            return addr.Address.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("Local address could not be read: " + ex.Message);
            }
            return "";
        }

        /// <summary>Whether the sport selector applies to the given protocol; the
        /// basketball-only Binary40 / Ascii26 / FIBA families have no sport choice.</summary>
        public static bool ProtocolHasSportChoice(ScoreboardDataSourceMode mode)
        {
            var basketballOnly = mode == ScoreboardDataSourceMode.Binary40Basketball
                || mode == ScoreboardDataSourceMode.Ascii26Protocol
                || mode == ScoreboardDataSourceMode.FibaJsonProtocol;
            return !basketballOnly;
        }

        /// <summary>How well the given protocol is known to support the given sport.</summary>
        public static ProtocolSportSupport GetSportSupport(ScoreboardDataSourceMode mode, ScoreboardSportBranch sport)
        {
            var isBasketball = sport == ScoreboardSportBranch.Basketball;
            switch (mode)
            {
            case ScoreboardDataSourceMode.Binary40Basketball:
            case ScoreboardDataSourceMode.Ascii26Protocol:
            case ScoreboardDataSourceMode.FibaJsonProtocol:
                // These three families decode basketball only, so any other sport is reported as
                // not available rather than unverified.
                return isBasketball ? ProtocolSportSupport.DocumentOnly : ProtocolSportSupport.NotAvailable;
            case ScoreboardDataSourceMode.StramatelProtocol:
                return isBasketball ? ProtocolSportSupport.Verified : ProtocolSportSupport.Unverified;
            case ScoreboardDataSourceMode.SwissTimingProtocol:
                return isBasketball ? ProtocolSportSupport.Verified : ProtocolSportSupport.NotAvailable;
            case ScoreboardDataSourceMode.BodetProtocol:
                if (isBasketball) return ProtocolSportSupport.Verified;
                return sport == ScoreboardSportBranch.Handball || sport == ScoreboardSportBranch.IceHockey
                    ? ProtocolSportSupport.Unverified
                    : ProtocolSportSupport.NotAvailable;
            case ScoreboardDataSourceMode.DaktronicsProtocol:
                // Every sport except Handball, including Basketball, is marked DocumentOnly here.
                // Handball alone is not available.
                return sport == ScoreboardSportBranch.Handball ? ProtocolSportSupport.NotAvailable : ProtocolSportSupport.DocumentOnly;
            default:
                // Modes with no entry of their own, such as the OCR and custom modes, fall back to
                // DocumentOnly.
                return ProtocolSportSupport.DocumentOnly;
            }
        }

        public void SetMode(ScoreboardDataSourceMode mode)
        {
            lock (_stateLock)
            {
                ActiveMode = mode;

                // Binary40 always forces 115200 baud. Ascii26 steps down to 9600 only when the
                // rate is still 115200, so a rate the operator set by hand is kept.
                if (mode == ScoreboardDataSourceMode.Binary40Basketball)
                {
                    BaudRate = 115200;
                }
                else if (mode == ScoreboardDataSourceMode.Ascii26Protocol && BaudRate == 115200)
                {
                    BaudRate = 9600;
                }

                // The buffers and decoder state hold bytes framed for the previous protocol, and
                // the field list is rebuilt for the new one. Both happen under _stateLock so the
                // reader thread never sees the new mode paired with stale buffers.
                ResetStreamState();
                RebuildProtocolFieldsForCurrentMode();
            }
        }

        public void SetSportBranch(ScoreboardSportBranch branch)
        {
            lock (_stateLock)
            {
                // Returning early when nothing changed keeps LastRawPacket and the field list as
                // they are. Setting the same sport again therefore does not blank the display.
                if (SportBranch == branch) return;
                SportBranch = branch;
                LastRawPacket = "";
                RebuildProtocolFieldsForCurrentMode();

                // Daktronics reconfigures the already-running link in place rather
                // than waiting for the next table to arrive; every other provider
                // simply picks up the changed selector from the next decoded frame.
                if (ActiveMode == ScoreboardDataSourceMode.DaktronicsProtocol)
                    ApplyDaktronicsFields();
            }
        }
    }
}
