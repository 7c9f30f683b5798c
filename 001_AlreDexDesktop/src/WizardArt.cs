using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace AlreDex.Desktop
{
    // ---------------------------------------------------------------------
    // Wizard illustrations: schematic drawings of devices and connections,
    // shown in the wizard steps.
    //
    // These are deliberately schematic rather than photorealistic: a flat
    // outline, one highlighted subject, and nothing to misread at a
    // distance. Colours resolve through resource keys, so they follow the
    // operator's theme instead of freezing the dark palette in place.
    //
    // One convention runs through all of them: the subject is drawn in
    // the accent colour and everything else is muted line-art.
    // ---------------------------------------------------------------------
    internal static class WizardArt
    {
        /// <summary>
        /// Brush resource keys, not brushes: they are resolved with SetResourceReference, so a
        /// theme change recolours every drawing already on screen.
        /// </summary>
        private const string Accent = "AccentCyanBrush";
        private const string Muted = "TextSecondaryBrush";
        private const string Panel = "BgInputBrush";
        private const string Amber = "AccentAmberBrush";
        private const string Green = "AccentEmeraldBrush";

        // Drawn on a fixed canvas and scaled as a whole, so the proportions
        // survive whatever height the step can spare.
        private static Viewbox Canvas(double width, double height, double shownHeight, params UIElement[] parts)
        {
            // The canvas keeps the fixed design size; only the Viewbox below decides the displayed
            // size, so every coordinate in the drawings is in these design units.
            Canvas canvas = new Canvas { Width = width, Height = height };
            foreach (UIElement part in parts)
            {
                canvas.Children.Add(part);
            }
            // Uniform stretch scales both axes by the same factor: a 170x90 canvas shown at height
            // 140 is about 264 wide.
            return new Viewbox
            {
                Height = shownHeight,
                Stretch = Stretch.Uniform,
                Child = canvas,
            };
        }

        /// <summary>
        /// A null fill or stroke leaves that property unset, so the shape draws without it;
        /// thickness is ignored when there is no stroke.
        /// </summary>
        private static T Styled<T>(T shape, string? fill, string? stroke, double thickness) where T : Shape
        {
            if (fill != null)
            {
                shape.SetResourceReference(Shape.FillProperty, fill);
            }
            if (stroke != null)
            {
                shape.SetResourceReference(Shape.StrokeProperty, stroke);
                shape.StrokeThickness = thickness;
            }
            return shape;
        }

        private static Rectangle Box(double x, double y, double w, double h, double radius, string? fill,
            string? stroke = null, double thickness = 2)
        {
            // Radius is applied to both corners' axes alike, so boxes always get circular, not
            // elliptical, rounding.
            Rectangle rect = Styled(new Rectangle { Width = w, Height = h, RadiusX = radius, RadiusY = radius }, fill, stroke, thickness);
            System.Windows.Controls.Canvas.SetLeft(rect, x);
            System.Windows.Controls.Canvas.SetTop(rect, y);
            return rect;
        }

        private static Ellipse Dot(double cx, double cy, double radius, string? fill, string? stroke = null, double thickness = 2)
        {
            // Positioned by centre: the canvas offset is the centre minus the radius on each axis.
            Ellipse dot = Styled(new Ellipse { Width = radius * 2, Height = radius * 2 }, fill, stroke, thickness);
            System.Windows.Controls.Canvas.SetLeft(dot, cx - radius);
            System.Windows.Controls.Canvas.SetTop(dot, cy - radius);
            return dot;
        }

        private static Path Line(string data, string stroke, double thickness = 3, string? fill = null)
        {
            // Path data uses the WPF path mini-language; an invalid string throws here when the
            // drawing is built, not when it is shown.
            Path path = new Path { Data = Geometry.Parse(data) };
            path.StrokeLineJoin = PenLineJoin.Round;
            // Round caps and joins keep short strokes and arrow heads from looking clipped at
            // small scales.
            path.StrokeStartLineCap = path.StrokeEndLineCap = PenLineCap.Round;
            // Argument order differs from Styled: stroke is required and the fill is optional and
            // last.
            return Styled(path, fill, stroke, thickness);
        }

        private static TextBlock Label(double x, double y, double width, string text, double size, string brush, bool bold = true)
        {
            // Text is centred within the given width, so x is the left edge of that band, not the
            // text's centre.
            TextBlock label = new TextBlock
            {
                Text = text,
                Width = width,
                FontSize = size,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = TextAlignment.Center,
            };
            // Foreground tracks the theme through the resource key like the shapes do.
            label.SetResourceReference(TextBlock.ForegroundProperty, brush);
            System.Windows.Controls.Canvas.SetLeft(label, x);
            System.Windows.Controls.Canvas.SetTop(label, y);
            return label;
        }

        // ---------------------------------------------------------------
        // Camera mode: a camera pointed at the scoreboard display.
        // ---------------------------------------------------------------
        public static FrameworkElement CameraOnBoard()
        {
            // Design canvas 170x90 shown 140 high; the camera is the accented subject, the board
            // it films is muted.
            return Canvas(170, 90, 140,
                // Matrix display it photographs
                Box(2, 12, 74, 52, 6, Panel, Muted),
                Label(2, 16, 74, "78:74", 19, Amber),
                Box(16, 44, 46, 12, 3, null, Muted, 1.5),
                Label(16, 43, 46, "5:42", 9, Green),

                // The camera itself
                Line("M84,38 L104,38 M98,32 L104,38 L98,44", Muted),
                Box(112, 22, 42, 32, 6, null, Accent, 3),
                Dot(133, 38, 9, null, Accent, 3),
                Line("M154,31 L168,24 L168,52 L154,45 Z", Accent),

                // Stand
                Line("M133,54 L133,70 M120,78 L133,70 L146,78", Muted));
        }

        // ---------------------------------------------------------------
        // Serial data connector.
        // ---------------------------------------------------------------
        public static FrameworkElement SerialPlug()
        {
            // Same 170x90 canvas and 140 height as the camera picture, so the two steps line up in
            // size.
            return Canvas(170, 90, 140,
                // Cable into the back of the housing
                Line("M6,45 C30,45 30,45 44,45", Muted, 6),
                Box(44, 30, 14, 30, 2, Panel, Muted),

                // Housing with its nine pin holes in two rows
                Line("M58,22 L150,22 L141,68 L67,68 Z", Accent, 3, Panel),
                Dot(70, 37, 3.5, Amber), Dot(87, 37, 3.5, Amber), Dot(104, 37, 3.5, Amber),
                Dot(121, 37, 3.5, Amber), Dot(138, 37, 3.5, Amber),
                Dot(78, 54, 3.5, Amber), Dot(95, 54, 3.5, Amber), Dot(112, 54, 3.5, Amber),
                Dot(129, 54, 3.5, Amber),

                Dot(47, 18, 0, null, null, 2));
        }

        /// <summary>
        /// Network connector: housing in accent with four amber contact strips on the jack face.
        /// </summary>
        public static FrameworkElement NetworkPlug()
        {
            return Canvas(170, 90, 140,
                Line("M6,48 L42,48", Muted, 8),
                Line("M42,26 L124,26 L124,70 L42,70 Z", Accent, 3, Panel),
                // The modular jack with its tab
                Line("M124,34 L156,34 L156,62 L124,62", Accent),
                Line("M66,70 L66,82 L100,82 L100,70", Muted),
                Box(130, 38, 4, 20, 1, Amber), Box(137, 38, 4, 20, 1, Amber),
                Box(144, 38, 4, 20, 1, Amber), Box(151, 38, 3, 20, 1, Amber));
        }

        // ---------------------------------------------------------------
        // A round badge around an emoji symbol.
        // ---------------------------------------------------------------
        public static FrameworkElement SportBadge(string symbol)
        {
            // Fixed 84x84 grid; the ellipse has no size of its own and fills the grid, so the
            // badge stays round.
            Grid badge = new Grid { Width = 84, Height = 84 };
            badge.Children.Add(Styled(new Ellipse(), Panel, Accent, 2));
            TextBlock glyph = new TextBlock
            {
                Text = symbol,
                FontFamily = new FontFamily("Segoe UI Emoji, Segoe UI Symbol"),
                FontSize = 40,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            glyph.SetResourceReference(TextBlock.ForegroundProperty, Accent);
            badge.Children.Add(glyph);
            return badge;
        }

        // The same round badge around a Segoe MDL2 glyph.
        public static FrameworkElement GlyphBadge(string glyph)
        {
            // Slightly smaller than the emoji badge, 78 against 84.
            Grid badge = new Grid { Width = 78, Height = 78 };
            badge.Children.Add(Styled(new Ellipse(), Panel, Accent, 2));

            TextBlock mark = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 34,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            mark.SetResourceReference(TextBlock.ForegroundProperty, Accent);
            badge.Children.Add(mark);
            return badge;
        }

        // A named box with signal arcs going out to the right.
        public static FrameworkElement SignalLogo(string name)
        {
            // Canvas shown at its design height of 78, so the drawing appears unscaled.
            return Canvas(120, 78, 78,
                Box(6, 20, 74, 44, 8, Panel, Accent, 3),
                Label(6, 28, 74, name, 22, Accent),
                // Outbound sweep rings open towards the right
                Line("M90,32 A14,14 0 0 1 90,52", Muted),
                Line("M99,24 A25,25 0 0 1 99,60", Muted),
                Line("M108,16 A36,36 0 0 1 108,68", Muted));
        }

        public static FrameworkElement CaptureCard()
        {
            return Canvas(120, 78, 78,
                Box(14, 18, 90, 40, 3, Panel, Accent, 3),
                // vertical level meter on the left
                Box(4, 12, 10, 58, 2, null, Muted),
                Dot(9, 28, 3, Amber), Dot(9, 42, 3, Amber), Dot(9, 56, 3, Amber),
                Box(44, 26, 24, 22, 2, Muted),
                Line("M26,58 L26,66 L92,66 L92,58", Amber));
        }

        // ---------------------------------------------------------------
        // A score display on its hardware box.
        // ---------------------------------------------------------------
        public static FrameworkElement ConsoleBoard(string left, string right)
        {
            // A long left or right score can overflow the 112-wide label; the text is centred, not
            // shrunk.
            return Canvas(120, 70, 66,
                // Score display
                Box(4, 4, 112, 50, 7, Panel, Accent, 2.5),
                Label(4, 9, 112, left + " : " + right, 24, Amber),
                // Stand and base below the display
                Box(44, 54, 32, 7, 1, Muted),
                Box(28, 61, 64, 5, 2, Muted));
        }

        // ---------------------------------------------------------------
        // The console the operator selects. Every console family gets its
        // own little model. A photograph, when one has been supplied,
        // always wins over the drawing.
        // ---------------------------------------------------------------
        public static FrameworkElement Console(Services.ScoreboardDataSourceMode mode)
        {
            // Both binary40 and ascii26 modes share one family, so they share one photo and one
            // drawing.
            string family = mode switch
            {
                Services.ScoreboardDataSourceMode.StramatelProtocol => "stramatel",
                Services.ScoreboardDataSourceMode.BodetProtocol => "bodet",
                Services.ScoreboardDataSourceMode.DaktronicsProtocol => "daktronics",
                Services.ScoreboardDataSourceMode.SwissTimingProtocol => "swisstiming",
                Services.ScoreboardDataSourceMode.Binary40Basketball or Services.ScoreboardDataSourceMode.Ascii26Protocol => "skorled",
                _ => "generic",
            };

            // Photos are looked up next to the executable, in Consoles/<family>.png.
            string photo = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Consoles", family + ".png");
            if (System.IO.File.Exists(photo))
            {
                // Width is deliberately left free, so landscape photographs
                // keep their sides; only the height is fixed.
                try
                {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the file fully during EndInit, so the file is not held open and
                    // read errors surface inside this try.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    // Decoding at 200 pixels high keeps memory small while staying sharp at the
                    // 104 display height.
                    image.DecodePixelHeight = 200;
                    image.UriSource = new Uri(photo);
                    image.EndInit();
                    return new Image { Source = image, Height = 104, Stretch = Stretch.Uniform };
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is NotSupportedException || ex is FormatException || ex is UnauthorizedAccessException)
                {
                    // Fall back to the drawing rather than showing a broken image. FormatException
                    // covers a bad address and a corrupt file (FileFormatException).
                    Services.AppLog.Warn("Console photo could not be read: " + ex.Message);
                }
            }
            // Reached when there is no photo or it failed to load; unknown modes get the 4x2
            // keypad with two displays.
            return family switch
            {
                "bodet" => TouchConsole(),
                "daktronics" => KeypadConsole(columns: 8, rows: 3, displays: 1),
                "stramatel" => KeypadConsole(columns: 5, rows: 3, displays: 2),
                "swisstiming" => KeypadConsole(columns: 6, rows: 2, displays: 3),
                "skorled" => LedConsole(),
                _ => KeypadConsole(columns: 4, rows: 2, displays: 2),
            };
        }

        // A screen framed in its housing, with one button below it.
        private static FrameworkElement TouchConsole()
        {
            // Touch console: the screen is the subject, with only a single muted button below.
            return Canvas(150, 104, 104,
                Box(16, 4, 118, 92, 9, Panel, Accent, 3),
                Box(26, 13, 98, 62, 3, null, Muted, 1.5),
                Label(26, 18, 98, "78 : 74", 20, Amber),
                Label(26, 48, 98, "5:42", 15, Green),
                Dot(75, 86, 4.5, null, Muted, 1.5));
        }

        // A central LED display flanked by four blocks of keys, with a green
        // and a red button underneath.
        private static FrameworkElement LedConsole()
        {
            List<UIElement> parts = new()
            {
                Line("M16,8 L184,8 L198,92 L2,92 Z", Accent, 3, Panel),
                Box(58, 15, 84, 48, 2, null, Muted, 1.5),
                Label(58, 20, 84, "0  10:00  0", 11, Amber),
                Label(58, 38, 84, "24", 15, Green),
            };
            // Adds a columns x rows grid of square keys; keys are 2.5 smaller than the step,
            // leaving a gap.
            void Keys(double left, double top, int columns, int rows, double step)
            {
                for (int row = 0; row < rows; row++)
                {
                    for (int col = 0; col < columns; col++)
                    {
                        parts.Add(Box(left + (col * step), top + (row * step), step - 2.5, step - 2.5, 1.5, null, Muted, 1.2));
                    }
                }
            }
            // Four 3x3 blocks, two each side of the display; the lower blocks sit 6 units further
            // out.
            Keys(22, 16, 3, 3, 10);
            Keys(16, 54, 3, 3, 10);
            Keys(150, 16, 3, 3, 10);
            Keys(156, 54, 3, 3, 10);
            parts.Add(Box(76, 70, 22, 11, 3, Green, stroke: null, thickness: 2));
            parts.Add(Box(102, 70, 22, 11, 3, "AccentRoseBrush", stroke: null, thickness: 2));
            // Wider 200x100 canvas shown at the same 104 height as the keypad consoles.
            return Canvas(200, 100, 104, parts.ToArray());
        }

        // The keypad controllers: a trapezoidal housing with rows of keys,
        // and one or more numeric displays at the top.
        private static FrameworkElement KeypadConsole(int columns, int rows, int displays)
        {
            List<UIElement> parts = new()
            {
                Line("M18,4 L132,4 L146,100 L4,100 Z", Accent, 3, Panel),
            };

            // Number displays across the top.
            double slot = 96.0 / displays;
            // The 96-unit band starting at x=27 is split evenly: with 2 displays each slot is 48
            // wide, the box 44.
            for (int lamp = 0; lamp < displays; lamp++)
            {
                parts.Add(Box(27 + (lamp * slot), 11, slot - 4, 24, 2, null, Muted, 1.5));
                // One display shows both scores; otherwise the first and last show a score each
                // and any middle ones show the period.
                parts.Add(Label(27 + (lamp * slot), 13, slot - 4,
                    displays == 1 ? "78:74" : lamp == 0 ? "78" : lamp == displays - 1 ? "74" : "5", 15, Amber));
            }

            // Keys, trapezoid-shaped: each row down is a little wider.
            double top = 44;
            // Keys share a 50-unit band from y=44: with 3 rows each row is about 16.7 high.
            double rowHeight = 50.0 / rows;
            for (int row = 0; row < rows; row++)
            {
                // Inset shrinks by 3 per row, widening each row: row 0 spans 110 units, row 2
                // spans 122.
                double inset = 20 - (row * 3);
                double usable = 150 - (inset * 2);
                double keyWidth = usable / columns;
                for (int col = 0; col < columns; col++)
                {
                    // The first key of the top row is outlined green as the start key; the rest
                    // are muted.
                    parts.Add(Box(inset + (col * keyWidth) + 2, top + (row * rowHeight),
                        keyWidth - 4, rowHeight - 5, 2, null, row == 0 && col == 0 ? Green : Muted, 1.5));
                }
            }

            return Canvas(150, 104, 104, parts.ToArray());
        }

        // ---------------------------------------------------------------
        // Which way the data travelled. The arrow is the whole message.
        // ---------------------------------------------------------------
        public static FrameworkElement Direction(string consoleLabel, string computerLabel, bool toThisComputer, bool broadcast)
        {
            // The arrow points right, toward the highlighted box, when data comes to this
            // computer; otherwise it points left.
            string head = toThisComputer ? "M62,31 L108,31 M100,23 L108,31 L100,39" : "M108,31 L62,31 M70,23 L62,31 L70,39";
            return Canvas(170, 72, 72,
                Box(2, 8, 56, 44, 6, Panel, Muted), Label(2, 21, 56, consoleLabel, 11, Muted),
                Box(112, 8, 56, 44, 6, Panel, Accent, 2.5), Label(112, 21, 56, computerLabel, 11, Accent),
                broadcast
                    ? Line("M68,31 l5,-6 l5,12 l5,-12 l5,12 l5,-12 l5,6 M100,23 L108,31 L100,39", Green)
                    : Line(head, Green));
        }

        public static FrameworkElement PortBadge(string port)
        {
            // The port name is centred in a 96-wide band; the five dots suggest a connector's
            // pins.
            return Canvas(120, 70, 66,
                Line("M12,6 L108,6 L98,50 L22,50 Z", Accent, 3, Panel),
                Label(12, 13, 96, port, 22, Accent),
                Dot(36, 42, 2, Amber), Dot(48, 42, 2, Amber), Dot(60, 42, 2, Amber), Dot(72, 42, 2, Amber), Dot(84, 42, 2, Amber));
        }
    }
}
