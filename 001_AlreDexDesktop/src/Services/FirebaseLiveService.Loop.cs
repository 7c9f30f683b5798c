using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlreDex.Desktop.Services;

/// <summary>
/// The writer loop and the setup window's way in. The loop sends one PATCH per wake-up or
/// keep-alive to the node at the configured path: the game clock, the shot clock, the confirmed
/// score values not yet sent, the writer id and the server's timestamp.
/// </summary>
public sealed partial class FirebaseLiveService
{
    /// <summary>
    /// How often the clocks are ticked while the loop waits, so a stopped or lost source is seen
    /// between readings.
    /// </summary>
    private const int TickEveryMs = 250;

    /// <summary>Whether setup JSON is stored that a connect without a new file can use.</summary>
    public bool HasSetupJson => !string.IsNullOrWhiteSpace(_config?.ServiceAccountJson);

    /// <summary>
    /// Connects with the JSON the window read, or with the stored JSON when it has none, and
    /// leaves the feed running. No history upload exists, so the flag changes nothing here.
    /// </summary>
    public async Task<FirebaseSetupResult> ConnectWithJsonAsync(string json, bool historyUploadEnabled,
        CancellationToken token, string? manualDatabaseUrl = null)
    {
        var setupJson = string.IsNullOrWhiteSpace(json) ? _config?.ServiceAccountJson ?? "" : json;
        var result = await ConnectAsync(setupJson, manualDatabaseUrl, true, token).ConfigureAwait(false);
        return result with
        {
            Message = I18nService.T(result.Rules switch
            {
                FirebaseRulesOutcome.Installed => "firebase.rules_installed",
                FirebaseRulesOutcome.AlreadyInstalled => "firebase.rules_already_installed",
                _ => "firebase.rules_warning"
            })
        };
    }

    private async Task RunLoopAsync(StoredConfig config, CancellationToken token)
    {
        string address = config.DatabaseUrl.TrimEnd('/') + "/" + NormalizePath(config.LiveKey, config.DatabaseUrl);
        bool writerChecked = false;
        int failures = 0;
        while (!token.IsCancellationRequested)
        {
            try
            {
                if (!HasUsableToken())
                {
                    await RefreshTokenAsync(config, token).ConfigureAwait(false);
                }
                else if (TokenExpiresSoon() && _tokenRefresh is not { IsCompleted: false })
                {
                    // The current token still works, so the new one is fetched beside the writes;
                    // a failed refresh is tried again on the next pass.
                    _ = _tokenRefresh?.Exception;
                    _tokenRefresh = RefreshTokenAsync(config, token);
                }
                if (!writerChecked)
                {
                    await CheckOtherWriterAsync(config, address, token).ConfigureAwait(false);
                    writerChecked = true;
                }

                var status = await WriteAsync(config, address, token).ConfigureAwait(false);
                failures = (int)status is >= 200 and < 300 ? 0 : failures + 1;
                if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    // A refused token is not sent again: the next pass asks for a new one.
                    _accessToken = "";
                    SetStatus(FirebaseLiveStatus.AccessDenied);
                }
                else if (failures > 0)
                {
                    SetStatus(FirebaseLiveStatus.Retrying);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (FirebaseSetupException ex)
            {
                failures++;
                AppLog.Warn("Firebase key was refused: " + ex.Message);
                SetStatus(FirebaseLiveStatus.AccessDenied);
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or
                JsonException or IOException or KeyNotFoundException or InvalidOperationException)
            {
                failures++;
                AppLog.Warn("Firebase write failed: " + ex.Message);
                SetStatus(FirebaseLiveStatus.Retrying);
            }

            try
            {
                if (failures > 0)
                {
                    // Back-off doubles from one second up to half a minute.
                    await Task.Delay(Math.Min(30_000, 1000 << Math.Min(failures - 1, 5)), token).ConfigureAwait(false);
                }
                else
                {
                    await WaitForChangeAsync(token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Waits for a wake-up, a clock that changes state on its own, or the keep-alive, which is
    /// longer while the clock stands still.
    /// </summary>
    private async Task WaitForChangeAsync(CancellationToken token)
    {
        long start = _clockSource.ElapsedMilliseconds;
        long alive = _clock.Snapshot(start).State == LiveClockState.Running ? AliveWhileRunningMs : AliveWhileStoppedMs;
        while (true)
        {
            int before = _clock.Version + _shot.Version;
            if (await _wake.WaitAsync(TickEveryMs, token).ConfigureAwait(false))
                return;
            long now = _clockSource.ElapsedMilliseconds;
            _clock.Tick(now);
            _shot.Tick(now);
            if (before != _clock.Version + _shot.Version || now - start >= alive)
                return;
        }
    }

    private async Task<HttpStatusCode> WriteAsync(StoredConfig config, string address, CancellationToken token)
    {
        // A wake-up still pending is covered by this write.
        _wake.Wait(0);
        long now = _clockSource.ElapsedMilliseconds;
        _clock.Tick(now);
        _shot.Tick(now);
        Dictionary<string, string> scores;
        bool shotHidden;
        lock (_fieldsLock)
        {
            scores = _scoreWanted.Where(DiffersFromSent).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
            shotHidden = _shotHidden;
        }

        var body = new JsonObject
        {
            ["clock"] = ClockNode(_clock.Snapshot(now), false),
            // A hidden shot clock is written as null, which removes the node.
            ["shotClock"] = shotHidden ? null : ClockNode(_shot.Snapshot(now), true)
        };
        foreach (var kv in scores)
            body[kv.Key] = kv.Value;
        body["meta"] = new JsonObject { ["writerId"] = config.WriterId, ["sport"] = _sport };
        body["updatedAt"] = ServerTimestamp();

        var watch = Stopwatch.StartNew();
        var status = await PatchAsync(address, body, token).ConfigureAwait(false);
        if ((int)status is < 200 or >= 300)
            return status;

        lock (_fieldsLock)
        {
            foreach (var kv in scores)
                _scoreSent[kv.Key] = kv.Value;
            _shotHiddenSent = shotHidden;
        }
        LastWriteMs = watch.ElapsedMilliseconds;
        LastWriteAt = DateTime.Now;
        WriteCount++;
        SetStatus(FirebaseLiveStatus.Live);
        return status;
    }
}
