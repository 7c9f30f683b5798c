/*
 * Provides loopback network peers and helpers for the output tests: a free TCP port picker, a
 * polling wait that fails the test on timeout, one-shot TCP and UDP readers limited to 5 seconds,
 * and an HTTP recorder. The recorder binds an HttpListener to a probed port, then a background
 * loop queues each request's method, path, body and content type and answers a fixed body. A
 * warm-up request is sent and then cleared from the queue, so tests see only their own requests.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AlreDex.Tests.Outputs;

/// <summary>Loopback peers for the output tests.</summary>
internal static class Loopback
{
    public static int FreeTcpPort()
    {
        // Port 0 asks the operating system for any free loopback port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        // Stopping releases the port again, so nothing reserves it and another process may take it
        // before the caller binds; HttpRecorder retries for that reason.
        probe.Stop();
        return port;
    }

    public static async Task WaitFor(Func<bool> condition, int seconds = 5)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // The deadline is checked only after a failed poll, so a condition that is already
            // true returns at once; otherwise polling repeats every 20 ms until it holds or the
            // assertion fails.
            Assert.True(DateTime.UtcNow < until, "condition not reached in time");
            await Task.Delay(20);
        }
    }

    /// <summary>Reads what the first connection the listener accepts sends until it closes.</summary>
    public static async Task<string> ReadAllAsync(TcpListener listener)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // One token bounds both the accept and the read, so a peer that never connects or never
        // closes fails within 5 seconds in total.
        using var client = await listener.AcceptTcpClientAsync(cts.Token);
        using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
        return await reader.ReadToEndAsync(cts.Token);
    }

    public static async Task<string> ReceiveAsync(UdpClient udp)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var datagram = await udp.ReceiveAsync(cts.Token);
        // Only a single datagram is read, so a message sent as several datagrams yields just its
        // first one.
        return Encoding.UTF8.GetString(datagram.Buffer);
    }
}

/// <summary>An HTTP peer on a loopback port that records each request and answers a fixed body.</summary>
internal sealed class HttpRecorder : IDisposable
{
    private HttpListener _listener = new();

    public HttpRecorder(string answer = "")
    {
        // The filter lets up to five start failures retry on a new port; a sixth failure
        // propagates out of the constructor.
        for (int attempt = 0; ; attempt++)
        {
            int port = Loopback.FreeTcpPort();
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                _listener.Start();
                Address = $"127.0.0.1:{port}";
                break;
            }
            catch (HttpListenerException) when (attempt < 5)
            {
            }
        }
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                try
                {
                    var context = await _listener.GetContextAsync();
                    using var reader = new StreamReader(context.Request.InputStream);
                    string body = await reader.ReadToEndAsync();
                    Requests.Enqueue((context.Request.HttpMethod, context.Request.Url!.PathAndQuery, body,
                        context.Request.ContentType ?? ""));
                    var bytes = Encoding.UTF8.GetBytes(answer);
                    // Setting the length before writing sends a Content-Length header rather than
                    // a chunked body.
                    context.Response.ContentLength64 = bytes.Length;
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
                {
                    // Dispose closes the listener, which makes the pending GetContextAsync throw
                    // one of these and ends the loop without an unobserved fault.
                    return;
                }
            }
        });
        // One answered request before a test sends: the outputs give each request 1.5 s, which a
        // loaded machine can spend on starting the listener loop and the HTTP stack alone.
        using (var probe = new HttpClient())
            probe.GetAsync($"http://{Address}/").GetAwaiter().GetResult().Dispose();
        // The loop enqueues before it answers, so the warm-up entry is already queued when
        // GetResult returns and clearing drops it.
        Requests.Clear();
    }

    /// <summary>"127.0.0.1:port", as an operator types it.</summary>
    public string Address { get; }

    public ConcurrentQueue<(string Method, string PathAndQuery, string Body, string ContentType)> Requests { get; } = new();

    public void Dispose() => _listener.Close();
}
