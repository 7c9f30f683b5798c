// Stand-in for Google's OAuth token endpoint and the Firebase Realtime Database REST interface, for tests:
// a loopback HTTP server with only what the desktop calls. POST /token takes the JWT-bearer grant signed by a
// registered service-account key and answers an access token; the database answers GET (also ?shallow=true),
// PATCH (resolving {".sv":"timestamp"}) and DELETE on "/{path}.json", and GET/PUT on "/.settings/rules.json",
// with 401 for a token it did not issue. The data is kept in memory so a test can read what was written.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FirebaseStandIn;

public sealed class FirebaseStandInServer : IDisposable
{
    private const string JwtBearer = "urn:ietf:params:oauth:grant-type:jwt-bearer";
    private readonly HttpListener _listener;
    private readonly object _gate = new();
    private readonly Dictionary<string, RSA> _accounts = new(StringComparer.Ordinal);
    private readonly HashSet<string> _tokens = new(StringComparer.Ordinal);
    private JsonObject _root = new();
    private string _rules;

    public FirebaseStandInServer(string rules = """{"rules":{".read":false,".write":false}}""")
    {
        _rules = rules;
        // HttpListener takes no port 0: a free port is picked and the bind retried if it was taken meanwhile.
        for (int attempt = 0; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                _listener.Start();
                Url = $"http://127.0.0.1:{port}";
                break;
            }
            catch (HttpListenerException) when (attempt < 5)
            {
                _listener.Close();
            }
        }
        _ = Task.Run(AcceptLoopAsync);
    }

    /// <summary>The database root, without a trailing slash.</summary>
    public string Url { get; }

    public string TokenUri => Url + "/token";

    public string Rules
    {
        get { lock (_gate) return _rules; }
    }

    /// <summary>Lets assertions signed by this key for this client e-mail obtain tokens.</summary>
    public void AddServiceAccount(string clientEmail, RSA key)
    {
        var publicKey = RSA.Create();
        publicKey.ImportParameters(key.ExportParameters(false));
        lock (_gate) _accounts[clientEmail] = publicKey;
    }

    /// <summary>Forgets every key and token: the database then answers 401 and the token endpoint refuses.</summary>
    public void RevokeAll()
    {
        lock (_gate)
        {
            _accounts.Clear();
            _tokens.Clear();
        }
    }

    /// <summary>A copy of the value at a path ("" for the root), or null when nothing is there.</summary>
    public JsonNode? Read(string path)
    {
        lock (_gate) return Find(Segments(path))?.DeepClone();
    }

    /// <summary>Puts a value at a path, as data written by someone else.</summary>
    public void Write(string path, JsonNode? value)
    {
        lock (_gate) Set(Segments(path), value?.DeepClone());
    }

    public void Dispose()
    {
        try
        {
            _listener.Stop();
            _listener.Close();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        string body;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            body = reader.ReadToEnd();
        int status;
        string answer;
        try
        {
            (status, answer) = request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/token"
                ? Token(body)
                : Database(request, body);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or CryptographicException)
        {
            (status, answer) = (400, Error(ex.Message));
        }
        var response = context.Response;
        response.StatusCode = status;
        // print=silent asks for an empty answer on success.
        if (status == 200 && request.QueryString["print"] == "silent")
        {
            response.StatusCode = 204;
            answer = "";
        }
        var bytes = Encoding.UTF8.GetBytes(answer);
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        try
        {
            response.OutputStream.Write(bytes);
            response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
        {
        }
    }

    private (int, string) Token(string body)
    {
        var form = System.Web.HttpUtility.ParseQueryString(body);
        if (form["grant_type"] != JwtBearer)
            return (400, """{"error":"unsupported_grant_type"}""");
        var parts = (form["assertion"] ?? "").Split('.');
        if (parts.Length != 3)
            return (400, """{"error":"invalid_grant"}""");
        using var header = JsonDocument.Parse(FromBase64Url(parts[0]));
        using var claims = JsonDocument.Parse(FromBase64Url(parts[1]));
        string Claim(string name) =>
            claims.RootElement.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString()! : "";
        long exp = claims.RootElement.TryGetProperty("exp", out var e) && e.TryGetInt64(out var x) ? x : 0;
        lock (_gate)
        {
            // The assertion's scope claim and its iat time are not checked here, while Google's
            // endpoint refuses an assertion without a scope; only alg, iss, aud, a future exp and
            // the RS256 signature decide.
            bool valid = header.RootElement.TryGetProperty("alg", out var alg) && alg.GetString() == "RS256" &&
                _accounts.TryGetValue(Claim("iss"), out var key) &&
                Claim("aud") == TokenUri &&
                exp > DateTimeOffset.UtcNow.ToUnixTimeSeconds() &&
                key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromBase64Url(parts[2]),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (!valid)
                return (400, """{"error":"invalid_grant"}""");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            // A token stays valid until RevokeAll or disposal, whatever the expires_in answered,
            // unlike a Google access token, which stops working after about an hour.
            _tokens.Add(token);
            return (200, new JsonObject
            {
                ["access_token"] = token,
                ["expires_in"] = 3600,
                ["token_type"] = "Bearer"
            }.ToJsonString());
        }
    }

    private (int, string) Database(HttpListenerRequest request, string body)
    {
        string path = request.Url!.AbsolutePath;
        if (!path.EndsWith(".json", StringComparison.Ordinal))
            return (404, Error("Not found."));
        string auth = request.Headers["Authorization"] ?? "";
        lock (_gate)
        {
            if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || !_tokens.Contains(auth[7..]))
                return (401, Error("Unauthorized request."));

            if (path == "/.settings/rules.json")
            {
                if (request.HttpMethod == "GET")
                    return (200, _rules);
                if (request.HttpMethod != "PUT")
                    return (405, Error("Method not allowed."));
                // Only the JSON syntax of new rules is checked here; Firebase also rejects rules
                // whose expressions do not parse, and these stored rules never govern the requests
                // below.
                using var _ = JsonDocument.Parse(body, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
                _rules = body;
                return (200, """{"status":"ok"}""");
            }

            var segments = Segments(Uri.UnescapeDataString(path[..^5]));
            switch (request.HttpMethod)
            {
                case "GET":
                    var node = Find(segments);
                    // shallow=true lists the child names of an object with true for each.
                    if (request.QueryString["shallow"] == "true" && node is JsonObject obj)
                        node = new JsonObject(obj.Select(p => KeyValuePair.Create(p.Key, (JsonNode?)true)));
                    return (200, node?.ToJsonString() ?? "null");
                case "PATCH":
                    if (JsonNode.Parse(body) is not JsonObject patch)
                        return (400, Error("Invalid data; couldn't parse JSON object."));
                    long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    var written = new JsonObject();
                    foreach (var (name, value) in patch.ToList())
                    {
                        var resolved = ResolveServerValues(value?.DeepClone(), now);
                        // Keys are not checked here, while Firebase refuses keys holding '.', '$',
                        // '#', '[' or ']'; a name with '/' is split and written as a deeper path.
                        Set([.. segments, .. Segments(name)], resolved);
                        written[name] = resolved?.DeepClone();
                    }
                    return (200, written.ToJsonString());
                case "DELETE":
                    Set(segments, null);
                    return (200, "null");
                // PUT and POST on data paths get 405 in this stub; Firebase accepts both,
                // replacing the value for PUT and adding a child under a generated key for POST.
                default:
                    return (405, Error("Method not allowed."));
            }
        }
    }

    private static JsonNode? ResolveServerValues(JsonNode? node, long now)
    {
        if (node is not JsonObject obj)
            return node;
        // Only {".sv":"timestamp"} is replaced; other server values such as
        // {".sv":{"increment":n}}, which Firebase resolves, are stored here as the literal object.
        if (obj.Count == 1 && obj[".sv"]?.GetValueKind() == JsonValueKind.String && (string?)obj[".sv"] == "timestamp")
            return now;
        foreach (var (name, value) in obj.ToList())
            obj[name] = ResolveServerValues(value, now);
        return obj;
    }

    private JsonNode? Find(string[] segments)
    {
        JsonNode? node = _root;
        foreach (var segment in segments)
            node = node is JsonObject obj && obj.TryGetPropertyValue(segment, out var child) ? child : null;
        return node;
    }

    /// <summary>Sets or, for null, removes a value; like the database, empty objects are not kept.</summary>
    private void Set(string[] segments, JsonNode? value)
    {
        if (value is JsonObject { Count: 0 })
            value = null;
        if (segments.Length == 0)
        {
            _root = value as JsonObject ?? new JsonObject();
            return;
        }
        var parents = new List<JsonObject> { _root };
        foreach (var segment in segments[..^1])
        {
            if (parents[^1][segment] is not JsonObject next)
            {
                if (value == null)
                    return;
                next = new JsonObject();
                parents[^1][segment] = next;
            }
            parents.Add(next);
        }
        if (value == null)
            parents[^1].Remove(segments[^1]);
        else
            parents[^1][segments[^1]] = value;
        for (int i = parents.Count - 1; i > 0 && parents[i].Count == 0; i--)
            parents[i - 1].Remove(segments[i - 1]);
    }

    private static string[] Segments(string path) => path.Split('/', StringSplitOptions.RemoveEmptyEntries);

    private static string Error(string message) => new JsonObject { ["error"] = message }.ToJsonString();

    private static byte[] FromBase64Url(string text)
    {
        string padded = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '='));
    }
}
