using System;
using System.Collections.Generic;

namespace CaltaVia;

internal sealed record SmartPrintDocumentRequest(string DocumentId, Uri DownloadUri, string Sha256, string SourceKind);

internal sealed record SmartPrintRequest(
    string RequestId,
    string Action,
    string AttemptId,
    string QueueName,
    string CalibrationId,
    bool Confirmed,
    SmartPrintDocumentRequest? Document);

/// <summary>
/// The saved printer setup. Mutable because the window updates state, calibration and staleness
/// in place before saving it again.
/// </summary>
internal sealed class SmartPrintProfile
{
    public string QueueName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string DriverName { get; set; } = "";
    public string PortName { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public bool SupportsA4 { get; set; }
    public bool SupportsA5 { get; set; }
    public bool SupportsAutoSelect { get; set; }
    public bool PerPageMediaSizeValidated { get; set; }
    /// <summary>"calibration_required", "calibration_pending", "verified" or "stale".</summary>
    public string State { get; set; } = "calibration_required";
    public string StaleReason { get; set; } = "";
    public string CalibrationId { get; set; } = "";
    public string CalibrationJobId { get; set; } = "";
    public string CalibrationFingerprint { get; set; } = "";
    public DateTimeOffset? CalibrationPrintedAt { get; set; }
    public DateTimeOffset? VerifiedAt { get; set; }
}

/// <summary>
/// One Windows print queue as listed; State is "ready" or why the queue cannot be used, with
/// Reason as the message for the page.
/// </summary>
internal sealed record SmartPrintPrinterSnapshot(
    string QueueName,
    string DisplayName,
    string DriverName,
    string PortName,
    string Fingerprint,
    bool IsDefault,
    bool IsVirtual,
    bool IsOffline,
    bool IsPaused,
    bool SupportsA4,
    bool SupportsA5,
    bool SupportsAutoSelect,
    bool PerPageMediaSizeValidated,
    string State,
    string Reason);

internal sealed record SmartPrintJobSubmission(string State, string JobId, string Message);

internal enum SmartPrintAttemptDisposition
{
    Started,
    Replay,
    Conflict,
    StartedSameInFlight,
    StartedSameBoundaryUnknown,
}

/// <summary>
/// A print attempt as stored: Disposition is "started", "submission_started" or a final state.
/// </summary>
internal sealed record SmartPrintAttemptEntry(
    string Fingerprint,
    string Disposition,
    string JobId,
    string? ResultPayload,
    DateTimeOffset UpdatedAt);

internal sealed record SmartPrintAttemptStart(SmartPrintAttemptDisposition Disposition, SmartPrintAttemptEntry? Entry);

internal sealed class SmartPrintValidationException : Exception
{
    internal SmartPrintValidationException(string errorCode, string message)
        : base(message)
    {
        ErrorCode = errorCode;
    }

    internal string ErrorCode { get; }
}

internal sealed record SmartPrintConfigurationQueryResult(SmartPrintProfile? Profile, bool ShouldSave);

internal sealed record SmartPrintManagementSnapshotQueryResult(
    SmartPrintProfile? Profile,
    bool ShouldSave,
    IReadOnlyList<SmartPrintPrinterSnapshot> Printers);

/// <summary>
/// Metadata the page-side fetch returns as JSON (camelCase) for the browser download fallback.
/// </summary>
internal sealed class SmartPrintBrowserDownloadResponse
{
    public bool Ok { get; set; }
    public int Status { get; set; }
    public string Body { get; set; } = "";
    public long Length { get; set; }
    public int ChunkCount { get; set; }
    public string ErrorCode { get; set; } = "";
}
