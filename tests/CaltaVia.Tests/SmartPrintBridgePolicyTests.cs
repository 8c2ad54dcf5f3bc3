/*
 * Tests SmartPrintBridgePolicy on printDocument requests: parsing, the two fingerprints, the
 * reasons given for refusing unsafe input, the trusted-source check and the shape of the result
 * payload. A final test covers SmartPrintCalibrationPolicy for a negative calibration answer.
 * PrintRequest builds a valid baseline JSON object that tests alter, and Parse round-trips it
 * through JsonDocument into TryParseRequest.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace CaltaVia.Tests;

public class SmartPrintBridgePolicyTests
{
    /// <summary>
    /// 64 hex characters in mixed case. The parsed value comes back lower-cased, as asserted at
    /// 529.
    /// </summary>
    private const string Sha = "ABCDEF0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789";

    /// <summary>
    /// With the defaults the request parses. The optional arguments change only the request id or
    /// the document id.
    /// </summary>
    private static JsonObject PrintRequest(string requestId = "req-1", string documentId = "doc-1") => new()
    {
        ["type"] = "desktop.smartPrint.request",
        ["requestId"] = requestId,
        ["action"] = "printDocument",
        ["attemptId"] = "attempt-1",
        ["document"] = new JsonObject
        {
            ["documentId"] = documentId,
            ["sourceKind"] = "expense",
            ["downloadUrl"] = "https://oa.health-office.example/api/print/doc-1.pdf",
            ["sha256"] = Sha,
        },
    };

    private static (bool Ok, SmartPrintRequest? Request, string Reason) Parse(JsonObject json)
    {
        // Serialising and reparsing gives TryParseRequest a JsonElement, just as real input would.
        using var document = JsonDocument.Parse(json.ToJsonString());
        bool ok = SmartPrintBridgePolicy.TryParseRequest(document.RootElement, out var request, out var reason);
        return (ok, request, reason);
    }

    [Fact]
    public void PrintRequestParsesAndTheDocumentIdentityMakesThePrintFingerprint()
    {
        var (ok, request, _) = Parse(PrintRequest());
        Assert.True(ok);
        Assert.Equal("attempt-1", request!.AttemptId);
        Assert.Equal(Sha.ToLowerInvariant(), request.Document!.Sha256);
        Assert.Equal("oa.health-office.example", request.Document.DownloadUri.Host);

        // The retry differs only in requestId and a query string on downloadUrl, and keeps the
        // same print fingerprint while getting a different request fingerprint. A different
        // documentId changes the print fingerprint, and setting Confirmed changes the request
        // fingerprint.
        var retryJson = PrintRequest(requestId: "req-2");
        retryJson["document"]!["downloadUrl"] = "https://oa.health-office.example/api/print/doc-1.pdf?signature=2";
        var retry = Parse(retryJson).Request!;
        var other = Parse(PrintRequest(documentId: "doc-2")).Request!;
        Assert.Equal(SmartPrintBridgePolicy.CreatePrintFingerprint(request), SmartPrintBridgePolicy.CreatePrintFingerprint(retry));
        Assert.NotEqual(SmartPrintBridgePolicy.CreatePrintFingerprint(request), SmartPrintBridgePolicy.CreatePrintFingerprint(other));
        Assert.NotEqual(SmartPrintBridgePolicy.CreateRequestFingerprint(request), SmartPrintBridgePolicy.CreateRequestFingerprint(retry));
        Assert.NotEqual(
            SmartPrintBridgePolicy.CreateRequestFingerprint(request),
            SmartPrintBridgePolicy.CreateRequestFingerprint(request with { Confirmed = true }));
    }

    /// <summary>
    /// A missing or malformed requestId gets the reason invalid_request_id, and every other fault
    /// here gets invalid_request. Refused values include plain http, another host, a non-default
    /// port, a relative URL, and a sha256 that is too short or not hex.
    /// </summary>
    [Theory]
    [InlineData("requestId", null, "invalid_request_id")]
    [InlineData("requestId", "bad id", "invalid_request_id")]
    [InlineData("attemptId", "", "invalid_request")]
    [InlineData("downloadUrl", "http://oa.health-office.example/api/print/doc-1.pdf", "invalid_request")]
    [InlineData("downloadUrl", "https://evil.example/api/print/doc-1.pdf", "invalid_request")]
    [InlineData("downloadUrl", "https://oa.health-office.example:8443/doc-1.pdf", "invalid_request")]
    [InlineData("downloadUrl", "/api/print/doc-1.pdf", "invalid_request")]
    [InlineData("sha256", "abc123", "invalid_request")]
    [InlineData("sha256", "zz" + "0123456789abcdef0123456789abcdef0123456789abcdef0123456789ab", "invalid_request")]
    public void UnsafeRequestsAreRefusedWithTheirReason(string field, string? value, string reason)
    {
        var json = PrintRequest();
        // requestId and attemptId sit on the top-level object, and the other fields sit inside
        // document. A null value removes the field instead of setting it.
        var target = field is "requestId" or "attemptId" ? json : json["document"]!.AsObject();
        if (value == null) target.Remove(field); else target[field] = value;
        var result = Parse(json);
        Assert.False(result.Ok);
        // A refused request yields no partial request object.
        Assert.Null(result.Request);
        Assert.Equal(reason, result.Reason);
    }

    [Fact]
    public void OnlyHttpsPagesOfThePortalAreTrusted()
    {
        // The host comparison ignores case. Plain http and a longer host that starts with the
        // portal host are refused.
        Assert.True(SmartPrintBridgePolicy.IsTrustedSource(new Uri("https://OA.health-office.example/me")));
        Assert.False(SmartPrintBridgePolicy.IsTrustedSource(new Uri("http://oa.health-office.example/")));
        Assert.False(SmartPrintBridgePolicy.IsTrustedSource(new Uri("https://oa.health-office.example.evil.example/")));
    }

    [Fact]
    public void ResultPayloadCarriesEveryFieldInCamelCase()
    {
        // The arguments are positional. The sixth is an empty string and is not asserted. The last
        // two map to retryable false and requiresPrinterCheck true.
        string payload = SmartPrintBridgePolicy.CreateResultPayload(
            "req-1", "printDocument", "uncertain_partial", new { status = "verified" }, new object[] { new { queueName = "Q" } },
            "", "attempt-1", "42", "native_print_state_unknown", "消息", false, true);
        var root = JsonNode.Parse(payload)!;
        Assert.Equal("desktop.smartPrint.result", (string?)root["type"]);
        Assert.Equal("req-1", (string?)root["requestId"]);
        Assert.Equal("uncertain_partial", (string?)root["status"]);
        Assert.Equal("verified", (string?)root["configuration"]!["status"]);
        Assert.Equal("Q", (string?)root["printers"]![0]!["queueName"]);
        Assert.Equal("attempt-1", (string?)root["attemptId"]);
        Assert.Equal("42", (string?)root["jobId"]);
        Assert.Equal("native_print_state_unknown", (string?)root["errorCode"]);
        Assert.Equal("消息", (string?)root["message"]);
        Assert.False((bool)root["retryable"]!);
        Assert.True((bool)root["requiresPrinterCheck"]!);
        // When only three arguments are given, the configuration property is absent from the
        // payload.
        Assert.Null(JsonNode.Parse(SmartPrintBridgePolicy.CreateResultPayload("r", "getCapabilities", "success"))!["configuration"]);
    }

    [Fact]
    public void AnswerThatTheTestPageDoesNotMatchKeepsPrintingOff()
    {
        // A profile waiting on calibration, with every calibration field filled in.
        var profile = new SmartPrintProfile
        {
            State = "calibration_pending",
            CalibrationId = "calibration_1",
            CalibrationJobId = "7",
            CalibrationFingerprint = "fp",
            CalibrationPrintedAt = DateTimeOffset.UtcNow,
        };
        // A false answer returns the state to calibration_required and clears VerifiedAt,
        // CalibrationId, CalibrationFingerprint and CalibrationPrintedAt.
        SmartPrintCalibrationPolicy.ApplyExplicitConfirmation(profile, false);
        Assert.Equal("calibration_required", profile.State);
        Assert.Null(profile.VerifiedAt);
        Assert.Equal("", profile.CalibrationId);
        Assert.Equal("", profile.CalibrationFingerprint);
        Assert.Null(profile.CalibrationPrintedAt);
    }
}
