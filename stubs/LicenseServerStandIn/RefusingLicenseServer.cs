// Stand-in for the licence server behind LicenseServerConfig.Endpoint, which can't be had here.
// A plain HTTP/1.1 listener on 127.0.0.1 (ephemeral port) that answers every request, whatever its action,
// with {"ok":false,"error":"refused"} and records each request it saw. It never grants anything.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LicenseServerStandIn;

/// <summary>One request as it arrived: method, path, query, headers (names lower-case) and the body bytes.</summary>
public sealed record SeenRequest(string Method, string Path, IReadOnlyDictionary<string, string> Query,
    IReadOnlyDictionary<string, string> Headers, byte[] Body);

public sealed class RefusingLicenseServer : IAsyncDisposable
{
    public const string Refusal = "{\"ok\":false,\"error\":\"refused\"}";

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentQueue<SeenRequest> _seen = new();
    private readonly Task _accepting;

    public RefusingLicenseServer()
    {
        _listener.Start();
        Endpoint = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/backend/api.php";
        _accepting = AcceptAsync();
    }

    /// <summary>The address to put into the client's settings.</summary>
    public string Endpoint { get; }

    public IReadOnlyList<SeenRequest> Requests => _seen.ToArray();

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                return;
            }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                string head = await ReadHeadAsync(stream, timeout.Token);
                var lines = head.Split("\r\n");
                var start = lines[0].Split(' ');
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var line in lines.Skip(1))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0) headers[line[..colon].Trim().ToLowerInvariant()] = line[(colon + 1)..].Trim();
                }

                // A chunked request carries no Content-Length, so its body is read as empty and
                // left unread, while an HTTP/1.1 server must accept chunked bodies.
                var body = new byte[headers.TryGetValue("content-length", out var len) ? int.Parse(len) : 0];
                await stream.ReadExactlyAsync(body, timeout.Token);

                string target = start.Length > 1 ? start[1] : "/";
                int q = target.IndexOf('?');
                var query = new Dictionary<string, string>();
                if (q >= 0)
                {
                    foreach (var pair in target[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var kv = pair.Split('=', 2);
                        query[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
                    }
                }
                _seen.Enqueue(new SeenRequest(start[0], q >= 0 ? target[..q] : target, query, headers, body));

                byte[] answer = Encoding.UTF8.GetBytes(Refusal);
                byte[] response = Encoding.ASCII.GetBytes(
                    "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\n" +
                    $"Content-Length: {answer.Length}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(response, timeout.Token);
                await stream.WriteAsync(answer, timeout.Token);
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or FormatException)
            {
                // A broken or half-sent request gets no answer; the client sees a failed connection.
            }
        }
    }

    /// <summary>Reads up to and including the blank line that ends the request head.</summary>
    private static async Task<string> ReadHeadAsync(NetworkStream stream, CancellationToken ct)
    {
        var head = new List<byte>();
        var one = new byte[1];
        while (head.Count < 64 * 1024)
        {
            if (await stream.ReadAsync(one, ct) == 0) throw new IOException("connection closed in the request head");
            head.Add(one[0]);
            int n = head.Count;
            if (n >= 4 && head[n - 4] == '\r' && head[n - 3] == '\n' && head[n - 2] == '\r' && head[n - 1] == '\n')
                return Encoding.ASCII.GetString(head.ToArray(), 0, n - 4);
        }
        throw new IOException("request head too long");
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        await _accepting;
        _stop.Dispose();
    }
}
