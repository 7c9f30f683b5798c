using System.Security.Cryptography;
using System.Text.Json.Nodes;
using AlreDex.Desktop.Services;
using FirebaseStandIn;

namespace AlreDex.Tests.Firebase;

/// <summary>The live feed against the loopback stand-in for the token endpoint and the database.</summary>
public sealed class FirebaseLiveTests : IDisposable
{
    private const string Path0 = "rink/scoreboard";
    private readonly FirebaseStandInServer _server = new();
    private readonly RSA _key = RSA.Create(2048);
    private readonly string _dir = Directory.CreateTempSubdirectory("firebase-live-").FullName;
    private readonly FirebaseLiveService _live;
    private readonly CancellationTokenSource _cts = new(TimeSpan.FromSeconds(30));

    public FirebaseLiveTests()
    {
        _server.AddServiceAccount("writer@demo.test", _key);
        _live = new FirebaseLiveService(Path.Combine(_dir, "firebase_live.dat"));
        // As the main window does: an enabled output channel names the path before setup.
        _live.SetOutputChannelState(true, Path0);
    }

    public void Dispose()
    {
        _live.Dispose();
        _server.Dispose();
        _key.Dispose();
        _cts.Dispose();
        Directory.Delete(_dir, true);
    }

    private string ServiceAccountJson() => new JsonObject
    {
        ["type"] = "service_account",
        ["project_id"] = "demo-rink",
        ["client_email"] = "writer@demo.test",
        ["private_key"] = _key.ExportPkcs8PrivateKeyPem(),
        ["token_uri"] = _server.TokenUri
    }.ToJsonString();

    private static async Task WaitFor(Func<bool> condition, int seconds = 5)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "condition not reached in time");
            await Task.Delay(20);
        }
    }

    private void ObserveScore(string home, string time = "08:30", bool running = false, string away = "9", int confirm = 1) =>
        _live.Observe(new Dictionary<string, string>
        {
            ["Time"] = time,
            ["ShotClock"] = "24",
            ["HomeScore"] = home,
            ["AwayScore"] = away,
            ["Period"] = "2"
        }, running, confirm, "Basketball");

    private async Task ConnectAndWriteAsync()
    {
        var result = await _live.ConnectAsync(ServiceAccountJson(), _server.Url, true, _cts.Token);
        Assert.Equal(_server.Url, result.DatabaseUrl);
        ObserveScore("12");
        await WaitFor(() => (string?)_server.Read(Path0 + "/HomeScore") == "12");
    }

    [Fact]
    public async Task ConnectSettlesRulesAndTheFeedWritesObservedClockAndScores()
    {
        var result = await _live.ConnectAsync(ServiceAccountJson(), _server.Url, true, _cts.Token);

        Assert.Equal(FirebaseRulesOutcome.Installed, result.Rules);
        var rules = JsonNode.Parse(_server.Rules)!["rules"]!;
        Assert.True((bool)rules["rink"]!["scoreboard"]![".read"]!);
        Assert.False((bool)rules[".write"]!);

        ObserveScore("12");
        await WaitFor(() => (string?)_server.Read(Path0 + "/HomeScore") == "12");
        var node = _server.Read(Path0)!;
        Assert.Equal("9", (string?)node["AwayScore"]);
        Assert.Equal("2", (string?)node["Period"]);
        Assert.Equal("08:30", (string?)node["clock"]!["text"]);
        Assert.Equal("stopped", (string?)node["clock"]!["state"]);
        Assert.Equal("24", (string?)node["shotClock"]!["text"]);
        Assert.False(string.IsNullOrEmpty((string?)node["meta"]!["writerId"]));
        // The server's timestamp replaced the placeholder.
        Assert.True((long)node["updatedAt"]! > 0);
        // The status follows the server's answer, which may still be on its way.
        await WaitFor(() => _live.Status == FirebaseLiveStatus.Live);
        Assert.True(_live.WriteCount >= 1);

        // The settings are kept on disk for the next start.
        using var again = new FirebaseLiveService(Path.Combine(_dir, "firebase_live.dat"));
        Assert.Equal(_live.ConnectionCode, again.ConnectionCode);
    }

    [Fact]
    public async Task RetryWithoutANewFileConnectsWithTheStoredKey()
    {
        await ConnectAndWriteAsync();
        Assert.True(_live.HasSetupJson);

        var result = await _live.ConnectWithJsonAsync("", false, _cts.Token, _server.Url);

        Assert.True(result.Success);
        Assert.Equal(FirebaseRulesOutcome.AlreadyInstalled, result.Rules);
        Assert.Equal(I18nService.T("firebase.rules_already_installed"), result.Message);
        // The feed runs again after the new setup.
        ObserveScore("14");
        await WaitFor(() => (string?)_server.Read(Path0 + "/HomeScore") == "14");
    }

    [Theory]
    [InlineData(false, "key_rejected")]
    [InlineData(true, "database_not_found")]
    public async Task FailedSetupNamesItsCauseAndSavesNothing(bool keyKnown, string code)
    {
        if (!keyKnown)
            _server.RevokeAll();
        // A loopback port nobody answers on stands for a database address that does not answer.
        string url = keyKnown ? $"http://127.0.0.1:{Outputs.Loopback.FreeTcpPort()}" : _server.Url;

        var ex = await Assert.ThrowsAsync<FirebaseSetupException>(() =>
            _live.ConnectWithJsonAsync(ServiceAccountJson(), false, _cts.Token, url));

        Assert.Equal(code, ex.Code);
        Assert.False(_live.IsConfigured);
    }

    [Fact]
    public async Task OnlyChangedScoresAreSentAgain()
    {
        await ConnectAndWriteAsync();
        // Someone clears a value the feed already sent: an unchanged score is not written back.
        _server.Write(Path0 + "/AwayScore", null);

        ObserveScore("13");

        await WaitFor(() => (string?)_server.Read(Path0 + "/HomeScore") == "13");
        Assert.Null(_server.Read(Path0 + "/AwayScore"));
    }

    [Fact]
    public async Task WithTwoConfirmingReadingsOneFlickeredScoreIsNotSent()
    {
        await ConnectAndWriteAsync();

        // The away score reads 10 twice and is confirmed; the home score flickers to 18 once.
        ObserveScore("12", away: "10", confirm: 2);
        ObserveScore("18", away: "10", confirm: 2);

        await WaitFor(() => (string?)_server.Read(Path0 + "/AwayScore") == "10");
        await Task.Delay(300);
        Assert.Equal("12", (string?)_server.Read(Path0 + "/HomeScore"));
    }

    [Fact]
    public async Task RenewedCodeMovesTheWritesAndEmptiesTheOldNode()
    {
        await ConnectAndWriteAsync();

        await _live.RenewConnectionCodeAsync(_cts.Token);

        Assert.StartsWith("live_", _live.TargetPath);
        // Everything is written again under the new path, and the old node is gone.
        await WaitFor(() => (string?)_server.Read(_live.TargetPath + "/HomeScore") == "12");
        Assert.Null(_server.Read(Path0));
    }

    [Fact]
    public async Task RefusedTokenGivesAccessDenied()
    {
        await ConnectAndWriteAsync();

        _server.RevokeAll();
        ObserveScore("15");

        await WaitFor(() => _live.Status == FirebaseLiveStatus.AccessDenied);
    }

    [Fact]
    public async Task ClockWithoutReadingsIsWrittenAsLost()
    {
        await ConnectAndWriteAsync();

        ObserveScore("12", "08:29", running: true);
        await WaitFor(() => (string?)_server.Read(Path0 + "/clock/state") == "running");

        // No further reading: the writer's own ticks find the source lost (after 3 s) and write it.
        await WaitFor(() => (string?)_server.Read(Path0 + "/clock/state") == "lost", 8);
    }
}
