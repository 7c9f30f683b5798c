/*
 * Swaps the application's shared brushes between two palettes at runtime and announces each
 * switch. ApplyTheme reduces its argument to "light" or "dark", rebuilds each keyed brush through
 * SetBrush, SetLinear and SetRadial (each freezes its brush before storing it), and then raises
 * ThemeChanged; ToggleTheme goes through the same path. Both palettes write the same nineteen
 * resource keys, so a switch in either direction replaces every brush the other palette set.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace AlreDex.Desktop.Services
{
    /// <summary>
    /// Global theme switching hub: replaces the brushes in the application resources at runtime
    /// (Light/Dark, Light by default). Every control on a page that uses a DynamicResource
    /// (bg/border/text/accent ...) changes colour at once.
    /// </summary>
    public static class ThemeManager
    {
        /// <summary>
        /// Starts as "light", but no brushes are written until ApplyTheme runs, so until then the
        /// resources keep whatever values were defined elsewhere.
        /// </summary>
        public static string CurrentTheme { get; private set; } = "light";

        /// <summary>
        /// Raised on every ApplyTheme call that finds application resources, even when the theme
        /// did not change, and not raised when there are none.
        /// </summary>
        public static event Action<string> ThemeChanged;

        public static void ApplyTheme(string theme)
        {
            // Any value other than "light" in any letter case, including null, selects dark:
            // "LIGHT" gives "light" and "blue" gives "dark".
            CurrentTheme = string.Equals(theme, "light", StringComparison.OrdinalIgnoreCase) ? "light" : "dark";
            var res = Application.Current?.Resources;
            // CurrentTheme is updated before this check, so without an application the name
            // changes even though no brushes are replaced and no event fires.
            if (res is null) return;

            if (CurrentTheme == "dark")
            {
                // ── Dark ────────────────────────
                SetBrush(res, "BgMainBrush", "#0D1015");
                // Eight-digit codes are #AARRGGBB, so this brush is partly transparent, while
                // six-digit codes are fully opaque.
                SetBrush(res, "BgHeaderBrush", "#B30E1116");
                SetBrush(res, "BgCardBrush", "#D9161A22");
                SetBrush(res, "BgSubCardBrush", "#E61C2129");
                SetBrush(res, "BgInputBrush", "#F20F1318");
                SetLinear(res, "BgGradientBrush", "#0A0C10", "#141821", "#0C1016");
                // The arguments are centre x, centre y, radius x and radius y in relative units,
                // then the inner, middle and outer colours. The outer colour's alpha is 00, so the
                // glow fades to fully transparent at its edge.
                SetRadial(res, "GlowWarmBrush", 0.06, 0.0, 0.55, 0.75, "#52E5484D", "#1AE5484D", "#00E5484D");
                SetRadial(res, "GlowCoolBrush", 0.96, 1.0, 0.6, 0.85, "#4A3D8BFD", "#183D8BFD", "#003D8BFD");
                SetBrush(res, "BgHoverBrush", "#232A34");
                SetBrush(res, "BorderMainBrush", "#262D37");
                SetBrush(res, "BorderStrongBrush", "#36404D");
                SetBrush(res, "TextPrimaryBrush", "#E7EAEE");
                SetBrush(res, "TextSecondaryBrush", "#8A94A3");
                SetBrush(res, "TextMutedBrush", "#5D6674");
                SetBrush(res, "AccentCyanBrush", "#3D8BFD");
                SetBrush(res, "AccentEmeraldBrush", "#2EB872");
                SetBrush(res, "AccentRoseBrush", "#E5484D");
                SetBrush(res, "AccentAmberBrush", "#F0A43A");
                SetBrush(res, "AccentSoftBrush", "#1A2C47");
            }
            else
            {
                // ── Light ──────────────────
                SetBrush(res, "BgMainBrush", "#F3F4F6");
                SetBrush(res, "BgHeaderBrush", "#CCFFFFFF");
                SetBrush(res, "BgCardBrush", "#E6FFFFFF");
                SetBrush(res, "BgSubCardBrush", "#F2F7F8FA");
                SetBrush(res, "BgInputBrush", "#FFFFFF");
                SetLinear(res, "BgGradientBrush", "#F7F8FA", "#EDEFF4", "#F4F5F8");
                SetRadial(res, "GlowWarmBrush", 0.06, 0.0, 0.55, 0.75, "#24E5484D", "#0AE5484D", "#00E5484D");
                SetRadial(res, "GlowCoolBrush", 0.96, 1.0, 0.6, 0.85, "#262B6FE0", "#0A2B6FE0", "#002B6FE0");
                SetBrush(res, "BgHoverBrush", "#EEF0F3");
                SetBrush(res, "BorderMainBrush", "#E1E4E8");
                SetBrush(res, "BorderStrongBrush", "#C9CED6");
                SetBrush(res, "TextPrimaryBrush", "#14181F");
                SetBrush(res, "TextSecondaryBrush", "#5B6472");
                SetBrush(res, "TextMutedBrush", "#8C95A3");
                // The rich blue accent looks greyish on a white background, so a saturated deep blue
                // is used for readability.
                SetBrush(res, "AccentCyanBrush", "#2B6FE0");
                SetBrush(res, "AccentEmeraldBrush", "#1E9A5A");
                SetBrush(res, "AccentRoseBrush", "#D23B40");
                SetBrush(res, "AccentAmberBrush", "#C97C12");
                SetBrush(res, "AccentSoftBrush", "#E3EDFD");
            }

            // Notify subscribers that the theme has changed
            ThemeChanged?.Invoke(CurrentTheme);
        }

        public static void ToggleTheme()
        {
            // Anything other than exactly "dark" counts as light, so each toggle moves to the
            // other of the two names.
            ApplyTheme(CurrentTheme == "dark" ? "light" : "dark");
        }

        /// <summary>
        /// ConvertFromString accepts colour names or # codes. An invalid string throws, which would
        /// stop ApplyTheme partway with only some brushes replaced and no event raised.
        /// </summary>
        private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

        private static void SetLinear(ResourceDictionary res, string key, string c0, string c1, string c2)
        {
            // The three stops at 0, 0.5 and 1 run diagonally from the top-left to the bottom-right
            // corner of the filled area, in relative coordinates.
            var b = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1)
            };
            b.GradientStops.Add(new GradientStop(C(c0), 0.0));
            b.GradientStops.Add(new GradientStop(C(c1), 0.5));
            b.GradientStops.Add(new GradientStop(C(c2), 1.0));
            // Freezing makes the brush read-only and usable across threads. A new instance is
            // stored under the key each time, so DynamicResource users receive a replacement brush
            // rather than a changed one.
            b.Freeze();
            res[key] = b;
        }

        private static void SetRadial(ResourceDictionary res, string key, double cx, double cy, double rx, double ry, string c0, string c1, string c2)
        {
            // Center and GradientOrigin coincide, so the gradient spreads evenly outward from that
            // point, and both radii are relative to the filled area.
            var b = new RadialGradientBrush
            {
                Center = new Point(cx, cy),
                GradientOrigin = new Point(cx, cy),
                RadiusX = rx,
                RadiusY = ry
            };
            b.GradientStops.Add(new GradientStop(C(c0), 0.0));
            b.GradientStops.Add(new GradientStop(C(c1), 0.5));
            b.GradientStops.Add(new GradientStop(C(c2), 1.0));
            b.Freeze();
            res[key] = b;
        }

        private static void SetBrush(ResourceDictionary res, string key, string hex)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            // The ResourceDictionary indexer either replaces the existing entry or adds the key if
            // it is missing.
            res[key] = b;
        }
    }
}
