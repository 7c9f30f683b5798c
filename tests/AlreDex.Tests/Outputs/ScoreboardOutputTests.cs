/*
 * Exercises ScoreboardOutputService by adding one channel per output type and calling
 * DispatchIfNeededAsync with a small set of scoreboard fields, then reading what arrived. Results
 * land as files in a per-test temporary folder, as requests captured by HttpRecorder, or as text
 * read from loopback UDP and TCP listeners. Padding, global and per-channel field mapping, the
 * enabled flag and the changed-fields-only resend are each checked on their own, as are the
 * quarter-second throttle and the back-off after a failed send. The local HTTP feed and vMix input
 * discovery get their own tests.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Web;
using System.Xml.Linq;
using AlreDex.Desktop.Services;

namespace AlreDex.Tests.Outputs;

/// <summary>Every output target of the channel list, and the rules the sending rests on.</summary>
public sealed class ScoreboardOutputTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets a fresh service, which
    /// Dispose releases.
    /// </summary>
    private readonly ScoreboardOutputService _outputs = new();
    /// <summary>
    /// A unique temporary folder for file targets, which Dispose deletes recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("outputs-").FullName;

    public ScoreboardOutputTests()
    {
        // The default channels write under the program folder; each test names its own.
        _outputs.Channels.Clear();
    }

    public void Dispose()
    {
        _outputs.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Six fields in all. The home score is a parameter, so later calls can change exactly one
    /// value compared with an earlier send.
    /// </summary>
    private static Dictionary<string, string> Fields(string home = "7") => new()
    {
        ["Time"] = "08:30",
        ["ShotClock"] = "24",
        ["HomeScore"] = home,
        ["AwayScore"] = "12",
        ["Period"] = "2",
        ["HomeName"] = "Lions"
    };

    private ScoreboardOutputChannel Add(ScoreboardOutputType type, string target)
    {
        var channel = new ScoreboardOutputChannel { OutputType = type, Name = type.ToString() };
        // File-based types take a path under the test folder; every other type takes a host or
        // URL.
        if (type is ScoreboardOutputType.TxtFile or ScoreboardOutputType.MultipleTxtFiles or
            ScoreboardOutputType.XmlFile or ScoreboardOutputType.CsvFile)
            channel.TargetFilePathOrFolder = Path.Combine(_dir, target);
        else
            channel.TargetHostOrUrl = target;
        _outputs.Channels.Add(channel);
        return channel;
    }

    private static Dictionary<string, string> Query(string pathAndQuery)
    {
        var query = HttpUtility.ParseQueryString(new Uri("http://peer" + pathAndQuery).Query);
        return query.AllKeys.ToDictionary(k => k!, k => query[k]!);
    }

    [Fact]
    public async Task FileTargetsWriteTheValuesInTheirFormats()
    {
        Add(ScoreboardOutputType.TxtFile, "board.txt");
        Add(ScoreboardOutputType.MultipleTxtFiles, "txt");
        Add(ScoreboardOutputType.XmlFile, "board.xml");
        Add(ScoreboardOutputType.CsvFile, "board.csv");

        // forceSend bypasses the throttle, and the files are already written when the call
        // returns.
        await _outputs.DispatchIfNeededAsync(Fields(), forceSend: true);

        // The single text file holds one Name=value line per field.
        Assert.Contains("HomeScore=7", File.ReadAllLines(Path.Combine(_dir, "board.txt")));
        // MultipleTxtFiles writes each field to its own file, named after the field and holding
        // only the value.
        Assert.Equal("Lions", File.ReadAllText(Path.Combine(_dir, "txt", "HomeName.txt")));
        var item = XDocument.Load(Path.Combine(_dir, "board.xml")).Root!.Element("item")!;
        Assert.Equal("08:30", item.Element("Time")!.Value);
        var csv = File.ReadAllLines(Path.Combine(_dir, "board.csv"));
        // The CSV has a header row and a row of quoted values. The column is found by header name,
        // so field order does not matter.
        Assert.Equal("\"12\"", csv[1].Split(',')[Array.IndexOf(csv[0].Split(','), "AwayScore")]);
    }

    [Fact]
    public async Task DisabledChannelIsSkipped()
    {
        // Even a forced send skips a disabled channel.
        Add(ScoreboardOutputType.TxtFile, "off.txt").Enabled = false;

        await _outputs.DispatchIfNeededAsync(Fields(), forceSend: true);

        Assert.False(File.Exists(Path.Combine(_dir, "off.txt")));
    }

    [Fact]
    public async Task PaddingAndMappingShapeTheWrittenFields()
    {
        Add(ScoreboardOutputType.TxtFile, "board.txt").Padding = OutputPaddingMode.ZeroPad;
        _outputs.GlobalFieldMapping["HomeScore"] = "ScoreHome";
        var fields = Fields();
        // HomeFouls is added to show the two-digit padding of a number that is not a score.
        fields["HomeFouls"] = "3";

        await _outputs.DispatchIfNeededAsync(fields, forceSend: true);

        var lines = File.ReadAllLines(Path.Combine(_dir, "board.txt"));
        // Scores pad to three digits, other numbers to two, text stays; a mapped field is also written under its alias.
        Assert.Contains("HomeScore=007", lines);
        Assert.Contains("ScoreHome=007", lines);
        Assert.Contains("HomeFouls=03", lines);
        Assert.Contains("Time=08:30", lines);
        Assert.Contains("HomeName=Lions", lines);
    }

    [Fact]
    public async Task VmixApiSetsEachFieldUnderItsMappedName()
    {
        using var vmix = new HttpRecorder();
        var channel = Add(ScoreboardOutputType.VmixApi, vmix.Address);
        channel.VmixInputNumberOrName = "3";
        channel.FieldMapping["HomeScore"] = "ScoreA";

        await _outputs.DispatchIfNeededAsync(Fields(), forceSend: true);

        var calls = vmix.Requests.Select(r => Query(r.PathAndQuery)).ToList();
        // Unlike the global mapping in the text file, this per-channel mapping replaces the name,
        // so six fields still give exactly six SetText calls.
        Assert.Equal(6, calls.Count);
        Assert.All(calls, q => Assert.Equal(("SetText", "3"), (q["Function"], q["Input"])));
        var values = calls.ToDictionary(q => q["SelectedName"], q => q["Value"]);
        // HomeScore goes out as ScoreA, and every vMix field name gains a .Text suffix.
        Assert.Equal("7", values["ScoreA.Text"]);
        Assert.Equal("08:30", values["Time.Text"]);
    }

    [Fact]
    public async Task OnlyChangedFieldsAreSentAgainUntilTheMappingChanges()
    {
        using var vmix = new HttpRecorder();
        var channel = Add(ScoreboardOutputType.VmixApi, vmix.Address);
        await _outputs.DispatchIfNeededAsync(Fields(), forceSend: true);
        vmix.Requests.Clear();

        // Waits past the quarter-second throttle so that the unforced call below is accepted.
        await Task.Delay(260);
        // An unforced dispatch returns true when it accepts the send, and the test then waits on
        // SentPacketsCount for delivery.
        Assert.True(await _outputs.DispatchIfNeededAsync(Fields("8")));
        await Loopback.WaitFor(() => channel.SentPacketsCount == 2);
        // Only HomeScore changed, from 7 to 8, so exactly one vMix call goes out.
        var changed = Assert.Single(vmix.Requests);
        Assert.Equal("8", Query(changed.PathAndQuery)["Value"]);

        // A renamed field: every value goes out again, under the new name.
        vmix.Requests.Clear();
        _outputs.GlobalFieldMapping["AwayScore"] = "ScoreB";
        await Task.Delay(260);
        Assert.True(await _outputs.DispatchIfNeededAsync(Fields("8")));
        await Loopback.WaitFor(() => channel.SentPacketsCount == 3);
        var names = vmix.Requests.Select(r => Query(r.PathAndQuery)["SelectedName"]).ToList();
        // No value changed, yet all six fields go out again because the mapping changed.
        Assert.Equal(6, names.Count);
        Assert.Contains("ScoreB.Text", names);
    }

    [Theory]
    [InlineData("POST JSON", "POST", "application/json")]
    [InlineData("PUT JSON", "PUT", "application/json")]
    [InlineData("POST URLENC", "POST", "application/x-www-form-urlencoded")]
    public async Task HttpClientSendsTheChosenMethodAndBody(string format, string method, string contentType)
    {
        using var peer = new HttpRecorder();
        // The one HttpMethodFormat string picks both the verb and the body encoding.
        Add(ScoreboardOutputType.HttpClient, peer.Address).HttpMethodFormat = format;

        await _outputs.DispatchIfNeededAsync(Fields(), forceSend: true);

        var request = Assert.Single(peer.Requests);
        Assert.Equal(method, request.Method);
        Assert.StartsWith(contentType, request.ContentType);
        // JSON bodies are read as an object and URL-encoded bodies as a query string; both must
        // carry HomeScore as the string "7".
        string home = contentType == "application/json"
            ? JsonDocument.Parse(request.Body).RootElement.GetProperty("HomeScore").GetString()!
            : HttpUtility.ParseQueryString(request.Body)["HomeScore"]!;
        Assert.Equal("7", home);
    }

    [Fact]
    public async Task TriCasterSendsDatalinkRequests()
    {
        using var tricaster = new HttpRecorder();
        Add(ScoreboardOutputType.NewTekTriCaster, "http://" + tricaster.Address);

        await _outputs.DispatchIfNeededAsync(Fields(), forceSend: true);

        Assert.All(tricaster.Requests, r => Assert.StartsWith("/v1/datalink?", r.PathAndQuery));
        var values = tricaster.Requests.Select(r => Query(r.PathAndQuery)).ToDictionary(q => q["key"], q => q["value"]);
        Assert.Equal("7", values["HomeScore"]);
        // Each field becomes its own /v1/datalink request with key and value in the query, so six
        // fields give six distinct keys.
        Assert.Equal(6, values.Count);
    }

    [Fact]
    public async Task CasparCgUpdatesTheTemplateOverTcp()
    {
        // Port 0 lets the system pick a free port, and the channel target is built from the port
        // actually bound.
        var caspar = new TcpListener(IPAddress.Loopback, 0);
        caspar.Start();
        try
        {
            var channel = Add(ScoreboardOutputType.CasparCgApi, $"127.0.0.1:{((IPEndPoint)caspar.LocalEndpoint).Port}");
            channel.CasparChannelLayer = "2-20";

            await _outputs.DispatchIfNeededAsync(Fields(), forceSend: true);

            string line = await Loopback.ReadAllAsync(caspar);
            Assert.EndsWith("\"\r\n", line);
            // "2-20" appears verbatim after CG. The template XML goes out as one quoted argument
            // with its inner quotes escaped, and the line ends with CRLF.
            Assert.StartsWith("CG 2-20 UPDATE 1 \"<templateData>", line);
            Assert.Contains("""<componentData id=\"HomeScore\"><data id=\"text\" value=\"7\"/></componentData>""", line);
        }
        finally
        {
            caspar.Stop();
        }
    }

    [Fact]
    public async Task SocketTargetsSendJson()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        try
        {
            Add(ScoreboardOutputType.UdpSocket, $"udp://127.0.0.1:{((IPEndPoint)udp.Client.LocalEndPoint!).Port}");
            Add(ScoreboardOutputType.TcpSocket, $"127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}");

            await _outputs.DispatchIfNeededAsync(Fields(), forceSend: true);

            // Both sockets must deliver the same JSON shape: the fields plus a positive timestamp.
            foreach (var text in new[] { await Loopback.ReceiveAsync(udp), await Loopback.ReadAllAsync(tcp) })
            {
                var root = JsonDocument.Parse(text).RootElement;
                Assert.Equal("7", root.GetProperty("HomeScore").GetString());
                Assert.True(root.GetProperty("timestamp").GetInt64() > 0);
            }
        }
        finally
        {
            tcp.Stop();
        }
    }

    [Fact]
    public async Task FibaJsonGoesOutOverTcp()
    {
        var peer = new TcpListener(IPAddress.Loopback, 0);
        peer.Start();
        try
        {
            Add(ScoreboardOutputType.FibaJsonTcp, $"127.0.0.1:{((IPEndPoint)peer.LocalEndpoint).Port}");

            await _outputs.DispatchIfNeededAsync(Fields(), forceSend: true);

            // The TCP stream must equal BuildFibaJsonFromFields for the same fields followed by a
            // single newline.
            Assert.Equal(ScoreboardProtocolService.BuildFibaJsonFromFields(Fields()) + "\n", await Loopback.ReadAllAsync(peer));
        }
        finally
        {
            peer.Stop();
        }
    }

    /// <summary>
    /// "08:30" must reach the frame as 8 and 30 with mode ":H". "5.3" must reach it as 5 and 30
    /// with mode ":I".
    /// </summary>
    [Theory]
    [InlineData("08:30", ":H", 8, 30)]
    [InlineData("5.3", ":I", 5, 30)]
    public async Task Ascii26GoesOutOverUdp(string time, string timerMode, int minutes, int seconds)
    {
        using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        Add(ScoreboardOutputType.Ascii26Out, $"127.0.0.1:{((IPEndPoint)peer.Client.LocalEndPoint!).Port}");
        var fields = Fields();
        fields["Time"] = time;
        // Period is set to "Q2", while the expected frame is built with 2, so the letter must not
        // reach the frame.
        fields["Period"] = "Q2";

        await _outputs.DispatchIfNeededAsync(fields, forceSend: true);

        Assert.Equal(ScoreboardProtocolService.BuildAscii26Frame(timerMode, false, minutes, seconds, 7, 0, 0, 12, 0, 0, 2, 24) + "\r\n",
            await Loopback.ReceiveAsync(peer));
    }

    [Fact]
    public async Task LocalHttpFeedServesEachFormat()
    {
        // A free port is found first because the HTTP feed is started on an explicit port number.
        int port = Loopback.FreeTcpPort();
        _outputs.EnsureHttpServiceRunning(port);
        // Dispatching first gives the feed values to serve.
        await _outputs.DispatchIfNeededAsync(Fields(), forceSend: true);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(5) };

        var json = JsonDocument.Parse(await http.GetStringAsync("results.json")).RootElement;
        Assert.Equal("7", json.GetProperty("HomeScore").GetString());
        Assert.Equal("12", XDocument.Parse(await http.GetStringAsync("results.xml")).Root!.Element("item")!.Element("AwayScore")!.Value);
        Assert.Contains("HomeName", (await http.GetStringAsync("results.csv")).Split('\n')[0]);
        // fiba.json is served without the trailing newline that the TCP output appends.
        Assert.Equal(ScoreboardProtocolService.BuildFibaJsonFromFields(Fields()), await http.GetStringAsync("fiba.json"));
    }

    [Fact]
    public async Task VmixDiscoveryListsTitleInputsAndTheirFields()
    {
        using var vmix = new HttpRecorder("""
            <vmix><version>27.0</version><inputs>
              <input key="a1" number="1" type="GT" title="Scorebug.gtzip">Scorebug.gtzip
                <text index="0" name="HomeScore.Text">0</text><text index="1" name="Time.Text">0</text>
                <image index="0" name="Logo.Source">logo.png</image>
              </input>
              <input key="b2" number="2" type="Colour" title="Black">Black</input>
              <input key="c3" number="3" type="Xaml" title="Lower third">Lower third</input>
            </inputs></vmix>
            """);

        var (ok, _, inputs) = await _outputs.FetchVmixInputsAndFieldsAsync(vmix.Address);

        Assert.True(ok);
        // Discovery makes a single request, to /api/ on the given address.
        Assert.Equal("/api/", Assert.Single(vmix.Requests).PathAndQuery);
        // The GT and Xaml inputs are listed and the Colour input is not. The first input's text
        // and image field names are kept in document order.
        Assert.Equal(["1", "3"], inputs.Select(i => i.Number));
        Assert.Equal(["HomeScore.Text", "Time.Text", "Logo.Source"], inputs[0].TextFields);
        Assert.Empty(inputs[1].TextFields);
    }

    [Fact]
    public async Task ThrottleHoldsBackCallsCloserThanAQuarterSecondUnlessForced()
    {
        var channel = Add(ScoreboardOutputType.TxtFile, "board.txt");
        // A first send, so the two timed calls below do not also pay for building the first payloads.
        await _outputs.DispatchIfNeededAsync(Fields("6"), forceSend: true);
        // Waits out the throttle window left by the forced send.
        await Task.Delay(260);

        Assert.True(await _outputs.DispatchIfNeededAsync(Fields()));
        // A second unforced call within a quarter second is refused and returns false, and its
        // value 8 is never written.
        Assert.False(await _outputs.DispatchIfNeededAsync(Fields("8")));
        await Loopback.WaitFor(() => channel.SentPacketsCount == 2);
        Assert.Contains("HomeScore=7", File.ReadAllLines(Path.Combine(_dir, "board.txt")));

        // A forced call sends at once despite the window, and 9 is already written when it
        // returns.
        Assert.True(await _outputs.DispatchIfNeededAsync(Fields("9"), forceSend: true));
        Assert.Contains("HomeScore=9", File.ReadAllLines(Path.Combine(_dir, "board.txt")));
    }

    [Fact]
    public async Task FailedChannelWaitsOutItsBackOffThenDeliversAgain()
    {
        int port = Loopback.FreeTcpPort();
        var channel = Add(ScoreboardOutputType.TcpSocket, $"127.0.0.1:{port}");

        // Nothing listens yet: the send fails and the channel backs off for half a second.
        await _outputs.DispatchIfNeededAsync(Fields(), forceSend: true);
        Assert.Equal(1, channel.ConsecutiveFailures);
        Assert.StartsWith("ERR", channel.LastStatus);

        // The listener takes the same port the failing channel targets, so later sends can reach
        // it.
        var peer = new TcpListener(IPAddress.Loopback, port);
        peer.Start();
        try
        {
            await Task.Delay(260);
            // While the back-off still runs, an unforced call must not even open a connection.
            if (DateTime.UtcNow < channel.NextAttemptUtc)
            {
                await _outputs.DispatchIfNeededAsync(Fields("8"));
                await Task.Delay(50);
                Assert.False(peer.Pending());
            }

            // Once NextAttemptUtc has passed, a further wait clears the throttle before the next
            // unforced call.
            await Loopback.WaitFor(() => DateTime.UtcNow >= channel.NextAttemptUtc);
            await Task.Delay(260);
            Assert.True(await _outputs.DispatchIfNeededAsync(Fields("9")));
            Assert.Contains("\"9\"", await Loopback.ReadAllAsync(peer));
            // A successful send brings the failure count back to zero.
            await Loopback.WaitFor(() => channel.ConsecutiveFailures == 0);
        }
        finally
        {
            peer.Stop();
        }
    }
}
