namespace CaltaVia;

/// <summary>
/// What the calibration helper process writes to its result file; State and JobId feed the
/// SmartPrintJobSubmission the window reports to the page.
/// </summary>
internal sealed record SmartPrintCalibrationHelperResult(string State, string JobId, string Message, string ErrorCode);

internal static class SmartPrintCalibrationStages
{
    internal const string Prepared = "prepared";
    internal const string Submitting = "submitting";
    internal const string Submitted = "submitted";
    internal const string Completed = "completed";

    internal static bool IsAllowed(string stage) => stage is Prepared or Submitting or Submitted or Completed;
}
