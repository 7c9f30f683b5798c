/*
 * Part of the main window that merges protocol-field refresh requests into one dispatcher
 * callback, refreshes theme-dependent UI before saving the session, and defines the interaction
 * and edge types used when editing boxes.
 */
using AlreDex.Desktop.Services;
using AlreDex.Desktop.Vision;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace AlreDex.Desktop
{
    public partial class MainWindow : Window
    {
        private static readonly HashSet<int> StandardProtocolPorts = new HashSet<int>
        {
            9000, 10001, 4001
        };

        /// <summary>
        /// Throttle for the UI refresh after a protocol change: several requests go into
        /// a single render frame.
        /// </summary>
        private void ScheduleProtocolRefreshSoon()
        {
            // Only the caller that changes the flag from 0 to 1 queues work; later callers see 1
            // and return, so a burst of requests gives one refresh.
            if (Interlocked.Exchange(ref _protocolRefreshPending, 1) == 0)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The flag is cleared before the refresh runs, so a request made during
                    // OnProtocolFieldsUpdated queues another pass instead of being dropped.
                    Interlocked.Exchange(ref _protocolRefreshPending, 0);
                    OnProtocolFieldsUpdated();
                }));
            }
        }

        private void ApplyThemeSilently(string theme)
        {
            UpdateThemeButtonLabel();
            UpdateHeaderLogo();
            UpdateTabButtonsStyle();
            UpdateDrawModeUi();
            SaveLastSessionSilently();
        }

        private enum BoxInteractionType
        {
            None = 0,
            DrawNew = 1,
            MoveExisting = 2,
            ResizeExisting = 3
        }

        /// <summary>
        /// Edges combine for corner handles: Left | Top is 5.
        /// </summary>
        [Flags]
        private enum ResizeEdge
        {
            None = 0,
            Left = 1,
            Right = 2,
            Top = 4,
            Bottom = 8
        }
    }
}
