using System.IO;
using System.Text;
using System.Text.Json;

namespace CaltaVia;

/// <summary>
/// Helper mode of the executable: prints the calibration sheets for SmartPrintCalibrationRunner
/// and reports through the run files. It runs in App.OnStartup before any window, on the STA
/// startup thread, so the printing is done synchronously there.
/// </summary>
internal static class SmartPrintCalibrationHelper
{
    internal const string Switch = "--smart-print-calibration-helper";

    internal static bool TryHandle(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length == 0 || !string.Equals(args[0], Switch, StringComparison.Ordinal))
            return false;
        // Only the four run files under the helper folder are accepted, so the switch cannot be
        // used to write anywhere else.
        if (args.Length != 5 || !args.Skip(1).All(SmartPrintCalibrationPaths.IsHelperPath))
        {
            exitCode = 2;
            return true;
        }
        exitCode = Run(new SmartPrintCalibrationRunPaths(args[1], args[2], args[3], args[4]));
        return true;
    }

    private static int Run(SmartPrintCalibrationRunPaths run)
    {
        bool submitting = false;
        SmartPrintCalibrationHelperResult result;
        try
        {
            var request = JsonSerializer.Deserialize<SmartPrintCalibrationHelperRequest>(File.ReadAllText(run.RequestPath, Encoding.UTF8));
            if (request is null || string.IsNullOrWhiteSpace(request.QueueName) || string.IsNullOrWhiteSpace(request.CalibrationId))
                throw new SmartPrintValidationException("invalid_calibration_request", "测试页请求无效，尚未向打印机提交作业。");
            WriteStage(run, SmartPrintCalibrationStages.Prepared, request.QueueName);
            SmartPrintJobSubmission submission = new SmartPrintWindowsPrinting().PrintCalibrationPages(
                request.QueueName,
                request.CalibrationId,
                () =>
                {
                    WriteStage(run, SmartPrintCalibrationStages.Submitting, request.CalibrationId);
                    submitting = true;
                });
            WriteStage(run, SmartPrintCalibrationStages.Submitted, submission.JobId);
            result = new SmartPrintCalibrationHelperResult(submission.State, submission.JobId, submission.Message, "");
        }
        catch (Exception error)
        {
            // Once the job was handed to Windows a failure cannot prove that no paper came out.
            result = submitting
                ? new SmartPrintCalibrationHelperResult("error", "", "测试页可能已经进入打印队列，但结果无法确定。请核对打印队列和出纸后重新选择打印机；系统不会自动重试。", "calibration_submission_uncertain")
                : error is SmartPrintValidationException validation
                    ? new SmartPrintCalibrationHelperResult("error", "", validation.Message, validation.ErrorCode)
                    : new SmartPrintCalibrationHelperResult("error", "", "测试页打印失败，尚未向打印机提交作业：" + error.Message, "calibration_failed");
            AppendTrace(run, "failed", error.GetType().Name + ": " + error.Message);
        }

        try
        {
            SmartPrintCalibrationPaths.WriteJsonAtomic(run.ResultPath, result);
            AppendTrace(run, "result", result.State);
            if (result.State != "error")
                WriteStage(run, SmartPrintCalibrationStages.Completed, "");
        }
        catch (Exception error)
        {
            AppendTrace(run, "failed", error.GetType().Name + ": " + error.Message);
            return 1;
        }
        return result.State == "error" ? 1 : 0;
    }

    private static void WriteStage(SmartPrintCalibrationRunPaths run, string stage, string detail)
    {
        SmartPrintCalibrationPaths.WriteJsonAtomic(run.StagePath, new { stage });
        AppendTrace(run, stage, detail);
    }

    private static void AppendTrace(SmartPrintCalibrationRunPaths run, string step, string detail)
    {
        try
        {
            File.AppendAllText(run.TracePath, JsonSerializer.Serialize(new { at = DateTimeOffset.UtcNow, step, detail }) + "\n", new UTF8Encoding(false));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The trace only helps after the fact; a failed write must not change the outcome.
        }
    }
}
