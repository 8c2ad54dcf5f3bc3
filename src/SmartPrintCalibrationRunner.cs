using System.Diagnostics;

namespace CaltaVia;

/// <summary>
/// What the window hands the calibration helper process in its request file.
/// </summary>
internal sealed record SmartPrintCalibrationHelperRequest(string QueueName, string CalibrationId);

/// <summary>
/// Prints the calibration sheets from a separate run of this executable, so a driver that hangs
/// or crashes takes down the helper and not the window; the run files say how far it got.
/// </summary>
internal sealed class SmartPrintCalibrationRunner
{
    private readonly TimeSpan _timeLimit;

    internal SmartPrintCalibrationRunner(TimeSpan timeLimit)
    {
        _timeLimit = timeLimit;
    }

    internal async Task<SmartPrintJobSubmission> RunAsync(SmartPrintProfile profile, string calibrationId)
    {
        SmartPrintCalibrationRunPaths run = SmartPrintCalibrationPaths.CreateRunPaths();
        try
        {
            SmartPrintCalibrationPaths.WriteJsonAtomic(run.RequestPath, new SmartPrintCalibrationHelperRequest(profile.QueueName, calibrationId));
            var start = new ProcessStartInfo(Environment.ProcessPath
                ?? throw new SmartPrintValidationException("calibration_failed", "找不到桌面客户端程序，无法打印测试页。"))
            {
                UseShellExecute = false,
            };
            foreach (string argument in new[] { SmartPrintCalibrationHelper.Switch, run.RequestPath, run.ResultPath, run.StagePath, run.TracePath })
                start.ArgumentList.Add(argument);
            using Process process = Process.Start(start)
                ?? throw new SmartPrintValidationException("calibration_failed", "测试页打印程序没有启动，尚未向打印机提交作业。");
            using (var timeout = new CancellationTokenSource(_timeLimit))
            {
                try
                {
                    await process.WaitForExitAsync(timeout.Token);
                }
                catch (OperationCanceledException)
                {
                    try { process.Kill(true); }
                    catch (InvalidOperationException) { }
                    process.WaitForExit(5000);
                }
            }

            SmartPrintCalibrationHelperResult? result = SmartPrintCalibrationPaths.ReadResult(run.ResultPath);
            if (result is null)
            {
                // Past "prepared" the job may be in the spooler, so this must not read as a
                // failure that is safe to retry.
                if (SmartPrintCalibrationPaths.ReadStage(run.StagePath) is SmartPrintCalibrationStages.Submitting
                    or SmartPrintCalibrationStages.Submitted or SmartPrintCalibrationStages.Completed)
                {
                    throw new SmartPrintValidationException(
                        "calibration_submission_uncertain",
                        "测试页可能已经进入打印队列，但打印程序没有返回结果。请核对打印队列和出纸后重新选择打印机；系统不会自动重试。");
                }
                throw new SmartPrintValidationException("calibration_failed", "测试页打印程序没有完成，尚未向打印机提交作业。请稍后重试。");
            }
            if (result.State is not ("submitted" or "uncertain_partial"))
            {
                throw new SmartPrintValidationException(
                    string.IsNullOrWhiteSpace(result.ErrorCode) ? "calibration_failed" : result.ErrorCode,
                    string.IsNullOrWhiteSpace(result.Message) ? "测试页打印失败。" : result.Message);
            }
            return new SmartPrintJobSubmission(result.State, result.JobId, result.Message);
        }
        finally
        {
            SmartPrintCalibrationPaths.CleanupTransient(run);
        }
    }
}
