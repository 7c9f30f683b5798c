/*
 * Builds the main window's whole visual tree in code rather than from markup. Every named control
 * is a field created by its initializer, so all of them exist before InitializeComponent runs.
 * InitializeComponent then attaches handlers from the other parts of this partial class, fills
 * combo boxes and grid columns, nests the controls into panels through Fill, Stack and Row, and
 * finally sets the window's Content. A WPF element can have only one parent, so each control
 * appears in exactly one place. Where the same picture or action is needed twice, separate
 * controls share a handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace AlreDex.Desktop
{
    public partial class MainWindow : Window
    {
        // ── header ──
        internal Image ImgHeaderLogo = new();
        internal TextBlock TxtAppTitle = new();
        internal TextBlock TxtAppSubtitle = new();
        internal TextBlock TxtTelemetryWarp = new();
        internal TextBlock TxtHeaderLicenseStatus = new();
        /// <summary>
        /// Each of the five tab buttons has its own click handler. The "next step" buttons further
        /// down reuse these same handlers to move between tabs.
        /// </summary>
        internal Button BtnNavTab1 = new();
        internal Button BtnNavTab2 = new();
        internal Button BtnNavTab3 = new();
        internal Button BtnNavTab4 = new();
        internal Button BtnNavTab5 = new();
        /// <summary>
        /// The profile buttons are wired to BtnSaveFieldsJson_Click and BtnLoadFieldsJson_Click.
        /// </summary>
        internal Button BtnTopSaveProfile = new();
        internal Button BtnTopLoadProfile = new();
        internal Button BtnThemeToggle = new();
        internal Button BtnFullscreen = new();
        /// <summary>
        /// Filled from I18nService.SupportedLanguages. Each item shows the code in upper case and
        /// keeps the code as given in Tag, so the SelectionChanged handler should read Tag, not
        /// Content.
        /// </summary>
        internal ComboBox CmbLanguage = new();
        /// <summary>
        /// Holds all five tab views as Grid children with no rows or columns, so they share one
        /// cell. A view added later draws above the earlier ones.
        /// </summary>
        internal Grid MainWorkspaceGrid = new();

        // ── tab 1: capture & protocol input ──
        internal Grid ViewTab1CaptureCorners = new();
        internal TextBlock LblCaptureDialogTitle = new();
        internal TextBlock LblTab1Subtitle = new();
        internal Button BtnOpenWizard = new();
        internal TextBlock TxtActiveCaptureSummary = new();
        internal TextBlock LblCaptureInputType = new();
        /// <summary>
        /// No GroupName is set. WPF therefore groups radio buttons by their parent panel, and all
        /// sixteen input radios sit in one Stack, so checking any one of them unchecks the others.
        /// </summary>
        internal RadioButton RbInputLocalDevice = new();
        internal RadioButton RbInputNdi = new();
        internal RadioButton RbInputOmt = new();
        internal RadioButton RbInputRtsp = new();
        internal RadioButton RbInputRtmp = new();
        internal RadioButton RbInputSrt = new();
        internal RadioButton RbInputDeckLink = new();
        /// <summary>
        /// The simulation input starts checked. The check is made in the initializer, before
        /// Checked is subscribed, so this first check does not call CaptureInputType_Changed.
        /// </summary>
        internal RadioButton RbInputSimulation = new() { IsChecked = true };
        internal TextBlock LblDataProtocolsGroup = new();
        /// <summary>
        /// The protocol radios raise the same CaptureInputType_Changed handler as the video inputs.
        /// That handler must tell the two kinds apart by sender or by reading which radio is
        /// checked.
        /// </summary>
        internal RadioButton RbInputProtoBinary40 = new();
        internal RadioButton RbInputProtoAscii26 = new();
        internal RadioButton RbInputProtoFibaJson = new();
        internal RadioButton RbInputProtoStramatel = new();
        internal RadioButton RbInputProtoBodet = new();
        internal RadioButton RbInputProtoDaktronics = new();
        internal RadioButton RbInputProtoSwissTiming = new();
        internal RadioButton RbInputProtoCustomAuto = new();
        internal Border PanelProtocolTransportConfig = new();
        internal TextBlock LblProtoTransportTitle = new();
        internal TextBlock LblProtoSportBranch = new();
        /// <summary>
        /// Items are added in this order: basketball, volleyball, handball, football, ice hockey,
        /// water polo, tennis. Index 0 is basketball, and no item is selected by this code.
        /// </summary>
        internal ComboBox CmbProtocolSportBranch = new();
        internal ComboBoxItem CbiSportBasketball = new();
        internal ComboBoxItem CbiSportVolleyball = new();
        internal ComboBoxItem CbiSportHandball = new();
        internal ComboBoxItem CbiSportFootball = new();
        internal ComboBoxItem CbiSportIceHockey = new();
        internal ComboBoxItem CbiSportWaterPolo = new();
        internal ComboBoxItem CbiSportTennis = new();
        internal TextBlock LblProtoLinkMode = new();
        /// <summary>
        /// Holds two items: serial at index 0 and network at index 1.
        /// </summary>
        internal ComboBox CmbProtocolLinkMode = new();
        internal ComboBoxItem CbiProtoLinkSerial = new();
        internal ComboBoxItem CbiProtoLinkNetwork = new();
        internal TextBlock TxtProtoSportNote = new();
        internal StackPanel PanelProtoSerial = new();
        internal TextBlock LblProtoComPort = new();
        /// <summary>
        /// Editable, so a port name can be typed as well as picked. No event of this combo is wired
        /// here.
        /// </summary>
        internal ComboBox CmbProtocolComPort = new() { IsEditable = true };
        internal Button BtnRefreshComPorts = new();
        internal TextBlock LblProtoBaudRate = new();
        /// <summary>
        /// Index 0 is the auto item, followed by five items whose Content is the rate as text (9600
        /// up to 115200). A reader must parse Content to get the number. For example, index 3 gives
        /// the string "38400".
        /// </summary>
        internal ComboBox CmbProtocolBaud = new();
        internal ComboBoxItem CbiBaudAuto = new();
        internal CheckBox ChkProtocolRts = new();
        internal StackPanel PanelProtoNetwork = new();
        internal TextBlock LblProtoTransportType = new();
        internal ComboBox CmbProtocolTransport = new();
        internal ComboBoxItem CbiProtoTransTcpServer = new();
        internal ComboBoxItem CbiProtoTransTcpClient = new();
        internal ComboBoxItem CbiProtoTransUdp = new();
        internal TextBlock TxtProtoNetworkHint = new();
        internal UniformGrid GridProtoHostPort = new();
        internal StackPanel PanelProtoHost = new();
        internal TextBlock LblProtoHostIp = new();
        internal TextBox TxtProtocolHost = new();
        internal TextBlock LblProtoPort = new();
        internal TextBox TxtProtocolPort = new();
        internal Button BtnProtoFindConsole = new();
        internal StackPanel PanelCaptureDeviceSelect = new();
        internal TextBlock LblCaptureDeviceOrNdi = new();
        internal ComboBox CmbCaptureSourceList = new() { IsEditable = true };
        internal Button BtnScanCaptureSources = new();
        internal StackPanel PanelCaptureUrlOrFile = new();
        internal TextBlock LblCaptureUrlOrFile = new();
        internal TextBox TxtCaptureStreamUrl = new();
        internal Button BtnBrowseCaptureFile = new();
        /// <summary>
        /// This UniformGrid gets eight children: four label and combo pairs for resolution, fps,
        /// format and RTSP protocol. It sizes its rows and columns to fit that count.
        /// </summary>
        internal UniformGrid PanelCaptureParams = new();
        internal TextBlock LblCaptureRes = new();
        internal ComboBox CmbCaptureResolution = new();
        internal TextBlock LblCaptureFps = new();
        internal ComboBox CmbCaptureFps = new();
        internal TextBlock LblCaptureFormat = new();
        internal ComboBox CmbCaptureFormat = new();
        internal TextBlock LblCaptureProtocol = new();
        /// <summary>
        /// Gets plain strings "UDP" and "TCP", not ComboBoxItem objects, so SelectedItem is a
        /// string here.
        /// </summary>
        internal ComboBox CmbRtspProtocol = new();
        internal Button BtnStartCapture = new();
        internal UniformGrid GridStopAndVideoButtons = new();
        internal Button BtnStopCapture = new();
        internal Button BtnLoadVideoFile = new();
        internal Border BorderNdiSdkStatus = new();
        internal TextBlock TxtNdiSdkStatus = new();
        internal Grid GridTab1CameraMonitors = new();
        internal TextBlock LblCornersTitle = new();
        internal Button BtnResetCorners = new();
        /// <summary>
        /// MouseDown, MouseMove and MouseUp are handled on this container. They reach it by
        /// bubbling up from the image inside, because the Grid is given no Background here.
        /// </summary>
        internal Grid SourcePreviewContainer = new();
        internal Image ImgCameraSource = new();
        internal Button BtnAutoCorners = new();
        internal TextBlock LblTab1WarpedTitle = new();
        /// <summary>
        /// A separate Image from ImgWarpedPreview and ImgWarpedPreviewTab4. One element cannot sit
        /// in two tabs, so every view that shows the warped frame needs its own.
        /// </summary>
        internal Image ImgWarpedPreviewTab1 = new();
        internal Button BtnStepNextToTab2 = new();
        internal Border BorderTab1ProtocolOverview = new();
        internal TextBlock LblProtoOverviewTitle = new();
        internal TextBlock LblProtoOverviewSub = new();
        internal TextBlock TxtProtocolStatusBadge = new();
        internal TextBlock LblRawPacketHeader = new();
        internal Button BtnSampleProto1 = new();
        internal Button BtnSampleProto2 = new();
        internal Button BtnParseManualPacket = new();
        internal TextBox TxtProtocolRawPacketInput = new();
        /// <summary>
        /// Placed inside BorderTab1ProtocolOverview, between the raw packet box and the field
        /// preview grid, so it scrolls with that card.
        /// </summary>
        internal Border BorderCustomProtocolLearner = new();
        internal TextBlock LblCustomProtoTitle = new();
        internal TextBlock TxtCustomDetectedInfo = new();
        internal TextBlock LblCustomProtoSubtitle = new();
        internal TextBlock LblCustomLearnHeader = new();
        internal TextBlock LblLearnTime = new();
        internal TextBox TxtLearnTime = new();
        internal TextBlock LblLearnShot = new();
        internal TextBox TxtLearnShotClock = new();
        internal TextBlock LblLearnHome = new();
        internal TextBox TxtLearnHomeScore = new();
        internal TextBlock LblLearnAway = new();
        internal TextBox TxtLearnAwayScore = new();
        internal TextBlock LblLearnPeriod = new();
        internal TextBox TxtLearnPeriod = new();
        internal Button BtnCustomAutoLearn = new();
        internal TextBlock LblCustomManualHeader = new();
        internal TextBlock LblCustomFieldSelect = new();
        internal ComboBox CmbCustomRuleField = new();
        internal TextBlock LblCustomOffset = new();
        internal TextBox TxtCustomRuleOffset = new();
        internal TextBlock LblCustomLength = new();
        internal TextBox TxtCustomRuleLength = new();
        internal TextBlock LblCustomMode = new();
        internal ComboBox CmbCustomRuleMode = new();
        internal ComboBoxItem CbiCustomModeAscii = new();
        internal ComboBoxItem CbiCustomModeBinary = new();
        internal ComboBoxItem CbiCustomModeBcd = new();
        internal ComboBoxItem CbiCustomModeDelim = new();
        internal Button BtnCustomSaveManualRule = new();
        internal Button BtnCustomResetRules = new();
        /// <summary>
        /// Uses the same bound property names as GridProtocolFields (DisplayName, SourceSpec,
        /// CurrentValue, VmixFieldName). Each grid still has its own column objects, because a
        /// column is added to only one grid.
        /// </summary>
        internal DataGrid GridProtocolFieldsPreviewTab1 = new();
        internal DataGridTextColumn ColTab1ProtoName = new();
        internal DataGridTextColumn ColTab1ProtoSource = new();
        internal DataGridTextColumn ColTab1ProtoVal = new();
        /// <summary>
        /// The only editable column of this grid. It binds VmixFieldName with PropertyChanged
        /// update, and its editing TextBox raises ProtocolFieldMapping_Changed on LostFocus and
        /// ProtocolFieldMapping_KeyUp on KeyUp.
        /// </summary>
        internal DataGridTextColumn ColTab1ProtoVmix = new();
        /// <summary>
        /// Goes to BtnNavTab2_Click, the same handler as BtnStepNextToTab2 and the header's second
        /// tab button.
        /// </summary>
        internal Button BtnProtoStepToTab2 = new();

        // ── tab 2: digit recognition & protocol fields ──
        internal Grid ViewTab2OcrDigits = new();
        /// <summary>
        /// Added to ViewTab2OcrDigits together with GridTab2ProtocolView and with no row or column
        /// set, so the two views overlap in the same cell.
        /// </summary>
        internal Grid GridTab2CameraOcrView = new();
        internal TextBlock LblVideoLevelsTitle = new();
        /// <summary>
        /// Every filter checkbox (both Checked and Unchecked) and every slider ValueChanged on this
        /// panel goes to FilterControl_Changed. That single handler therefore sees changes from
        /// fourteen sources.
        /// </summary>
        internal CheckBox ChkAutoThreshold = new();
        internal CheckBox ChkMaxGrayscale = new();
        internal CheckBox ChkInvertColors = new();
        internal CheckBox ChkFieldAutoInvert = new();
        internal TextBlock LblBlackLevel = new();
        internal TextBlock ValBlackLevel = new();
        /// <summary>
        /// Ranges 0 to 255, one step per 8-bit grey level. SldWhiteLevel below uses the same range.
        /// </summary>
        internal Slider SldBlackLevel = new() { Maximum = 255 };
        internal TextBlock LblWhiteLevel = new();
        internal TextBlock ValWhiteLevel = new();
        internal Slider SldWhiteLevel = new() { Maximum = 255 };
        internal TextBlock LblPixelConn = new();
        internal TextBlock ValPixelConn = new();
        /// <summary>
        /// No range is set, so this slider keeps Slider's defaults of 0 to 10. The same holds for
        /// SldErode and SldDilate.
        /// </summary>
        internal Slider SldPixelConn = new();
        internal TextBlock LblErode = new();
        internal TextBlock ValErode = new();
        internal Slider SldErode = new();
        internal TextBlock LblDilate = new();
        internal TextBlock ValDilate = new();
        internal Slider SldDilate = new();
        internal TextBlock LblItalic = new();
        internal TextBlock ValItalic = new();
        /// <summary>
        /// Symmetric range from -10 to 10. The default value 0 lies in the middle of it.
        /// </summary>
        internal Slider SldItalic = new() { Minimum = -10, Maximum = 10 };
        internal Button BtnStepNextToTab3 = new();
        internal Border BannerDrawMode = new();
        internal TextBlock TxtDrawInstruction = new();
        internal TextBlock LblWarpedPreview = new();
        /// <summary>
        /// Mouse input here and on PreprocessedPreviewContainer goes to the same WarpedPreview_*
        /// handlers. The handlers receive the container as sender.
        /// </summary>
        internal Grid WarpedPreviewContainer = new();
        internal Image ImgWarpedPreview = new();
        internal TextBlock LblPreprocessedView = new();
        internal Grid PreprocessedPreviewContainer = new();
        internal Image ImgPreprocessedPreview = new();
        internal TextBlock LblFieldsTitle = new();
        internal Button BtnAddField = new();
        internal Button BtnEditField = new();
        internal Button BtnDeleteField = new();
        /// <summary>
        /// Wires SelectionChanged, PreviewMouseLeftButtonUp and MouseDoubleClick. Its five columns
        /// are read-only, and rows cannot be added or deleted by the user.
        /// </summary>
        internal DataGrid GridOcrFields = new();
        internal DataGridTextColumn ColFieldName = new();
        internal DataGridTextColumn ColFieldVmixName = new();
        internal DataGridTextColumn ColFieldValue = new();
        /// <summary>
        /// The cell is a Border whose Background and BorderBrush come from ReadStateBrush and
        /// ReadStateBorderBrush, with a 1-pixel border, wrapping a TextBlock bound to
        /// ReadStateLabel.
        /// </summary>
        internal DataGridTemplateColumn ColFieldState = new();
        internal DataGridTextColumn ColFieldBoxes = new();
        internal TextBlock LblSelectedFieldHeader = new();
        internal TextBlock LblVmixFieldInline = new();
        /// <summary>
        /// Editable combo that raises three handlers: LostFocus, SelectionChanged and KeyUp.
        /// Picking a name from the list and typing one both reach a handler.
        /// </summary>
        internal ComboBox CmbFieldVmixNameInline = new() { IsEditable = true };
        internal TextBlock LblFormatInline = new();
        internal ComboBox CmbFieldFormatInline = new();
        /// <summary>
        /// Both Checked and Unchecked of this box and of ChkFieldIgnoreEmpty go to
        /// FieldInlineSettings_Changed.
        /// </summary>
        internal CheckBox ChkFieldDelimiters = new();
        internal CheckBox ChkFieldIgnoreEmpty = new();
        internal TextBlock LblDrawModePrompt = new();
        internal Button BtnDrawAutomatic = new();
        internal Button BtnDrawOneDigit = new();
        internal Button BtnDrawSymbol = new();
        internal Button BtnResetSelectedAndRedraw = new();
        internal Button BtnClearSelectedFieldBoxes = new();
        internal TextBlock LblTeachTitle = new();
        internal TextBlock TxtTeachHelp = new();
        internal Button BtnTeachDigits = new();
        internal TextBox TxtTeachValue = new();
        internal Button BtnClearTaughtDigits = new();
        internal TextBlock TxtTaughtDigits = new();
        internal TextBlock LblProfilePersistenceTitle = new();
        internal TextBlock TxtAutoSaveStatus = new();
        internal Button BtnRestoreDefaultFields = new();
        internal Grid GridTab2ProtocolView = new();
        internal TextBlock LblProtoSettingsTitle = new();
        internal TextBlock LblProtoSettingsSub = new();
        internal Border PanelSettingsBinary40 = new();
        internal TextBlock LblBin40Header = new();
        /// <summary>
        /// Fifteen protocol option checkboxes (four Binary40, six Ascii26, five FibaJson) are wired
        /// in one loop to ProtocolOption_Changed, on both Checked and Unchecked.
        /// </summary>
        internal CheckBox ChkBin40Checksum = new();
        internal CheckBox ChkBin40PenaltyPTo5 = new();
        internal CheckBox ChkBin40TimeoutInMain = new();
        internal CheckBox ChkBin40BonusSymbol = new();
        internal Border PanelSettingsAscii26 = new();
        internal TextBlock LblAscii26Header = new();
        internal CheckBox ChkAsciiTrimScores = new();
        internal CheckBox ChkAsciiTrimMins = new();
        internal CheckBox ChkAsciiLastMinDot = new();
        internal CheckBox ChkAsciiHideShotAA = new();
        internal CheckBox ChkAsciiHoldTimeoutBlink = new();
        internal CheckBox ChkAsciiPeriodOrdinal = new();
        internal Border PanelSettingsFibaJson = new();
        internal TextBlock LblFibaJsonHeader = new();
        internal CheckBox ChkFibaTenthsLastMin = new();
        internal CheckBox ChkFibaShotTenths = new();
        internal CheckBox ChkFibaHideShotZero = new();
        internal CheckBox ChkFibaIncludePlayers = new();
        internal CheckBox ChkFibaTimeoutInMain = new();
        internal TextBlock LblTab2PacketTestTitle = new();
        /// <summary>
        /// Shares BtnSampleProto1_Click with the tab 1 sample button. BtnTab2Sample2 likewise
        /// shares BtnSampleProto2_Click.
        /// </summary>
        internal Button BtnTab2Sample1 = new();
        internal Button BtnTab2Sample2 = new();
        /// <summary>
        /// Uses BtnResetVmixFieldMappings_Click, the same handler as the reset button on the vMix
        /// mapping card in tab 3.
        /// </summary>
        internal Button BtnResetProtoVmixNames = new();
        internal Button BtnStepNextToTab3Proto = new();
        internal TextBlock LblProtoFieldsTableTitle = new();
        internal TextBlock LblProtoFieldsTableSub = new();
        internal DataGrid GridProtocolFields = new();
        /// <summary>
        /// The cell is a CheckBox bound to Enabled with PropertyChanged update, so the bound item
        /// changes as soon as the box is clicked.
        /// </summary>
        internal DataGridTemplateColumn ColProtoEnabled = new();
        internal DataGridTextColumn ColProtoDisplayName = new();
        internal DataGridTextColumn ColProtoSourceSpec = new();
        internal DataGridTextColumn ColProtoCurrentVal = new();
        /// <summary>
        /// A template column whose cell is always a TextBox, so it is editable without entering
        /// edit mode. It uses the same VmixFieldName binding and the same LostFocus and KeyUp
        /// handlers as ColTab1ProtoVmix.
        /// </summary>
        internal DataGridTemplateColumn ColProtoVmixTarget = new();

        // ── tab 3: outputs ──
        internal Grid ViewTab3Outputs = new();
        internal TextBlock LblOutputTabTitle = new();
        internal TextBlock LblOutputTabSubtitle = new();
        internal TextBlock LblFirebaseCard = new();
        internal TextBlock TxtFirebaseCardStatus = new();
        internal Button BtnFirebaseSetup = new();
        internal TextBlock LblOutputType = new();
        /// <summary>
        /// Fifteen items, in the order of the AddItems call: vMix, vMix2, TXT, multi-TXT, XML, CSV,
        /// HTTP service, HTTP client, Caspar, TriCaster, UDP, TCP, FibaJson, Ascii26, Firebase.
        /// Index-based code depends on that order.
        /// </summary>
        internal ComboBox CmbOutputType = new();
        internal ComboBoxItem CbiOutVmix = new();
        internal ComboBoxItem CbiOutVmix2 = new();
        internal ComboBoxItem CbiOutTxt = new();
        internal ComboBoxItem CbiOutMultiTxt = new();
        internal ComboBoxItem CbiOutXml = new();
        internal ComboBoxItem CbiOutCsv = new();
        internal ComboBoxItem CbiOutHttpSvc = new();
        internal ComboBoxItem CbiOutHttpClient = new();
        internal ComboBoxItem CbiOutCaspar = new();
        internal ComboBoxItem CbiOutTriCaster = new();
        internal ComboBoxItem CbiOutUdp = new();
        internal ComboBoxItem CbiOutTcp = new();
        internal ComboBoxItem CbiOutFibaJson = new();
        internal ComboBoxItem CbiOutAscii26 = new();
        internal ComboBoxItem CbiOutFirebase = new();
        internal TextBlock LblOutputChannelName = new();
        internal TextBox TxtOutputChannelName = new();
        internal StackPanel PanelOutputNetworkTarget = new();
        internal TextBlock LblOutputHostOrUrl = new();
        internal TextBox TxtOutputHostOrUrl = new();
        internal StackPanel PanelFirebaseSubPath = new();
        internal TextBlock LblFirebaseSubPath = new();
        internal TextBox TxtFirebaseSubPath = new();
        internal StackPanel PanelVmixInputNum = new();
        internal TextBlock LblVmixInputNum = new();
        /// <summary>
        /// Despite its name this is an editable ComboBox. Only its SelectionChanged event is wired.
        /// </summary>
        internal ComboBox TxtOutputVmixInput = new() { IsEditable = true };
        internal Button BtnFetchVmixFields = new();
        internal StackPanel PanelHttpOrCasparExtra = new();
        internal TextBlock LblOutputMethodOrLayer = new();
        /// <summary>
        /// Editable and filled with four ComboBoxItems: POST JSON, PUT JSON, POST URLENC and PUT
        /// URLENC.
        /// </summary>
        internal ComboBox CmbOutputHttpMethod = new() { IsEditable = true };
        internal StackPanel PanelOutputFileTarget = new();
        internal TextBlock LblOutputFilePath = new();
        internal TextBox TxtOutputFilePath = new();
        internal Button BtnBrowseOutputPath = new();
        /// <summary>
        /// BtnOpenExportFolderQuick is a second button with the same BtnOpenExportFolder_Click
        /// handler, placed in the quick endpoints row.
        /// </summary>
        internal Button BtnOpenExportFolder = new();
        /// <summary>
        /// Wired through Click, not Checked. Code can set IsChecked when loading a channel without
        /// calling ChkOutputEnabled_Click.
        /// </summary>
        internal CheckBox ChkOutputEnabled = new();
        internal Button BtnSaveOutputChannel = new();
        internal Button BtnAddNewOutputChannel = new();
        internal Border PanelVmixFieldMappingCard = new();
        internal TextBlock LblVmixMappingTitle = new();
        internal Button BtnResetVmixFieldMappings = new();
        internal TextBlock TxtVmixFetchStatus = new();
        /// <summary>
        /// Each row of this list is a horizontal panel with a TextBlock for SourceDisplay and an
        /// editable ComboBox. The combo's list is the DiscoveredVmixFieldNames instance captured
        /// when InitializeComponent runs. Its Tag holds SourceKey, and its Text binds
        /// TargetFieldName one way only. Edits therefore reach the model only through the
        /// VmixMappingBox_* handlers, which can identify the row from Tag.
        /// </summary>
        internal ItemsControl ListVmixFieldMappings = new();
        internal TextBlock LblOutputPadding = new();
        /// <summary>
        /// Three items in order: none, space, zero. No handler is wired to this combo here.
        /// </summary>
        internal ComboBox CmbOutputPadding = new();
        internal ComboBoxItem CbiPadNone = new();
        internal ComboBoxItem CbiPadSpace = new();
        internal ComboBoxItem CbiPadZero = new();
        internal CheckBox ChkOutputOncePerSec = new();
        internal TextBlock LblTestDataHeader = new();
        internal Button BtnSendTestData = new();
        internal Button BtnClearTestData = new();
        internal TextBlock LblActiveOutputsListTitle = new();
        internal Button BtnToggleSelectedOutput = new();
        internal Button BtnDeleteOutputChannel = new();
        /// <summary>
        /// SelectionChanged calls ListActiveOutputs_SelectionChanged. The toggle and delete buttons
        /// above it act on the selected entry.
        /// </summary>
        internal ListBox ListActiveOutputs = new();
        internal TextBlock LblQuickEndpointsTitle = new();
        internal Button BtnOpenExportFolderQuick = new();
        internal TextBlock LblLiveOutputInspectorTitle = new();
        internal Button BtnStepNextToTab4 = new();
        internal TextBox TxtLiveOutputPreview = new();

        // ── tab 4: live console ──
        internal Grid ViewTab4LiveConsole = new();
        internal TextBlock LblDashboardTitle = new();
        internal Button BtnToggleSimClock = new();
        internal Button BtnOpenWebOverlay = new();
        /// <summary>
        /// An editable TextBox for the home name. No handler is attached here. The score adjust
        /// buttons beside the scores are local buttons that only the layout holds.
        /// </summary>
        internal TextBox TxtHomeTeamName = new();
        internal TextBlock TxtHomeScoreBig = new();
        internal TextBlock LblGameClock = new();
        internal TextBlock TxtGameClockBig = new();
        internal TextBlock LblShotClock = new();
        internal TextBlock TxtShotClockBig = new();
        internal TextBlock LblPeriod = new();
        internal TextBlock TxtPeriodBig = new();
        internal TextBox TxtAwayTeamName = new();
        internal TextBlock TxtAwayScoreBig = new();
        internal TextBlock LblLiveMonitorLeft = new();
        /// <summary>
        /// A third warped-frame image, used on the live console next to ImgPreprocessedPreviewTab4.
        /// </summary>
        internal Image ImgWarpedPreviewTab4 = new();
        internal TextBlock LblLiveMonitorRight = new();
        internal Image ImgPreprocessedPreviewTab4 = new();

        // ── tab 5: license ──
        internal Grid ViewTab5LicenseSystem = new();
        internal TextBlock LblLicenseCardTitle = new();
        internal TextBlock LblTab5Subtitle = new();
        internal TextBlock TxtCardHwId = new();
        internal TextBlock TxtCardDiskCpu = new();
        internal TextBlock TxtCardAuthTokenStatus = new();
        internal TextBlock TxtCardSignature = new();
        internal TextBlock LblPurchaseCardTitle = new();
        /// <summary>
        /// The three side buttons call BtnPurchaseNew_Click, BtnOpenLicenseDialog_Click and
        /// BtnManageLicensesWeb_Click.
        /// </summary>
        internal Button BtnSidePurchase = new();
        internal Button BtnSideAssociate = new();
        internal Button BtnSideManageWeb = new();

        // ── field dialog ──
        internal Grid FieldDialogOverlay = new();
        internal TextBlock LblFieldDialogTitle = new();
        internal TextBlock LblFieldDialogName = new();
        /// <summary>
        /// Editable combo, like CmbDialogVmixFieldName, so names not in the list can be typed.
        /// </summary>
        internal ComboBox CmbDialogFieldName = new() { IsEditable = true };
        internal TextBlock LblFieldDialogVmixName = new();
        internal ComboBox CmbDialogVmixFieldName = new() { IsEditable = true };
        internal TextBlock LblFieldDialogFormat = new();
        internal StackPanel PanelFormatRadios = new();
        /// <summary>
        /// The nine format radios share the PanelFormatRadios parent, so they form their own
        /// exclusive group, separate from the input radios.
        /// </summary>
        internal RadioButton RbFormatCustom = new();
        internal RadioButton RbFormatMMSS = new();
        internal RadioButton RbFormatMMSS_SSD = new();
        internal RadioButton RbFormatHHMMSSD = new();
        internal RadioButton RbFormatShotSS = new();
        internal RadioButton RbFormatShotSSD = new();
        internal RadioButton RbFormatPeriod = new();
        internal RadioButton RbFormatPeriodCustom = new();
        internal RadioButton RbFormatSymbols = new();
        internal Button BtnCancelFieldDialog = new();
        internal Button BtnConfirmFieldDialog = new();

        // ── license modal ──
        internal Grid LicenseModalOverlay = new();
        internal TextBlock ModalLicenseTitle = new();
        internal Button BtnCloseLicenseModal = new();
        internal TextBlock ModalLicenseDesc = new();
        internal TextBlock ModalHwHash = new();
        internal TextBlock ModalLogText = new();
        /// <summary>
        /// BtnLockRetry and BtnLockExit sit in the license modal, which starts collapsed like the
        /// other two overlays.
        /// </summary>
        internal Button BtnLockRetry = new();
        internal Button BtnLockExit = new();

        // ── exit confirmation modal ──
        internal Grid ExitConfirmModalOverlay = new();
        internal TextBlock LblExitModalTitle = new();
        internal TextBlock LblExitModalDesc = new();
        internal Button BtnCancelExitModal = new();
        /// <summary>
        /// The confirm button calls BtnConfirmExitModal_Click. Both the cancel button and the
        /// header close button call BtnCancelExitModal_Click.
        /// </summary>
        internal Button BtnConfirmExitModal = new();

        // ── status bar ──
        internal TextBlock TxtStatusLeft = new();

        /// <summary>
        /// Runs in a fixed order: local buttons, event wiring, combo items and columns, then
        /// layout. Handlers are attached before items are added, which is harmless because adding
        /// items selects nothing. DiscoveredVmixFieldNames must already be set, because the row
        /// template stores it when it is built. In the root Grid the shell comes first and the
        /// three overlays after it, so an overlay made visible covers the shell. In the DockPanel,
        /// MainWorkspaceGrid is added last, so it fills the space left between the header and the
        /// status bar.
        /// </summary>
        private void InitializeComponent()
        {
            var btnOpenJsonEndpoint = new Button { Content = "JSON" };
            var btnOpenXmlEndpoint = new Button { Content = "XML" };
            var btnHomeMinus1 = new Button { Content = "-1" };
            var btnHomePlus1 = new Button { Content = "+1" };
            var btnHomePlus2 = new Button { Content = "+2" };
            var btnHomePlus3 = new Button { Content = "+3" };
            var btnAwayMinus1 = new Button { Content = "-1" };
            var btnAwayPlus1 = new Button { Content = "+1" };
            var btnAwayPlus2 = new Button { Content = "+2" };
            var btnAwayPlus3 = new Button { Content = "+3" };
            var btnCloseFieldDialogHeader = new Button { Content = "✕" };
            var btnCloseExitModalHeader = new Button { Content = "✕" };

            // ── event wiring ──
            KeyDown += Window_KeyDown;
            BtnNavTab1.Click += BtnNavTab1_Click;
            BtnNavTab2.Click += BtnNavTab2_Click;
            BtnNavTab3.Click += BtnNavTab3_Click;
            BtnNavTab4.Click += BtnNavTab4_Click;
            BtnNavTab5.Click += BtnNavTab5_Click;
            BtnTopSaveProfile.Click += BtnSaveFieldsJson_Click;
            BtnTopLoadProfile.Click += BtnLoadFieldsJson_Click;
            BtnThemeToggle.Click += BtnThemeToggle_Click;
            BtnFullscreen.Click += BtnFullscreen_Click;
            CmbLanguage.SelectionChanged += CmbLanguage_SelectionChanged;
            BtnOpenWizard.Click += BtnOpenWizard_Click;

            RbInputLocalDevice.Checked += CaptureInputType_Changed;
            RbInputNdi.Checked += CaptureInputType_Changed;
            RbInputOmt.Checked += CaptureInputType_Changed;
            RbInputRtsp.Checked += CaptureInputType_Changed;
            RbInputRtmp.Checked += CaptureInputType_Changed;
            RbInputSrt.Checked += CaptureInputType_Changed;
            RbInputDeckLink.Checked += CaptureInputType_Changed;
            RbInputSimulation.Checked += CaptureInputType_Changed;
            RbInputProtoBinary40.Checked += CaptureInputType_Changed;
            RbInputProtoAscii26.Checked += CaptureInputType_Changed;
            RbInputProtoFibaJson.Checked += CaptureInputType_Changed;
            RbInputProtoStramatel.Checked += CaptureInputType_Changed;
            RbInputProtoBodet.Checked += CaptureInputType_Changed;
            RbInputProtoDaktronics.Checked += CaptureInputType_Changed;
            RbInputProtoSwissTiming.Checked += CaptureInputType_Changed;
            RbInputProtoCustomAuto.Checked += CaptureInputType_Changed;

            CmbProtocolSportBranch.SelectionChanged += CmbProtocolSportBranch_SelectionChanged;
            CmbProtocolLinkMode.SelectionChanged += CmbProtocolLinkMode_SelectionChanged;
            BtnRefreshComPorts.Click += BtnRefreshComPorts_Click;
            CmbProtocolBaud.SelectionChanged += ProtocolConnectionSetting_Changed;
            ChkProtocolRts.Checked += ProtocolConnectionSetting_Changed;
            ChkProtocolRts.Unchecked += ProtocolConnectionSetting_Changed;
            CmbProtocolTransport.SelectionChanged += CmbProtocolTransport_SelectionChanged;
            TxtProtocolHost.TextChanged += ProtocolConnectionSetting_Changed;
            TxtProtocolPort.TextChanged += ProtocolConnectionSetting_Changed;
            BtnProtoFindConsole.Click += BtnProtoFindConsole_Click;
            BtnScanCaptureSources.Click += BtnScanCaptureSources_Click;
            BtnBrowseCaptureFile.Click += BtnBrowseCaptureFile_Click;
            BtnStartCapture.Click += BtnStartCapture_Click;
            BtnStopCapture.Click += BtnStopCapture_Click;
            BtnLoadVideoFile.Click += BtnLoadVideoFile_Click;
            BtnResetCorners.Click += BtnResetCorners_Click;
            SourcePreviewContainer.MouseDown += SourcePreview_MouseDown;
            SourcePreviewContainer.MouseMove += SourcePreview_MouseMove;
            SourcePreviewContainer.MouseUp += SourcePreview_MouseUp;
            BtnAutoCorners.Click += BtnAutoCorners_Click;
            BtnStepNextToTab2.Click += BtnNavTab2_Click;
            BtnSampleProto1.Click += BtnSampleProto1_Click;
            BtnSampleProto2.Click += BtnSampleProto2_Click;
            BtnParseManualPacket.Click += BtnParseManualPacket_Click;
            BtnCustomAutoLearn.Click += BtnCustomAutoLearn_Click;
            BtnCustomSaveManualRule.Click += BtnCustomSaveManualRule_Click;
            BtnCustomResetRules.Click += BtnCustomResetRules_Click;
            BtnProtoStepToTab2.Click += BtnNavTab2_Click;

            ChkAutoThreshold.Checked += FilterControl_Changed;
            ChkAutoThreshold.Unchecked += FilterControl_Changed;
            ChkMaxGrayscale.Checked += FilterControl_Changed;
            ChkMaxGrayscale.Unchecked += FilterControl_Changed;
            ChkInvertColors.Checked += FilterControl_Changed;
            ChkInvertColors.Unchecked += FilterControl_Changed;
            ChkFieldAutoInvert.Checked += FilterControl_Changed;
            ChkFieldAutoInvert.Unchecked += FilterControl_Changed;
            SldBlackLevel.ValueChanged += FilterControl_Changed;
            SldWhiteLevel.ValueChanged += FilterControl_Changed;
            SldPixelConn.ValueChanged += FilterControl_Changed;
            SldErode.ValueChanged += FilterControl_Changed;
            SldDilate.ValueChanged += FilterControl_Changed;
            SldItalic.ValueChanged += FilterControl_Changed;
            BtnStepNextToTab3.Click += BtnNavTab3_Click;
            WarpedPreviewContainer.MouseDown += WarpedPreview_MouseDown;
            WarpedPreviewContainer.MouseMove += WarpedPreview_MouseMove;
            WarpedPreviewContainer.MouseUp += WarpedPreview_MouseUp;
            PreprocessedPreviewContainer.MouseDown += WarpedPreview_MouseDown;
            PreprocessedPreviewContainer.MouseMove += WarpedPreview_MouseMove;
            PreprocessedPreviewContainer.MouseUp += WarpedPreview_MouseUp;
            BtnAddField.Click += BtnAddField_Click;
            BtnEditField.Click += BtnEditField_Click;
            BtnDeleteField.Click += BtnDeleteField_Click;
            GridOcrFields.SelectionChanged += GridOcrFields_SelectionChanged;
            GridOcrFields.PreviewMouseLeftButtonUp += GridOcrFields_PreviewMouseLeftButtonUp;
            GridOcrFields.MouseDoubleClick += GridOcrFields_MouseDoubleClick;
            CmbFieldVmixNameInline.LostFocus += CmbFieldVmixNameInline_LostFocus;
            CmbFieldVmixNameInline.SelectionChanged += CmbFieldVmixNameInline_SelectionChanged;
            CmbFieldVmixNameInline.KeyUp += CmbFieldVmixNameInline_KeyUp;
            CmbFieldFormatInline.SelectionChanged += CmbFieldFormatInline_SelectionChanged;
            ChkFieldDelimiters.Checked += FieldInlineSettings_Changed;
            ChkFieldDelimiters.Unchecked += FieldInlineSettings_Changed;
            ChkFieldIgnoreEmpty.Checked += FieldInlineSettings_Changed;
            ChkFieldIgnoreEmpty.Unchecked += FieldInlineSettings_Changed;
            BtnDrawAutomatic.Click += BtnDrawAutomatic_Click;
            BtnDrawOneDigit.Click += BtnDrawOneDigit_Click;
            BtnDrawSymbol.Click += BtnDrawSymbol_Click;
            BtnResetSelectedAndRedraw.Click += BtnResetSelectedAndRedraw_Click;
            BtnClearSelectedFieldBoxes.Click += BtnClearSelectedFieldBoxes_Click;
            BtnTeachDigits.Click += BtnTeachDigits_Click;
            BtnClearTaughtDigits.Click += BtnClearTaughtDigits_Click;
            BtnRestoreDefaultFields.Click += BtnRestoreDefaultFields_Click;

            foreach (var option in new[]
            {
                ChkBin40Checksum, ChkBin40PenaltyPTo5, ChkBin40TimeoutInMain, ChkBin40BonusSymbol,
                ChkAsciiTrimScores, ChkAsciiTrimMins, ChkAsciiLastMinDot, ChkAsciiHideShotAA, ChkAsciiHoldTimeoutBlink, ChkAsciiPeriodOrdinal,
                ChkFibaTenthsLastMin, ChkFibaShotTenths, ChkFibaHideShotZero, ChkFibaIncludePlayers, ChkFibaTimeoutInMain
            })
            {
                option.Checked += ProtocolOption_Changed;
                option.Unchecked += ProtocolOption_Changed;
            }
            BtnTab2Sample1.Click += BtnSampleProto1_Click;
            BtnTab2Sample2.Click += BtnSampleProto2_Click;
            BtnResetProtoVmixNames.Click += BtnResetVmixFieldMappings_Click;
            BtnStepNextToTab3Proto.Click += BtnNavTab3_Click;

            BtnFirebaseSetup.Click += BtnFirebaseSetup_Click;
            CmbOutputType.SelectionChanged += CmbOutputType_SelectionChanged;
            TxtOutputVmixInput.SelectionChanged += TxtOutputVmixInput_SelectionChanged;
            BtnFetchVmixFields.Click += BtnFetchVmixFields_Click;
            BtnBrowseOutputPath.Click += BtnBrowseOutputPath_Click;
            BtnOpenExportFolder.Click += BtnOpenExportFolder_Click;
            ChkOutputEnabled.Click += ChkOutputEnabled_Click;
            BtnSaveOutputChannel.Click += BtnSaveOutputChannel_Click;
            BtnAddNewOutputChannel.Click += BtnAddNewOutputChannel_Click;
            BtnResetVmixFieldMappings.Click += BtnResetVmixFieldMappings_Click;
            BtnSendTestData.Click += BtnSendTestData_Click;
            BtnClearTestData.Click += BtnClearTestData_Click;
            BtnToggleSelectedOutput.Click += BtnToggleSelectedOutput_Click;
            BtnDeleteOutputChannel.Click += BtnDeleteOutputChannel_Click;
            ListActiveOutputs.SelectionChanged += ListActiveOutputs_SelectionChanged;
            btnOpenJsonEndpoint.Click += BtnOpenLocalJsonEndpoint_Click;
            btnOpenXmlEndpoint.Click += BtnOpenLocalXmlEndpoint_Click;
            BtnOpenExportFolderQuick.Click += BtnOpenExportFolder_Click;
            BtnStepNextToTab4.Click += BtnNavTab4_Click;

            BtnToggleSimClock.Click += BtnToggleSimClock_Click;
            BtnOpenWebOverlay.Click += BtnOpenWebOverlay_Click;
            btnHomeMinus1.Click += BtnHomeMinus1_Click;
            btnHomePlus1.Click += BtnHomePlus1_Click;
            btnHomePlus2.Click += BtnHomePlus2_Click;
            btnHomePlus3.Click += BtnHomePlus3_Click;
            btnAwayMinus1.Click += BtnAwayMinus1_Click;
            btnAwayPlus1.Click += BtnAwayPlus1_Click;
            btnAwayPlus2.Click += BtnAwayPlus2_Click;
            btnAwayPlus3.Click += BtnAwayPlus3_Click;

            BtnSidePurchase.Click += BtnPurchaseNew_Click;
            BtnSideAssociate.Click += BtnOpenLicenseDialog_Click;
            BtnSideManageWeb.Click += BtnManageLicensesWeb_Click;

            btnCloseFieldDialogHeader.Click += BtnCloseFieldDialog_Click;
            BtnCancelFieldDialog.Click += BtnCloseFieldDialog_Click;
            BtnConfirmFieldDialog.Click += BtnConfirmFieldDialog_Click;
            BtnCloseLicenseModal.Click += BtnCloseLicenseModal_Click;
            BtnLockRetry.Click += BtnLockRetry_Click;
            BtnLockExit.Click += BtnLockExit_Click;
            btnCloseExitModalHeader.Click += BtnCancelExitModal_Click;
            BtnCancelExitModal.Click += BtnCancelExitModal_Click;
            BtnConfirmExitModal.Click += BtnConfirmExitModal_Click;

            // ── combo items & grid columns ──
            AddItems(CmbProtocolSportBranch, CbiSportBasketball, CbiSportVolleyball, CbiSportHandball, CbiSportFootball, CbiSportIceHockey, CbiSportWaterPolo, CbiSportTennis);
            AddItems(CmbProtocolLinkMode, CbiProtoLinkSerial, CbiProtoLinkNetwork);
            foreach (var lang in Services.I18nService.SupportedLanguages) CmbLanguage.Items.Add(new ComboBoxItem { Content = lang.ToUpperInvariant(), Tag = lang });
            AddItems(CmbProtocolBaud, CbiBaudAuto);
            foreach (var baud in new[] { 9600, 19200, 38400, 57600, 115200 }) CmbProtocolBaud.Items.Add(new ComboBoxItem { Content = baud.ToString() });
            AddItems(CmbRtspProtocol, "UDP", "TCP");
            foreach (var method in new[] { "POST JSON", "PUT JSON", "POST URLENC", "PUT URLENC" }) CmbOutputHttpMethod.Items.Add(new ComboBoxItem { Content = method });
            AddItems(CmbProtocolTransport, CbiProtoTransTcpServer, CbiProtoTransTcpClient, CbiProtoTransUdp);
            AddItems(CmbCustomRuleMode, CbiCustomModeAscii, CbiCustomModeBinary, CbiCustomModeBcd, CbiCustomModeDelim);
            AddItems(CmbOutputType, CbiOutVmix, CbiOutVmix2, CbiOutTxt, CbiOutMultiTxt, CbiOutXml, CbiOutCsv, CbiOutHttpSvc, CbiOutHttpClient,
                CbiOutCaspar, CbiOutTriCaster, CbiOutUdp, CbiOutTcp, CbiOutFibaJson, CbiOutAscii26, CbiOutFirebase);
            AddItems(CmbOutputPadding, CbiPadNone, CbiPadSpace, CbiPadZero);

            AddColumns(GridProtocolFieldsPreviewTab1, ColTab1ProtoName, ColTab1ProtoSource, ColTab1ProtoVal, ColTab1ProtoVmix);
            AddColumns(GridOcrFields, ColFieldName, ColFieldVmixName, ColFieldValue, ColFieldState, ColFieldBoxes);
            AddColumns(GridProtocolFields, ColProtoEnabled, ColProtoDisplayName, ColProtoSourceSpec, ColProtoCurrentVal, ColProtoVmixTarget);
            foreach (var (column, path) in new[]
            {
                (ColTab1ProtoName, "DisplayName"), (ColTab1ProtoSource, "SourceSpec"), (ColTab1ProtoVal, "CurrentValue"),
                (ColProtoDisplayName, "DisplayName"), (ColProtoSourceSpec, "SourceSpec"), (ColProtoCurrentVal, "CurrentValue"),
                (ColFieldName, "DisplayName"), (ColFieldVmixName, "VmixFieldName"), (ColFieldValue, "LastValidValue"), (ColFieldBoxes, "BoxSummary")
            })
            {
                column.Binding = new Binding(path) { Mode = BindingMode.OneWay };
                column.IsReadOnly = true;
            }
            // The vMix name is edited in both protocol grids; every edit goes through ProtocolFieldMapping_Changed.
            var vmixNameBinding = new Binding("VmixFieldName") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
            ColTab1ProtoVmix.Binding = vmixNameBinding;
            ColTab1ProtoVmix.EditingElementStyle = new Style(typeof(TextBox), DataGridTextColumn.DefaultEditingElementStyle);
            ColTab1ProtoVmix.EditingElementStyle.Setters.Add(new EventSetter(LostFocusEvent, new RoutedEventHandler(ProtocolFieldMapping_Changed)));
            ColTab1ProtoVmix.EditingElementStyle.Setters.Add(new EventSetter(KeyUpEvent, new KeyEventHandler(ProtocolFieldMapping_KeyUp)));
            var vmixNameBox = new FrameworkElementFactory(typeof(TextBox));
            vmixNameBox.SetBinding(TextBox.TextProperty, vmixNameBinding);
            vmixNameBox.AddHandler(LostFocusEvent, new RoutedEventHandler(ProtocolFieldMapping_Changed));
            vmixNameBox.AddHandler(KeyUpEvent, new KeyEventHandler(ProtocolFieldMapping_KeyUp));
            ColProtoVmixTarget.CellTemplate = new DataTemplate { VisualTree = vmixNameBox };
            var enabledBox = new FrameworkElementFactory(typeof(CheckBox));
            enabledBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Enabled") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            ColProtoEnabled.CellTemplate = new DataTemplate { VisualTree = enabledBox };
            var stateBadge = new FrameworkElementFactory(typeof(Border));
            stateBadge.SetBinding(Border.BackgroundProperty, new Binding("ReadStateBrush"));
            stateBadge.SetBinding(Border.BorderBrushProperty, new Binding("ReadStateBorderBrush"));
            stateBadge.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            var stateLabel = new FrameworkElementFactory(typeof(TextBlock));
            stateLabel.SetBinding(TextBlock.TextProperty, new Binding("ReadStateLabel"));
            stateBadge.AppendChild(stateLabel);
            ColFieldState.CellTemplate = new DataTemplate { VisualTree = stateBadge };

            // One mapping row: the source name and an editable box of vMix names, tagged with the source key.
            var mappingRow = new FrameworkElementFactory(typeof(StackPanel));
            mappingRow.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var mappingSource = new FrameworkElementFactory(typeof(TextBlock));
            mappingSource.SetBinding(TextBlock.TextProperty, new Binding("SourceDisplay"));
            var mappingTarget = new FrameworkElementFactory(typeof(ComboBox));
            mappingTarget.SetValue(ComboBox.IsEditableProperty, true);
            mappingTarget.SetValue(ItemsControl.ItemsSourceProperty, DiscoveredVmixFieldNames);
            mappingTarget.SetBinding(TagProperty, new Binding("SourceKey"));
            mappingTarget.SetBinding(ComboBox.TextProperty, new Binding("TargetFieldName") { Mode = BindingMode.OneWay });
            mappingTarget.AddHandler(LostFocusEvent, new RoutedEventHandler(VmixMappingBox_LostFocus));
            mappingTarget.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(VmixMappingBox_SelectionChanged));
            mappingTarget.AddHandler(KeyUpEvent, new KeyEventHandler(VmixMappingBox_KeyUp));
            mappingRow.AppendChild(mappingSource);
            mappingRow.AppendChild(mappingTarget);
            ListVmixFieldMappings.ItemTemplate = new DataTemplate { VisualTree = mappingRow };

            // ── tab 1 layout ──
            Fill(PanelProtoSerial, LblProtoComPort, CmbProtocolComPort, BtnRefreshComPorts, LblProtoBaudRate, CmbProtocolBaud, ChkProtocolRts);
            Fill(PanelProtoHost, LblProtoHostIp, TxtProtocolHost);
            Fill(GridProtoHostPort, PanelProtoHost, Stack(LblProtoPort, TxtProtocolPort));
            Fill(PanelProtoNetwork, LblProtoTransportType, CmbProtocolTransport, TxtProtoNetworkHint, GridProtoHostPort, BtnProtoFindConsole);
            PanelProtocolTransportConfig.Child = Stack(LblProtoTransportTitle, LblProtoSportBranch, CmbProtocolSportBranch,
                LblProtoLinkMode, CmbProtocolLinkMode, TxtProtoSportNote, PanelProtoSerial, PanelProtoNetwork);
            Fill(PanelCaptureDeviceSelect, LblCaptureDeviceOrNdi, CmbCaptureSourceList, BtnScanCaptureSources);
            Fill(PanelCaptureUrlOrFile, LblCaptureUrlOrFile, TxtCaptureStreamUrl, BtnBrowseCaptureFile);
            Fill(PanelCaptureParams, LblCaptureRes, CmbCaptureResolution, LblCaptureFps, CmbCaptureFps,
                LblCaptureFormat, CmbCaptureFormat, LblCaptureProtocol, CmbRtspProtocol);
            Fill(GridStopAndVideoButtons, BtnStopCapture, BtnLoadVideoFile);
            BorderNdiSdkStatus.Child = TxtNdiSdkStatus;
            Fill(SourcePreviewContainer, ImgCameraSource);
            Fill(GridTab1CameraMonitors, Stack(LblCornersTitle, BtnResetCorners, SourcePreviewContainer, BtnAutoCorners,
                LblTab1WarpedTitle, ImgWarpedPreviewTab1, BtnStepNextToTab2));
            BorderCustomProtocolLearner.Child = Stack(LblCustomProtoTitle, TxtCustomDetectedInfo, LblCustomProtoSubtitle,
                LblCustomLearnHeader,
                LblLearnTime, TxtLearnTime, LblLearnShot, TxtLearnShotClock, LblLearnHome, TxtLearnHomeScore,
                LblLearnAway, TxtLearnAwayScore, LblLearnPeriod, TxtLearnPeriod, BtnCustomAutoLearn,
                LblCustomManualHeader, LblCustomFieldSelect, CmbCustomRuleField, LblCustomOffset, TxtCustomRuleOffset,
                LblCustomLength, TxtCustomRuleLength, LblCustomMode, CmbCustomRuleMode,
                Row(BtnCustomSaveManualRule, BtnCustomResetRules));
            BorderTab1ProtocolOverview.Child = Stack(LblProtoOverviewTitle, LblProtoOverviewSub, TxtProtocolStatusBadge,
                LblRawPacketHeader, Row(BtnSampleProto1, BtnSampleProto2, BtnParseManualPacket), TxtProtocolRawPacketInput,
                BorderCustomProtocolLearner, GridProtocolFieldsPreviewTab1, BtnProtoStepToTab2);
            Fill(ViewTab1CaptureCorners, new ScrollViewer
            {
                Content = Stack(LblCaptureDialogTitle, LblTab1Subtitle, BtnOpenWizard, TxtActiveCaptureSummary,
                    Stack(LblCaptureInputType,
                        RbInputLocalDevice, RbInputNdi, RbInputOmt, RbInputRtsp, RbInputRtmp, RbInputSrt, RbInputDeckLink, RbInputSimulation,
                        LblDataProtocolsGroup,
                        RbInputProtoBinary40, RbInputProtoAscii26, RbInputProtoFibaJson, RbInputProtoStramatel,
                        RbInputProtoBodet, RbInputProtoDaktronics, RbInputProtoSwissTiming, RbInputProtoCustomAuto),
                    PanelProtocolTransportConfig, PanelCaptureDeviceSelect, PanelCaptureUrlOrFile, PanelCaptureParams,
                    BtnStartCapture, GridStopAndVideoButtons, BorderNdiSdkStatus, GridTab1CameraMonitors, BorderTab1ProtocolOverview)
            });

            // ── tab 2 layout ──
            BannerDrawMode.Child = TxtDrawInstruction;
            Fill(WarpedPreviewContainer, ImgWarpedPreview);
            Fill(PreprocessedPreviewContainer, ImgPreprocessedPreview);
            Fill(GridTab2CameraOcrView, new ScrollViewer
            {
                Content = Stack(LblVideoLevelsTitle, ChkAutoThreshold, ChkMaxGrayscale, ChkInvertColors, ChkFieldAutoInvert,
                    LblBlackLevel, ValBlackLevel, SldBlackLevel,
                    LblWhiteLevel, ValWhiteLevel, SldWhiteLevel,
                    LblPixelConn, ValPixelConn, SldPixelConn,
                    LblErode, ValErode, SldErode,
                    LblDilate, ValDilate, SldDilate,
                    LblItalic, ValItalic, SldItalic,
                    BtnStepNextToTab3, BannerDrawMode,
                    LblWarpedPreview, WarpedPreviewContainer, LblPreprocessedView, PreprocessedPreviewContainer,
                    LblFieldsTitle, Row(BtnAddField, BtnEditField, BtnDeleteField), GridOcrFields,
                    LblSelectedFieldHeader, LblVmixFieldInline, CmbFieldVmixNameInline, LblFormatInline, CmbFieldFormatInline,
                    ChkFieldDelimiters, ChkFieldIgnoreEmpty,
                    LblDrawModePrompt, Row(BtnDrawAutomatic, BtnDrawOneDigit, BtnDrawSymbol, BtnResetSelectedAndRedraw, BtnClearSelectedFieldBoxes),
                    LblTeachTitle, TxtTeachHelp, BtnTeachDigits, TxtTeachValue, BtnClearTaughtDigits, TxtTaughtDigits,
                    LblProfilePersistenceTitle, TxtAutoSaveStatus, BtnRestoreDefaultFields)
            });
            PanelSettingsBinary40.Child = Stack(LblBin40Header, ChkBin40Checksum, ChkBin40PenaltyPTo5, ChkBin40TimeoutInMain, ChkBin40BonusSymbol);
            PanelSettingsAscii26.Child = Stack(LblAscii26Header, ChkAsciiTrimScores, ChkAsciiTrimMins, ChkAsciiLastMinDot,
                ChkAsciiHideShotAA, ChkAsciiHoldTimeoutBlink, ChkAsciiPeriodOrdinal);
            PanelSettingsFibaJson.Child = Stack(LblFibaJsonHeader, ChkFibaTenthsLastMin, ChkFibaShotTenths, ChkFibaHideShotZero,
                ChkFibaIncludePlayers, ChkFibaTimeoutInMain);
            Fill(GridTab2ProtocolView, new ScrollViewer
            {
                Content = Stack(LblProtoSettingsTitle, LblProtoSettingsSub, PanelSettingsBinary40, PanelSettingsAscii26, PanelSettingsFibaJson,
                    LblTab2PacketTestTitle, Row(BtnTab2Sample1, BtnTab2Sample2, BtnResetProtoVmixNames, BtnStepNextToTab3Proto),
                    LblProtoFieldsTableTitle, LblProtoFieldsTableSub, GridProtocolFields)
            });
            Fill(ViewTab2OcrDigits, GridTab2CameraOcrView, GridTab2ProtocolView);

            // ── tab 3 layout ──
            Fill(PanelOutputNetworkTarget, LblOutputHostOrUrl, TxtOutputHostOrUrl);
            Fill(PanelFirebaseSubPath, LblFirebaseSubPath, TxtFirebaseSubPath);
            Fill(PanelVmixInputNum, LblVmixInputNum, TxtOutputVmixInput, BtnFetchVmixFields);
            Fill(PanelHttpOrCasparExtra, LblOutputMethodOrLayer, CmbOutputHttpMethod);
            Fill(PanelOutputFileTarget, LblOutputFilePath, TxtOutputFilePath, BtnBrowseOutputPath, BtnOpenExportFolder);
            PanelVmixFieldMappingCard.Child = Stack(LblVmixMappingTitle, BtnResetVmixFieldMappings, TxtVmixFetchStatus, ListVmixFieldMappings);
            Fill(ViewTab3Outputs, new ScrollViewer
            {
                Content = Stack(LblOutputTabTitle, LblOutputTabSubtitle,
                    LblFirebaseCard, TxtFirebaseCardStatus, BtnFirebaseSetup,
                    LblOutputType, CmbOutputType, LblOutputChannelName, TxtOutputChannelName,
                    PanelOutputNetworkTarget, PanelFirebaseSubPath, PanelVmixInputNum, PanelHttpOrCasparExtra, PanelOutputFileTarget,
                    ChkOutputEnabled, Row(BtnSaveOutputChannel, BtnAddNewOutputChannel),
                    PanelVmixFieldMappingCard,
                    LblOutputPadding, CmbOutputPadding, ChkOutputOncePerSec,
                    LblTestDataHeader, Row(BtnSendTestData, BtnClearTestData),
                    LblActiveOutputsListTitle, Row(BtnToggleSelectedOutput, BtnDeleteOutputChannel), ListActiveOutputs,
                    LblQuickEndpointsTitle, Row(btnOpenJsonEndpoint, btnOpenXmlEndpoint, BtnOpenExportFolderQuick),
                    LblLiveOutputInspectorTitle, BtnStepNextToTab4, TxtLiveOutputPreview)
            });

            // ── tab 4 layout ──
            Fill(ViewTab4LiveConsole, Stack(
                Row(LblDashboardTitle, BtnToggleSimClock, BtnOpenWebOverlay),
                Row(
                    Stack(TxtHomeTeamName, TxtHomeScoreBig, Row(btnHomeMinus1, btnHomePlus1, btnHomePlus2, btnHomePlus3)),
                    Stack(LblGameClock, TxtGameClockBig, LblShotClock, TxtShotClockBig, LblPeriod, TxtPeriodBig),
                    Stack(TxtAwayTeamName, TxtAwayScoreBig, Row(btnAwayMinus1, btnAwayPlus1, btnAwayPlus2, btnAwayPlus3))),
                Row(
                    Stack(LblLiveMonitorLeft, ImgWarpedPreviewTab4),
                    Stack(LblLiveMonitorRight, ImgPreprocessedPreviewTab4))));

            // ── tab 5 layout ──
            Fill(ViewTab5LicenseSystem, Stack(LblLicenseCardTitle, LblTab5Subtitle,
                TxtCardHwId, TxtCardDiskCpu, TxtCardAuthTokenStatus, TxtCardSignature,
                LblPurchaseCardTitle, BtnSidePurchase, BtnSideAssociate, BtnSideManageWeb));

            // ── overlays ──
            Fill(PanelFormatRadios, RbFormatCustom, RbFormatMMSS, RbFormatMMSS_SSD, RbFormatHHMMSSD,
                RbFormatShotSS, RbFormatShotSSD, RbFormatPeriod, RbFormatPeriodCustom, RbFormatSymbols);
            Fill(FieldDialogOverlay, Stack(Row(LblFieldDialogTitle, btnCloseFieldDialogHeader),
                LblFieldDialogName, CmbDialogFieldName, LblFieldDialogVmixName, CmbDialogVmixFieldName,
                LblFieldDialogFormat, PanelFormatRadios, Row(BtnCancelFieldDialog, BtnConfirmFieldDialog)));
            Fill(LicenseModalOverlay, Stack(Row(ModalLicenseTitle, BtnCloseLicenseModal),
                ModalLicenseDesc, ModalHwHash, ModalLogText, Row(BtnLockRetry, BtnLockExit)));
            Fill(ExitConfirmModalOverlay, Stack(Row(LblExitModalTitle, btnCloseExitModalHeader),
                LblExitModalDesc, Row(BtnCancelExitModal, BtnConfirmExitModal)));
            FieldDialogOverlay.Visibility = Visibility.Collapsed;
            LicenseModalOverlay.Visibility = Visibility.Collapsed;
            ExitConfirmModalOverlay.Visibility = Visibility.Collapsed;

            // ── window shell ──
            var header = Row(ImgHeaderLogo, Stack(TxtAppTitle, TxtAppSubtitle), TxtTelemetryWarp, TxtHeaderLicenseStatus,
                BtnNavTab1, BtnNavTab2, BtnNavTab3, BtnNavTab4, BtnNavTab5,
                BtnTopSaveProfile, BtnTopLoadProfile, BtnThemeToggle, BtnFullscreen, CmbLanguage);
            DockPanel.SetDock(header, Dock.Top);
            DockPanel.SetDock(TxtStatusLeft, Dock.Bottom);
            Fill(MainWorkspaceGrid, ViewTab1CaptureCorners, ViewTab2OcrDigits, ViewTab3Outputs, ViewTab4LiveConsole, ViewTab5LicenseSystem);
            var shell = Fill(new DockPanel(), header, TxtStatusLeft, MainWorkspaceGrid);
            Content = Fill(new Grid(), shell, FieldDialogOverlay, LicenseModalOverlay, ExitConfirmModalOverlay);
        }

        /// <summary>
        /// Adds the children in the given order and returns the same panel, so calls can be nested.
        /// Being generic, it keeps the concrete type, for example returning a DockPanel for a
        /// DockPanel.
        /// </summary>
        private static T Fill<T>(T panel, params UIElement[] children) where T : Panel
        {
            // Adding a child that already has a parent throws. With no children the panel is
            // returned unchanged.
            foreach (var child in children) panel.Children.Add(child);
            return panel;
        }

        /// <summary>
        /// A StackPanel keeps its default vertical orientation, so children are laid out top to
        /// bottom.
        /// </summary>
        private static StackPanel Stack(params UIElement[] children) => Fill(new StackPanel(), children);

        /// <summary>
        /// Horizontal counterpart of Stack, used for button rows and the header.
        /// </summary>
        private static StackPanel Row(params UIElement[] children) => Fill(new StackPanel { Orientation = Orientation.Horizontal }, children);

        /// <summary>
        /// Takes object, so both ComboBoxItem fields and plain strings such as "UDP" can be added.
        /// Items keep the order of the arguments.
        /// </summary>
        private static void AddItems(ItemsControl owner, params object[] items)
        {
            foreach (var item in items) owner.Items.Add(item);
        }

        /// <summary>
        /// Turns off automatic columns so only the given columns appear. Otherwise the DataGrid
        /// would also generate a column for each public property of the bound items.
        /// </summary>
        private static void AddColumns(DataGrid grid, params DataGridColumn[] columns)
        {
            grid.AutoGenerateColumns = false;
            // Fields are added and removed through the window's buttons only; a blank new-item
            // row or the Delete key would change the engine's and the protocol's field lists.
            grid.CanUserAddRows = false;
            grid.CanUserDeleteRows = false;
            // Columns are shown in the order passed. That order is why the Tab 2 OCR grid reads
            // name, vMix name, value, state, boxes.
            foreach (var column in columns) grid.Columns.Add(column);
        }
    }
}
