/*
 * Connects the main window's toolbar and settings controls to the theme, borderless fullscreen,
 * OCR filter configuration and interface language. Theme and fullscreen handlers change state and
 * then rebuild the matching icon and tooltip through IconGlyph. Filter changes are copied from the
 * controls into the shared _ocrPipeline.Config, echoed back into value labels, and saved as the
 * last session. Handlers that read controls return early while _isInitializing is set.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using AlreDex.Desktop.Vision;
using AlreDex.Desktop.Services;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using System.Windows.Threading;

namespace AlreDex.Desktop
{
    public partial class MainWindow : System.Windows.Window
    {
        // Toolbar handlers
        // The toggle shows the theme the action would switch to — never the current theme.
        // The action icons are pure glyphs; tooltips drive both value and affordance meaning.
        private void BtnThemeToggle_Click(object sender, RoutedEventArgs e)
        {
            ThemeManager.ToggleTheme();
        }

        /// <summary>
        /// Builds a centered glyph TextBlock; the font list lets WPF fall back to the second family
        /// when the first is not installed.
        /// </summary>
        private static TextBlock IconGlyph(string glyph, double size)
        {
            return new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = size,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
        }

        private void UpdateThemeButtonLabel()
        {
            // Any theme name other than the literal "dark" counts as light here, so the button
            // then offers dark mode.
            bool isDark = ThemeManager.CurrentTheme == "dark";
            BtnThemeToggle.Content = IconGlyph(isDark ? "\uE793" : "\uE708", 15);
            BtnThemeToggle.ToolTip = I18nService.T(isDark ? "app.theme_light" : "app.theme_dark");
        }

        private void UpdateHeaderLogo()
        {
            // The dark theme gets logo.png and every other theme gets logo_light.png, loaded as a
            // pack resource from the application's Assets folder.
            string name = ThemeManager.CurrentTheme == "dark" ? "logo.png" : "logo_light.png";
            ImgHeaderLogo.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/" + name));
        }

        private void UpdateFullscreenButtonLabel()
        {
            string glyph = _isBorderlessFullscreen ? "\uE73F" : "\uE740"; // BackToWindow : FullScreen
            BtnFullscreen.Content = IconGlyph(glyph, 14);
            BtnFullscreen.ToolTip = I18nService.T(_isBorderlessFullscreen ? "app.exit_fullscreen" : "app.fullscreen");
        }

        private void BtnFullscreen_Click(object sender, RoutedEventArgs e)
        {
            ToggleBorderlessFullscreen();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F11)
            {
                ToggleBorderlessFullscreen();
            }
        }

        private void ToggleBorderlessFullscreen()
        {
            // The flag is flipped first because the label update at the end reads it.
            _isBorderlessFullscreen = !_isBorderlessFullscreen;

            if (_isBorderlessFullscreen)
            {
                WindowStyle = WindowStyle.None;
                // Passing through Normal makes the following Maximized a real state change, so the
                // maximize applies again under the borderless style even if the window was already
                // maximized.
                WindowState = System.Windows.WindowState.Normal;
                WindowState = System.Windows.WindowState.Maximized;
            }
            else
            {
                // Leaving fullscreen restores the border but keeps the window maximized rather
                // than returning to an earlier size.
                WindowStyle = WindowStyle.SingleBorderWindow;
                WindowState = System.Windows.WindowState.Maximized;
            }

            UpdateFullscreenButtonLabel();
        }

        private void FilterControl_Changed(object sender, RoutedEventArgs e)
        {
            // Skips events raised while controls are being filled, so loading values neither
            // rewrites the config nor saves a session.
            if (_isInitializing) return;

            _ocrPipeline.Config.AutoThreshold = ChkAutoThreshold.IsChecked ?? false;
            // Auto threshold is stored first so the manual controls' enabled state follows the new
            // setting.
            UpdateManualFilterControlsEnabled();
            _ocrPipeline.Config.UseMaxGrayscale = ChkMaxGrayscale.IsChecked ?? false;
            _ocrPipeline.Config.InvertColors = ChkInvertColors.IsChecked ?? false;
            _ocrPipeline.Config.FieldAutoInvert = ChkFieldAutoInvert.IsChecked ?? false;
            // Slider doubles are truncated by the int cast, so 12.8 is stored and shown as 12.
            _ocrPipeline.Config.BlackLevel = (int)SldBlackLevel.Value;
            _ocrPipeline.Config.WhiteLevel = (int)SldWhiteLevel.Value;
            _ocrPipeline.Config.PixelConnectivity = (int)SldPixelConn.Value;
            _ocrPipeline.Config.ErodeLevel = (int)SldErode.Value;
            _ocrPipeline.Config.DilateLevel = (int)SldDilate.Value;
            _ocrPipeline.Config.ItalicCorrection = (int)SldItalic.Value;
            
            ValBlackLevel.Text = _ocrPipeline.Config.BlackLevel.ToString();
            ValWhiteLevel.Text = _ocrPipeline.Config.WhiteLevel.ToString();
            ValPixelConn.Text = _ocrPipeline.Config.PixelConnectivity.ToString();
            ValErode.Text = _ocrPipeline.Config.ErodeLevel.ToString();
            ValDilate.Text = _ocrPipeline.Config.DilateLevel.ToString();
            ValItalic.Text = _ocrPipeline.Config.ItalicCorrection.ToString();

            // Zeroing every field's checksum keeps no field holding a value taken under the old
            // filter settings.
            foreach (var r in _ocrPipeline.Fields) r.LastBinaryChecksum = 0;
            // Every filter change is written out immediately.
            SaveLastSessionSilently();
        }

        private void CmbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;
            // Only items whose Tag is a string change the language; anything else is ignored.
            if (CmbLanguage.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            {
                I18nService.SetLanguage(tag);
                UpdateLicenseUi();
            }
        }
    }
}
