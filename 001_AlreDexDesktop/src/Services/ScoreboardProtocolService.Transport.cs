/*
 * Moves raw bytes from a serial port, a TCP client or a served TCP connection, and UDP into one
 * entry point, ProcessLiveBytes, which counts bytes and decoded frames and runs the parser under
 * _stateLock. ProcessIncomingRawBytes then routes each chunk by ActiveMode. Binary protocols
 * gather bytes in _binaryBuffer and hand them to a consumer for that protocol. Text protocols
 * decode the bytes to characters and pass them to ProcessIncomingRawStreamChunk, which buffers
 * them in _textBuffer until a whole frame or JSON object is present. The serial read loop starts a
 * companion speed-stepping loop, and that loop reads the _lastLiveFrameTick written by
 * ProcessLiveBytes. Sample, manual and simulation entry points build frames and send them straight
 * to the same per-protocol parsers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using OpenCvSharp;

namespace AlreDex.Desktop.Services
{
    public partial class ScoreboardProtocolService : IDisposable
    {
        // ==========================================
        // Serial port: close, speed detection, read loop
        // ==========================================

        private void CloseSerialPort()
        {
            // Taking the port and clearing the field in one atomic step means only one caller
            // closes a given port; a second concurrent caller gets null and returns. The read loop
            // then sees null and reopens the port after its delay.
            var port = Interlocked.Exchange(ref _serialPort, null);
            if (port == null)
            {
                return;
            }

            // Closing the port aborts a pending read in the run loop. It is done
            // off the calling thread, waiting at most one second for it.
            _ = Task.Run(() =>
            {
                try
                {
                    // Close runs only on an open port, but Dispose runs either way, so the port
                    // object is released even if it was already closed.
                    if (port.IsOpen)
                    {
                        port.Close();
                    }

                    port.Dispose();
                }
                catch (Exception ex)
                {
                    // Close errors are logged and swallowed. If closing takes longer than one
                    // second, Wait gives up and the caller continues while the task keeps running
                    // in the background.
                    AppLog.Warn($"Serial port close failed: {ex.Message}");
                }
            }).Wait(1000);
        }

        /// <summary>
        /// While no frame is decoded, step through the common speeds, trying
        /// the next one after four quiet seconds (eight in custom/auto mode).
        /// </summary>
        private async Task RunAutoBaudLoopAsync(string portName, CancellationToken ct)
        {
            // Measure the quiet time from the last frame or speed change.
            long lastChange = Environment.TickCount64;
            // Runs beside RunSerialLoopAsync on the same token and wakes every 500 ms. It only
            // changes the speed of the shared port object; the read loop keeps reading from it.
            while (!ct.IsCancellationRequested)
            {
                await DelayQuietlyAsync(500, ct);
                // When auto-baud is off, the loop keeps polling instead of exiting, so switching
                // it back on takes effect without restarting the transport.
                if (!SerialAutoBaud || ct.IsCancellationRequested)
                {
                    continue;
                }

                // _lastLiveFrameTick is written by ProcessLiveBytes on another thread, so
                // Interlocked.Read is used to read the 64-bit value without tearing.
                long lastFrame = Interlocked.Read(ref _lastLiveFrameTick);
                long now = Environment.TickCount64;
                // The quiet time counts from whichever came later, the last decoded frame or the
                // last speed change, so a new speed always gets a full four seconds before the
                // next step. In custom/auto mode it also gets the protocol probe's time, so the
                // probe that the speed change restarted can finish first.
                int quietMs = ActiveMode == ScoreboardDataSourceMode.CustomAutoProtocol ? AutoDetectMaxProbeMs + AutoBaudWaitMs : AutoBaudWaitMs;
                // Example: last frame at tick 10 000, last change at 12 000 and a quiet time of 4
                // 000: no step happens until tick 16 000.
                if (now - Math.Max(lastFrame, lastChange) < quietMs)
                {
                    continue;
                }

                // The read loop may have closed the port after an error. No speed change is tried
                // until the port has been reopened.
                var port = _serialPort;
                if (port == null)
                {
                    continue;
                }

                try
                {
                    // IndexOf returns -1 for a speed that is not in AutoBaudRates, so (index + 1)
                    // is 0 and the first listed rate is tried. From the last rate the modulo also
                    // wraps back to the first. Example with three rates and the port at index 2:
                    // (2 + 1) % 3 = 0.
                    int index = Array.IndexOf(AutoBaudRates, port.BaudRate);
                    int next = AutoBaudRates[(index + 1) % AutoBaudRates.Length];
                    port.BaudRate = next;
                    BaudRate = next;
                    // Stream state is reset on every speed change. The same reset happens when a
                    // serial port is lost or a TCP connection is made.
                    ResetStreamState();
                    SetLink(true, $"{portName} {next} 8N1");
                    AppLog.Info($"Serial port {portName}: trying {next} baud");
                }
                catch (Exception ex)
                {
                    AppLog.Warn($"Serial port {portName} speed change failed: {ex.Message}");
                }

                // lastChange is updated even when the change threw, so a failing port is tried
                // again only after another full quiet period rather than every 500 ms.
                lastChange = now;
            }
        }

        /// <summary>
        /// Reads the serial port until cancelled and feeds each chunk to ProcessLiveBytes. It
        /// recovers from a lost port by closing it and reopening it on a later pass.
        /// </summary>
        private async Task RunSerialLoopAsync(string portName, CancellationToken ct)
        {
            // The speed loop is started without being awaited. It ends by itself because it checks
            // the same token.
            _ = RunAutoBaudLoopAsync(portName, ct);
            // The buffer is sized to AutoDetectMaxProbeBytes, so a single read delivers at most
            // that many bytes to the parser.
            byte[] buffer = new byte[AutoDetectMaxProbeBytes];
            while (!ct.IsCancellationRequested)
            {
                var port = _serialPort;
                if (port == null)
                {
                    // While there is no port, each pass waits ReconnectDelayMs and then tries to
                    // open it. Cancellation during the wait skips the open.
                    await DelayQuietlyAsync(ReconnectDelayMs, ct);
                    if (!ct.IsCancellationRequested)
                    {
                        TryOpenSerialPort(portName);
                    }

                    continue;
                }

                try
                {
                    int read = await port.BaseStream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
                    // A read of zero bytes is ignored and the loop reads again.
                    if (read > 0)
                    {
                        ProcessLiveBytes(buffer, read);
                    }
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // Any read error while the token is not cancelled counts as a lost port: the
                    // link is marked down, the port is closed and the stream state is reset, so
                    // the next pass reopens it. After cancellation, the exception falls to the
                    // bare catch and ends the loop.
                    AppLog.Warn($"Serial port {portName} lost: {ex.Message}");
                    SetLink(false, ex.Message);
                    CloseSerialPort();
                    ResetStreamState();
                }
                catch
                {
                    break;
                }
            }
        }

        // ==========================================
        // TCP Listener / client
        // ==========================================

        private async Task ServeTcpClientAsync(TcpClient client, CancellationToken ct)
        {
            // RemoteEndPoint can be null if the socket is no longer connected, in which case "?"
            // is shown.
            string remote = client.Client.RemoteEndPoint?.ToString() ?? "?";
            SetLink(true, remote);
            try
            {
                // ReadStreamLoopAsync disposes the client when it returns, whether the remote side
                // closed, a read failed or the token was cancelled.
                await ReadStreamLoopAsync(client, ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                AppLog.Warn($"TCP client {remote} failed: {ex.Message}");
            }
            catch
            {
            }

            // The link is marked down only if _activeTcpClient still refers to this client.
            // CompareExchange clears the field in the same step, so a newer client that replaced
            // it keeps both the field and its link status.
            if (Interlocked.CompareExchange(ref _activeTcpClient, null, client) == client && !ct.IsCancellationRequested)
            {
                SetLink(false, "");
            }
        }

        /// <summary>
        /// Connects to host:port again and again. It reads each connection until it ends, then
        /// shows a status and waits ReconnectDelayMs before the next attempt.
        /// </summary>
        private async Task RunTcpClientLoopAsync(string host, int port, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                string status;
                try
                {
                    var client = new TcpClient();
                    using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // The linked source fires on either the caller's token or the timeout. An
                        // OperationCanceledException while ct is not cancelled therefore means the
                        // connect timed out.
                        connectTimeout.CancelAfter(TcpConnectTimeoutMs);
                        await client.ConnectAsync(host, port, connectTimeout.Token);
                    }

                    // The new client becomes the active one, and any client previously stored in
                    // the field is disposed.
                    Interlocked.Exchange(ref _activeTcpClient, client)?.Dispose();
                    ResetStreamState();
                    SetLink(true, $"{host}:{port}");
                    await ReadStreamLoopAsync(client, ct);
                    // Reaching this line means the read loop ended without an exception, which
                    // happens when a read returns zero bytes or the token is cancelled.
                    status = I18nService.T("protocol.status_remote_closed");
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    status = I18nService.T("protocol.status_connect_timeout");
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    status = ex.Message;
                }
                catch
                {
                    // Any exception after ct has been cancelled ends the loop.
                    break;
                }

                // On cancellation the method returns without marking the link down or waiting.
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                SetLink(false, status);
                await DelayQuietlyAsync(ReconnectDelayMs, ct);
            }
        }

        /// <summary>
        /// Turns on TCP keep-alive with a 5-second idle time, 2-second probes and 3 retries. A peer
        /// that goes silently dead is therefore detected after roughly 5 + 2 × 3 = 11 seconds and
        /// the read fails, instead of the read waiting forever.
        /// </summary>
        private async Task ReadStreamLoopAsync(TcpClient client, CancellationToken ct)
        {
            using (client)
            {
                client.NoDelay = true;
                var socket = client.Client;
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 5);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 2);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3);
                var inner = client.GetStream();
                byte[] buf = new byte[8192];
                while (!ct.IsCancellationRequested)
                {
                    int read = await inner.ReadAsync(buf.AsMemory(0, buf.Length), ct);
                    // A zero-byte read means the peer closed the connection. The loop ends, and
                    // the using block disposes the client.
                    if (read <= 0)
                    {
                        break;
                    }

                    ProcessLiveBytes(buf, read);
                }
            }
        }

        /// <summary>
        /// Passes each datagram whole to ProcessLiveBytes. Receive errors other than cancellation
        /// are swallowed with a 200 ms pause, so a repeating error does not spin the loop.
        /// </summary>
        private async Task RunUdpLoopAsync(UdpClient udp, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var result = await udp.ReceiveAsync(ct);
                    ProcessLiveBytes(result.Buffer, result.Buffer.Length);
                }
                catch
                {
                    if (ct.IsCancellationRequested)
                    {
                        return;
                    }

                    await DelayQuietlyAsync(200, ct);
                }
            }
        }

        /// <summary>
        /// Swallows the cancellation exception so loops can await the delay and then check the
        /// token themselves.
        /// </summary>
        private static async Task DelayQuietlyAsync(int milliseconds, CancellationToken ct)
        {
            try
            {
                await Task.Delay(milliseconds, ct);
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Entry point for live bytes from every transport (serial/TCP/UDP).
        /// The frame parser and the ReceivedPacketsCount reads before and after
        /// it run together under _stateLock.
        /// </summary>
        private void ProcessLiveBytes(byte[] data, int count)
        {
            // Bytes are counted before parsing, so they are counted even if the parser throws.
            Interlocked.Add(ref _liveBytes, count);
            try
            {
                long before;
                long after;
                lock (_stateLock)
                {
                    // The packet count is read before and after the parse inside the same lock, so
                    // the difference covers only frames parsed from this chunk. Example: 12 before
                    // and 14 after adds 2 to _liveFrames.
                    before = ReceivedPacketsCount;
                    ProcessIncomingRawBytes(data, count);
                    after = ReceivedPacketsCount;
                }

                if (after > before)
                {
                    Interlocked.Add(ref _liveFrames, after - before);
                    // The speed loop compares against this tick. It is updated only when at least
                    // one frame was decoded, so bytes that decode to nothing do not delay a speed
                    // change.
                    Interlocked.Exchange(ref _lastLiveFrameTick, Environment.TickCount64);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so that a bad packet never ends the
                // transport loop that called in.
                AppLog.Error("Protocol packet could not be processed", ex);
            }
        }

        // ==========================================
        // Incoming chunk processing (byte stream + text payload)
        // ==========================================

        public void ProcessIncomingRawBytes(byte[] data, int count)
        {
            // count must not exceed data.Length, because data[i] is read for every i below count.
            if (data == null || count <= 0)
            {
                return;
            }

            if (ActiveMode == ScoreboardDataSourceMode.Binary40Basketball)
            {
                // _binaryBuffer has its own lock because this public method can also be called
                // without _stateLock held.
                lock (_binaryBuffer)
                {
                    for (int i = 0; i < count; i++)
                    {
                        _binaryBuffer.Add(data[i]);
                    }

                    // Search backwards for the newest plausible 40-byte frame.
                    bool extracted = false;
                    // The scan starts at the last position that still leaves 40 bytes and moves
                    // toward 0, so the newest plausible frame wins. Everything before it is
                    // dropped along with the frame. Example: with 100 bytes buffered and a frame
                    // found at 55, bytes 0 to 94 are removed and 5 remain.
                    for (int i = _binaryBuffer.Count - 40; i >= 0; i--)
                    {
                        if (IsPlausibleBinary40Frame(_binaryBuffer, i))
                        {
                            // The frame is copied out before RemoveRange shifts the buffer.
                            byte[] frame = _binaryBuffer.Skip(i).Take(40).ToArray();
                            int endIndex = i + 40;
                            _binaryBuffer.RemoveRange(0, endIndex);
                            ParseBinary40BasketballFrame(frame);
                            extracted = true;
                            break;
                        }
                    }

                    // Fall back to a frame sent as hex text.
                    if (!extracted && _binaryBuffer.Count >= 119)
                    {
                        // Used when no binary frame was found and at least 119 bytes are waiting.
                        // The last header match and everything after it go to the hex parser, and
                        // the buffer is cleared only if that parse succeeds.
                        string bufStr = Encoding.ASCII.GetString(_binaryBuffer.ToArray());
                        if (bufStr.Contains("02 00 24", StringComparison.OrdinalIgnoreCase))
                        {
                            int hdrIndex = bufStr.LastIndexOf("02 00 24", StringComparison.OrdinalIgnoreCase);
                            if (hdrIndex >= 0)
                            {
                                string potentialFrame = bufStr.Substring(hdrIndex);
                                if (ParseBinary40FromHexOrBytes(potentialFrame))
                                {
                                    _binaryBuffer.Clear();
                                }
                            }
                        }
                    }

                    // Drop the oldest bytes, keeping only the tail.
                    if (_binaryBuffer.Count > 2048)
                    {
                        // Example: with 2 100 bytes buffered, the first 2 020 are removed and the
                        // last 80 are kept.
                        _binaryBuffer.RemoveRange(0, _binaryBuffer.Count - 80);
                    }
                }

                return;
            }


            if (ActiveMode == ScoreboardDataSourceMode.StramatelProtocol)
            {
                // This mode and the ones below only append here. Removing parsed bytes is left to
                // the consumer, which runs under the same lock.
                AppendToBinaryBuffer(data, count, ConsumeStramatelFrames);
                return;
            }

            if (ActiveMode == ScoreboardDataSourceMode.BodetProtocol)
            {
                AppendToBinaryBuffer(data, count, ConsumeBodetFrames);
                return;
            }

            if (ActiveMode == ScoreboardDataSourceMode.DaktronicsProtocol)
            {
                AppendToBinaryBuffer(data, count, ConsumeDaktronicsPackets);
                return;
            }

            if (ActiveMode == ScoreboardDataSourceMode.SwissTimingProtocol)
            {
                AppendToBinaryBuffer(data, count, ConsumeSwissFrames);
                return;
            }

            if (ActiveMode == ScoreboardDataSourceMode.CustomAutoProtocol)
            {
                AppendToBinaryBuffer(data, count, ConsumeAutoOrCustomFrames);
                return;
            }

            // Text-based protocol
            if (ActiveMode == ScoreboardDataSourceMode.Ascii26Protocol)
            {
                // Each byte is masked to 7 bits, so a byte with its high bit set still matches the
                // ':' the parser looks for: 0xBA & 0x7F = 0x3A.
                char[] seven = new char[count];
                for (int i = 0; i < count; i++)
                {
                    seven[i] = (char)(data[i] & 0x7F);
                }

                ProcessIncomingRawStreamChunk(new string(seven));
            }
            else
            {
                char[] chars = new char[_utf8Decoder.GetCharCount(data, 0, count)];
                int charsDecoded = _utf8Decoder.GetChars(data, 0, count, chars, 0);
                // The string uses charsDecoded, the count that GetChars actually wrote.
                ProcessIncomingRawStreamChunk(new string(chars, 0, charsDecoded));
            }
        }

        /// <summary>
        /// Appending and consuming happen under one lock, so bytes from concurrent callers cannot
        /// interleave with a consumer that is reading the buffer.
        /// </summary>
        private void AppendToBinaryBuffer(byte[] data, int count, Action consume)
        {
            lock (_binaryBuffer)
            {
                for (int i = 0; i < count; i++)
                {
                    _binaryBuffer.Add(data[i]);
                }

                consume();
            }
        }

        public void ProcessIncomingRawStreamChunk(string chunk)
        {
            if (string.IsNullOrEmpty(chunk))
            {
                return;
            }

            if (ActiveMode == ScoreboardDataSourceMode.Binary40Basketball)
            {
                // Binary40 text chunks are parsed one at a time, without buffering across chunks.
                ParseBinary40FromHexOrBytes(chunk);
                return;
            }

            if (ActiveMode == ScoreboardDataSourceMode.Ascii26Protocol)
            {
                lock (_textBuffer)
                {
                    _textBuffer.Append(chunk);
                    string all = _textBuffer.ToString();
                    // The search moves backwards over ':' characters. The first one that starts
                    // ":RE" or has at least 26 characters from it to the end wins, and everything
                    // up to the end of that frame is removed. Example: in 40 characters with ':'
                    // at 2 and 35, only 5 characters follow 35, so the search steps back to 2.
                    // Characters 2 to 27 are parsed and 28 are removed, leaving the partial frame
                    // at index 7.
                    int searchIndex = all.Length - 1;
                    while (searchIndex >= 0)
                    {
                        int idx = all.LastIndexOf(':', searchIndex);
                        if (idx < 0)
                        {
                            break;
                        }

                        string remaining = all[idx..];
                        if (remaining.StartsWith(":RE", StringComparison.OrdinalIgnoreCase))
                        {
                            // ":RE" is a 3-character frame, so only the colon and the two letters
                            // after it are removed.
                            _textBuffer.Remove(0, idx + 3);
                            ParseAscii26Frame(":RE");
                            break;
                        }

                        if (remaining.Length >= 26)
                        {
                            string payload = remaining[..26];
                            _textBuffer.Remove(0, idx + 26);
                            ParseAscii26Frame(payload);
                            break;
                        }

                        searchIndex = idx - 1;
                    }

                    // If no complete frame drains the buffer past 1 024 characters, only the last
                    // 64 are kept, so a partial frame at the end can still finish.
                    if (_textBuffer.Length > 1024)
                    {
                        string tail = _textBuffer.ToString(_textBuffer.Length - 64, 64);
                        _textBuffer.Clear();
                        _textBuffer.Append(tail);
                    }
                }
            }
            else if (ActiveMode == ScoreboardDataSourceMode.FibaJsonProtocol)
            {
                lock (_textBuffer)
                {
                    _textBuffer.Append(chunk);
                    string all = _textBuffer.ToString();

                    // Brace depth scanner: locates balanced JSON objects even if they are not newline separated
                    string? foundJson = null;
                    int consumedUpTo = -1;
                    int depth = 0;
                    int startIdx = -1;
                    bool inString = false;
                    bool escaped = false;

                    // Braces inside JSON strings are skipped using inString and escaped. Each time
                    // the depth returns to zero, a complete object is recorded, so only the last
                    // complete object is parsed and earlier ones are dropped by the removal.
                    // Example: for "{a}{b}{c", foundJson is "{b}", consumedUpTo is 6 and "{c"
                    // stays buffered.
                    for (int i = 0; i < all.Length; i++)
                    {
                        char c = all[i];
                        if (inString)
                        {
                            if (escaped)
                            {
                                escaped = false;
                            }
                            else if (c == '\\')
                            {
                                escaped = true;
                            }
                            else if (c == '"')
                            {
                                inString = false;
                            }
                        }
                        else
                        {
                            if (c == '"')
                            {
                                inString = true;
                            }
                            else if (c == '{')
                            {
                                if (depth == 0)
                                {
                                    startIdx = i;
                                }
                                depth++;
                            }
                            else if (c == '}' && depth > 0)
                            {
                                // A '}' at depth 0 is ignored, so stray closing braces before an
                                // object cannot drive the depth negative.
                                depth--;
                                if (depth == 0 && startIdx >= 0)
                                {
                                    foundJson = all[startIdx..(i + 1)];
                                    consumedUpTo = i + 1;
                                    startIdx = -1;
                                }
                            }
                        }
                    }

                    if (foundJson != null && consumedUpTo > 0)
                    {
                        // The consumed text is removed before parsing, so an object whose parse
                        // throws is not parsed again on the next chunk.
                        _textBuffer.Remove(0, consumedUpTo);
                        ParseFibaJsonPacket(foundJson);
                    }

                    // Overflow safety
                    if (_textBuffer.Length > 65536)
                    {
                        // If more than 65 536 characters remain, everything is dropped, including
                        // any partial object.
                        _textBuffer.Clear();
                    }
                }
            }
            else if (ActiveMode == ScoreboardDataSourceMode.StramatelProtocol)
            {
                // These modes parse each text chunk on its own, without buffering across chunks.
                ParseStramatelFromHexOrBytes(chunk);
            }
            else if (ActiveMode == ScoreboardDataSourceMode.BodetProtocol)
            {
                ParseBodetFromHexOrBytes(chunk);
            }
            else if (ActiveMode == ScoreboardDataSourceMode.DaktronicsProtocol)
            {
                ParseDaktronicsFromHexOrBytes(chunk);
            }
            else if (ActiveMode == ScoreboardDataSourceMode.SwissTimingProtocol)
            {
                ParseSwissTimingFromHexOrBytes(chunk);
            }
            else if (ActiveMode == ScoreboardDataSourceMode.CustomAutoProtocol)
            {
                ParseCustomOrAutoFromText(chunk);
            }
        }

        /// <summary>
        /// Returns the fallback for empty input; otherwise the raw text, with
        /// leading zeros trimmed when requested ("0" if nothing is left).
        /// </summary>
        private static string FormatNumericField(string raw, bool trimLeadingZeros, string fallback)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return fallback;
            }

            if (!trimLeadingZeros)
            {
                return raw;
            }

            // Only leading '0' characters are stripped. Examples: "007" becomes "7" and "000"
            // becomes "0", while " 07" is returned unchanged because it starts with a space.
            string t = raw.TrimStart('0');
            return t.Length == 0 ? "0" : t;
        }

        /// <summary>
        /// Returns the clock time text for the remaining time in milliseconds.
        /// Below one minute, when tenths are requested, it shows "s.t" with a
        /// single decimal digit. Otherwise it shows mm:ss, rounding seconds up
        /// so the display never reaches 00:00 before the clock has really expired.
        /// </summary>
        private static string FormatMillisecondsClock(int ms, bool includeTenths)
        {
            if (ms <= 0)
            {
                return includeTenths ? "0.0" : "00:00";
            }

            // Example: 59 950 ms with tenths gives totalSec 59 and tenth 9, so "59.9". The tenths
            // branch truncates.
            int total10th = ms / 100;
            int totalSec = ms / 1000;
            int minutes = totalSec / 60;
            int seconds = totalSec % 60;
            int tenth = total10th % 10;

            if (includeTenths && minutes == 0)
            {
                return $"{seconds}.{tenth}";
            }

            // Ceiling rounds partial seconds up: 61 200 ms shows "01:02", and 100 ms shows
            // "00:01". With tenths requested, 60 000 ms has minutes = 1 and so still uses mm:ss,
            // giving "01:00".
            int shown = (int)Math.Ceiling(ms / 1000.0);
            return $"{shown / 60:D2}:{shown % 60:D2}";
        }

        /// <summary>Parses "mm:ss" or plain seconds text into milliseconds.</summary>
        private static int ParseClockStringToMilliseconds(string clockStr)
        {
            if (string.IsNullOrWhiteSpace(clockStr))
            {
                return 0;
            }

            clockStr = clockStr.Trim();
            // "mm:ss" may carry a fractional second: "1:05.5" gives (60 + 5.5) × 1000 = 65 500.
            // Text with more than one ':' fails the two-part match and then the plain parse, so it
            // returns 0.
            if (clockStr.Contains(':') &&
                clockStr.Split(':') is { Length: 2 } parts &&
                int.TryParse(parts[0], out int minutes) &&
                double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out double secondsFrac))
            {
                return (int)((minutes * 60 + secondsFrac) * 1000);
            }

            if (double.TryParse(clockStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double seconds))
            {
                // Plain seconds are read the same way: "42.3" gives 42 300, and the cast truncates
                // any fraction of a millisecond.
                return (int)(seconds * 1000);
            }

            return 0;
        }

        private static int ExtractInt(JsonElement parent, string propName, int fallback)
        {
            // A missing property returns the fallback without inspecting the element.
            if (!parent.TryGetProperty(propName, out JsonElement el))
            {
                return fallback;
            }

            return ExtractIntDirect(el, fallback);
        }

        private static int ExtractIntDirect(JsonElement el, int fallback)
        {
            // Accepts a number that fits an int, a numeric string, or an object whose "value"
            // property holds either of these, checked recursively. Example: {"value":"12"} gives
            // 12. A number with a fraction, such as 12.5, fails TryGetInt32 and returns the
            // fallback.
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out int t))
            {
                return t;
            }

            if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out int st))
            {
                return st;
            }

            if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty("value", out JsonElement ve))
            {
                return ExtractIntDirect(ve, fallback);
            }

            return fallback;
        }

        private static string ExtractString(JsonElement parent, string propName, string fallback)
        {
            if (!parent.TryGetProperty(propName, out JsonElement el))
            {
                return fallback;
            }

            if (el.ValueKind == JsonValueKind.String)
            {
                return el.GetString() ?? fallback;
            }

            if (el.ValueKind == JsonValueKind.Number)
            {
                // Numbers are returned as their raw JSON text, so 1.50 stays "1.50". An object's
                // "value" is used only if it is a string; a numeric "value" returns the fallback.
                return el.GetRawText();
            }

            if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty("value", out JsonElement ve) && ve.ValueKind == JsonValueKind.String)
            {
                return ve.GetString() ?? fallback;
            }

            return fallback;
        }

        /// <summary>
        /// Resolves the localized field name through the protocol keys first,
        /// then the OCR keys, falling back to the key itself.
        /// </summary>
        public static string GetLocalizedProtocolFieldName(string key)
        {
            string protocolKey = "protocol.fields." + key;
            string protocolName = I18nService.T(protocolKey);
            // A translation equal to the key it was looked up with is treated as not found, and
            // the next key is tried.
            if (protocolName != protocolKey)
            {
                return protocolName;
            }

            string ocrKey = "ocr.field_names." + key;
            string ocrName = I18nService.T(ocrKey);
            return ocrName != ocrKey ? ocrName : key;
        }

        public void StopTransport()
        {
            // Only the listener is stopped here; the read loops themselves end through their
            // cancellation tokens.
            StopTransportListener();
        }

        /// <summary>
        /// Loads one of two sample frames for the active protocol, for testing
        /// each protocol separately.
        /// </summary>
        public void LoadPresetSample(int presetNumber)
        {
            // presetNumber 2 selects the second sample and any other value selects the first. Each
            // sample goes straight to the active protocol's parser, bypassing the buffers and the
            // live byte and frame counters.
            if (ActiveMode == ScoreboardDataSourceMode.Binary40Basketball)
            {
                string binSample = presetNumber == 2
                    ? "02 00 24 01 06 42 30 30 30 30 20 35 3A 30 30 32 34 20 54 20 20 20 20 20 4F 20 20 36 20 50 20 31 20 20 39 20 31 38 30 26"
                    : "02 00 24 01 06 42 30 30 30 30 20 39 3A 33 30 34 32 2E 54 20 20 20 20 20 31 20 35 34 20 32 20 31 20 33 35 20 33 20 32 2B";
                ParseBinary40FromHexOrBytes(binSample);
                return;
            }

            if (ActiveMode == ScoreboardDataSourceMode.Ascii26Protocol)
            {
                string sample = presetNumber == 2
                    ? ":I01083007804A207403A10414"
                    : ":H00083601004A001201A102AA";
                ParseAscii26Frame(sample);
                return;
            }

            if (ActiveMode == ScoreboardDataSourceMode.FibaJsonProtocol)
            {
                string json = presetNumber == 2
                    ? BuildSampleFibaJsonPacket(8400, 4200, 4, 89, 87, 5, 4, 1, 0, 2, "DRATEBEX SPOR", "ANADOLU SK")
                    : BuildSampleFibaJsonPacket(516000, 18000, 2, 54, 48, 3, 2, 2, 1, 1, "DRATEBEX SPOR", "ANADOLU SK");
                ParseFibaJsonPacket(json);
                return;
            }

            if (ActiveMode == ScoreboardDataSourceMode.StramatelProtocol)
            {
                byte[] frame = presetNumber == 2
                    ? BuildStramatel54Frame(SportBranch, 0, 42, 4, 4, 89, 87, 5, 4, 1, 0)
                    : BuildStramatel54Frame(SportBranch, 8, 36, 18, 3, 78, 74, 3, 2, 1, 2);
                ParseStramatel54Frame(frame);
                return;
            }

            if (ActiveMode == ScoreboardDataSourceMode.BodetProtocol)
            {
                byte[] frame = presetNumber == 2
                    ? BuildBodetFrame(SportBranch, 1, 15, 5, 4, 92, 88, 5, 4, 1, 0)
                    : BuildBodetFrame(SportBranch, 8, 36, 18, 3, 78, 74, 3, 2, 1, 2);
                ParseBodetFrame(frame);
                return;
            }

            if (ActiveMode == ScoreboardDataSourceMode.DaktronicsProtocol)
            {
                byte[] frame = presetNumber == 2
                    ? BuildDaktronicsRtdFrame(SportBranch, " 0:42", " 4", 4, 89, 87, 5, 4, 1, 0)
                    : BuildDaktronicsRtdFrame(SportBranch, " 8:36", "18", 3, 78, 74, 3, 2, 1, 2);
                ParseDaktronicsRtdFrame(frame);
                return;
            }

            if (ActiveMode == ScoreboardDataSourceMode.SwissTimingProtocol)
            {
                byte[] frame = presetNumber == 2
                    ? BuildSwissTimingFrame(0, 42, 4, 4, 89, 87, 5, 4, 1, 0)
                    : BuildSwissTimingFrame(8, 36, 18, 3, 78, 74, 3, 2, 1, 2);
                ParseSwissTimingFrame(frame);
                return;
            }

            if (ActiveMode == ScoreboardDataSourceMode.CustomAutoProtocol)
            {
                // Preset 2 builds a Stramatel frame and any other number builds a Binary40 frame.
                // Both go through the same custom/auto parser.
                if (presetNumber == 2)
                {
                    byte[] frame = BuildStramatel54Frame(SportBranch, 9, 47, 14, 4, 78, 74, 3, 2, 1, 2);
                    ParseCustomOrAutoFrame(frame);
                }
                else
                {
                    byte[] frame = BuildBinary40BasketballFrame(" 9:47", "14", 'T', "", "4", 78, "3", 1, true, 1, 74, "2", 0, false, 2, false, false);
                    ParseCustomOrAutoFrame(frame);
                }
            }
        }

        public bool ParseManualPacketString(string rawText)
        {
            // Returns the result of the active mode's parser. Blank text or a mode without a
            // branch returns false. The text bypasses the stream buffers and is parsed as one
            // piece.
            if (string.IsNullOrWhiteSpace(rawText)) return false;
            return ActiveMode switch
            {
                ScoreboardDataSourceMode.Binary40Basketball => ParseBinary40FromHexOrBytes(rawText),
                ScoreboardDataSourceMode.Ascii26Protocol => ParseAscii26Frame(rawText),
                ScoreboardDataSourceMode.FibaJsonProtocol => ParseFibaJsonPacket(rawText),
                ScoreboardDataSourceMode.StramatelProtocol => ParseStramatelFromHexOrBytes(rawText),
                ScoreboardDataSourceMode.BodetProtocol => ParseBodetFromHexOrBytes(rawText),
                ScoreboardDataSourceMode.DaktronicsProtocol => ParseDaktronicsFromHexOrBytes(rawText),
                ScoreboardDataSourceMode.SwissTimingProtocol => ParseSwissTimingFromHexOrBytes(rawText),
                ScoreboardDataSourceMode.CustomAutoProtocol => ParseCustomOrAutoFromText(rawText),
                _ => false,
            };
        }

        public void UpdateSimulationState(int totalSeconds, int shotClock, int homeScore, int awayScore, int period, string homeName, string awayName)
        {
            // Negative totals are clamped to 0, so 125 seconds gives min 2 and sec 5. The period
            // is clamped to the range 1 to 9.
            int min = Math.Max(0, totalSeconds) / 60;
            int sec = Math.Max(0, totalSeconds) % 60;
            int per = Math.Clamp(period, 1, 9);
            string perStr = per.ToString();

            // Each branch builds a frame in the active format and parses it at once, so simulated
            // values go through the same parser as live data but do not touch the live counters or
            // _lastLiveFrameTick.
            if (ActiveMode == ScoreboardDataSourceMode.Binary40Basketball)
            {
                // The ",2" alignment pads minutes to width 2 with a leading space: 5 minutes 7
                // seconds gives " 5:07".
                string timeStr = $"{min,2}:{sec:D2}";
                // A shot clock below 5 gets ".4" appended, so 3 becomes "3.4"; higher values are
                // sent as whole numbers.
                string shotStr = shotClock < 5 ? $"{shotClock}.4" : shotClock.ToString();
                byte[] frame = BuildBinary40BasketballFrame(timeStr, shotStr, 'T', "", perStr, homeScore, "2", 1, true, 1, awayScore, "3", 0, false, 2, false, false);
                ParseBinary40BasketballFrame(frame);
            }
            else if (ActiveMode == ScoreboardDataSourceMode.Ascii26Protocol)
            {
                string msg = BuildAscii26Frame(":H", false, min, sec, homeScore, 2, 1, awayScore, 3, 2, per, shotClock);
                ParseAscii26Frame(msg);
            }
            else if (ActiveMode == ScoreboardDataSourceMode.FibaJsonProtocol)
            {
                // The JSON sample takes milliseconds, so both clocks are multiplied by 1000.
                string json = BuildSampleFibaJsonPacket(totalSeconds * 1000, shotClock * 1000, per, homeScore, awayScore, 3, 2, 2, 1, 1, homeName, awayName);
                ParseFibaJsonPacket(json);
            }
            else if (ActiveMode == ScoreboardDataSourceMode.StramatelProtocol)
            {
                // 54-byte Stramatel Binary framing
                byte[] frame = BuildStramatel54Frame(SportBranch, min, sec, shotClock, per, homeScore, awayScore, 3, 2, 1, 2);
                ParseStramatel54Frame(frame);
            }
            else if (ActiveMode == ScoreboardDataSourceMode.BodetProtocol)
            {
                byte[] frame = BuildBodetFrame(SportBranch, min, sec, shotClock, per, homeScore, awayScore, 3, 2, 1, 2);
                ParseBodetFrame(frame);
            }
            else if (ActiveMode == ScoreboardDataSourceMode.DaktronicsProtocol)
            {
                string timeStr = $"{min,2}:{sec:D2}";
                byte[] frame = BuildDaktronicsRtdFrame(SportBranch, timeStr, shotClock.ToString(), per, homeScore, awayScore, 3, 2, 1, 2);
                ParseDaktronicsRtdFrame(frame);
            }
            else if (ActiveMode == ScoreboardDataSourceMode.SwissTimingProtocol)
            {
                byte[] frame = BuildSwissTimingFrame(min, sec, shotClock, per, homeScore, awayScore, 3, 2, 1, 2);
                ParseSwissTimingFrame(frame);
            }
            else if (ActiveMode == ScoreboardDataSourceMode.CustomAutoProtocol)
            {
                string timeStr = $"{min,2}:{sec:D2}";
                byte[] frame = BuildBinary40BasketballFrame(timeStr, shotClock.ToString(), 'T', "", perStr, homeScore, "2", 1, true, 1, awayScore, "3", 0, false, 2, false, false);
                ParseCustomOrAutoFrame(frame);
            }
        }

    }
}
