/*
 * Runs a five-step setup wizard in which each pick rebuilds the window's body and moves on. The
 * steps are: source kind, sport, then a camera input or a data console, then a connection, then a
 * live check. ShowStep clears the previous step's control references, cancels any running scan and
 * redraws the step rail and the answer chips. Every Build method fills the shared _selection and
 * fields such as _pathChoice. Step 4's typed inputs are checked only by TryReadConnectInputs
 * through the Next button. Step 5 hands the selection to the caller's callback and polls the
 * capture or protocol service on a timer until the user finishes, which sets FinishedOnTab.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using OpenCvSharp.WpfExtensions;
using AlreDex.Desktop.Services;
using static AlreDex.Desktop.Services.I18nService;

namespace AlreDex.Desktop;

public partial class SetupWizardWindow : Window
{
    /// <summary>
    /// Steps run from 1 to this value; ShowStep builds the live step for 5 and for any higher
    /// number, and a tile that finishes the connect step jumps straight here.
    /// </summary>
    private const int LastStep = 5;
    /// <summary>
    /// With the 250 ms timer, the trouble hint can first appear on the tick about 32 ticks after
    /// the live step starts.
    /// </summary>
    private const int NoDataHintAfterSeconds = 8;

    private readonly VideoCaptureManager _capture;
    private readonly ScoreboardProtocolService _protocol;
    /// <summary>
    /// The caller gets this one object at step 5, filled in piece by piece by the tiles and inputs
    /// of the earlier steps.
    /// </summary>
    private readonly WizardSelection _selection = new();
    private readonly IReadOnlyList<string> _sportNames;
    private readonly Action<WizardSelection> _applySelection;
    /// <summary>
    /// Drives the live step's polling four times a second; ShowStep and the Closed handler stop it.
    /// </summary>
    private readonly DispatcherTimer _liveTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// A snapshot of the serial ports present when the wizard opened. Any port missing from it
    /// during the serial step counts as a newly plugged adapter, and the comparison ignores case.
    /// </summary>
    private readonly HashSet<string> _portsAtStart = new(SerialPort.GetPortNames(), StringComparer.OrdinalIgnoreCase);

    /// <summary>The main window tab to go to when the wizard is accepted.</summary>
    public int? FinishedOnTab { get; private set; }

    /// <summary>
    /// The step on screen, from 1 to LastStep. It decides what the rail marks as done, which chips
    /// show and what Back and Next do.
    /// </summary>
    private int _step = 1;
    /// <summary>
    /// The caption of the tile picked at step 3. The chips show it after step 3, and the network
    /// form uses it as the console name.
    /// </summary>
    private string _pathChoice = "";
    /// <summary>
    /// Set when the live step is built; each tick measures the wait from here to decide on the
    /// trouble hint.
    /// </summary>
    private DateTime _liveStartedUtc;
    /// <summary>
    /// True only after the custom console tile; when the wizard finishes, it picks tab 2 instead of
    /// 4 for a data source.
    /// </summary>
    private bool _manualDefinition;

    // Controls of the step currently on screen (rebuilt every step).
    private TextBox? _addressBox;
    private TextBox? _hostBox;
    private TextBox? _portBox;
    private TextBlock? _inputError;
    private TextBlock? _liveStatus;
    private TextBlock? _boardTime;
    private TextBlock? _boardHome;
    private TextBlock? _boardAway;
    private TextBlock? _boardShot;
    private TextBlock? _boardPeriod;
    private Ellipse? _liveDot;
    private Image? _livePreview;
    private UniformGrid? _tiles;
    private TextBlock? _liveHint;
    /// <summary>
    /// Belongs to the network console search. It is cancelled on every step change, on window close
    /// and before a new search, so stale results are dropped.
    /// </summary>
    private CancellationTokenSource? _scanCancel;

    public SetupWizardWindow(
        VideoCaptureManager capture,
        ScoreboardProtocolService protocol,
        IReadOnlyList<string> sportNames,
        Action<WizardSelection> applySelection)
    {
        InitializeComponent();
        _capture = capture;
        _protocol = protocol;
        _sportNames = sportNames;
        _applySelection = applySelection;
        // The timer is created once and only started or stopped later, so this handler is attached
        // a single time.
        _liveTimer.Tick += LiveTimer_Tick;
        // Stopping the timer and cancelling the search on close keeps ticks and search results
        // from touching the closed window.
        Closed += (_, _) =>
        {
            _liveTimer.Stop();
            _scanCancel?.Cancel();
        };
        // The constructor opens directly on the source step.
        ShowStep(1);
    }

    private void ShowStep(int step)
    {
        // Leaving any step ends its polling and its network search before the new step's controls
        // replace the old ones.
        _liveTimer.Stop();
        _scanCancel?.Cancel();
        _step = step;
        // The step's controls are rebuilt each time, so the fields are cleared first. Code that
        // checks them for null, such as TryReadConnectInputs and the live update methods, then
        // only sees controls of the current step.
        _addressBox = _hostBox = _portBox = null;
        _inputError = _liveStatus = _liveHint = null;
        _boardTime = _boardHome = _boardAway = _boardShot = _boardPeriod = null;
        _liveDot = null;
        _livePreview = null;
        _tiles = null;
        PanelStepBody.Children.Clear();
        // Next starts hidden; only ShowContinue and the live step show it again, so steps made of
        // tiles advance by clicking a tile.
        BtnNext.Visibility = Visibility.Collapsed;
        // On the first step the Back button carries the manual label, and BtnBack_Click closes the
        // window from there.
        BtnBack.Content = step == 1 ? T("wizard.manual") : T("wizard.back");
        // The rail and the chips read _step, so both are drawn after it has been updated.
        BuildStepRail();
        BuildChoiceChips();
        switch (step)
        {
            case 1: BuildSourceStep(); break;
            case 2: BuildSportStep(); break;
            // Step 3 branches on the source picked at step 1: camera sources choose an input kind,
            // serial and network cables choose a console protocol.
            case 3: if (_selection.Source == WizardSourceKind.Camera) BuildCameraInputStep(); else BuildConsoleStep(); break;
            case 4: BuildConnectStep(); break;
            default: BuildLiveStep(); break;
        }
    }

    private void SetHeader(string titleKey, string hintKey)
    {
        TxtStepTitle.Text = T(titleKey);
        TxtStepHint.Text = T(hintKey);
    }

    private void BuildStepRail()
    {
        // The five rail labels match steps 1 to 5, so the column index plus one is the step
        // number.
        string[] keys = ["wizard.rail_source", "wizard.rail_sport", "wizard.rail_path", "wizard.rail_connect", "wizard.rail_live"];
        GridStepRail.Children.Clear();
        GridStepRail.ColumnDefinitions.Clear();
        for (var i = 0; i < keys.Length; i++)
        {
            GridStepRail.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var number = i + 1;
            // For example, on step 3 the circles of steps 1 and 2 are done, step 3 is current and
            // steps 4 and 5 are neither.
            var done = number < _step;
            var current = number == _step;

            var cell = new Grid();
            Grid.SetColumn(cell, i);
            // Each cell has a left leg (except the first) and a right leg (except the last). The
            // left leg lights up from the current step back and the right leg only before it. On
            // step 3, step 2's cell is lit on both sides, while step 3's cell is lit on its left
            // only.
            if (i > 0) cell.Children.Add(RailLine(HorizontalAlignment.Left, number <= _step));
            if (i < keys.Length - 1) cell.Children.Add(RailLine(HorizontalAlignment.Right, number < _step));

            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            var circle = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(17),
                BorderThickness = new Thickness(2),
            };
            // Done and current circles get the accent fill; later steps keep the neutral card
            // colour.
            circle.SetResourceReference(Border.BackgroundProperty, done || current ? "AccentCyanBrush" : "BgSubCardBrush");
            circle.SetResourceReference(Border.BorderBrushProperty, done || current ? "AccentCyanBrush" : "BorderMainBrush");
            // A done step shows a glyph from the icon font instead of its number, so the font
            // family switches with it.
            var mark = new TextBlock
            {
                Text = done ? "\uE73E" : number.ToString(),
                FontFamily = done ? new FontFamily("Segoe MDL2 Assets") : FontFamily,
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            if (done || current) mark.Foreground = Brushes.White;
            else mark.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            circle.Child = mark;
            stack.Children.Add(circle);

            var label = new TextBlock
            {
                Text = T(keys[i]),
                FontSize = 12,
                Margin = new Thickness(0, 5, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                FontWeight = current ? FontWeights.Bold : FontWeights.Normal,
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, current ? "TextPrimaryBrush" : "TextSecondaryBrush");
            stack.Children.Add(label);

            cell.Children.Add(stack);
            GridStepRail.Children.Add(cell);
        }
    }

    /// <summary>One leg of the timeline, half as wide as its column.</summary>
    private static Border RailLine(HorizontalAlignment side, bool active)
    {
        // The 34-pixel circle has its centre at 17, so a 3-pixel line starting 16 pixels down is
        // drawn through the circle's middle.
        var line = new Border { Height = 3, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 16, 0, 0) };
        line.SetResourceReference(Border.BackgroundProperty, active ? "AccentCyanBrush" : "BorderMainBrush");
        line.HorizontalAlignment = side;
        // The width follows the enclosing cell Grid, the first Grid ancestor, and is halved by the
        // converter. Left and right legs therefore each reach from a cell edge to the cell's
        // centre.
        line.SetBinding(WidthProperty, new System.Windows.Data.Binding("ActualWidth")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Grid), 1),
            Converter = HalfWidth,
        });
        return line;
    }

    private static readonly HalfConverter HalfWidth = new();

    /// <summary>Halves a width.</summary>
    private sealed class HalfConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Works only for double input, which ActualWidth supplies; a 240-pixel cell gives a
        /// 120-pixel leg.
        /// </summary>
        public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => (double)value / 2;

        /// <summary>
        /// The binding is one-way from ActualWidth, so converting back is never needed and throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>The answers so far, as read-only chips.</summary>
    private void BuildChoiceChips()
    {
        // The chips are rebuilt on every step, so going back drops the answers of later steps from
        // view even though _selection still holds them.
        PanelChoices.Children.Clear();
        var names = new List<string>();
        // The source chip appears from step 2 on; any source other than the two cable kinds is
        // labelled as camera.
        if (_step > 1)
            names.Add(T(_selection.Source switch
            {
                WizardSourceKind.SerialCable => "wizard.source_serial",
                WizardSourceKind.NetworkCable => "wizard.source_network",
                _ => "wizard.source_camera",
            }));
        // The sport is used as an index into _sportNames, and its chip is skipped when the index
        // falls outside the list.
        if (_step > 2 && (int)_selection.Sport < _sportNames.Count)
            names.Add(_sportNames[(int)_selection.Sport]);
        // The step-3 caption shows only from step 4 on, and only if a step-3 tile has set it.
        if (_step > 3 && !string.IsNullOrEmpty(_pathChoice))
            names.Add(_pathChoice);

        foreach (var name in names)
        {
            var chip = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(3, 0, 3, 0),
                BorderThickness = new Thickness(1),
            };
            chip.SetResourceReference(Border.BackgroundProperty, "BgSubCardBrush");
            chip.SetResourceReference(Border.BorderBrushProperty, "AccentCyanBrush");
            var text = new TextBlock { Text = name, FontSize = 12, FontWeight = FontWeights.SemiBold };
            text.SetResourceReference(TextBlock.ForegroundProperty, "AccentCyanBrush");
            chip.Child = text;
            PanelChoices.Children.Add(chip);
        }
    }

    private void StartTiles(int columns)
    {
        // Added to the body at once, so notes and buttons added later appear below the tiles.
        // AddTile puts cards into this grid while _tiles is set.
        _tiles = new UniformGrid { Columns = columns };
        PanelStepBody.Children.Add(_tiles);
    }

    /// <summary>
    /// A card whose whole surface chooses it: art and caption on top,
    /// a short subtitle under.
    /// </summary>
    private void AddTile(FrameworkElement art, string title, string subtitle, Action onClick,
        string? badge = null, string badgeBrush = "AccentCyanBrush", bool highlighted = false)
    {
        // The overlay grid stacks the optional badge over the caption content, so the badge sits
        // in the card's top-right corner.
        var overlay = new Grid();
        var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 2) };
        art.HorizontalAlignment = HorizontalAlignment.Center;
        art.Margin = new Thickness(0, 4, 0, 12);
        content.Children.Add(art);
        var name = new TextBlock
        {
            Text = title,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        };
        name.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        content.Children.Add(name);
        // Tiles given an empty subtitle, such as the sport and device tiles, get no second line at
        // all.
        if (!string.IsNullOrEmpty(subtitle))
        {
            var sub = new TextBlock
            {
                Text = subtitle,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0),
            };
            sub.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            content.Children.Add(sub);
        }
        overlay.Children.Add(content);
        // The badge marks recommended or new choices; its background comes from the caller's brush
        // key, and it defaults to the accent colour.
        if (badge != null)
        {
            var pill = new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 2, 8, 2),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
            };
            pill.SetResourceReference(Border.BackgroundProperty, badgeBrush);
            pill.Child = new TextBlock { Text = badge, FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = Brushes.White };
            overlay.Children.Add(pill);
        }
        // The whole card is one Button whose content stretches, so a click anywhere on it runs
        // onClick. A highlighted card gets a thicker accent border.
        var card = new Button
        {
            Content = overlay,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(14),
            Margin = new Thickness(6),
            BorderThickness = new Thickness(highlighted ? 2 : 1),
            Cursor = Cursors.Hand,
        };
        card.SetResourceReference(Button.BackgroundProperty, "BgSubCardBrush");
        card.SetResourceReference(Button.BorderBrushProperty, highlighted ? "AccentCyanBrush" : "BorderMainBrush");
        card.Click += (_, _) => onClick();
        // With no active tile grid, the card goes straight into the body, below whatever was added
        // before it.
        if (_tiles != null) _tiles.Children.Add(card);
        else PanelStepBody.Children.Add(card);
    }

    private TextBox AddLabeledBox(string labelKey, string value)
    {
        var label = new TextBlock { Text = T(labelKey), FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 4) };
        label.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        PanelStepBody.Children.Add(label);
        var box = new TextBox { Text = value, FontSize = 14, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 10) };
        // Typing in any labelled box clears the last validation message so that an old error does
        // not stay on screen.
        box.TextChanged += (_, _) => { if (_inputError != null) _inputError.Text = ""; };
        PanelStepBody.Children.Add(box);
        return box;
    }

    private TextBlock AddNote(string text, string brushKey = "TextSecondaryBrush")
    {
        var note = new TextBlock { Text = text, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 10) };
        note.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        PanelStepBody.Children.Add(note);
        return note;
    }

    private void AddSmallButton(string labelKey, Action onClick)
    {
        var button = new Button
        {
            Content = T(labelKey),
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(14, 8, 14, 8),
            Margin = new Thickness(0, 2, 0, 10),
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(1),
        };
        button.SetResourceReference(Button.BackgroundProperty, "BgSubCardBrush");
        button.SetResourceReference(Button.BorderBrushProperty, "BorderMainBrush");
        button.Click += (_, _) => onClick();
        PanelStepBody.Children.Add(button);
    }

    // --- Step 1: source ---------------------------------------------------

    private void BuildSourceStep()
    {
        SetHeader("wizard.source_title", "wizard.source_hint");
        // Three source tiles in a three-column grid; each one stores the kind and moves to the
        // sport step.
        StartTiles(3);
        AddTile(WizardArt.CameraOnBoard(), T("wizard.source_camera"), T("wizard.source_camera_sub"),
            () => PickSource(WizardSourceKind.Camera));
        AddTile(WizardArt.SerialPlug(), T("wizard.source_serial"), T("wizard.source_serial_sub"),
            () => PickSource(WizardSourceKind.SerialCable));
        AddTile(WizardArt.NetworkPlug(), T("wizard.source_network"), T("wizard.source_network_sub"),
            () => PickSource(WizardSourceKind.NetworkCable));
    }

    private void PickSource(WizardSourceKind kind)
    {
        // Only the source is stored here; the choices that depend on it are rebuilt when the later
        // steps show.
        _selection.Source = kind;
        ShowStep(2);
    }

    // --- Step 2: sport ----------------------------------------------------

    private void BuildSportStep()
    {
        SetHeader("wizard.sport_title", "wizard.sport_hint");
        // The emoji list is indexed modulo its length, so a list of more than seven sports starts
        // over at the first emoji.
        string[] emojis = ["🏀", "🏐", "🤾", "⚽", "🏒", "🤽", "🎾"];
        StartTiles(4);
        for (var i = 0; i < _sportNames.Count; i++)
        {
            // The sport enum value is taken from the list position, so _sportNames must be in enum
            // order. The local copy gives each click handler its own value rather than the loop
            // variable.
            var sport = (ScoreboardSportBranch)i;
            AddTile(WizardArt.SportBadge(emojis[i % emojis.Length]), _sportNames[i], "",
                () =>
                {
                    _selection.Sport = sport;
                    ShowStep(3);
                });
        }
    }

    // --- Step 3a: camera input source --------------------------------------

    private void BuildCameraInputStep()
    {
        SetHeader("wizard.camera_title", "wizard.camera_hint");
        StartTiles(4);
        // Each camera input kind gets one tile; picking it records the kind and the tile caption,
        // then goes to the connect step.
        Tile(WizardArt.GlyphBadge("\uE714"), WizardCameraInput.LocalDevice, T("wizard.input_local"), "wizard.input_local_sub");
        Tile(WizardArt.CaptureCard(), WizardCameraInput.DeckLink, T("wizard.input_decklink"), "wizard.input_decklink_sub");
        Tile(WizardArt.SignalLogo("NDI"), WizardCameraInput.Ndi, "NDI", "wizard.input_ndi_sub");
        Tile(WizardArt.SignalLogo("OMT"), WizardCameraInput.Omt, "OMT", "wizard.input_omt_sub");
        Tile(WizardArt.GlyphBadge("\uE722"), WizardCameraInput.Rtsp, T("wizard.input_rtsp"), "wizard.input_rtsp_sub");
        Tile(WizardArt.GlyphBadge("\uE774"), WizardCameraInput.SrtOrRtmp, T("wizard.input_srt"), "wizard.input_srt_sub");
        Tile(WizardArt.GlyphBadge("\uE8B2"), WizardCameraInput.VideoFile, T("wizard.input_file"), "wizard.input_file_sub");
    }

    private void Tile(FrameworkElement art, WizardCameraInput input, string title, string subKey)
    {
        // The caption is passed to PickCameraInput as well, so it later appears as the step-3
        // chip.
        AddTile(art, title, T(subKey), () => PickCameraInput(input, title));
    }

    private void PickCameraInput(WizardCameraInput input, string name)
    {
        _selection.CameraInput = input;
        // The caption becomes the step-3 answer shown in the chips and reused as a name on later
        // steps.
        _pathChoice = name;
        ShowStep(4);
    }

    // --- Step 3b: data input console ---------------------------------------

    private void BuildConsoleStep()
    {
        SetHeader("wizard.console_title", "wizard.console_hint");
        StartTiles(3);
        // Only the custom tile sets this again, so a later other choice opens the data tab.
        _manualDefinition = false;
        // Picks a protocol without a sport check; used by the auto and custom tiles, which are
        // always offered.
        void PickConsole(ScoreboardDataSourceMode mode, string name)
        {
            _selection.Protocol = mode;
            _pathChoice = name;
            ShowStep(4);
        }
        // Adds a console tile only if the protocol service does not report the mode as not
        // available for the chosen sport; otherwise no tile appears.
        void Console(ScoreboardDataSourceMode mode, string name, string models)
        {
            // GetSportSupport is called with the sport from step 2, so changing the sport can
            // change which console tiles show.
            if (ScoreboardProtocolService.GetSportSupport(mode, _selection.Sport) == ProtocolSportSupport.NotAvailable) return;
            AddTile(WizardArt.Console(mode), name, models, () =>
            {
                _selection.Protocol = mode;
                _pathChoice = name;
                ShowStep(4);
            });
        }
        Console(ScoreboardDataSourceMode.Binary40Basketball, T("wizard.console_binary40"),
            "SKL-BVH-V2 Lite, SKL-BVH-V2, SKL-BVH-V2 Pro");
        Console(ScoreboardDataSourceMode.Ascii26Protocol, T("wizard.console_ascii26"),
            "SKL-BVH-V2 Lite, SKL-BVH-V2, SKL-BVH-V2 Pro");
        // The auto tile always shows, with a recommended badge and a highlighted border, in third
        // place in the grid.
        var auto = T("wizard.console_auto");
        AddTile(WizardArt.GlyphBadge("\uE721"), auto, T("wizard.console_auto_sub"),
            () => PickConsole(ScoreboardDataSourceMode.CustomAutoProtocol, auto),
            badge: T("wizard.badge_recommended"), highlighted: true);
        Console(ScoreboardDataSourceMode.StramatelProtocol, "Stramatel", "");
        Console(ScoreboardDataSourceMode.BodetProtocol, "Bodet Scorepad", "");
        Console(ScoreboardDataSourceMode.DaktronicsProtocol, "Daktronics All Sport 5000", "");
        Console(ScoreboardDataSourceMode.SwissTimingProtocol, "Swiss Timing / Omega", "");
        // This JSON mode tile is offered only when the source is a network cable.
        if (_selection.Source == WizardSourceKind.NetworkCable)
            Console(ScoreboardDataSourceMode.FibaJsonProtocol, T("wizard.console_fiba"), "");
        var custom = T("wizard.console_custom");
        AddTile(WizardArt.GlyphBadge("\uE70F"), custom, T("wizard.console_custom_sub"), () =>
        {
            // The custom tile uses the same auto mode as the auto tile; only this flag tells them
            // apart, and it changes the tab opened on finish.
            _manualDefinition = true;
            PickConsole(ScoreboardDataSourceMode.CustomAutoProtocol, custom);
        });
    }

    // --- Step 4: connect (adaptive) -----------------------------------------

    private void BuildConnectStep()
    {
        // Step 4 takes its form from the step-1 source; anything other than camera or serial gets
        // the network form.
        if (_selection.Source == WizardSourceKind.Camera) BuildCameraConnect();
        else if (_selection.Source == WizardSourceKind.SerialCable) BuildSerialConnect();
        else BuildNetworkConnect();
    }

    private void BuildCameraConnect()
    {
        // The camera form depends on the step-3 input: the two stream kinds and the file kind take
        // a typed address, and every other kind lists discovered devices as tiles.
        switch (_selection.CameraInput)
        {
            case WizardCameraInput.Rtsp:
            case WizardCameraInput.SrtOrRtmp:
                SetHeader("wizard.address_title", "wizard.address_hint");
                // The box is pre-filled with a sample address in the scheme of the chosen stream
                // kind, and Continue stores its trimmed text as the camera source.
                _addressBox = AddLabeledBox("wizard.address_label",
                    _selection.CameraInput == WizardCameraInput.Rtsp
                        ? "rtsp://192.168.1.100:554/stream1"
                        : "srt://192.168.1.100:9000");
                ShowContinue();
                break;

            case WizardCameraInput.VideoFile:
                SetHeader("wizard.file_title", "wizard.file_hint");
                _addressBox = AddLabeledBox("wizard.file_label", "");
                // The browse button only fills the address box; the path is checked and stored
                // when Continue is pressed.
                AddSmallButton("wizard.file_browse", () =>
                {
                    var dialog = new OpenFileDialog
                    {
                        Filter = "Video & Image Files|*.mp4;*.avi;*.mkv;*.mov;*.jpg;*.jpeg;*.png|All Files|*.*"
                    };
                    // ShowDialog returns a nullable bool, so only an explicit true writes the file
                    // name; cancelling leaves the box as it was.
                    if (dialog.ShowDialog(this) == true) _addressBox.Text = dialog.FileName;
                });
                ShowContinue();
                break;

            default:
                SetHeader("wizard.device_title", "wizard.device_hint");
                // Discovery runs while the step is being built; both discovery calls get 800 as
                // their argument. Local devices are turned into strings so that every branch gives
                // a list of names.
                var found = _selection.CameraInput switch
                {
                    WizardCameraInput.Ndi => _capture.DiscoverNdiSources(800),
                    WizardCameraInput.Omt => _capture.DiscoverOmtSources(800),
                    _ => _capture.EnumerateLocalCaptureDevices(_selection.CameraInput == WizardCameraInput.DeckLink)
                        .Select(d => d.ToString()).ToList(),
                };
                StartTiles(3);
                foreach (var source in found)
                {
                    // The tile art follows the input kind; inputs without their own art get a
                    // generic glyph badge.
                    FrameworkElement art = _selection.CameraInput switch
                    {
                        WizardCameraInput.Ndi => WizardArt.SignalLogo("NDI"),
                        WizardCameraInput.Omt => WizardArt.SignalLogo("OMT"),
                        WizardCameraInput.DeckLink => WizardArt.CaptureCard(),
                        _ => WizardArt.GlyphBadge("\uE714"),
                    };
                    // Picking a discovered source skips Continue and its checks, storing the name
                    // as the camera source and jumping straight to the live step.
                    AddTile(art, source, "", () =>
                    {
                        _selection.CameraSource = source;
                        ShowStep(LastStep);
                    });
                }
                // With nothing found, an amber note explains why no tiles are shown.
                if (found.Count == 0) AddNote(T("wizard.device_none"), "AccentAmberBrush");
                // Tile mode ends here, so any card added after this point would go directly into
                // the body.
                _tiles = null;
                // Rescan rebuilds step 4, which runs discovery again.
                AddSmallButton("wizard.rescan", () => ShowStep(4));
                // Only the two discovery-based inputs also accept a manually typed source, through
                // a box and the Continue button.
                if (_selection.CameraInput is WizardCameraInput.Ndi or WizardCameraInput.Omt)
                {
                    _addressBox = AddLabeledBox("wizard.device_manual", "");
                    ShowContinue();
                }
                break;
        }
    }

    private void BuildSerialConnect()
    {
        SetHeader("wizard.serial_title", "wizard.serial_hint");
        // Sorting by "present at start" puts false first, so new adapters lead. For example, with
        // COM1 at start and COM1 and COM3 now, COM3 is listed first with a new badge.
        var ports = SerialPort.GetPortNames()
            .OrderBy(p => _portsAtStart.Contains(p))   // the new adapter first
            .ThenBy(p => p)
            .ToArray();
        StartTiles(4);
        foreach (var port in ports)
        {
            var isNew = !_portsAtStart.Contains(port);
            // A new port gets a subtitle, an emerald badge and a highlighted border; picking any
            // port stores it and goes straight to the live step.
            AddTile(WizardArt.PortBadge(port), port, isNew ? T("wizard.serial_new_port") : "", () =>
            {
                _selection.ComPort = port;
                ShowStep(LastStep);
            }, badge: isNew ? T("wizard.badge_new") : null, badgeBrush: "AccentEmeraldBrush", highlighted: isNew);
        }
        // Tiles end before the note and the rescan button; with no ports, only those two controls
        // are shown.
        _tiles = null;
        if (ports.Length == 0) AddNote(T("wizard.serial_none"), "AccentAmberBrush");
        AddSmallButton("wizard.rescan", () => ShowStep(4));
    }

    private void BuildNetworkConnect()
    {
        SetHeader("wizard.network_title", "wizard.network_hint");
        // The first view highlights the protocol's default transport; the direction tiles then
        // redraw the form for another one.
        ShowNetworkForm(ScoreboardProtocolService.GetConnectionDefaults(_selection.Protocol).NetworkTransport);
    }

    /// <summary>
    /// The network step for one way of connecting: the three directions as
    /// tiles, the console with its help text, then the address and port.
    /// </summary>
    private void ShowNetworkForm(ProtocolTransportType transport)
    {
        // The transport is stored right away, so the selection always holds the highlighted
        // direction.
        _selection.NetworkTransport = transport;
        // Text already typed is read before the body is cleared, so switching direction keeps the
        // host and port. On the first view, ShowStep has already cleared the boxes, so the stored
        // host and the protocol's default port are used.
        var hostText = _hostBox?.Text ?? _selection.NetworkHost;
        var portText = _portBox?.Text ?? ScoreboardProtocolService.GetConnectionDefaults(_selection.Protocol).NetworkPort.ToString();
        // Only the body is redrawn here, not through ShowStep, so the running search is not
        // cancelled and the header and rail stay as they are.
        PanelStepBody.Children.Clear();
        _hostBox = _portBox = null;

        var consoleName = string.IsNullOrEmpty(_pathChoice) ? T("wizard.art_console") : _pathChoice;
        // The art gets only the first word of the console name; a caption of "Alpha Beta" gives
        // "Alpha".
        var artName = consoleName.Split(' ')[0];
        var thisPc = T("wizard.art_this_pc");
        // The protocol's default transport is the one marked as recommended, whichever direction
        // is highlighted.
        var usual = ScoreboardProtocolService.GetConnectionDefaults(_selection.Protocol).NetworkTransport;

        // Each direction tile calls ShowNetworkForm again with its own transport, and the clicked
        // one becomes highlighted.
        void Direction(ProtocolTransportType way, bool toPc, bool broadcast, string title, string sub) => AddTile(
            WizardArt.Direction(artName, thisPc, toPc, broadcast),
            T(title), T(sub),
            () => ShowNetworkForm(way),
            badge: way == usual ? T("wizard.badge_recommended") : null,
            highlighted: way == transport);

        StartTiles(3);
        Direction(ProtocolTransportType.TcpClient, false, false, "wizard.network_client", "wizard.network_client_sub");
        Direction(ProtocolTransportType.TcpServer, true, false, "wizard.network_server", "wizard.network_server_sub");
        Direction(ProtocolTransportType.UdpListener, true, true, "wizard.network_udp", "wizard.network_udp_sub");
        // The tile grid ends after the three directions, so the console card and the boxes below
        // go straight into the body.
        _tiles = null;

        // An auto-width column holds the large console art and a star column holds the help text,
        // which wraps next to it.
        var top = new Grid { Margin = new Thickness(6, 12, 6, 8) };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var artBig = WizardArt.Console(_selection.Protocol);
        artBig.Margin = new Thickness(0, 0, 18, 0);
        artBig.VerticalAlignment = VerticalAlignment.Top;
        top.Children.Add(artBig);
        var help = new StackPanel();
        Grid.SetColumn(help, 1);
        var helpTitle = new TextBlock { Text = T("wizard.help_title", new() { ["console"] = consoleName }), FontSize = 15, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
        helpTitle.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        help.Children.Add(helpTitle);
        var helpBody = new TextBlock { Text = T(ConsoleHelpKey(_selection.Protocol)), FontSize = 13, TextWrapping = TextWrapping.Wrap };
        helpBody.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        help.Children.Add(helpBody);
        top.Children.Add(help);
        PanelStepBody.Children.Add(top);

        // Only the client direction needs the console's address, together with the search button.
        // The other two directions show this PC's address, which the console must be pointed at.
        if (transport == ProtocolTransportType.TcpClient)
        {
            _hostBox = AddLabeledBox("wizard.network_host", hostText);
            AddFindConsoleButton();
        }
        else
        {
            // An empty local address is shown as "?" instead of a blank.
            var ip = ScoreboardProtocolService.GetLocalIpv4Address();
            AddNote(T("wizard.network_this_pc", new() { ["address"] = string.IsNullOrEmpty(ip) ? "?" : ip }), "AccentCyanBrush");
        }
        // The port box is shown for every direction and holds either the kept text or the
        // protocol's default port.
        _portBox = AddLabeledBox("wizard.network_port", portText);
        ShowContinue();
    }

    /// <summary>
    /// Only two protocol modes have their own help text key; every other mode uses the generic one.
    /// </summary>
    private static string ConsoleHelpKey(ScoreboardDataSourceMode mode) => mode switch
    {
        ScoreboardDataSourceMode.BodetProtocol => "wizard.help_bodet",
        ScoreboardDataSourceMode.DaktronicsProtocol => "wizard.help_daktronics",
        _ => "wizard.help_generic",
    };

    private void AddFindConsoleButton()
    {
        // Results and status are created before the button and added to the body after it, so they
        // appear under the button and above the port box.
        var results = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        var status = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        status.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        // The async lambda runs as a fire-and-forget click handler; a new click cancels the search
        // still running before starting another.
        AddSmallButton("wizard.find_button", async () =>
        {
            _scanCancel?.Cancel();
            _scanCancel = new CancellationTokenSource();
            var token = _scanCancel.Token;
            // The host box is captured at search time, so a result chip only fills the box that
            // was on screen when the search began.
            var hostBox = _hostBox;
            results.Children.Clear();
            status.Text = T("wizard.finding");
            // The port is read from the box at click time; text that does not parse leaves port as
            // 0, and 0 is what gets passed to the search.
            int.TryParse(_portBox?.Text.Trim(), out var port);
            var found = await ScoreboardProtocolService.FindConsolesOnNetworkAsync(port, token);
            // After the await, the token tells whether the step changed, the window closed or a
            // newer search began; in that case the results are discarded.
            if (token.IsCancellationRequested) return;
            status.Text = T(found.Count == 0 ? "wizard.found_none" : "wizard.found_some");
            foreach (var (address, foundPort) in found)
            {
                var chip = new Button
                {
                    Content = $"{address}:{foundPort}",
                    Padding = new Thickness(12, 7, 12, 7),
                    Margin = new Thickness(0, 0, 8, 6),
                    FontWeight = FontWeights.SemiBold,
                    Cursor = Cursors.Hand,
                    BorderThickness = new Thickness(1),
                };
                chip.SetResourceReference(Button.BackgroundProperty, "BgSubCardBrush");
                chip.SetResourceReference(Button.BorderBrushProperty, "AccentCyanBrush");
                // Clicking a chip fills the host and port; nothing is validated until Continue is
                // pressed.
                chip.Click += (_, _) =>
                {
                    if (hostBox != null) hostBox.Text = address;
                    if (_portBox != null) _portBox.Text = foundPort.ToString();
                };
                results.Children.Add(chip);
            }
        });
        PanelStepBody.Children.Add(status);
        PanelStepBody.Children.Add(results);
    }

    private void ShowContinue()
    {
        // The empty rose-coloured note is where TryReadConnectInputs writes its errors, placed
        // under the step's inputs.
        _inputError = AddNote("", "AccentRoseBrush");
        BtnNext.Content = T("wizard.continue");
        BtnNext.Visibility = Visibility.Visible;
    }

    /// <summary>Read the connect step's boxes; on failure show why and stay.</summary>
    private bool TryReadConnectInputs()
    {
        // Shows the message for a key in the error note, if there is one.
        string Fail(string key) { if (_inputError != null) _inputError.Text = T(key); return key; }
        // Address, host and port are checked in that order, stopping at the first failure. Fields
        // that passed before the failure are already written to the selection.
        if (_addressBox != null)
        {
            var address = _addressBox.Text.Trim();
            if (address.Length == 0) { Fail("wizard.err_address"); return false; }
            _selection.CameraSource = address;
        }
        // Empty or whitespace-only text fails; any other text is stored as typed, after trimming.
        if (_hostBox != null)
        {
            var host = _hostBox.Text.Trim();
            if (host.Length == 0) { Fail("protocol.err_no_host"); return false; }
            _selection.NetworkHost = host;
        }
        if (_portBox != null)
        {
            // The port must be a whole number from 1 to 65535; for example "0", "70000" or "abc"
            // show the port error and stay on the step.
            if (!int.TryParse(_portBox.Text.Trim(), out var port) || port is < 1 or > 65535)
            { Fail("protocol.err_bad_port"); return false; }
            _selection.NetworkPort = port;
        }
        return true;
    }

    // --- Step 5: live -------------------------------------------------------

    private void BuildLiveStep()
    {
        // The live step has two forms: a camera preview or a data scoreboard, both under the
        // status row.
        var camera = _selection.Source == WizardSourceKind.Camera;
        SetHeader(camera ? "wizard.live_camera_title" : "wizard.live_data_title",
                  camera ? "wizard.live_camera_hint" : "wizard.live_data_hint");
        // The selection is applied each time this step is built, so going back to step 4 and
        // forward again applies it once more.
        _applySelection(_selection);       // start the source now
        // Taken after applying the selection, so the eight-second wait counts from the moment the
        // source was started.
        _liveStartedUtc = DateTime.UtcNow;

        PanelStepBody.Children.Add(BuildLiveStatusRow());
        if (camera)
        {
            _livePreview = new Image { Stretch = Stretch.Uniform };
            var preview = new Border { Height = 340, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(2), Background = Brushes.Black, Margin = new Thickness(0, 0, 0, 10) };
            preview.SetResourceReference(Border.BorderBrushProperty, "AccentCyanBrush");
            preview.Child = _livePreview;
            preview.ClipToBounds = true;
            PanelStepBody.Children.Add(preview);
        }
        else PanelStepBody.Children.Add(BuildLiveBoard());
        // The hint note stays empty until the update methods decide the wait has gone on too long.
        _liveHint = AddNote("", "TextSecondaryBrush");
        BtnNext.Content = T(camera ? "wizard.live_camera_finish" : "wizard.live_data_finish");
        BtnNext.Visibility = Visibility.Visible;
        _liveTimer.Start();
        // One tick is run right away, so status and values show before the first 250 ms interval
        // has passed.
        LiveTimer_Tick(null, EventArgs.Empty);
    }

    /// <summary>The pulsing dot and the plain-words state line.</summary>
    private FrameworkElement BuildLiveStatusRow()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 12),
        };
        // The dot starts amber; SetLiveStatus turns it emerald once data or frames arrive.
        _liveDot = new Ellipse { Width = 14, Height = 14, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        _liveDot.SetResourceReference(Shape.FillProperty, "AccentAmberBrush");
        // Opacity runs from 1 down to 0.25 in 0.7 s and back, so one pulse takes 1.4 s and repeats
        // forever.
        _liveDot.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0.25, TimeSpan.FromSeconds(0.7))
        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        row.Children.Add(_liveDot);
        // The status text starts as the waiting message, and SetLiveStatus replaces it on the
        // first tick.
        _liveStatus = new TextBlock { Text = T("wizard.live_waiting"), FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, MaxWidth = 820 };
        row.Children.Add(_liveStatus);
        return row;
    }

    /// <summary>A small scoreboard: scores, clock, shot clock and period.</summary>
    private FrameworkElement BuildLiveBoard()
    {
        // Every digit block starts as "--" in a monospaced font, so empty and filled values line
        // up.
        TextBlock Digit(double size, Brush brush) => new()
        {
            Text = "--",
            FontSize = size,
            FontWeight = FontWeights.Bold,
            FontFamily = new FontFamily("Consolas"),
            Foreground = brush,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Fixed colours give the board a scoreboard look that does not change with the theme
        // brushes.
        var amber = new SolidColorBrush(Color.FromRgb(255, 176, 32));
        var red = new SolidColorBrush(Color.FromRgb(255, 69, 58));
        var green = new SolidColorBrush(Color.FromRgb(52, 211, 123));
        var caption = new SolidColorBrush(Color.FromRgb(154, 164, 178));
        StackPanel Slot(string captionKey, TextBlock digit)
        {
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new TextBlock { Text = T(captionKey), FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = caption, HorizontalAlignment = HorizontalAlignment.Center });
            stack.Children.Add(digit);
            return stack;
        }
        // Home and away share the large red style; the game clock is medium amber, and the shot
        // clock and period are smaller.
        _boardHome = Digit(76, red);
        _boardAway = Digit(76, red);
        _boardTime = Digit(60, amber);
        _boardShot = Digit(36, green);
        _boardPeriod = Digit(36, amber);

        var center = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        center.Children.Add(Slot("wizard.board_time", _boardTime));
        var row = new UniformGrid { Columns = 2, Margin = new Thickness(0, 6, 0, 0) };
        row.Children.Add(Slot("wizard.board_shot", _boardShot));
        row.Children.Add(Slot("wizard.board_period", _boardPeriod));
        center.Children.Add(row);

        var board = new Grid();
        board.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Column widths of 1, 1.3 and 1 star split a 660-pixel board into 200, 260 and 200 pixels,
        // giving the centre column the most room.
        board.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
        board.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var home = Slot("wizard.board_home", _boardHome);
        var away = Slot("wizard.board_away", _boardAway);
        Grid.SetColumn(center, 1);
        Grid.SetColumn(away, 2);
        board.Children.Add(home);
        board.Children.Add(center);
        board.Children.Add(away);

        // The dark frame wraps the board; its side margins of 40 keep it narrower than the body.
        var holder = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(10, 13, 18)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(43, 49, 59)),
            BorderThickness = new Thickness(4),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(20, 18, 20, 18),
            Margin = new Thickness(40, 0, 40, 12),
        };
        holder.Child = board;
        return holder;
    }

    private void LiveTimer_Tick(object? sender, EventArgs e)
    {
        // The flag turns true once eight or more seconds have passed since the live step began,
        // and it only decides whether the trouble hint shows.
        var waitedLong = (DateTime.UtcNow - _liveStartedUtc).TotalSeconds >= NoDataHintAfterSeconds;
        if (_selection.Source == WizardSourceKind.Camera) UpdateCameraLive(waitedLong);
        else UpdateDataLive(waitedLong);
    }

    private void UpdateCameraLive(bool waitedLong)
    {
        // A frame is read on every tick and disposed at the end of the method.
        using var frame = _capture.ReadFrame();
        // Both a null frame and an empty frame count as no signal.
        var ok = frame != null && !frame.Empty();
        SetLiveStatus(ok, ok ? T("wizard.live_camera_ok") : T("wizard.live_waiting"));
        // The bitmap is made from the frame before the frame is disposed, and it replaces the
        // previous preview image.
        if (ok && _livePreview != null) _livePreview.Source = frame!.ToWriteableBitmap();
        // The camera trouble hint shows only when there is no frame and the eight-second wait has
        // passed; otherwise it is cleared.
        if (_liveHint != null)
            _liveHint.Text = !ok && waitedLong ? T("wizard.live_camera_trouble") : "";
    }

    private void UpdateDataLive(bool waitedLong)
    {
        // Null, empty or whitespace values show as "--", the same placeholder the board starts
        // with.
        string Shown(string? value) => string.IsNullOrWhiteSpace(value) ? "--" : value;
        // Data counts as live only while the service has data and does not mark it stale, so old
        // data turns the status back to amber.
        var live = _protocol.HasLiveData && !_protocol.IsLiveDataStale;
        var status = _protocol.GetLinkStatusText();
        // When the service reports a detected sub-protocol, a recognized message with its name is
        // put in front of the link status.
        if (!string.IsNullOrEmpty(_protocol.DetectedSubProtocolName))
            status = T("wizard.live_recognized", new() { ["name"] = _protocol.DetectedSubProtocolName }) + "  " + status;
        SetLiveStatus(live, status);

        var values = _protocol.GetActiveFieldsDictionary();
        string V(string key) => values.TryGetValue(key, out var v) ? v : "";
        // The board keeps its dashes until the first data arrives. After that, each field is
        // looked up by key, and a key that is missing shows "--".
        if (_boardTime != null && _protocol.HasLiveData)
        {
            _boardTime.Text = Shown(V("Time"));
            _boardHome!.Text = Shown(V("HomeScore"));
            _boardAway!.Text = Shown(V("AwayScore"));
            _boardShot!.Text = Shown(V("ShotClock"));
            _boardPeriod!.Text = Shown(V("Period"));
        }

        if (_liveHint == null) return;
        // No hint while live or before eight seconds. After that, the console mode with its own
        // help key gets its own hint first, then serial sources get the serial hint, and
        // everything else gets the network one.
        _liveHint.Text = live || !waitedLong ? "" :
            _selection.Protocol == ScoreboardDataSourceMode.DaktronicsProtocol ? T("wizard.live_daktronics_hint") :
            _selection.Source == WizardSourceKind.SerialCable ? T("wizard.live_serial_trouble") :
            T("wizard.live_network_trouble");
    }

    /// <summary>One line: amber while waiting, green the moment data is flowing.</summary>
    private void SetLiveStatus(bool live, string text)
    {
        // Only the live step builds the status line, so on any other step this does nothing.
        if (_liveStatus == null) return;
        _liveStatus.Text = text;
        // The text and the dot switch between emerald and amber together, through resource
        // references that follow theme changes.
        _liveStatus.SetResourceReference(TextBlock.ForegroundProperty, live ? "AccentEmeraldBrush" : "AccentAmberBrush");
        _liveDot?.SetResourceReference(Shape.FillProperty, live ? "AccentEmeraldBrush" : "AccentAmberBrush");
    }

    // --- navigation -------------------------------------------------------

    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
        // On step 1 the Back button carries the manual label and closes the window, leaving
        // FinishedOnTab unset.
        if (_step == 1) { Close(); return; }
        // Going back rebuilds the previous step from scratch, while the values already stored in
        // the selection are kept.
        ShowStep(_step - 1);
    }

    private void BtnNext_Click(object sender, RoutedEventArgs e)
    {
        // Step 4 only moves on when its inputs pass the check; a failure leaves the error text
        // shown and the step unchanged.
        if (_step == 4)
        {
            if (TryReadConnectInputs()) ShowStep(LastStep);
            return;
        }
        // Step 5: tell the main window which tab to open, then close.
        FinishedOnTab = _selection.Source == WizardSourceKind.Camera ? 1 : _manualDefinition ? 2 : 4;
        Close();
    }

    internal void ShowStepForSnapshot(int step, WizardSourceKind source)
    {
        // Jumps straight to a step with a preset source, without the earlier picks; data sources
        // get a fixed console name as their step-3 answer.
        _selection.Source = source;
        _pathChoice = source == WizardSourceKind.Camera ? "" : "Stramatel";
        ShowStep(step);
    }
}
