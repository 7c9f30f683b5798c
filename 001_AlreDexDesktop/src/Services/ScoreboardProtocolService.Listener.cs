using System;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace AlreDex.Desktop.Services;

public partial class ScoreboardProtocolService : IDisposable
{
    // ==========================================
    // Transport start / stop and link state
    // ==========================================

    /// <summary>
    /// Starts the link chosen by TransportType. Any running link is stopped first, the live
    /// counters and stream buffers are reset, and a failed open or bind answers false with the
    /// reason as the message.
    /// </summary>
    public (bool ok, string message) StartTransportListener()
    {
        StopTransportListener();
        Interlocked.Exchange(ref _liveBytes, 0);
        Interlocked.Exchange(ref _liveFrames, 0);
        Interlocked.Exchange(ref _lastLiveFrameTick, 0);
        ResetStreamState();
        var cts = new CancellationTokenSource();
        _cts = cts;
        var ct = cts.Token;

        try
        {
            switch (TransportType)
            {
                case ProtocolTransportType.Simulation:
                    ConnectionStatusText = I18nService.T("protocol.status_sim_active");
                    return (true, ConnectionStatusText);

                case ProtocolTransportType.SerialPort:
                    var portName = ComPortName;
                    if (!TryOpenSerialPort(portName))
                    {
                        var reason = _linkDetail;
                        StopTransportListener();
                        ConnectionStatusText = reason;
                        return (false, reason);
                    }
                    // The read loop also runs the auto-baud loop, which steps the speed only
                    // while SerialAutoBaud is on.
                    _ = Task.Run(() => RunSerialLoopAsync(portName, ct));
                    break;

                case ProtocolTransportType.TcpClient:
                    var host = NetworkHost;
                    var port = NetworkPort;
                    SetLink(false, "");
                    _ = Task.Run(() => RunTcpClientLoopAsync(host, port, ct));
                    break;

                case ProtocolTransportType.TcpServer:
                    var listener = new TcpListener(ParseBindAddress(NetworkHost), NetworkPort);
                    listener.Start();
                    _tcpListener = listener;
                    SetLink(false, "");
                    _ = Task.Run(() => AcceptTcpClientsLoopAsync(listener, ct));
                    break;

                case ProtocolTransportType.UdpListener:
                    var udp = new UdpClient(new IPEndPoint(ParseBindAddress(NetworkHost), NetworkPort));
                    _udpClient = udp;
                    // UDP has no connection, so the link counts as up once the socket is bound.
                    SetLink(true, $"UDP {NetworkHost}:{NetworkPort}");
                    _ = Task.Run(() => RunUdpLoopAsync(udp, ct));
                    break;
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Protocol transport {TransportType} could not start: {ex.Message}");
            StopTransportListener();
            ConnectionStatusText = ex.Message;
            return (false, ex.Message);
        }

        IsListening = true;
        ConnectionStatusText = GetLinkStatusText();
        return (true, ConnectionStatusText);
    }

    private void StopTransportListener()
    {
        Interlocked.Exchange(ref _cts, null)?.Cancel();
        try { Interlocked.Exchange(ref _tcpListener, null)?.Stop(); } catch (Exception ex) { AppLog.Warn($"TCP listener close failed: {ex.Message}"); }
        try { Interlocked.Exchange(ref _udpClient, null)?.Dispose(); } catch (Exception ex) { AppLog.Warn($"UDP socket close failed: {ex.Message}"); }
        try { Interlocked.Exchange(ref _activeTcpClient, null)?.Dispose(); } catch (Exception ex) { AppLog.Warn($"TCP client close failed: {ex.Message}"); }
        CloseSerialPort();
        IsListening = false;
        SetLink(false, "");
    }

    /// <summary>A host that is not an IP address (blank, "localhost", a name) binds on all interfaces.</summary>
    private static IPAddress ParseBindAddress(string host) =>
        IPAddress.TryParse((host ?? "").Trim(), out var address) ? address : IPAddress.Any;

    private bool TryOpenSerialPort(string portName)
    {
        SerialPort? port = null;
        try
        {
            port = new SerialPort(portName, BaudRate, Parity.None, 8, StopBits.One)
            {
                RtsEnable = SerialAssertRts,
                DtrEnable = SerialAssertRts,
            };
            port.Open();
            Interlocked.Exchange(ref _serialPort, port)?.Dispose();
            SetLink(true, $"{portName} {BaudRate} 8N1");
            return true;
        }
        catch (Exception ex)
        {
            port?.Dispose();
            AppLog.Warn($"Serial port {portName} could not be opened: {ex.Message}");
            SetLink(false, ex.Message);
            return false;
        }
    }

    private void SetLink(bool up, string detail)
    {
        _linkDetail = detail ?? "";
        _linkUp = up;
    }

    /// <summary>
    /// Drops every partly received frame and the auto-detection state, so bytes framed for an
    /// earlier protocol, speed or peer are never joined to new ones.
    /// </summary>
    private void ResetStreamState()
    {
        lock (_stateLock)
        {
            lock (_binaryBuffer) _binaryBuffer.Clear();
            lock (_textBuffer) _textBuffer.Clear();
            _utf8Decoder.Reset();
            ResetAutoDetection();
        }
    }

    /// <summary>
    /// True when a connection to host:port opens within the scan timeout and the peer then sends
    /// something or stays open; false when it refuses, fails or closes at once. Only the caller's
    /// cancellation is thrown.
    /// </summary>
    private static async Task<bool> TryProbeScoreboardConsoleAsync(string host, int port, CancellationToken ct)
    {
        using var client = new TcpClient();
        try
        {
            using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                connectTimeout.CancelAfter(NetworkScanConnectTimeoutMs);
                await client.ConnectAsync(host, port, connectTimeout.Token);
            }

            using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            readTimeout.CancelAfter(NetworkScanConnectTimeoutMs);
            try
            {
                var buffer = new byte[64];
                return await client.GetStream().ReadAsync(buffer, readTimeout.Token) > 0;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Still open and silent: a device is listening and did not reject us.
                return true;
            }
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception)
        {
            throw new OperationCanceledException(ct);
        }
    }
}
