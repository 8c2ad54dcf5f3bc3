using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CaltaVia;

/// <summary>
/// The rules of the smart print bridge that need no window: who may ask, what a request must
/// hold, and the shape of every answer.
/// </summary>
internal static class SmartPrintBridgePolicy
{
    internal const string ResultType = "desktop.smartPrint.result";

    // Ids travel into file names (hashed), HTTP headers and the attempt store, so they are kept to
    // a short, header-safe alphabet.
    private static readonly Regex IdPattern = new(
        "^[A-Za-z0-9][A-Za-z0-9._:-]{0,127}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex ActionPattern = new(
        "^[A-Za-z][A-Za-z0-9]{0,63}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Sha256Pattern = new(
        "^[0-9A-Fa-f]{64}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private const int MaximumQueueNameLength = 256;
    private const int MaximumUrlLength = 2048;

    internal static bool IsTrustedSource(Uri? source) => AppBranding.IsPortalUri(source);

    /// <summary>
    /// Reads a request; reason is the error code for the page: "invalid_request_id" when the id
    /// itself is unusable (the page cannot match the answer reliably), else "invalid_request".
    /// </summary>
    internal static bool TryParseRequest(JsonElement root, out SmartPrintRequest? request, out string reason)
    {
        request = null;
        reason = "invalid_request_id";
        if (root.ValueKind != JsonValueKind.Object ||
            !TryReadString(root, "requestId", out string requestId) ||
            !IdPattern.IsMatch(requestId))
        {
            return false;
        }

        reason = "invalid_request";
        if (!TryReadString(root, "action", out string action) || !ActionPattern.IsMatch(action) ||
            !TryReadString(root, "attemptId", out string attemptId) || (attemptId.Length > 0 && !IdPattern.IsMatch(attemptId)) ||
            !TryReadString(root, "queueName", out string queueName) || queueName.Length > MaximumQueueNameLength ||
            queueName.Any(char.IsControl) ||
            !TryReadString(root, "calibrationId", out string calibrationId) ||
            (calibrationId.Length > 0 && !IdPattern.IsMatch(calibrationId)))
        {
            return false;
        }

        bool confirmed = false;
        if (root.TryGetProperty("confirmed", out JsonElement confirmedElement))
        {
            if (confirmedElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null))
            {
                return false;
            }
            confirmed = confirmedElement.ValueKind == JsonValueKind.True;
        }

        // Only printing uses a document, and it cannot print without an attempt id and a document
        // whose bytes can be checked against the portal's manifest.
        SmartPrintDocumentRequest? document = null;
        if (action == "printDocument")
        {
            if (attemptId.Length == 0 ||
                !root.TryGetProperty("document", out JsonElement documentElement) ||
                !TryParseDocument(documentElement, out document))
            {
                return false;
            }
        }

        request = new SmartPrintRequest(requestId, action, attemptId, queueName, calibrationId, confirmed, document);
        reason = "";
        return true;
    }

    internal static string CreateResultPayload(
        string requestId,
        string action,
        string status,
        object? configuration = null,
        IEnumerable<object>? printers = null,
        string calibrationId = "",
        string attemptId = "",
        string jobId = "",
        string errorCode = "",
        string message = "",
        bool retryable = false,
        bool requiresPrinterCheck = false)
        => JsonSerializer.Serialize(new
        {
            type = ResultType,
            requestId,
            action,
            status,
            configuration,
            printers,
            calibrationId,
            attemptId,
            jobId,
            errorCode,
            message,
            retryable,
            requiresPrinterCheck,
        });

    /// <summary>
    /// Every field of the request: a request id reused for anything else is a conflict.
    /// </summary>
    internal static string CreateRequestFingerprint(SmartPrintRequest request)
        => Hash(
            request.RequestId,
            request.Action,
            request.AttemptId,
            request.QueueName,
            request.CalibrationId,
            request.Confirmed ? "true" : "false",
            request.Document?.DocumentId,
            request.Document?.SourceKind,
            request.Document?.DownloadUri.AbsoluteUri,
            request.Document?.Sha256);

    /// <summary>
    /// The document's identity alone: a retry of the same print under a new request id matches,
    /// while the same attempt id with another document does not. The queue is left out because
    /// printing always goes to the saved profile's queue, and the download address because a
    /// retry may carry a freshly signed one for the same document.
    /// </summary>
    internal static string CreatePrintFingerprint(SmartPrintRequest request)
        => Hash(
            request.Document?.DocumentId,
            request.Document?.SourceKind,
            request.Document?.Sha256);

    private static bool TryParseDocument(JsonElement element, out SmartPrintDocumentRequest? document)
    {
        document = null;
        if (element.ValueKind != JsonValueKind.Object ||
            !TryReadString(element, "documentId", out string documentId) || !IdPattern.IsMatch(documentId) ||
            !TryReadString(element, "sourceKind", out string sourceKind) || !IdPattern.IsMatch(sourceKind) ||
            !TryReadString(element, "downloadUrl", out string downloadUrl) || downloadUrl.Length > MaximumUrlLength ||
            !Uri.TryCreate(downloadUrl, UriKind.Absolute, out Uri? downloadUri) || !IsTrustedSource(downloadUri) ||
            !TryReadString(element, "sha256", out string sha256) || !Sha256Pattern.IsMatch(sha256))
        {
            return false;
        }
        document = new SmartPrintDocumentRequest(documentId, downloadUri, sha256.ToLowerInvariant(), sourceKind);
        return true;
    }

    /// <summary>
    /// A missing or null field reads as ""; any other kind than a string fails.
    /// </summary>
    private static bool TryReadString(JsonElement element, string name, out string value)
    {
        value = "";
        if (!element.TryGetProperty(name, out JsonElement property) || property.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        if (property.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        value = property.GetString()?.Trim() ?? "";
        return true;
    }

    private static string Hash(params string?[] fields)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(fields)))).ToLowerInvariant();
}

internal static class SmartPrintCalibrationPolicy
{
    /// <summary>
    /// Records the person's answer after comparing the test sheet. "Does not match" keeps printing
    /// off: the printed calibration is dropped so that only a new test page can enable it.
    /// </summary>
    internal static void ApplyExplicitConfirmation(SmartPrintProfile profile, bool matches)
    {
        if (matches)
        {
            profile.State = "verified";
            profile.VerifiedAt = DateTimeOffset.UtcNow;
            profile.StaleReason = "";
            return;
        }
        profile.State = "calibration_required";
        profile.VerifiedAt = null;
        profile.StaleReason = "";
        profile.CalibrationId = "";
        profile.CalibrationJobId = "";
        profile.CalibrationFingerprint = "";
        profile.CalibrationPrintedAt = null;
    }
}
