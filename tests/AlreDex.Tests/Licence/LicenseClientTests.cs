/*
 * Runs LicenseClientService against RefusingLicenseServer and against answers scripted through an
 * HttpMessageHandler, checking that refused, failed, non-JSON or wrongly signed replies never set
 * Current. The startup check test also takes the request apart: a POST with action and lang in the
 * query and a body signed with the device key in a header. The body is a version-2 JSON envelope
 * holding the reason, the device key, the signal hashes and a 24-byte nonce. SignedGrant builds a
 * grant for exactly that nonce and device key id, but signs it with a freshly made key.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using AlreDex.Desktop.Services;
using LicenseServerStandIn;

namespace AlreDex.Tests.Licence;

/// <summary>Reads or sets the shared interface language, so it never runs beside another test.</summary>
[CollectionDefinition("Language", DisableParallelization = true)]
public class LanguageCollection { }

[Collection("Language")]
public class LicenseClientTests
{
    private static DeviceIdentity Device() =>
        DeviceIdentity.ForTest(new[] { ("mac", "00:1A:2B:3C:4D:5E"), ("bios", "PF2K7Q1X") });

    [Fact]
    public async Task StartupCheckIsRefusedAndSendsTheSignedEnvelope()
    {
        await using var server = new RefusingLicenseServer();
        using var device = Device();
        var client = new LicenseClientService(device, new LicenseServerConfig { Endpoint = server.Endpoint });

        var result = await client.CheckAsync("startup");

        Assert.False(result.IsOk);
        // A refusal from the server counts as BadAnswer, not NoConnection, and its error text
        // comes through unchanged as "refused".
        Assert.Equal(LicenseCheckOutcome.BadAnswer, result.Outcome);
        Assert.Equal("refused", result.Error);
        Assert.Null(client.Current);

        var seen = Assert.Single(server.Requests);
        Assert.Equal("POST", seen.Method);
        Assert.Equal("license_check", seen.Query["action"]);
        // lang follows the shared interface language, which is why this class sits in the Language
        // collection.
        Assert.Equal(I18nService.CurrentLanguage, seen.Query["lang"]);

        using var deviceKey = RSA.Create();
        deviceKey.ImportSubjectPublicKeyInfo(device.PublicKey, out _);
        // The signature covers the body bytes exactly as sent and is checked with SHA-256 and
        // PKCS#1 padding. It must verify against the device's exported SubjectPublicKeyInfo, which
        // ties the request to that key.
        Assert.True(deviceKey.VerifyData(seen.Body, Convert.FromBase64String(seen.Headers["x-dratebex-signature"]),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        var envelope = JsonNode.Parse(seen.Body)!;
        Assert.Equal(2, envelope["v"]!.GetValue<int>());
        Assert.Equal("startup", envelope["body"]!["reason"]!.ToString());
        Assert.Equal(Convert.ToBase64String(device.PublicKey), envelope["device"]!["key"]!.ToString());
        Assert.Equal(device.Signals.Select(s => s.Hash),
            envelope["device"]!["signals"]!.AsArray().Select(s => s!["h"]!.ToString()));
        Assert.Equal(24, Convert.FromBase64String(envelope["nonce"]!.ToString()).Length);
    }

    [Fact]
    public async Task EveryLicenceWindowActionComesBackWithTheServersError()
    {
        await using var server = new RefusingLicenseServer();
        using var device = Device();
        var client = new LicenseClientService(device, new LicenseServerConfig { Endpoint = server.Endpoint });

        // The address is passed padded with spaces and must be sent trimmed, as the last assertion
        // checks.
        Assert.Equal(new LicenseActionResult(false, "refused"), await client.StartEmailVerificationAsync(" a@b.example "));
        Assert.Equal(new LicenseActionResult(false, "refused"), await client.VerifyEmailAsync("123456"));
        Assert.Equal(new LicenseActionResult(false, "refused"), await client.AssociateLicenseAsync("ABCD-EFGH-IJKL"));
        var status = await client.GetOrderStatusAsync();
        Assert.False(status.Ok);
        Assert.Equal("refused", status.Error);
        Assert.Empty(status.Plans);
        Assert.Equal((false, "refused", (LicenseOrder?)null),
            await client.CreateOrderAsync(new OrderRequest { Plan = "pro", Email = "a@b.example" }));
        Assert.Equal((false, "refused", (LicenseOrder?)null), await client.NotifyPaymentAsync("ORD-1", "paid"));

        Assert.Null(client.Current);
        Assert.Equal(new[] { "license_email_start", "license_email_verify", "license_associate", "order_status", "order_create", "order_notify" },
            server.Requests.Select(r => r.Query["action"]));
        Assert.Equal("a@b.example", JsonNode.Parse(server.Requests[0].Body)!["body"]!["email"]!.ToString());
    }

    /// <summary>
    /// Hands every request to the test's delegate, so answers, status codes and thrown exceptions
    /// can be scripted without any network.
    /// </summary>
    private sealed class Answering(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => answer(request);
    }

    /// <summary>
    /// Lower-case hex SHA-256 of the key's SubjectPublicKeyInfo, the form that is written into
    /// server_key_id.
    /// </summary>
    private static string KeyId(RSA key) =>
        Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo())).ToLowerInvariant();

    /// <summary>An answer that would grant an active licence to this very request, signed by a key that is not the server's.</summary>
    private static async Task<HttpResponseMessage> SignedGrant(HttpRequestMessage request, DeviceIdentity device, bool pinnedKeyId)
    {
        // The nonce is read back from the outgoing envelope, so the grant matches this very
        // request and only its signature can make the client reject it.
        var nonce = JsonNode.Parse(await request.Content!.ReadAsByteArrayAsync())!["nonce"]!.ToString();
        var payload = new JsonObject
        {
            ["nonce"] = nonce, ["device_key_id"] = device.KeyId, ["status"] = "active", ["can_use"] = true, ["plan"] = "pro"
        }.ToJsonString();
        using var own = RSA.Create(2048);
        using var pinned = RSA.Create();
        // Only the public production key is loaded, and only to take its id; the signature always
        // comes from own.
        pinned.ImportFromPem(LicenseServerConfig.ProductionPublicKeyPem);
        var answer = new JsonObject
        {
            ["ok"] = true,
            ["payload"] = payload,
            ["signature"] = Convert.ToBase64String(own.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
            ["server_key_id"] = KeyId(pinnedKeyId ? pinned : own),
        };
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer.ToJsonString()) };
    }

    /// <summary>
    /// A 410 maps to UpdateRequired. A 502 with an HTML body, a 200 whose body is a JSON array, and
    /// a thrown HttpRequestException all count as NoConnection. Both grants fail as BadAnswer. The
    /// last column is the error a licence action reports for the same answer, such as http_410 or
    /// bad_answer.
    /// </summary>
    [Theory]
    [InlineData("gone", LicenseCheckOutcome.UpdateRequired, "http_410")]
    [InlineData("html", LicenseCheckOutcome.NoConnection, "http_502")]
    [InlineData("array", LicenseCheckOutcome.NoConnection, "http_200")]
    [InlineData("unreachable", LicenseCheckOutcome.NoConnection, "no_connection")]
    [InlineData("forged", LicenseCheckOutcome.BadAnswer, "bad_answer")]
    [InlineData("own key", LicenseCheckOutcome.BadAnswer, "bad_answer")]
    public async Task AnswersThatGrantNothing(string kind, LicenseCheckOutcome outcome, string actionError)
    {
        using var device = Device();
        var handler = new Answering(async request => kind switch
        {
            "gone" => new HttpResponseMessage(HttpStatusCode.Gone) { Content = new StringContent("Please update") },
            "html" => new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html>bad gateway</html>") },
            "array" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("[{\"ok\":true}]") },
            "unreachable" => throw new HttpRequestException("refused"),
            _ => await SignedGrant(request, device, kind == "forged"),
        });
        var client = new LicenseClientService(device, new LicenseServerConfig { Endpoint = "http://127.0.0.1/backend/api.php" }, handler);

        var check = await client.CheckAsync("startup");
        Assert.Equal(outcome, check.Outcome);
        Assert.False(check.IsOk);
        // Both signature cases report bad_signature from the check, while the action below reports
        // bad_answer.
        if (outcome == LicenseCheckOutcome.BadAnswer) Assert.Equal("bad_signature", check.Error);

        Assert.Equal(new LicenseActionResult(false, actionError), await client.AssociateLicenseAsync("ABCD-EFGH-IJKL"));
        Assert.Null(client.Current);
    }
}
