/*
 * Adjusts simulated home and away scores from button clicks and pushes the current scoreboard to a
 * backend through the license service. It also handles opening the license dialog, the web panel
 * and the lock screen actions. Each score handler changes its field first and then requests a
 * sync. The sync reads output values built by the window, skips disallowed or unchanged sends, and
 * uses a shared in-flight flag so pushes do not overlap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AlreDex.Desktop.Services;
using Button = System.Windows.Controls.Button;
using FontFamily = System.Windows.Media.FontFamily;

namespace AlreDex.Desktop
{
    public partial class MainWindow : Window
    {
        #region Simulation Timer
        private void BtnToggleSimClock_Click(object sender, RoutedEventArgs e)
        {
            // Only flips the shared running flag; no timer is started or stopped here.
            _simRunning = !_simRunning;
        }
        #endregion

        /// <summary>
        /// Minus buttons clamp at zero, so a score of 0 stays 0 rather than becoming -1; every
        /// score change then requests a sync.
        /// </summary>
        private void BtnHomeMinus1_Click(object sender, RoutedEventArgs e) { _simHomeScore = Math.Max(0, _simHomeScore - 1); SyncScoreToBackendAsync(); }
        private void BtnHomePlus1_Click(object sender, RoutedEventArgs e) { _simHomeScore++; SyncScoreToBackendAsync(); }
        private void BtnHomePlus2_Click(object sender, RoutedEventArgs e) { _simHomeScore += 2; SyncScoreToBackendAsync(); }
        private void BtnHomePlus3_Click(object sender, RoutedEventArgs e) { _simHomeScore += 3; SyncScoreToBackendAsync(); }

        private void BtnAwayMinus1_Click(object sender, RoutedEventArgs e) { _simAwayScore = Math.Max(0, _simAwayScore - 1); SyncScoreToBackendAsync(); }
        private void BtnAwayPlus1_Click(object sender, RoutedEventArgs e) { _simAwayScore++; SyncScoreToBackendAsync(); }
        private void BtnAwayPlus2_Click(object sender, RoutedEventArgs e) { _simAwayScore += 2; SyncScoreToBackendAsync(); }
        private void BtnAwayPlus3_Click(object sender, RoutedEventArgs e) { _simAwayScore += 3; SyncScoreToBackendAsync(); }

        private async Task SyncScoreToBackendAsync()
        {
            // Skips the push while another is pending, when the camera source has no signal, when
            // current values may not go on air, or when the license monitor disallows it; the
            // score change itself is kept either way.
            if (_liveSyncInFlight || IsCameraSourceWithoutSignal || !CurrentValuesMayGoOnAir || !_licenseMonitor.Allowed)
            {
                return;
            }

            // Scores, clocks and period come from the built output fields rather than the raw
            // counters, with missing keys becoming empty strings; team names come straight from
            // the text boxes.
            var outputFields = BuildCurrentOutputFieldsDictionary(null);
            var payload = new Dictionary<string, object?>
            {
                ["home_team"] = TxtHomeTeamName.Text,
                ["away_team"] = TxtAwayTeamName.Text,
                ["home_score"] = outputFields.GetValueOrDefault("HomeScore", ""),
                ["away_score"] = outputFields.GetValueOrDefault("AwayScore", ""),
                ["game_clock"] = outputFields.GetValueOrDefault("Time", ""),
                ["shot_clock"] = outputFields.GetValueOrDefault("ShotClock", ""),
                ["period"] = outputFields.GetValueOrDefault("Period", "")
            };

            // The joined values act as a change key: if "A|B|3|2|10:00|24|1" equals the last sent
            // key, nothing is sent.
            var signature = string.Join("|", payload.Values);
            if (signature == _lastLiveSyncSignature)
            {
                return;
            }

            _liveSyncInFlight = true;
            try
            {
                await _licenseService.PushLiveScoreAsync(payload);
                // The key is stored only after the push completes, so if it throws the same values
                // are tried again on the next change, and finally still clears the in-flight flag.
                _lastLiveSyncSignature = signature;
            }
            finally
            {
                _liveSyncInFlight = false;
            }
        }

        private void BtnOpenWebOverlay_Click(object sender, RoutedEventArgs e)
        {
            // Appends the overlay query to the panel URL; shell execute lets the system's default
            // handler open it.
            Process.Start(new ProcessStartInfo(_licenseService.WebPanelUrl + "?overlay=1") { UseShellExecute = true });
        }

        #region Licenses
        private void BtnOpenLicenseDialog_Click(object sender, RoutedEventArgs e) => OpenLicenseWindow();

        private void BtnPurchaseNew_Click(object sender, RoutedEventArgs e) => OpenLicenseWindow();

        private void OpenLicenseWindow()
        {
            var window = new LicenseWindow(_licenseService, false) { Owner = this };
            window.ShowDialog();
            // Runs after the modal dialog closes, so the UI reflects any license change made in
            // it.
            UpdateLicenseUi();
        }

        private void BtnCloseLicenseModal_Click(object sender, RoutedEventArgs e)
        {
            // The overlay can be dismissed only while the license is allowed.
            if (_licenseMonitor.Allowed)
            {
                LicenseModalOverlay.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnLockRetry_Click(object sender, RoutedEventArgs e)
        {
            _licenseMonitor.TickAsync(true);
        }

        private void BtnLockExit_Click(object sender, RoutedEventArgs e)
        {
            _confirmedExit = true;
            Close();
        }

        private void BtnManageLicensesWeb_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo(_licenseService.WebPanelUrl) { UseShellExecute = true });
        }
        #endregion
    }
}
