/*
 * Talks to a license server over HTTP POST, wrapping each request in a versioned envelope that
 * holds the device public key, hardware signals, a fresh nonce and a timestamp, all signed with
 * the device key. SendAsync does the transport and turns every outcome, including network
 * failures, into a RawAnswer instead of an exception. SendSignedAsync adds a check of the
 * server-signed payload against RSA keys pinned at construction, and SignedActionAsync reduces
 * that to a success or error code. Successful signed calls store the decoded license in Current,
 * the only state that changes after construction. Order calls and the email start read the plain
 * JSON answer and check no server signature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace AlreDex.Desktop.Services;

/// <summary>
/// The desktop program's side of the license protocol (v2). Every answer is
/// signed by the server and checked against the trusted server keys, every
/// request is signed by the device key and carries the hardware profile.
/// </summary>
public sealed class LicenseClientService
{
    private readonly DeviceIdentity _device;
    private readonly LicenseServerConfig _config;
    private readonly HttpClient _http;

    public LicenseInfo? Current { get; private set; }
    public string Endpoint => _config.Endpoint;
    public DeviceIdentity Device => _device;
    /// <summary>
    /// Strips the API script path from the endpoint, so ".../app/public/backend/api.php" becomes
    /// ".../app/"; the first Replace has already removed the longer form, so the second only
    /// matters when the path has no "public/" segment.
    /// </summary>
    public string WebPanelUrl => _config.Endpoint.Replace("public/backend/api.php", "").Replace("backend/api.php", "");

    /// <summary>
    /// Keyed by the lowercase hex SHA-256 of each key's SubjectPublicKeyInfo; VerifyAnswer looks up
    /// the answer's server_key_id here, so the server must name its key in exactly this form.
    /// </summary>
    private readonly Dictionary<string, RSA> _trustedKeys = new();

    public LicenseClientService(DeviceIdentity device,
        LicenseServerConfig? config = null,
        HttpMessageHandler? handler = null)
    {
        _device = device;
        _config = config ?? LicenseServerConfig.Default();
        _http = handler != null ? new HttpClient(handler) : new HttpClient();
        _http.Timeout = _config.Timeout;
        foreach (var pem in _config.TrustedPublicKeysPem)
        {
            var key = RSA.Create();
            key.ImportFromPem(pem);
            // A PEM listed twice yields the same id and just overwrites its entry; a PEM that
            // cannot be imported throws, so the constructor fails.
            _trustedKeys[Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo())).ToLowerInvariant()] = key;
        }
    }

    /// <summary>
    /// Startup / periodic check. On success the status stored in
    /// <see cref="Current"/> is refreshed.
    /// </summary>
    public async Task<LicenseCheckResult> CheckAsync(string reason,
        CancellationToken ct = default)
    {
        var r = await SendSignedAsync("license_check",
            new JsonObject { ["reason"] = reason }, ct);
        // Only a verified answer replaces Current; any failure leaves the previous status in
        // place.
        if (r.Result.IsOk) Current = r.Result.Info;
        return r.Result;
    }

    public async Task<LicenseActionResult> StartEmailVerificationAsync(string email,
        CancellationToken ct = default)
    {
        // The nonce is discarded because this answer is not signature-checked; success only means
        // the server sent ok=true.
        var (_, raw) = await SendAsync("license_email_start",
            new JsonObject { ["email"] = email.Trim() }, ct);
        return raw.Error == null
            ? new LicenseActionResult(true)
            : new LicenseActionResult(false, raw.Error);
    }

    public Task<LicenseActionResult> StartTrialAsync(string email, CancellationToken ct = default) =>
        SignedActionAsync("license_trial_start",
        new JsonObject { ["email"] = email.Trim() }, ct);

    public Task<LicenseActionResult> VerifyEmailAsync(string code, CancellationToken ct = default) =>
        SignedActionAsync("license_email_verify",
        new JsonObject { ["code"] = code.Trim() }, ct);

    public Task<LicenseActionResult> AssociateLicenseAsync(string licenseKey,
        CancellationToken ct = default) =>
        SignedActionAsync("license_associate",
            new JsonObject { ["license_key"] = licenseKey.Trim() }, ct);

    public async Task<OrderStatusResult> GetOrderStatusAsync(CancellationToken ct = default)
    {
        var (_, raw) = await SendAsync("order_status", new JsonObject(), ct);
        if (raw.Error != null || raw.Json == null)
            return new OrderStatusResult(false, raw.Error ?? "no_connection", null, Array.Empty<LicensePlan>(), false);
        var plans = new List<LicensePlan>();
        // Each property of the plans object becomes a plan named by its key; entries that are not
        // objects are skipped, missing days become 0 and missing max_devices becomes 1.
        if (raw.Json["plans"] is JsonObject pl)
            foreach (var (key, node) in pl)
                if (node is JsonObject p)
                    plans.Add(new LicensePlan(key, p["amount"]?.ToString() ?? "", p["currency"]?.ToString() ?? "",
                        p["days"]?.GetValue<int>() ?? 0, p["max_devices"]?.GetValue<int>() ?? 1));
        return new OrderStatusResult(true, null, ParseOrder(raw.Json["order"] as JsonObject),
            plans, raw.Json["sales_open"]?.GetValue<bool>() ?? false);
    }

    public async Task<(bool Ok, string? Error, LicenseOrder? Order)> NotifyPaymentAsync(
        string orderCode, string note, CancellationToken ct = default)
    {
        var (_, raw) = await SendAsync("order_notify",
            new JsonObject { ["order_code"] = orderCode, ["note"] = note.Trim() }, ct);
        if (raw.Error != null || raw.Json == null)
            return (false, raw.Error ?? "no_connection", null);
        return (true, null, ParseOrder(raw.Json["order"] as JsonObject));
    }

    public async Task<(bool Ok, string? Error, LicenseOrder? Order)> CreateOrderAsync(
        OrderRequest order, CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["plan"] = order.Plan,
            ["email"] = order.Email.Trim(),
            ["customer_name"] = order.CustomerName.Trim(),
            ["company"] = order.Company.Trim(),
            ["tax_office"] = order.TaxOffice.Trim(),
            ["tax_number"] = order.TaxNumber.Trim(),
            ["address"] = order.Address.Trim(),
            ["phone"] = order.Phone.Trim(),
        };
        var (_, raw) = await SendAsync("order_create", body, ct);
        if (raw.Error != null || raw.Json == null)
            return (false, raw.Error ?? "no_connection", null);
        return (true, null, ParseOrder(raw.Json["order"] as JsonObject));
    }

    /// <summary>
    /// Push the live score to the server via a bare-bones, unsigned HTTP post.
    /// </summary>
    public async Task PushLiveScoreAsync(Dictionary<string, object?> state)
    {
        try
        {
            // The match code, sport and source are fixed; only the state dictionary varies between
            // calls.
            var payload = new Dictionary<string, object?>
            {
                ["match_code"] = "MAIN",
                ["sport_type"] = "BASKETBALL",
                ["source_type"] = "PC_CAMERA_OCR",
                ["state"] = state
            };
            
            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            // The answer is disposed without being read, so the caller learns nothing about the
            // server's status code.
            using var response = await _http.PostAsync($"{_config.Endpoint}?action=update_score", content);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Intentionally swallowed: the push is optional and must never
            // disturb the local scoreboard operation.
        }
    }

    // --- transport ---

    private async Task<LicenseActionResult> SignedActionAsync(string action,
        JsonObject body, CancellationToken ct)
    {
        var (result, raw) = await SendSignedAsync(action, body, ct);
        // The raw error is checked first, so a server error string is passed through as-is; a 410
        // with a non-JSON body, for example, reports "http_410" rather than the UpdateRequired
        // outcome.
        if (raw.Error != null) return new LicenseActionResult(false, raw.Error);
        // Reached only when the server said ok but the signature check failed, because
        // SendSignedAsync clears Error in that case; this then reports "bad_answer".
        if (!result.IsOk) return new LicenseActionResult(false,
            result.Outcome == LicenseCheckOutcome.NoConnection ? "no_connection" : "bad_answer");
        Current = result.Info;
        return new LicenseActionResult(true, null, result.Info);
    }

    /// <summary>
    /// Sends the request and checks the signed answer; besides the
    /// <see cref="LicenseCheckResult"/> the <see cref="RawAnswer"/> is returned too.
    /// </summary>
    private async Task<(LicenseCheckResult Result, RawAnswer Raw)> SendSignedAsync(string action,
        JsonObject body, CancellationToken ct)
    {
        var (nonce, raw) = await SendAsync(action, body, ct);
        // Checked before the JSON test, so a 410 means UpdateRequired even when its body is not
        // JSON.
        if (raw.Status == HttpStatusCode.Gone)
            return (new LicenseCheckResult(LicenseCheckOutcome.UpdateRequired, null, raw.Error), raw);
        // A null Json covers both unreachable servers and non-JSON bodies, so an HTML error page
        // is reported as NoConnection with an "http_<code>" error.
        if (raw.Json == null) return (new LicenseCheckResult(LicenseCheckOutcome.NoConnection, null, raw.Error), raw);
        if (raw.Error != null) return (new LicenseCheckResult(LicenseCheckOutcome.BadAnswer, null, raw.Error), raw);
        var info = VerifyAnswer(raw.Json, nonce);
        return info == null
            ? (new LicenseCheckResult(LicenseCheckOutcome.BadAnswer, null, "bad_signature"), raw with { Error = null })
            : (new LicenseCheckResult(LicenseCheckOutcome.Ok, info), raw);
    }

    /// <summary>
    /// Status is null only when no HTTP response arrived at all.
    /// </summary>
    private sealed record RawAnswer(JsonObject? Json, string? Error, HttpStatusCode? Status);

    private async Task<(string Nonce, RawAnswer Raw)> SendAsync(string action,
        JsonObject body, CancellationToken ct)
    {
        // 24 random bytes give a 32-character Base64 nonce; VerifyAnswer requires the server to
        // echo it inside the signed payload, which ties each answer to this one request.
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        var envelope = new JsonObject
        {
            ["v"] = 2,
            ["device"] = new JsonObject
            {
                ["key"] = Convert.ToBase64String(_device.PublicKey),
                ["key_store"] = _device.KeyStore,
                ["signals"] = new JsonArray(_device.Signals.Select(s => (JsonNode)new JsonObject
                {
                    ["k"] = s.Kind,
                    ["h"] = s.Hash
                }).ToArray()),
                ["summary"] = JsonSerializer.SerializeToNode(_device.Summary)
            },
            ["nonce"] = nonce,
            ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["body"] = body
        };
        // The device signature covers exactly these UTF-8 bytes, and the same bytes are sent as
        // the body, so the server can check it without re-serializing the JSON.
        var raw = envelope.ToJsonString();
        var bytes = Encoding.UTF8.GetBytes(raw);
        try
        {
            // Key and RSA sign operations in background thread.
            // Prevent the interface from freezing.
            var signature = await Task.Run(() => _device.Sign(bytes), ct);

            using var message = new HttpRequestMessage(HttpMethod.Post,
                $"{_config.Endpoint}?action={action}&lang={I18nService.CurrentLanguage}")
            {
                Content = new ByteArrayContent(bytes)
            };
            message.Content.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            message.Headers.Add("X-DRATEBEX-Signature", Convert.ToBase64String(signature));

            using var response = await _http.SendAsync(message, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            JsonObject? json;
            try
            {
                // Valid JSON that is not an object, such as an array, also ends up as null through
                // the cast.
                json = JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException)
            {
                json = null;
            }

            // A non-JSON body is reported by its status, e.g. a 502 page becomes "http_502".
            if (json == null)
            {
                return (nonce, new RawAnswer(null,
                    $"http_{(int)response.StatusCode}", response.StatusCode));
            }

            // Success needs a JSON true in "ok"; a missing "ok" counts as failure, and a failure
            // without an "error" field becomes "server_error".
            var error = json["ok"]?.GetValue<bool>() ?? false
                ? null
                : json["error"]?.ToString() ?? "server_error";
            // The parsed JSON is kept even when ok is false, so callers can still tell a server
            // refusal from a lost connection.
            return (nonce, new RawAnswer(json, error, response.StatusCode));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or CryptographicException)
        {
            // Only the exception type name is logged.
            AppLog.Warn($"License server not reached: {ex.GetType().Name}");
            return (nonce, new RawAnswer(null, "no_connection", null));
        }
    }

    /// <summary>
    /// Verifies the RSA PKCS#1 v1.5 SHA-256 signature over the payload string's UTF-8 bytes exactly
    /// as received, before parsing it, then requires the payload to carry this request's nonce and
    /// this device's key id; any failure returns null.
    /// </summary>
    private LicenseInfo? VerifyAnswer(JsonObject envelope, string nonce)
    {
        try
        {
            var payload = envelope["payload"]?.ToString() ?? "";
            // A missing signature becomes an empty array, which fails verification; malformed
            // Base64 throws FormatException, which the catch below turns into null.
            var signature = Convert.FromBase64String(envelope["signature"]?.ToString() ?? "");
            var keyId = envelope["server_key_id"]?.ToString() ?? "";
            // An unknown key id is treated the same as a bad signature; the numbered log messages
            // tell apart the signature, binding and parsing stages.
            if (!_trustedKeys.TryGetValue(keyId, out var key) ||
                !key.VerifyData(Encoding.UTF8.GetBytes(payload), signature,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                AppLog.Warn("License check failed (1)");
                return null;
            }

            // A signed payload that is not a JSON object is rejected without a log entry.
            if (JsonNode.Parse(payload) is not JsonObject p) return null;
            if (p["nonce"]?.ToString() != nonce ||
                p["device_key_id"]?.ToString() != _device.KeyId)
            {
                AppLog.Warn("License check failed (2)");
                return null; // Signed for another request or another device
            }

            // Missing fields fall back to restrictive or neutral values: can_use false, plan
            // "trial", counts 0, and the server time falls back to the local clock.
            return new LicenseInfo
            {
                Status = ParseStatus(p["status"]?.ToString()),
                CanUse = p["can_use"]?.GetValue<bool>() ?? false,
                Plan = p["plan"]?.ToString() ?? "trial",
                ExpiresAtUtc = ParseUtc(p["expires_at"]?.ToString()),
                DaysLeft = p["days_left"]?.GetValue<int>() ?? 0,
                TrialDays = p["trial_days"]?.GetValue<int>() ?? 0,
                LicenseKey = p["license_key"]?.ToString(),
                CustomerEmail = p["customer_email"]?.ToString(),
                Reason = p["reason"]?.ToString(),
                DeviceNo = p["device_no"]?.GetValue<int>() ?? 0,
                SupportEmail = p["support_email"]?.ToString() ?? "support@vendor.example",
                ServerTimeUtc = ParseUtc(p["server_time"]?.ToString()) ?? DateTime.UtcNow
            };
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException or CryptographicException)
        {
            AppLog.Warn("License check failed (3)");
            return null;
        }
    }

    /// <summary>
    /// Any unrecognized or null status string maps to Unknown.
    /// </summary>
    private static LicenseStatus ParseStatus(string? s) => s switch
    {
        "trial_ready" => LicenseStatus.TrialReady,
        "trial" => LicenseStatus.Trial,
        "active" => LicenseStatus.Active,
        "needs_email" => LicenseStatus.NeedsEmail,
        "no_trial" => LicenseStatus.NoTrial,
        "expired" => LicenseStatus.Expired,
        "license_expired" => LicenseStatus.LicenseExpired,
        "suspended" => LicenseStatus.Suspended,
        "banned" => LicenseStatus.Banned,
        _ => LicenseStatus.Unknown
    };

    /// <summary>
    /// AssumeUniversal treats strings without an offset as UTC and AdjustToUniversal converts ones
    /// with an offset, so "03:00+03:00" becomes 00:00 UTC; null or unparsable text gives null.
    /// </summary>
    private static DateTime? ParseUtc(string? s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
            ? d : null;

    private static LicenseOrder? ParseOrder(JsonObject? o)
    {
        // A missing order object gives null; present orders get an empty string for every absent
        // text field.
        if (o == null) return null;
        return new LicenseOrder
        {
            OrderCode = o["order_code"]?.ToString() ?? "",
            Plan = o["plan"]?.ToString() ?? "",
            Amount = o["amount"]?.ToString() ?? "",
            Currency = o["currency"]?.ToString() ?? "",
            Status = o["status"]?.ToString() ?? "",
            Email = o["email"]?.ToString() ?? "",
            BankName = o["bank_name"]?.ToString() ?? "",
            AccountHolder = o["account_holder"]?.ToString() ?? "",
            Iban = o["iban"]?.ToString() ?? "",
            Swift = o["swift"]?.ToString() ?? "",
            NotifiedAtUtc = ParseUtc(o["notified_at"]?.ToString()),
            ExpiresAtUtc = ParseUtc(o["expires_at"]?.ToString())
        };
    }
}
