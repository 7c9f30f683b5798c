/*
 * Runs ScoreboardProtocolService over real loopback TCP and UDP links, and over a pseudo-terminal
 * serial line when socat is installed; the test itself plays the scoreboard console. Each test
 * subscribes through FieldsArrive before StartTransportListener, sends one built frame, waits for
 * the matching snapshot and then for HasLiveData. It then calls StopTransport and checks that the
 * peer, the port or the status text shows the stop. Every wait is limited by Wait, so a broken
 * link fails the test instead of hanging it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using AlreDex.Desktop.Services;

namespace AlreDex.Tests.Protocol;

public class ProtocolTransportTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private static ScoreboardProtocolService Service(ScoreboardDataSourceMode mode, ProtocolTransportType transport, int port)
    {
        var s = new ScoreboardProtocolService { TransportType = transport, NetworkHost = "127.0.0.1", NetworkPort = port };
        s.SetMode(mode);
        return s;
    }

    /// <summary>Completes when a FieldsUpdated snapshot carries the expected clock and home score.</summary>
    private static Task<Dictionary<string, string>> FieldsArrive(ScoreboardProtocolService s, string time, string homeScore)
    {
        // Continuations run asynchronously, so the awaiting test does not resume on the service's
        // receive path inside the event handler.
        var done = new TaskCompletionSource<Dictionary<string, string>>(TaskCreationOptions.RunContinuationsAsynchronously);
        s.FieldsUpdated += () =>
        {
            var fields = s.GetActiveFieldsDictionary();
            // TrySetResult is used because later snapshots can match again after the task has
            // already completed.
            if (fields.GetValueOrDefault("Time") == time && fields.GetValueOrDefault("HomeScore") == homeScore) done.TrySetResult(fields);
        };
        return done.Task;
    }

    // FieldsUpdated fires inside the parser; the live-frame counter is bumped just after it returns.
    private static bool LiveDataCounted(ScoreboardProtocolService s) => SpinWait.SpinUntil(() => s.HasLiveData, Wait);

    private static int FreePort(bool udp)
    {
        if (udp)
        {
            // Binding to port 0 makes the OS choose a free port. Disposing the client releases it
            // for the service.
            using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)u.Client.LocalEndPoint!).Port;
        }
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>After StopTransport the peer sees its connection closed.</summary>
    private static async Task AssertPeerClosed(NetworkStream stream)
    {
        using var cts = new CancellationTokenSource(Wait);
        var buf = new byte[256];
        // ReadAsync returns 0 only when the peer closes its side. If that never happens, the token
        // cancels after Wait and the read throws, which fails the test.
        while (await stream.ReadAsync(buf, cts.Token) > 0) { }
    }

    [Fact]
    public async Task TcpClientLinkReadsTheConsoleAndStops()
    {
        // In this test the console listens and the service, acting as a TCP client, connects to
        // it.
        var console = new TcpListener(IPAddress.Loopback, 0);
        console.Start();
        try
        {
            using var s = Service(ScoreboardDataSourceMode.Binary40Basketball, ProtocolTransportType.TcpClient, ((IPEndPoint)console.LocalEndpoint).Port);
            var arrived = FieldsArrive(s, "7:15", "88");
            var (ok, _) = s.StartTransportListener();
            Assert.True(ok);
            Assert.True(s.IsListening);

            // WaitAsync limits the accept, so a service that never connects fails after Wait.
            using var peer = await console.AcceptTcpClientAsync().WaitAsync(Wait);
            var frame = ScoreboardProtocolService.BuildBinary40BasketballFrame(" 7:15", "21", 'T', "", "3", 88, "4", 0, false, 2, 102, "1", 0, false, 1, false, false);
            await peer.GetStream().WriteAsync(frame);

            var fields = await arrived.WaitAsync(Wait);
            Assert.Equal("102", fields["AwayScore"]);
            Assert.True(LiveDataCounted(s));

            s.StopTransport();
            Assert.False(s.IsListening);
            await AssertPeerClosed(peer.GetStream());
        }
        finally
        {
            console.Stop();
        }
    }

    [Fact]
    public async Task TcpServerLinkAcceptsTheConsoleAndStops()
    {
        int port = FreePort(udp: false);
        using var s = Service(ScoreboardDataSourceMode.StramatelProtocol, ProtocolTransportType.TcpServer, port);
        var arrived = FieldsArrive(s, "5:42", "66");
        var (ok, message) = s.StartTransportListener();
        Assert.True(ok, message);

        using var peer = new TcpClient();
        await peer.ConnectAsync(IPAddress.Loopback, port).WaitAsync(Wait);
        var frame = ScoreboardProtocolService.BuildStramatel54Frame(ScoreboardSportBranch.Basketball, 5, 42, 19, 2, 66, 71, 2, 3, 1, 0);
        await peer.GetStream().WriteAsync(frame);

        var fields = await arrived.WaitAsync(Wait);
        Assert.Equal("71", fields["AwayScore"]);
        Assert.True(LiveDataCounted(s));

        s.StopTransport();
        await AssertPeerClosed(peer.GetStream());
        // With the listener stopped, a new connection to the same port is refused and throws
        // SocketException.
        await Assert.ThrowsAnyAsync<SocketException>(async () =>
        {
            using var late = new TcpClient();
            await late.ConnectAsync(IPAddress.Loopback, port);
        });
    }

    [Fact]
    public async Task UdpLinkShowsUpOnceBoundReadsDatagramsAndStops()
    {
        int port = FreePort(udp: true);
        using var s = Service(ScoreboardDataSourceMode.Ascii26Protocol, ProtocolTransportType.UdpListener, port);
        var arrived = FieldsArrive(s, "03:07", "45");
        var (ok, message) = s.StartTransportListener();
        Assert.True(ok, message);
        // Only the text before the first '{' is compared, because the rest of the status string is
        // filled in at run time.
        Assert.StartsWith(I18nService.T("protocol.status_waiting_data").Split('{')[0], s.GetLinkStatusText());

        using var sender = new UdpClient();
        var frame = Encoding.ASCII.GetBytes(ScoreboardProtocolService.BuildAscii26Frame(":H", false, 3, 7, 45, 1, 2, 44, 3, 1, 3, 12) + "\r\n");
        await sender.SendAsync(frame, frame.Length, "127.0.0.1", port);

        var fields = await arrived.WaitAsync(Wait);
        Assert.Equal("44", fields["AwayScore"]);
        Assert.True(LiveDataCounted(s));

        s.StopTransport();
        Assert.Equal(I18nService.T("protocol.status_stopped"), s.GetLinkStatusText());
        // The port is released, so it can be bound again.
        using var rebind = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
    }

    [Fact]
    public void ABindFailureAnswersFalseWithTheReason()
    {
        // Keeping this client bound holds the port, so the service's own bind fails.
        using var taken = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int port = ((IPEndPoint)taken.Client.LocalEndPoint!).Port;
        using var s = Service(ScoreboardDataSourceMode.Ascii26Protocol, ProtocolTransportType.UdpListener, port);

        var (ok, message) = s.StartTransportListener();

        Assert.False(ok);
        Assert.False(string.IsNullOrWhiteSpace(message));
        Assert.False(s.IsListening);
    }

    // A pseudo-terminal pair from socat stands in for the console's serial cable; skipped
    // (returns early) where socat is not installed. A pty has no modem lines, so RTS/DTR stay
    // off here: asserting them on a pty fails the open with "Inappropriate ioctl for device".
    [Fact]
    public async Task SerialLinkReadsAPseudoTerminalAndStops()
    {
        if (!File.Exists("/usr/bin/socat")) return;
        var dir = Directory.CreateTempSubdirectory("alredex-pty-");
        string ours = Path.Combine(dir.FullName, "a"), console = Path.Combine(dir.FullName, "b");
        // Two linked pseudo-terminals are created, with symlinks at ours and console. Raw mode
        // with echo=0 passes bytes unchanged and echoes nothing back.
        using var socat = Process.Start(new ProcessStartInfo("/usr/bin/socat",
            $"pty,raw,echo=0,link={ours} pty,raw,echo=0,link={console}") { RedirectStandardError = true })!;
        try
        {
            // socat creates the links shortly after it starts, so the test polls every 20 ms for
            // up to Wait.
            var until = DateTime.UtcNow + Wait;
            while (!(File.Exists(ours) && File.Exists(console)) && DateTime.UtcNow < until) await Task.Delay(20);

            using var s = new ScoreboardProtocolService { TransportType = ProtocolTransportType.SerialPort, ComPortName = ours, SerialAssertRts = false };
            s.SetMode(ScoreboardDataSourceMode.Binary40Basketball);
            var arrived = FieldsArrive(s, "1:05", "33");
            var (ok, message) = s.StartTransportListener();
            Assert.True(ok, message);
            Assert.StartsWith(I18nService.T("protocol.status_waiting_data").Split('{')[0], s.GetLinkStatusText());

            await using (var line = new FileStream(console, FileMode.Open, FileAccess.Write))
            {
                var frame = ScoreboardProtocolService.BuildBinary40BasketballFrame(" 1:05", "9", 'T', "", "4", 33, "2", 0, false, 1, 31, "3", 0, false, 0, false, false);
                await line.WriteAsync(frame);
                // Flushing makes the frame reach the pty before the test waits for the fields.
                await line.FlushAsync();
                var fields = await arrived.WaitAsync(Wait);
                Assert.Equal("31", fields["AwayScore"]);
            }
            Assert.True(LiveDataCounted(s));

            s.StopTransport();
            Assert.False(s.IsListening);
        }
        finally
        {
            // socat is killed and awaited before the directory holding its links is deleted.
            socat.Kill();
            await socat.WaitForExitAsync();
            dir.Delete(true);
        }
    }
}
