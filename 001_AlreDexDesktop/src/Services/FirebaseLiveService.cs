using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlreDex.Desktop.Services;

/// <summary>
/// Pushes the scoreboard state to a node in a Firebase Realtime Database
/// through its REST interface, signing in with a pasted service-account key.
/// A changed score value is only sent once it has been read the configured
/// number of times; the game and shot clocks come from their own trackers.
/// The settings, key included, are kept on disk protected with DPAPI.
/// </summary>
public sealed partial class FirebaseLiveService : IDisposable
{
    /// <summary>
    /// Keep-alive interval while the clock is running, in milliseconds.
    /// </summary>
    private const long AliveWhileRunningMs = 10_000;

    /// <summary>
    /// Keep-alive interval while the clock is stopped, in milliseconds; the same constant also
    /// bounds the countdown-in-tenths text.
    /// </summary>
    private const long AliveWhileStoppedMs = 60_000;
    /// <summary>
    /// Two OAuth scopes separated by a space, as the token request expects.
    /// </summary>
    private const string Scopes =
        "https://www.googleapis.com/auth/firebase.database " +
        "https://www.googleapis.com/auth/userinfo.email";

    /// <summary>
    /// Written ahead of other fields in every reading; clock fields are handled separately.
    /// </summary>
    private static readonly string[] ScoreFields =
    [
        "HomeScore", "AwayScore", "Period", "HomeFouls", "AwayFouls",
        "HomeTimeouts", "AwayTimeouts", "HomeName", "AwayName", "Possession",
        "HomeSets", "AwaySets"
    ];

    /// <summary>Four seconds: a write that waits longer has already been
    /// overtaken by the next state.</summary>
    private static readonly HttpClient Http;

    static FirebaseLiveService()
    {
        // One client serves the whole process so connections are pooled across all writes.
        Http = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(5),
            KeepAlivePingPolicy = System.Net.Http.HttpKeepAlivePingPolicy.WithActiveRequests,
            EnableMultipleHttp2Connections = true
        })
        {
            // Every request, including setup and token requests, gives up after four seconds.
            Timeout = TimeSpan.FromSeconds(4),
            DefaultRequestVersion = HttpVersion.Version20
        };
    }

    private readonly string _configPath;
    private StoredConfig? _config;
    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;
    private Task? _tokenRefresh;
    private readonly Stopwatch _clockSource = Stopwatch.StartNew();
    /// <summary>
    /// Holds at most one signal: several changes before the writer wakes collapse into one wake-up.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly object _fieldsLock = new();
    /// <summary>Settings kept on disk. DPAPI because they also hold the key
    /// that signs tokens.</summary>
    private sealed class StoredConfig
    {
        public bool Enabled { get; set; }
        public string ServiceAccountJson { get; set; } = "";
        public string DatabaseUrl { get; set; } = "";
        public string LiveKey { get; set; } = "";
        public string WriterId { get; set; } = "";
    }

    /// <summary>
    /// The last value confirmed for each field; guarded by _fieldsLock in Observe.
    /// </summary>
    private readonly Dictionary<string, string> _scoreWanted = new(StringComparer.Ordinal);
    /// <summary>
    /// Values last written to the database; cleared on Start so the first write sends everything
    /// again.
    /// </summary>
    private readonly Dictionary<string, string> _scoreSent = new(StringComparer.Ordinal);
    /// <summary>
    /// A changed value and how many readings in a row it has been seen; reset as soon as the
    /// reading returns to the confirmed value.
    /// </summary>
    private readonly Dictionary<string, (string Value, int Count)> _scorePending = new(StringComparer.Ordinal);
    private LiveClockTracker _clock = new(true);
    private LiveClockTracker _shot = new(false);
    private int _confirmReadings = 1;
    private bool _shotHidden = true;
    private bool _shotHiddenSent = true;
    private string _sport = "";
    /// <summary>
    /// Used as the target path while no settings exist, and remembered for the next connect.
    /// </summary>
    private string _pendingPath = "hokey_live/scoreboard";
    private string _accessToken = "";
    private DateTime _tokenExpiresUtc = DateTime.MinValue;
    private sealed record ServiceAccount(
        string ProjectId, string ClientEmail, string PrivateKey, string TokenUri);

    public FirebaseLiveService(string? configPath = null)
    {
        _configPath = configPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SyraLia", "firebase_live.dat");
        _config = LoadConfig();
        if (_config != null)
        {
            // A stored path is normalized once on load and saved back only if it changed, so the
            // file stays in the form the rest of the class compares against.
            var normalized = NormalizePath(_config.LiveKey, _config.DatabaseUrl);
            if (_config.LiveKey != normalized)
            {
                _config.LiveKey = normalized;
                SaveConfig();
            }
        }
        // Without settings there is nothing to start; the status is set and the constructor ends.
        if (_config == null)
        {
            Status = FirebaseLiveStatus.NotConfigured;
            return;
        }
        if (!_config.Enabled)
            Status = FirebaseLiveStatus.Disabled;
    }

    /// <summary>The rules that grant read access to the target path, in the
    /// form the Firebase rules editor accepts.</summary>
    public string RequiredRules => RulesForPath(TargetPath);

    /// <summary>The node used when the caller does not name one.</summary>
    public const string DefaultMainPath = "hokey_live";
    public const string DefaultSubBranch = "scoreboard";

    private static string RulesForPath(string path)
    {
        // Read access is granted only along the target path, nested one
        // segment inside the other; the root stays closed for reading and
        // writing.
        JsonObject branch = new() { [".read"] = true };
        // Segments are wrapped innermost first: for "a/b" this builds {"a":{"b":{".read":true}}}.
        foreach (string segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries).Reverse())
            branch = new JsonObject { [segment] = branch };
        // The root stays closed for reading and writing; only the nested chain built above opens
        // reading.
        JsonObject rules = new() { [".read"] = false, [".write"] = false };
        // The single top segment is moved out of its wrapper into the rules object; it is removed
        // from the wrapper first because a JSON node can belong to only one parent.
        foreach (KeyValuePair<string, System.Text.Json.Nodes.JsonNode?> entry in branch.ToList())
        {
            branch.Remove(entry.Key);
            rules[entry.Key] = entry.Value;
        }
        // The "rules" wrapper is the shape the database's rules endpoint reads and writes.
        return new JsonObject { ["rules"] = rules }
            .ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    public event Action? StatusChanged;

    public FirebaseLiveStatus Status { get; private set; }
    public long WriteCount { get; private set; }

    public long LastWriteMs
    {
        get; private set;
    }
    public DateTime LastWriteAt
    {
        get; private set;
    }
    public bool OtherWriterSeen
    {
        get; private set;
    }

    public bool RulesNeedManualStep
    {
        get;
        private set;
    }
    public bool IsConfigured => _config != null;
    public bool Enabled => _config?.Enabled ?? false;

    /// <summary>
    /// Whether any active output path has Firebase selected. Firebase should not emit
    /// score entries or credential checks from the loop while it is off, but the pasted
    /// credentials stay configured so another output channel can be used without losing them.
    /// </summary>
    public bool HasActiveOutputChannel
    {
        get;
        private set;
    }
    public string DatabaseUrl => _config?.DatabaseUrl ?? "";
    public string ProjectId => _config == null ? "" : ReadAccount(_config.ServiceAccountJson).ProjectId;

    public string TargetPath => _config == null
        ? _pendingPath
        : NormalizePath(_config.LiveKey, _config.DatabaseUrl);

    public string ConnectionCode => _config == null
        ? ""
        : _config.DatabaseUrl.TrimEnd('/') + "/" + TargetPath;

    /// <summary>
    /// Segment characters are kept ASCII-only on purpose: a path typed in a
    /// non-Latin keyboard layout would otherwise slip past a Unicode letter check
    /// and could end up as a node nobody ever reads.
    /// </summary>
    private static List<string> ExtractCleanSegments(string? rawInput, string? databaseUrl = null)
    {
        // Null input is treated as empty, which normalizes to the default path.
        string text = (rawInput ?? "").Trim();

        if (!string.IsNullOrWhiteSpace(databaseUrl))
        {
            // A pasted full address is cut back to the part after the database root; the prefix
            // test ignores case.
            string baseUrl = databaseUrl.Trim().TrimEnd('/');
            if (text.StartsWith(baseUrl, StringComparison.OrdinalIgnoreCase))
                text = text[baseUrl.Length..];
        }

        if (text.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            // An address on another host keeps only its path, so the host never becomes a segment.
            if (Uri.TryCreate(text, UriKind.Absolute, out var uri))
                text = uri.AbsolutePath;
        }

        // The ".json" suffix of a REST address is dropped before splitting.
        if (text.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            text = text[..^5];

        // Both slash kinds split segments; characters outside ASCII letters, digits, "_" and "-"
        // are dropped, and a segment left empty disappears, so "a b/ /c" gives "ab" and "c".
        return text.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(seg => new string(seg.Trim().Where(c =>
                char.IsAsciiLetterOrDigit(c) || c == '_' || c == '-').ToArray()))
            .Where(seg => !string.IsNullOrWhiteSpace(seg))
            .ToList();
    }

    public static string NormalizePath(string? rawPath, string? databaseUrl = null, bool ensureSubBranch = true)
    {
        var segments = ExtractCleanSegments(rawPath, databaseUrl);
        // Nothing usable gives "hokey_live/scoreboard", or only "hokey_live" without the
        // sub-branch.
        if (segments.Count == 0)
            return ensureSubBranch ? DefaultMainPath + "/" + DefaultSubBranch : DefaultMainPath;

        // One segment gets the default sub-branch: "rink" becomes "rink/scoreboard".
        if (segments.Count == 1 && ensureSubBranch)
            return segments[0] + "/" + DefaultSubBranch;

        return string.Join("/", segments);
    }

    public static void SplitPathAndSubBranch(string? fullOrPartialPath, out string mainPath, out string subBranch, string? databaseUrl = null)
    {
        var segments = ExtractCleanSegments(fullOrPartialPath, databaseUrl);
        if (segments.Count == 0)
        {
            mainPath = DefaultMainPath;
            subBranch = DefaultSubBranch;
        }
        else if (segments.Count == 1)
        {
            mainPath = segments[0];
            subBranch = DefaultSubBranch;
        }
        else
        {
            mainPath = segments[0];
            // Everything after the first segment is the sub-branch: "a/b/c" gives "a" and "b/c".
            subBranch = string.Join("/", segments.Skip(1));
        }
    }

    public static string CombinePathAndSubBranch(string? mainInput, string? subInput, string? databaseUrl = null)
    {
        var mainSegments = ExtractCleanSegments(mainInput, databaseUrl);
        var subSegments = ExtractCleanSegments(subInput);

        // A main field that already carries a complete address (two or more
        // segments, e.g. a pasted connection code) wins over a sub-branch
        // field that is empty or still holds the default.
        if (mainSegments.Count >= 2 &&
            (subSegments.Count == 0 ||
             (subSegments.Count == 1 && string.Equals(subSegments[0], DefaultSubBranch, StringComparison.OrdinalIgnoreCase))))
        {
            return string.Join("/", mainSegments);
        }

        // Only the first segment of the main field is used here; any further main segments are
        // dropped in favour of the sub-branch field.
        var m = mainSegments.Count > 0 ? mainSegments[0] : DefaultMainPath;
        var s = subSegments.Count > 0 ? string.Join("/", subSegments) : DefaultSubBranch;
        return m + "/" + s;
    }

    /// <summary>Takes one reading of the board and wakes the writer when a
    /// clock or a confirmed score value has changed.</summary>
    public void Observe(IReadOnlyDictionary<string, string> fields, bool? clockRunning, int confirmReadings, string sport)
    {
        // Nothing is tracked while disabled or without an output channel, so readings are not
        // queued up for later.
        if (!Enabled || !HasActiveOutputChannel)
            return;
        long now = _clockSource.ElapsedMilliseconds;
        // A confirm count below one is raised to one, meaning a new value is accepted on first
        // reading.
        _confirmReadings = Math.Max(1, confirmReadings);
        _clock.ConfirmReadings = _confirmReadings;
        _shot.ConfirmReadings = _confirmReadings;
        // Tracker versions are summed before and after so a change in either clock wakes the
        // writer.
        int before = _clock.Version + _shot.Version;
        fields.TryGetValue("Time", out var rawClock);
        _clock.Observe(rawClock, clockRunning, now);
        bool signal;
        lock (_fieldsLock)
        {
            fields.TryGetValue("ShotClock", out var rawShot);
            // A shot clock that does not parse is treated as hidden, and the tracker is not fed
            // that reading.
            _shotHidden = !LiveClockTracker.TryParseClock(rawShot, out _, out _);
            if (!_shotHidden) _shot.Observe(rawShot, null, now);
            _sport = sport;

            // The known score fields first, then any other field the adapters
            // produce; clock fields are left to the trackers.
            signal = _shotHidden != _shotHiddenSent;
            foreach (var name in ScoreFields)
            {
                if (!fields.TryGetValue(name, out var value) ||
                    string.IsNullOrWhiteSpace(value) || value.StartsWith('['))
                    continue;
                // WantScore is called for every field even after signal is true, so each pending
                // count keeps advancing.
                signal |= WantScore(name, value.Trim());
            }
            // The score fields seen in the first loop are skipped here, so each reading counts
            // once towards the confirm count.
            foreach (var kv in fields)
            {
                if (string.Equals(kv.Key, "Time", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(kv.Key, "ShotClock", StringComparison.OrdinalIgnoreCase) ||
                    ScoreFields.Contains(kv.Key) ||
                    string.IsNullOrWhiteSpace(kv.Value) || kv.Value.StartsWith('['))
                    continue;
                // Letter, digit or underscore only, non-empty, not a ticking
                // field: a crafted name cannot then reach Firebase's object keys.
                if (!kv.Key.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')) continue;
                // Penalty countdowns and clock fields would change every reading and never
                // confirm, so they are kept out.
                if (IsTickingField(kv.Key) || kv.Key.Length == 0) continue;
                signal |= WantScore(kv.Key, kv.Value.Trim());
            }
        }

        // Only confirmed changes wake the writer; unconfirmed readings wait for the next call.
        if (signal || before != _clock.Version + _shot.Version) Wake();
    }

    /// <summary>
    /// Whether a name holds a ticking value: penalty countdowns and any field
    /// ending in "Clock" other than ClockState. These stay out of the score
    /// comparison.
    /// </summary>
    private static bool IsTickingField(string name) =>
        name.Contains("Penalty", StringComparison.OrdinalIgnoreCase) ||
        (name.EndsWith("Clock", StringComparison.OrdinalIgnoreCase) &&
         !name.Equals("ClockState", StringComparison.OrdinalIgnoreCase));

    /// <summary>A changed value has to be read identically the confirm count
    /// of times in a row before it is accepted - the same rule the clocks get,
    /// applied per field.</summary>
    private bool WantScore(string name, string value)
    {
        _scoreWanted.TryGetValue(name, out var have);
        // A reading equal to the confirmed value drops any half-confirmed change, so flicker never
        // accumulates.
        if (value == have)
        {
            _scorePending.Remove(name);
            return false;
        }
        // A different new value restarts the run at one.
        int run = _scorePending.TryGetValue(name, out var pending) && pending.Value == value
            ? pending.Count + 1 : 1;
        if (run < _confirmReadings)
        {
            _scorePending[name] = (value, run);
            return false;
        }
        _scorePending.Remove(name);
        _scoreWanted[name] = value;
        return true;
    }

    private void Wake()
    {
        // Releasing an already signalled semaphore throws; that case is ignored because one signal
        // is enough.
        try
        { _wake.Release(); }
        catch (SemaphoreFullException)
        { /* already signalled */ }
    }

    public void Start()
    {
        if (_config == null)
        {
            SetStatus(FirebaseLiveStatus.NotConfigured);
            return;
        }
        if (!_config.Enabled || !HasActiveOutputChannel)
        {
            SetStatus(FirebaseLiveStatus.Disabled);
            return;
        }
        // A running loop is left as is; Stop must come first for a restart.
        if (_loopTask != null)
            return;

        // New trackers and an empty sent record make the first write after start a full one.
        _clock = new LiveClockTracker(true);
        _shot = new LiveClockTracker(false);
        lock (_fieldsLock)
        {
            _scoreSent.Clear();
            _shotHiddenSent = true;
        }
        WriteCount = 0;
        OtherWriterSeen = false;
        SetStatus(FirebaseLiveStatus.Connecting);
        _loopCts = new CancellationTokenSource();
        // The loop gets the settings captured now, so later changes to _config reach it only
        // through Stop and Start.
        var config = _config;
        var token = _loopCts.Token;
        _loopTask = Task.Run(() => RunLoopAsync(config, token));
    }

    private async Task<HttpStatusCode> PatchAsync(string address, JsonObject body, CancellationToken token)
    {
        // "print=silent" asks the database for an empty answer, so only the status code is read.
        using var patch = new HttpRequestMessage(HttpMethod.Patch, address + ".json?print=silent")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
            Version = HttpVersion.Version20
        };
        patch.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        using var answer = await Http.SendAsync(patch, token).ConfigureAwait(false);
        return answer.StatusCode;
    }

    /// <summary>
    /// Warns when the node was written within the last two minutes under a
    /// different writer id, i.e. another computer uses the same connection.
    /// </summary>
    private async Task CheckOtherWriterAsync(StoredConfig config, string address, CancellationToken token)
    {
        string text = await GetTextAsync(address + "/meta/writerId.json", token).ConfigureAwait(false);
        string when = await GetTextAsync(address + "/updatedAt.json", token).ConfigureAwait(false);
        // Nothing is reported when either value is missing or the time is not a number.
        if (string.IsNullOrEmpty(text) || text == "null" || !long.TryParse(when, out long millis))
            return;
        string? theirWriter = JsonSerializer.Deserialize<string>(text);
        theirWriter ??= "";
        long age = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - millis;
        // The age is taken in both directions so a clock ahead of this one still counts as recent.
        if (theirWriter != config.WriterId && Math.Abs(age) < 120_000)
        {
            OtherWriterSeen = true;
            AppLog.Warn("Another computer is writing with the same Firebase connection.");
            StatusChanged?.Invoke();
        }
    }

    private async Task<string> GetTextAsync(string url, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        using var response = await Http.SendAsync(request, token).ConfigureAwait(false);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadAsStringAsync(token).ConfigureAwait(false) : "";
    }

    public void Stop()
    {
        // Fields are cleared before waiting so a second Stop returns at once.
        var cts = _loopCts;
        var task = _loopTask;
        var config = _config;
        _loopCts = null;
        _loopTask = null;
        if (cts == null || task == null)
            return;

        cts.Cancel();
        try
        {
            // The loop gets one second to end; the farewell is sent whether or not it has.
            task.Wait(1000);
            if (config != null && _accessToken.Length > 0)
            {
                // Mark the clock as lost while the token is still valid, so
                // receivers do not keep it running after this program has gone.
                var snapshot = _clock.Snapshot(_clockSource.ElapsedMilliseconds);
                var farewell = new JsonObject
                {
                    ["clock"] = ClockNode(snapshot with { State = LiveClockState.SourceLost }, false),
                    ["updatedAt"] = ServerTimestamp()
                };
                // The farewell also has one second, so Stop blocks for about two seconds at most.
                using var quick = new CancellationTokenSource(1000);
                string address = config.DatabaseUrl.TrimEnd('/') + "/" + NormalizePath(config.LiveKey, config.DatabaseUrl);
                _ = PatchAsync(address, farewell, quick.Token).GetAwaiter().GetResult();
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or
            AggregateException or IOException)
        {
            AppLog.Warn("Firebase farewell was not delivered: " + ex.Message);
        }
        cts.Dispose();
        // Status is recalculated from whether settings exist, so Stop leaves NotConfigured or
        // Disabled.
        SetStatus(_config == null ? FirebaseLiveStatus.NotConfigured : FirebaseLiveStatus.Disabled);
    }

    public void Dispose()
    {
        Stop();
    }

    private void SetStatus(FirebaseLiveStatus status)
    {
        Status = status;
        StatusChanged?.Invoke();
    }

    public async Task<FirebaseSetupResult> ConnectAsync(string serviceAccountJson, string? manualDatabaseUrl,
        bool enable, CancellationToken token, string? customPath = null)
    {
        var account = ReadAccount(serviceAccountJson);
        // The key is proven by a real token before anything is saved, so a bad key leaves the old
        // settings untouched.
        var (accessToken, _) = await RequestTokenAsync(account, token).ConfigureAwait(false);

        var url = await FindDatabaseAsync(account.ProjectId, manualDatabaseUrl, accessToken, token).ConfigureAwait(false);
        // A path named by the caller wins; otherwise the stored path is kept only when the same
        // database is chosen again.
        var chosenPath = !string.IsNullOrWhiteSpace(customPath)
            ? NormalizePath(customPath, url)
            : (_config?.DatabaseUrl == url && !string.IsNullOrWhiteSpace(_config.LiveKey)
                ? NormalizePath(_config.LiveKey, url) : _pendingPath);

        // Rules are settled before saving, so a failed rules call leaves the old settings in
        // place.
        var (outcome, current) = await SettleRulesAsync(url, chosenPath, accessToken, token).ConfigureAwait(false);
        RulesNeedManualStep = outcome == FirebaseRulesOutcome.NeedsManualStep;

        // Stopping before replacing _config lets the farewell go out with the old settings and
        // token.
        Stop();
        _pendingPath = chosenPath;
        _config = new StoredConfig
        {
            ServiceAccountJson = serviceAccountJson,
            DatabaseUrl = url,
            LiveKey = chosenPath,
            WriterId = _config?.WriterId ?? NewLiveKey()[..12],
            Enabled = enable
        };
        // Drop any cached token so the loop requests a fresh one for this key.
        _accessToken = "";
        _tokenExpiresUtc = DateTime.MinValue;
        SaveConfig();
        Start();

        return new FirebaseSetupResult(url, outcome, current);
    }

    /// <summary>Moves the output to another node; the writer is restarted
    /// only when the normalized path really changes.</summary>
    public void SetTargetPath(string rawPath)
    {
        var newPath = NormalizePath(rawPath, _config?.DatabaseUrl);
        _pendingPath = newPath;
        if (_config == null)
            return;
        // Paths are compared after normalization, so a retyped equivalent path causes no restart.
        if (NormalizePath(_config.LiveKey, _config.DatabaseUrl) == newPath)
            return;
        Stop();
        _config.LiveKey = newPath;
        SaveConfig();
        Start();
        StatusChanged?.Invoke();
    }

    /// <summary>
    /// Called by the UI when the selected output mode changes. Firebase gets a chance
    /// to stop its loop, but the pasted account remains configured.
    /// </summary>
    public void SetOutputChannelState(bool active, string? channelPath = null)
    {
        bool pathChanged = false;
        if (!string.IsNullOrWhiteSpace(channelPath))
        {
            var normalized = NormalizePath(channelPath, _config?.DatabaseUrl);
            _pendingPath = normalized;
            // A new channel path is saved even while inactive, so the next start uses it.
            if (_config != null && NormalizePath(_config.LiveKey, _config.DatabaseUrl) != normalized)
            {
                _config.LiveKey = normalized;
                SaveConfig();
                pathChanged = true;
            }
        }
        // Nothing restarts when neither activity nor path changed.
        if (HasActiveOutputChannel == active && !pathChanged)
            return;

        HasActiveOutputChannel = active;
        Stop();
        // Start is only called when active and enabled; otherwise the status listeners are told of
        // the change.
        if (active && _config is { Enabled: true })
            Start();
        else
            StatusChanged?.Invoke();
    }

    /// <summary>
    /// Called by the UI when the person at the computer asks for the rules
    /// check to be redone after changing the Firebase database's rules by hand.
    /// </summary>
    public async Task<FirebaseRulesOutcome> RecheckRulesAsync(CancellationToken token)
    {
        if (_config == null)
            throw new FirebaseSetupException("not_configured", "");

        var account = ReadAccount(_config.ServiceAccountJson);
        var (accessToken, _) = await RequestTokenAsync(account, token).ConfigureAwait(false);

        var target = RulesPathOf(_config);

        var (outcome, _) = await SettleRulesAsync(_config.DatabaseUrl, target, accessToken, token).ConfigureAwait(false);
        RulesNeedManualStep = outcome == FirebaseRulesOutcome.NeedsManualStep;
        StatusChanged?.Invoke();
        return outcome;
    }

    public void SetEnabled(bool enabled)
    {
        if (_config == null)
            return;
        Stop();
        _config.Enabled = enabled;
        SaveConfig();
        Start();
    }

    /// <summary>A new random address on the same account. The old node is emptied so nothing
    /// stale keeps replaying to whoever once wrote down the previous one.</summary>
    public async Task RenewConnectionCodeAsync(CancellationToken token)
    {
        if (_config == null)
            return;
        bool wasEnabled = _config.Enabled;
        Stop();
        // The old address is captured before the path is replaced; deleting it is best effort and
        // does not stop the renewal.
        var oldUrl = ConnectionCode;
        await DeleteNodeAsync(_config, oldUrl, token).ConfigureAwait(false);
        // "live_" plus eight random hex characters.
        _config.LiveKey = "live_" + NewLiveKey()[..8];
        _config.Enabled = wasEnabled;
        // The service-account key is unchanged, so the token cached for it is still valid.
        SaveConfig();
        Start();
    }

    public async Task RemoveAsync(CancellationToken token)
    {
        if (_config == null)
            return;
        Stop();
        // The node is deleted before the settings are dropped, because the delete needs the stored
        // key.
        await DeleteNodeAsync(_config, ConnectionCode, token).ConfigureAwait(false);
        _config = null;
        _accessToken = "";
        _tokenExpiresUtc = DateTime.MinValue;
        try
        {
            // A file that cannot be removed is only logged; the settings are cleared in memory
            // either way.
            File.Delete(_configPath);
        }
        catch (IOException ex)
        {
            AppLog.Warn("Firebase settings could not be deleted: " + ex.Message);
        }
        SetStatus(FirebaseLiveStatus.NotConfigured);
    }

    private async Task DeleteNodeAsync(StoredConfig config, string address, CancellationToken token)
    {
        try
        {
            // A fresh token is requested for each delete, independent of the loop's cached token.
            var (accessToken, _) = await RequestTokenAsync(ReadAccount(config.ServiceAccountJson), token)
                .ConfigureAwait(false);
            using var request = new HttpRequestMessage(HttpMethod.Delete, address + ".json?print=silent");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await Http.SendAsync(request, token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or FirebaseSetupException)
        {
            AppLog.Warn("Old live data could not be deleted: " + ex.Message);
        }
    }

    /// <summary>
    /// A pasted address is trusted only if it is a real Firebase address, and
    /// a computed one only if it answers for this account.
    /// </summary>
    private static async Task<string> FindDatabaseAsync(string projectId, string? manualUrl,
        string accessToken, CancellationToken token)
    {
        var manual = (manualUrl ?? "").Trim().TrimEnd('/');
        // A pasted address is checked and used as it stands, or setup fails; the computed
        // candidates are never tried then.
        if (manual.Length > 0)
        {
            if (!IsDatabaseAddress(manual))
                throw new FirebaseSetupException("bad_database_url", "");
            if (await DatabaseAnswersAsync(manual, accessToken, token).ConfigureAwait(false))
                return manual;
            throw new FirebaseSetupException("database_not_found", "");
        }

        // Candidates are tried in this order and the first that answers is kept.
        string[] candidates =
        [
            "https://" + projectId + "-default-rtdb.europe-west1.firebasedatabase.app",
            "https://" + projectId + "-default-rtdb.firebaseio.com",
            "https://" + projectId + "-default-rtdb.asia-southeast1.firebasedatabase.app",
            "https://" + projectId + ".firebaseio.com"
        ];

        foreach (var candidate in candidates)
        {
            if (await DatabaseAnswersAsync(candidate, accessToken, token).ConfigureAwait(false))
                return candidate;
        }
        throw new FirebaseSetupException("database_not_found", "");
    }

    private static async Task<bool> DatabaseAnswersAsync(string url, string accessToken, CancellationToken token)
    {
        try
        {
            // A shallow read of the root answers quickly whatever the database holds.
            using var request = new HttpRequestMessage(HttpMethod.Get, url + "/.json?shallow=true");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var answer = await Http.SendAsync(request, token).ConfigureAwait(false);
            // A missing permission aborts the search instead of trying the next address, because
            // the same key would be refused on every candidate.
            if (answer.StatusCode == HttpStatusCode.Unauthorized ||
                answer.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new FirebaseSetupException("no_permission", "");
            }

            // Any other failing status, such as a missing database, moves on to the next
            // candidate.
            return answer.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    private static string RulesPathOf(StoredConfig config)
    {
        return NormalizePath(config.LiveKey, config.DatabaseUrl);
    }

    private static async Task<(FirebaseRulesOutcome Outcome, string Current)> SettleRulesAsync(
        string url, string path, string accessToken, CancellationToken token)
    {
        // A failed read of the current rules is not taken as "no rules": the
        // rules then have to be installed by hand.
        using var read = new HttpRequestMessage(HttpMethod.Get, url + "/.settings/rules.json");
        read.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var readResponse = await Http.SendAsync(read, token).ConfigureAwait(false);
        // Without read access to the current rules nothing is written.
        if (!readResponse.IsSuccessStatusCode)
            return (FirebaseRulesOutcome.NeedsManualStep, "");

        var current = await readResponse.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        var state = InspectRules(current, path);
        if (state == RulesState.Ours)
            return (FirebaseRulesOutcome.AlreadyInstalled, current);
        if (state == RulesState.Foreign)
            return (FirebaseRulesOutcome.NeedsManualStep, current);

        // Someone else's data at this address is the one thing a rules
        // replacement would take away. The shallow read gives the key names
        // directly without transferring the whole tree.
        using var shallow = new HttpRequestMessage(HttpMethod.Get, url + "/.json?shallow=true");
        shallow.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var shallowResponse = await Http.SendAsync(shallow, token).ConfigureAwait(false);
        // The shallow answer is parsed even when the request failed; an error body that is not a
        // JSON object or null then counts as other data and blocks the replacement.
        if (HasOtherData(await shallowResponse.Content.ReadAsStringAsync(token).ConfigureAwait(false), path))
            return (FirebaseRulesOutcome.NeedsManualStep, current);

        using var write = new HttpRequestMessage(HttpMethod.Put, url + "/.settings/rules.json")
        {
            Content = new StringContent(RulesForPath(path), Encoding.UTF8, "application/json")
        };
        write.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var writeResponse = await Http.SendAsync(write, token).ConfigureAwait(false);
        // The rules read earlier are returned in every case so the caller can show what was there.
        return writeResponse.IsSuccessStatusCode
            ? (FirebaseRulesOutcome.Installed, current)
            : (FirebaseRulesOutcome.NeedsManualStep, current);
    }

    private enum RulesState
    {
        Ours,
        Replaceable,
        Foreign
    }

    private static RulesState InspectRules(string text, string path)
    {
        try
        {
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            });
            // Text without an object under "rules" is never overwritten.
            if (!document.RootElement.TryGetProperty("rules", out var rules) ||
                rules.ValueKind != JsonValueKind.Object)
            {
                return RulesState.Foreign;
            }

            // Any existing rule that already grants read somewhere along the target path counts as
            // ours, even if the rules hold more.
            if (GrantsRead(rules, path.Split('/', StringSplitOptions.RemoveEmptyEntries), 0))
                return RulesState.Ours;

            var top = rules.EnumerateObject().ToList();
            // A root with nothing but ".read" and ".write" guards no other path, so replacing it
            // loses nothing.
            if (top.All(p => p.Name is ".read" or ".write"))
                return RulesState.Replaceable;

            // A single read chain under a closed root is what this program
            // writes itself, so it may be replaced. A rule with anything else
            // in it is the customer's.
            if (IsSingleReadChain(rules))
                return RulesState.Replaceable;
        }
        catch (JsonException)
        {
        }
        return RulesState.Foreign;
    }

    /// <summary>
    /// True when this node, or any node reached through a plain node name or
    /// through a wildcard name ("$anything"), grants read outright.
    /// </summary>
    private static bool GrantsRead(JsonElement node, string[] segments, int index)
    {
        if (node.ValueKind != JsonValueKind.Object)
            return false;
        // Read granted at this level covers everything beneath it, so the rest of the path need
        // not be walked.
        if (node.TryGetProperty(".read", out var rule) && rule.ValueKind == JsonValueKind.True)
            return true;
        // Past the last segment without a grant, deeper rules are not looked at.
        if (index >= segments.Length)
            return false;
        // A named child is preferred; a wildcard child is only tried when no property matches the
        // segment exactly.
        if (node.TryGetProperty(segments[index], out var named))
            return GrantsRead(named, segments, index + 1);
        // Only the first "$" child found is followed; a later wildcard sibling is not looked at.
        foreach (var property in node.EnumerateObject())
        {
            if (property.Name.StartsWith('$'))
                return GrantsRead(property.Value, segments, index + 1);
        }
        return false;
    }

    /// <summary>True when the root closes ".read" and ".write" and holds a
    /// single chain of nodes, each with one entry, ending in a node whose only
    /// entry is ".read": true.</summary>
    private static bool IsSingleReadChain(JsonElement rules)
    {
        if (!rules.TryGetProperty(".read", out var read) || read.ValueKind != JsonValueKind.False)
            return false;
        if (!rules.TryGetProperty(".write", out var write) || write.ValueKind != JsonValueKind.False)
            return false;
        // At the root, ".read" and ".write" were checked above and are skipped; below the root
        // every entry counts, so a ".write" beside ".read" makes the chain foreign.
        bool isRoot = true;
        for (var node = rules; ; )
        {
            var others = node
                .EnumerateObject()
                .Where(p => !isRoot || !p.Name.StartsWith('.'))
                .ToList();
            // A level with no entries or with two or more is not a single chain.
            if (others.Count != 1)
                return false;
            if (others[0].Name == ".read")
                return others[0].Value.ValueKind == JsonValueKind.True;
            // A value that is not an object cannot continue the chain.
            if (others[0].Name.StartsWith('.') || others[0].Value.ValueKind != JsonValueKind.Object)
                return false;
            node = others[0].Value;
            isRoot = false;
        }
    }

    private static bool HasOtherData(string shallowRoots, string path)
    {
        try
        {
            using var document = JsonDocument.Parse(shallowRoots);
            // An empty database reads as JSON null, so there is nothing to lose.
            if (document.RootElement.ValueKind == JsonValueKind.Null)
                return false;
            // A root holding a plain value instead of an object is treated as someone else's data.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return true;
            // Data under a root key other than the path's first segment
            // belongs to someone else.
            var top = path.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            return document.RootElement.EnumerateObject().Any(p => p.Name != top);
        }
        catch (JsonException)
        {
            // An unreadable answer is taken as foreign data, so rules are not replaced.
            return true;
        }
    }

    private static bool IsDatabaseAddress(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return false;
        if (uri.IsLoopback)
            return true;
        // Otherwise only a bare HTTPS root on a Firebase Realtime Database host is accepted, so a
        // path or query pasted with it is refused.
        return uri.Scheme == Uri.UriSchemeHttps &&
               uri.PathAndQuery == "/" &&
               (uri.Host.EndsWith(".firebaseio.com", StringComparison.OrdinalIgnoreCase) ||
                uri.Host.EndsWith(".firebasedatabase.app", StringComparison.OrdinalIgnoreCase));
    }

    private static ServiceAccount ReadAccount(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            string Text(string name) =>
                root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
                    ? (e.GetString() ?? "")
                    : "";
            var account = new ServiceAccount(
                Text("project_id"), Text("client_email"), Text("private_key"), Text("token_uri"));
            // The project id goes into candidate host names, so it may hold only ASCII letters,
            // digits and hyphens, and it may not be empty.
            if (Text("type") != "service_account" ||
                !account.ProjectId.All(c => char.IsAsciiLetterOrDigit(c) || c == '-') ||
                account.ProjectId.Length == 0 ||
                account.ClientEmail.Length == 0 || account.PrivateKey.Length == 0 ||
                account.TokenUri.Length == 0)
            {
                throw new FirebaseSetupException("not_service_account", "");
            }
            return account;
        }
        catch (JsonException)
        {
            throw new FirebaseSetupException("not_service_account", "");
        }
    }

    private bool HasUsableToken() =>
        _accessToken.Length > 0 && DateTime.UtcNow.AddSeconds(30) < _tokenExpiresUtc;

    /// <summary>True within five minutes of expiry.</summary>
    private bool TokenExpiresSoon() =>
        DateTime.UtcNow.AddMinutes(5) > _tokenExpiresUtc;

    private async Task RefreshTokenAsync(StoredConfig config, CancellationToken token)
    {
        var (access, expires) = await RequestTokenAsync(ReadAccount(config.ServiceAccountJson), token)
            .ConfigureAwait(false);
        _accessToken = access;
        _tokenExpiresUtc = expires;
    }

    private static async Task<(string Access, DateTime Expires)> RequestTokenAsync(
        ServiceAccount account, CancellationToken token)
    {
        string assertion;
        try
        {
            // A damaged or wrongly pasted key is reported as not being a
            // service account, before any network traffic is sent.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The assertion is a JWT signed with RS256: base64url header, claims and signature
            // joined by dots.
            var header = Base64Url(Encoding.UTF8.GetBytes("""{"alg":"RS256","typ":"JWT"}"""));
            var claims = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
            {
                ["iss"] = account.ClientEmail,
                ["scope"] = Scopes,
                ["aud"] = account.TokenUri,
                ["iat"] = now,
                ["exp"] = now + 3600
            }));

            using var rsa = RSA.Create();
            rsa.ImportFromPem(account.PrivateKey);
            var signature = rsa.SignData(
                Encoding.ASCII.GetBytes(header + "." + claims), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            assertion = header + "." + claims + "." + Base64Url(signature);
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            throw new FirebaseSetupException("not_service_account", "");
        }

        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "urn:ietf:params:oauth:grant-type:jwt-bearer",
            ["assertion"] = assertion
        });
        using var response = await Http.PostAsync(account.TokenUri, content, token).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new FirebaseSetupException("key_rejected", $"Token request answered {(int)response.StatusCode}");

        using var doc = JsonDocument.Parse(text);
        var access = doc.RootElement.GetProperty("access_token").GetString() ?? "";
        // Without "expires_in" one hour is assumed; the expiry time is taken after the answer
        // arrives, so a slow reply makes it slightly late.
        var expiresIn = doc.RootElement.TryGetProperty("expires_in", out var e) ? e.GetInt32() : 3600;
        return (access, DateTime.UtcNow.AddSeconds(expiresIn));
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string NewLiveKey() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private StoredConfig? LoadConfig()
    {
        try
        {
            if (!File.Exists(_configPath))
                return null;
            var protectedData = File.ReadAllBytes(_configPath);
            // CurrentUser scope: a settings file copied to another Windows account fails here and
            // reads as not configured.
            var json = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<StoredConfig>(json);
        }
        catch (Exception ex) when (ex is IOException or JsonException or CryptographicException or
            UnauthorizedAccessException)
        {
            AppLog.Warn("Firebase settings could not be read: " + ex.Message);
            return null;
        }
    }

    private void SaveConfig()
    {
        // The folder under local application data may not exist on first save.
        Directory.CreateDirectory(Path.GetDirectoryName(_configPath)!);
        var json = JsonSerializer.SerializeToUtf8Bytes(_config);
        var protectedData = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(_configPath, protectedData);
    }

    private bool DiffersFromSent(KeyValuePair<string, string> kv)
    {
        // A field never sent counts as different.
        return !_scoreSent.TryGetValue(kv.Key, out var lastSent) || lastSent != kv.Value;
    }

    private static string FormatClockText(LiveClockSnapshot snapshot, bool isShotClock)
    {
        // A negative snapshot is clamped to zero so no text ever carries a minus sign.
        long ms = Math.Max(0, snapshot.Ms);
        if (isShotClock)
        {
            // Below five seconds the shot clock shows tenths.
            if (ms < 5000)
            {
                // Tenths are truncated, not rounded: 4 999 ms gives 49 tenths and text "4.9"; 0 ms
                // gives "0.0".
                long tenths = ms / 100;
                return $"{tenths / 10}.{tenths % 10}";
            }
            // From five seconds upward whole seconds round up, so 5 000 ms shows "5" and 5 001 ms
            // shows "6".
            return ((int)Math.Ceiling(ms / 1000.0)).ToString();
        }
        // Counting down under a minute: seconds and tenths.
        if (ms < AliveWhileStoppedMs && snapshot.Direction < 0)
        {
            // Counting down under a minute the text is seconds and tenths, zero-padded to two
            // seconds digits: 9 870 ms gives tenths 98 and text "09.8". The 60 000 used as the
            // bound here is the same constant as the stopped keep-alive interval.
            long tenths = ms / 100;
            return $"{tenths / 10:D2}.{tenths % 10}";
        }
        // A countdown rounds up so the board never shows zero while time remains: 60 001 ms shows
        // "01:01" counting down but 60 001 ms counting up floors to "01:00", while 60 000 ms
        // shows "01:00" both ways.
        int seconds = snapshot.Direction < 0 ? (int)Math.Ceiling(ms / 1000.0) : (int)(ms / 1000);
        return $"{seconds / 60:D2}:{seconds % 60:D2}";
    }

    private static JsonObject ClockNode(LiveClockSnapshot snapshot, bool isShotClock)
    {
        var state = snapshot.State switch
        {
            LiveClockState.Running => "running",
            LiveClockState.SourceLost => "lost",
            _ => "stopped"
        };
        var node = new JsonObject
        {
            ["text"] = FormatClockText(snapshot, isShotClock),
            ["ms"] = snapshot.Ms,
            ["running"] = snapshot.State == LiveClockState.Running,
            ["state"] = state,
            ["updatedAt"] = ServerTimestamp()
        };
        // Only the game clock carries a direction; anything not counting up is reported as "down",
        // including zero.
        if (!isShotClock)
            node["direction"] = snapshot.Direction > 0 ? "up" : "down";
        return node;
    }

    /// <summary>
    /// The database replaces this object with its own time on write, so "updatedAt" never depends
    /// on this computer's clock.
    /// </summary>
    private static JsonObject ServerTimestamp() =>
        new() { [".sv"] = "timestamp" };
}
