/*
 * Holds the private data shapes and shared static settings for MainWindow's bridge code: request
 * and response types, fixed service URIs, HTTP clients, validation patterns and extension sets. It
 * also holds helpers that turn print profiles and printer snapshots into anonymous objects for
 * serialization, and a helper that stamps a new request id into a JSON payload. Static fields in
 * one file initialize in textual order, so HomeUri must stay above the URIs built from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;

namespace CaltaVia;

public partial class MainWindow : Window
{
    private sealed record ContractEditorRequest(
        string SessionId,
        Uri FileUrl,
        Uri UploadUrl,
        Uri HeartbeatUrl,
        Uri EndUrl,
        string FileName,
        string Purpose);

    private sealed class ContractEditSyncState
    {
        public string LastHandledLocalHash { get; set; } = "";
    }

    /// <summary>
    /// This class, UpdateBrowserResponse and BrowserMeetingResponse have identical members but are
    /// separate types, so changing one does not change the others.
    /// </summary>
    private sealed class ContractBrowserResponse
    {
        public bool Ok { get; set; }
        public int Status { get; set; }
        public string Body { get; set; } = "";
        public long Length { get; set; }
    }

    private sealed class DesktopUpdateManifest
    {
        public string Version { get; set; } = "";
        public string FileName { get; set; }
        public string DownloadUrl { get; set; } = "";
        public string Sha256 { get; set; }
        public string ReleaseNotes { get; set; }
    }

    private sealed class UpdateBrowserResponse
    {
        public bool Ok { get; set; }
        public int Status { get; set; }
        public string Body { get; set; } = "";
        public long Length { get; set; }
    }

    private sealed class BrowserMeetingResponse
    {
        public bool Ok { get; set; }
        public int Status { get; set; }
        public string Body { get; set; } = "";
        public long Length { get; set; }
    }

    private sealed record ScanDocumentsBinding(string BindingId, string RootPath, string UpdatedAt);

    private sealed record ScanDocumentsBindingAvailability(bool Usable, string ErrorCode, string Message);

    private sealed partial record ScanDocumentsItemReference(
        string AccountKey,
        string BindingId,
        string RootPath,
        string Path,
        bool IsDirectory,
        long? ExpectedLength,
        long? ExpectedCreationTimeUtcTicks,
        long? ExpectedLastWriteTimeUtcTicks);

    private static readonly HttpClient ContractHttpClient = CreateContractHttpClient();
    /// <summary>
    /// The whole id must match, and it must be 8 to 128 ASCII letters, digits, underscores or
    /// hyphens; for example "abc_1234" passes, while "abc" (too short) and "ab/12345" (slash) fail.
    /// </summary>
    private static readonly Regex ContractSessionIdPattern = new(
        "^[A-Za-z0-9_-]{8,128}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly TimeSpan ExpensePrintCacheRetention = TimeSpan.FromHours(24);
    private static readonly HttpClient ExpensePrintHttpClient = CreateExpensePrintHttpClient();
    private static readonly Uri HomeUri = new("https://oa.health-office.example/");
    private static readonly Uri UpdateManifestUri = new("https://oa.health-office.example/desktop-client/version.json");
    private static readonly HttpClient UpdateHttpClient = CreateCompatibleHttpClient(TimeSpan.FromSeconds(30));
    /// <summary>
    /// Comparison ignores case, so a host written in upper case still matches this entry.
    /// </summary>
    private static readonly HashSet<string> TrustedHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "oa.health-office.example",
    };
    /// <summary>
    /// Entries keep their leading dot and match case-insensitively, so ".DOCX" is found but "docx"
    /// without the dot is not.
    /// </summary>
    private static readonly HashSet<string> OfficeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc",
        ".docx",
        ".wps",
        ".xls",
        ".xlsx",
        ".xlsm",
        ".ppt",
        ".pptx",
        ".pdf",
    };
    /// <summary>
    /// The trailing slash matters: a relative Uri resolved against this base is appended under
    /// meeting-library, whereas without the slash the last path segment would be replaced.
    /// </summary>
    private static readonly Uri MeetingLibraryRoot = new("https://oa.health-office.example/meeting-library/");
    /// <summary>
    /// Meeting transfers get a three-minute timeout, while update checks use thirty seconds.
    /// </summary>
    private static readonly HttpClient MeetingHttpClient = CreateCompatibleHttpClient(TimeSpan.FromMinutes(3));
    private static readonly string[] OfficeExecutableNames =
    [
        "wps.exe",
        "wpsoffice.exe",
        "winword.exe",
    ];
    /// <summary>
    /// The leading slash resolves the path from the host root, so whatever path HomeUri carries is
    /// discarded; this needs HomeUri to be initialized first.
    /// </summary>
    private static readonly Uri ScanDocumentsAttachmentUri = new(HomeUri, "/api/direct-chat/attachment");
    private static readonly Uri ScanDocumentsAssistantAttachmentUri = new(HomeUri, "/api/assistant-chat/attachment");
    private static readonly HttpClient ScanDocumentsHttpClient = CreateScanDocumentsHttpClient();
    /// <summary>
    /// Camel-case naming turns a property such as BindingId into "bindingId" in the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions ScanDocumentsWebJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
    private static readonly HashSet<string> ScanDocumentsImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".tif", ".tiff"
    };
    private static readonly HashSet<string> ScanDocumentsVideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".avi", ".mkv", ".webm", ".wmv", ".m4v", ".mpeg", ".mpg"
    };
    /// <summary>
    /// When the profile is null, status becomes "unconfigured", printer and capabilities become
    /// null, string fields become empty, and both timestamps stay null. detectionPending and
    /// queueAccessible are fixed at false and true whatever profile is passed.
    /// </summary>
    private static object CreateConfigurationProjection(SmartPrintProfile? profile)
        => new
        {
            status = profile?.State ?? "unconfigured",
            printer = profile is null ? null : new
            {
                queueName = profile.QueueName,
                displayName = profile.DisplayName,
                driverName = profile.DriverName,
                portName = profile.PortName,
            },
            capabilities = profile is null ? null : new
            {
                supportsA4 = profile.SupportsA4,
                supportsA5 = profile.SupportsA5,
                supportsAutoSelect = profile.SupportsAutoSelect,
                perPageMediaSizeValidated = profile.PerPageMediaSizeValidated,
            },
            profileFingerprint = profile?.Fingerprint ?? "",
            calibrationId = profile?.CalibrationId ?? "",
            calibrationJobId = profile?.CalibrationJobId ?? "",
            calibrationPrintedAt = profile?.CalibrationPrintedAt,
            verifiedAt = profile?.VerifiedAt,
            staleReason = profile?.StaleReason ?? "",
            detectionPending = false,
            queueAccessible = true,
        };

    /// <summary>
    /// usableForExpensePrint is true only when State is exactly "ready", compared case-sensitively.
    /// </summary>
    private static object CreatePrinterProjection(SmartPrintPrinterSnapshot printer)
        => new
        {
            queueName = printer.QueueName,
            displayName = printer.DisplayName,
            driverName = printer.DriverName,
            portName = printer.PortName,
            fingerprint = printer.Fingerprint,
            isDefault = printer.IsDefault,
            isVirtual = printer.IsVirtual,
            isOffline = printer.IsOffline,
            isPaused = printer.IsPaused,
            supportsA4 = printer.SupportsA4,
            supportsA5 = printer.SupportsA5,
            supportsAutoSelect = printer.SupportsAutoSelect,
            perPageMediaSizeValidated = printer.PerPageMediaSizeValidated,
            usableForExpensePrint = printer.State == "ready",
            state = printer.State,
            reason = printer.Reason,
        };

    /// <summary>
    /// Sets or overwrites the top-level requestId and re-serializes the JSON. For example, {"a":1}
    /// with "r1" becomes {"a":1,"requestId":"r1"}. Any other result returns the payload unchanged.
    /// </summary>
    private static string RewriteSmartPrintReplayRequestId(string payload, string requestId)
    {
        try
        {
            // A literal null parses to null and is handled on the next line, while a top-level
            // array or scalar makes AsObject throw, which the catch below handles.
            var root = System.Text.Json.Nodes.JsonNode.Parse(payload)?.AsObject();
            if (root is null) return payload;
            root["requestId"] = requestId;
            return root.ToJsonString();
        }
        catch
        {
            // Invalid JSON or a non-object root falls back to the original text, so callers always
            // get a string back and never an exception.
            return payload;
        }
    }
}
