/*
 * Holds the state of the main window's partial class. It keeps readonly services for licensing,
 * video capture, perspective mapping, vision processing, board-shift monitoring, scoreboard output
 * and live sync, plus two dispatcher timers. The other fields track corner calibration, mouse
 * interaction with field boxes, a simulated clock and score, output and sync flags, and four
 * writeable bitmaps.
 */
using System;
using System.Net.Http;
using System.IO.Ports;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using AlreDex.Desktop.Services;
using AlreDex.Desktop.Vision;
using System.Collections.ObjectModel;

namespace AlreDex.Desktop
{
    public partial class MainWindow : System.Windows.Window
    {
        private readonly LicenseClientService _licenseService;
        private readonly LicenseSessionMonitor _licenseMonitor;
        /// <summary>
        /// Both collections are created with the window and exposed as get-only properties, so
        /// their contents can change but the instances are never replaced; ObservableCollection
        /// raises change notifications that WPF bindings pick up.
        /// </summary>
        public ObservableCollection<string> DiscoveredVmixFieldNames { get; } = new ObservableCollection<string>();
        public ObservableCollection<VmixFieldMappingRow> VmixFieldMappingRows { get; } = new ObservableCollection<VmixFieldMappingRow>();
        private readonly VideoCaptureManager _captureManager;
        private readonly ScoreboardOutputService _outputService;
        private readonly FirebaseLiveService _firebaseLive;
        private readonly ScoreboardProtocolService _protocolService;
        private readonly DratebexPerspectiveMapper _warpEngine;
        private readonly DratebexVisionEngine _ocrPipeline;
        private readonly BoardShiftMonitor _boardShift;
        private string _boardShiftSource;
        private bool _reportedBoardMoved;
        /// <summary>
        /// A DispatcherTimer raises Tick on the thread of the dispatcher it belongs to, so handlers
        /// run there rather than on a pool thread.
        /// </summary>
        private readonly DispatcherTimer _frameTimer;
        private readonly DispatcherTimer _clockTimer;

        private Point2f[] _corners;
        /// <summary>
        /// -1 lies outside any array index, so at start no element of _corners is marked as being
        /// dragged.
        /// </summary>
        private int _draggingCornerIndex = -1;
        private bool _warpNeedsPrepare;
        private FieldDrawMode _activeDrawMode = FieldDrawMode.None;
        private bool _forceRedrawMode;

        private BoxInteractionType _boxInteraction = BoxInteractionType.None;
        private ResizeEdge _activeResizeEdge = ResizeEdge.None;
        private UIElement _capturedMonitorContainer;
        private Mat _lastBinaryFrame;

        private OpenCvSharp.Point _dragStartWarpedPt;
        /// <summary>
        /// Being nullable, this stays null until a rectangle is assigned.
        /// </summary>
        private OpenCvSharp.Rect? _activeRubberBandRect;
        private DratebexFieldRegion _interactingField;
        private bool _interactingIsRegion;
        private int _interactingBoxIndex;
        private OpenCvSharp.Rect _interactingOriginalRect;

        private DratebexFieldRegion _editingDialogField = null;

        /// <summary>
        /// Starts at 720 * 10 = 7200.
        /// </summary>
        private int _simTotalSeconds = 720 * 10;
        /// <summary>
        /// Simulated shot clock in whole seconds.
        /// </summary>
        private int _simShotClock = 240;
        private int _simHomeScore = 0;
        private int _simAwayScore = 0;
        private int _simPeriod = 1;
        private bool _simRunning = false;

        private Dictionary<string, string> _lastCameraOutputFields;
        private bool _reportedNoSignal;
        private int _protocolRefreshPending;
        private bool _savedSessionLoaded;
        private bool _simulationOutputsEnabled;
        private bool _liveSyncInFlight;
        private string _lastLiveSyncSignature = "";
        private bool _isBorderlessFullscreen = false;
        private bool _isInitializing = true;
        private int _activeTabIndex = 0;
        private bool _isProcessingFrame = false;
        private bool _sequenceDrawActive;
        /// <summary>
        /// DateTime.MinValue is earlier than any real timestamp, so the time elapsed since it
        /// exceeds any interval it is compared against.
        /// </summary>
        private DateTime _lastOutputPreviewUtc = DateTime.MinValue;

        /// <summary>
        /// Both paths are readonly, so they can be assigned only in an initializer or a
        /// constructor.
        /// </summary>
        private readonly string _lastSessionPath;
        private readonly string _localBaseSessionPath;
        private List<VmixTitleInputInfo> _discoveredVmixInputs = new List<VmixTitleInputInfo>();

        private WriteableBitmap _bmpCameraSource;
        private WriteableBitmap _bmpPlainWarped;
        private WriteableBitmap _bmpAnnotatedWarped;
        private WriteableBitmap _bmpAnnotatedBinary;

        private bool _confirmedExit = false;
    }
}
