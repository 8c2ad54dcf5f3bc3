/*
 * Receives smart print request messages from the embedded page, runs the requested printer action
 * and posts a JSON result payload back through PostExpensePrintResult. A message is filtered by
 * its type, checked against the source policy and parsed. It is then registered with
 * _smartPrintRequestTracker under its request id and a content fingerprint, so repeats are
 * replayed or refused instead of being run twice. Actions share one stored printer profile in
 * _smartPrintState, whose State moves between values such as "calibration_pending", "verified" and
 * "stale", and document printing only proceeds when it is "verified". Each print is also recorded
 * by attempt id, and the file is downloaded, hash-checked and cached before submission, so a page
 * that may already have come out of the printer is never resubmitted automatically.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace CaltaVia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns false only when the "type" property is missing, not a string, or a different
        /// value, so the caller can try other handlers. Every smart print request returns true,
        /// including ones that are dropped or rejected.
        /// </summary>
        private bool TryHandleSmartPrintMessage(JsonElement root, Uri source)
        {
            string type = root.TryGetProperty("type", out JsonElement typeElement) && typeElement.ValueKind == JsonValueKind.String
                ? typeElement.GetString() ?? ""
                : "";
            if (type != "desktop.smartPrint.request")
            {
                return false;
            }
            // An untrusted source is consumed silently: true is returned so no other handler sees
            // it, and no reply is posted.
            if (!SmartPrintBridgePolicy.IsTrustedSource(source))
            {
                return true;
            }
            // When parsing fails, requestId and action are read again directly from the raw JSON,
            // trimmed, with "" for absent or non-string values. This lets the page still match the
            // error reply to its request, with the parser's reason as the error code.
            if (!SmartPrintBridgePolicy.TryParseRequest(root, out var request, out var reason) || request == null)
            {
                string requestId = root.TryGetProperty("requestId", out var id) && id.ValueKind == JsonValueKind.String
                    ? id.GetString()?.Trim() ?? ""
                    : "";
                string action = root.TryGetProperty("action", out var actionElement) && actionElement.ValueKind == JsonValueKind.String
                    ? actionElement.GetString()?.Trim() ?? ""
                    : "";
                PostExpensePrintResult(SmartPrintBridgePolicy.CreateResultPayload(
                    requestId,
                    action,
                    "error",
                    null,
                    null,
                    "",
                    "",
                    "",
                    reason,
                    "智能打印请求没有通过本机安全校验。"));
                return true;
            }

            // The fingerprint ties the request id to the request content. The tracker's
            // disposition picks one of three early replies (cached replay, in progress, id
            // conflict), and any other disposition starts execution.
            string fingerprint = SmartPrintBridgePolicy.CreateRequestFingerprint(request);
            ExpensePrintRequestStartResult startResult = _smartPrintRequestTracker.Begin(
                request.RequestId,
                fingerprint);
            if (startResult.Disposition == ExpensePrintRequestDisposition.CompletedReplay)
            {
                // A completed request with the same id and fingerprint gets its stored payload
                // again, without re-running the action.
                PostExpensePrintResult(startResult.CachedPayload);
                return true;
            }
            if (startResult.Disposition == ExpensePrintRequestDisposition.InFlightSame)
            {
                PostExpensePrintResult(SmartPrintBridgePolicy.CreateResultPayload(
                    request.RequestId,
                    request.Action,
                    "error",
                    null,
                    null,
                    "",
                    "",
                    "",
                    "request_in_progress",
                    "这个智能打印动作正在执行，请不要重复操作。"));
                return true;
            }
            if (startResult.Disposition == ExpensePrintRequestDisposition.Conflict)
            {
                PostExpensePrintResult(SmartPrintBridgePolicy.CreateResultPayload(
                    request.RequestId,
                    request.Action,
                    "error",
                    null,
                    null,
                    "",
                    "",
                    "",
                    "request_id_conflict",
                    "同一个请求编号不能用于不同的智能打印动作。"));
                return true;
            }

            // Fire-and-forget: the handler returns at once, and the task posts its own result when
            // the action finishes. Exceptions thrown by the action are caught inside
            // ExecuteSmartPrintRequestAsync and turned into payloads.
            _ = ExecuteSmartPrintRequestAsync(request, fingerprint);
            return true;
        }

        /// <summary>
        /// Every outcome, whether success, validation failure or unexpected exception, ends as a
        /// payload string. It is handed to the tracker's Complete before it is posted, so a later
        /// identical request can be answered from the cache.
        /// </summary>
        private async Task ExecuteSmartPrintRequestAsync(SmartPrintRequest request, string fingerprint)
        {
            string result;
            try
            {
                // Unknown action names give an "unsupported_action" error payload instead of
                // throwing. listPrinters wraps its synchronous builder in the same
                // _smartPrintManagementQueries.RunAsync used by the other management queries.
                result = request.Action switch
                {
                    "getCapabilities" => GetSmartPrintCapabilitiesPayload(request),
                    "getManagementSnapshot" => await GetSmartPrintManagementSnapshotPayloadAsync(request),
                    "getConfiguration" => await GetSmartPrintConfigurationPayloadAsync(request),
                    "listPrinters" => await _smartPrintManagementQueries.RunAsync(() => GetSmartPrintPrintersPayload(request)),
                    "selectPrinter" => await SelectSmartPrinterPayloadAsync(request),
                    "runCalibration" => await RunSmartPrintCalibrationPayloadAsync(request),
                    "confirmCalibration" => ConfirmSmartPrintCalibrationPayload(request),
                    "printDocument" => await PrintSmartDocumentAsync(request),
                    _ => SmartPrintBridgePolicy.CreateResultPayload(
                        request.RequestId,
                        request.Action,
                        "error",
                        null,
                        null,
                        "",
                        "",
                        "",
                        "unsupported_action",
                        "桌面客户端不支持这个智能打印动作。"),
                };
            }
            catch (SmartPrintValidationException error)
            {
                // Validation failures become the status "calibration_required" only for that error
                // code, and "error" otherwise. The trailing flag is set for printDocument
                // failures, except when the code is "printer_fingerprint_changed".
                result = SmartPrintBridgePolicy.CreateResultPayload(
                    request.RequestId,
                    request.Action,
                    error.ErrorCode == "calibration_required" ? "calibration_required" : "error",
                    null,
                    null,
                    "",
                    request.AttemptId,
                    "",
                    error.ErrorCode,
                    error.Message,
                    request.Action == "printDocument" && error.ErrorCode != "printer_fingerprint_changed");
            }
            catch (Exception)
            {
                // An unexpected exception from printDocument cannot be placed before or after
                // submission, so it is reported as "uncertain_partial" rather than a plain error.
                // The message tells the user there will be no automatic retry.
                bool printBoundary = request.Action == "printDocument";
                result = SmartPrintBridgePolicy.CreateResultPayload(
                    request.RequestId,
                    request.Action,
                    printBoundary ? "uncertain_partial" : "error",
                    null,
                    null,
                    "",
                    request.AttemptId,
                    "",
                    printBoundary ? "native_print_state_unknown" : "native_print_failed",
                    "智能打印没有完成。系统不会自动重试，以免重复出纸；请核对打印机后再决定下一步。");
            }

            // Complete runs before the post, so the cached result already exists if the page
            // repeats the request as soon as it sees the reply.
            _smartPrintRequestTracker.Complete(request.RequestId, fingerprint, result);
            PostExpensePrintResult(result);
        }

        /// <summary>
        /// Touches no state and always reports success, so the page can detect that the protocol is
        /// available.
        /// </summary>
        private static string GetSmartPrintCapabilitiesPayload(SmartPrintRequest request)
        {
            return SmartPrintBridgePolicy.CreateResultPayload(
                request.RequestId,
                request.Action,
                "success",
                null,
                null,
                "",
                "",
                "",
                "",
                "Windows 桌面客户端已提供智能打印协议。",
                false,
                false);
        }

        /// <summary>
        /// Loads the stored profile and revalidates it with no printer snapshot, letting
        /// RevalidateProfile do its own lookup. The save happens after the query returns.
        /// </summary>
        private async Task<string> GetSmartPrintConfigurationPayloadAsync(SmartPrintRequest request)
        {
            SmartPrintConfigurationQueryResult result = await _smartPrintManagementQueries.RunAsync(() =>
            {
                SmartPrintProfile? stored = _smartPrintState.LoadProfile();
                return stored == null
                    ? new SmartPrintConfigurationQueryResult(null, false)
                    : new SmartPrintConfigurationQueryResult(
                        _smartPrintWindows.RevalidateProfile(stored, null),
                        true);
            });

            // ShouldSave is true only when a stored profile existed, so a possibly changed
            // revalidation result is persisted. With no profile, nothing is written and the
            // configuration projection gets null.
            if (result.ShouldSave && result.Profile != null)
            {
                _smartPrintState.SaveProfile(result.Profile);
            }
            return SmartPrintBridgePolicy.CreateResultPayload(
                request.RequestId,
                request.Action,
                "success",
                CreateConfigurationProjection(result.Profile));
        }

        /// <summary>
        /// An empty queue list is still a success, with an explanatory message instead of an error
        /// code.
        /// </summary>
        private string GetSmartPrintPrintersPayload(SmartPrintRequest request)
        {
            object[] projections = _smartPrintWindows.ListPrinters()
                .Select(CreatePrinterProjection)
                .ToArray();
            return SmartPrintBridgePolicy.CreateResultPayload(
                request.RequestId,
                request.Action,
                "success",
                null,
                projections,
                "",
                "",
                "",
                "",
                projections.Length == 0 ? "这台电脑没有可用的 Windows 打印队列。" : "");
        }

        /// <summary>
        /// Inspects the requested queue by name and saves the profile built from it, replacing any
        /// stored profile. The reply tells the user to print the calibration test page next.
        /// </summary>
        private async Task<string> SelectSmartPrinterPayloadAsync(SmartPrintRequest request)
        {
            SmartPrintProfile profile = await _smartPrintManagementQueries.RunAsync(() =>
                _smartPrintWindows.CreateProfile(_smartPrintWindows.InspectPrinter(request.QueueName)));
            _smartPrintState.SaveProfile(profile);
            return SmartPrintBridgePolicy.CreateResultPayload(
                request.RequestId,
                request.Action,
                "success",
                CreateConfigurationProjection(profile),
                null,
                "",
                "",
                "",
                "",
                "打印机能力检查已通过。请继续打印 A4-A5-A4 测试页并核对实物。");
        }

        /// <summary>
        /// The profile check and the printer list come from one ListPrinters call inside the query,
        /// so both parts of the snapshot describe the same moment.
        /// </summary>
        private async Task<string> GetSmartPrintManagementSnapshotPayloadAsync(SmartPrintRequest request)
        {
            SmartPrintManagementSnapshotQueryResult result = await _smartPrintManagementQueries.RunAsync(() =>
            {
                SmartPrintProfile? stored = _smartPrintState.LoadProfile();
                IReadOnlyList<SmartPrintPrinterSnapshot> printers = _smartPrintWindows.ListPrinters();
                if (stored == null)
                {
                    return new SmartPrintManagementSnapshotQueryResult(null, false, printers);
                }
                // Queue names match case-insensitively. A stored "Office-1" finds a listed
                // "office-1"; with no match, the profile is marked stale with "printer_not_found"
                // instead of being revalidated.
                SmartPrintPrinterSnapshot? current = printers.FirstOrDefault(printer =>
                    string.Equals(printer.QueueName, stored.QueueName, StringComparison.OrdinalIgnoreCase));
                if (current == null)
                {
                    stored.State = "stale";
                    stored.StaleReason = "printer_not_found";
                    return new SmartPrintManagementSnapshotQueryResult(stored, true, printers);
                }
                return new SmartPrintManagementSnapshotQueryResult(
                    _smartPrintWindows.RevalidateProfile(stored, current),
                    true,
                    printers);
            });

            // Saved only when a profile was stored, whether it was marked stale here or
            // revalidated.
            if (result.ShouldSave && result.Profile != null)
            {
                _smartPrintState.SaveProfile(result.Profile);
            }
            object[] projections = result.Printers.Select(CreatePrinterProjection).ToArray();
            return SmartPrintBridgePolicy.CreateResultPayload(
                request.RequestId,
                request.Action,
                "success",
                CreateConfigurationProjection(result.Profile),
                projections,
                "",
                "",
                "",
                "",
                projections.Length == 0 ? "这台电脑没有可用的 Windows 打印队列。" : "");
        }

        /// <summary>
        /// Preconditions: a stored profile must exist; a non-blank QueueName must match the stored
        /// queue case-insensitively (a blank one skips the check); and an earlier uncertain
        /// calibration blocks this one until a printer is selected again.
        /// </summary>
        private async Task<string> RunSmartPrintCalibrationPayloadAsync(SmartPrintRequest request)
        {
            SmartPrintProfile profile = _smartPrintState.LoadProfile() ??
                throw new SmartPrintValidationException("printer_not_configured", "请先选择一台真实办公打印机。");
            if (!string.IsNullOrWhiteSpace(request.QueueName) &&
                !string.Equals(request.QueueName, profile.QueueName, StringComparison.OrdinalIgnoreCase))
            {
                throw new SmartPrintValidationException(
                    "printer_selection_mismatch",
                    "当前选择的打印机尚未完成配置，请先点击“自动配置”再打印测试页。");
            }
            // An uncertain calibration submission may already be in the queue. Running again could
            // print a second test page, so the user must check first and reselect, which saves a
            // fresh profile.
            if (profile.State == "stale" &&
                string.Equals(profile.StaleReason, "calibration_submission_uncertain", StringComparison.Ordinal))
            {
                throw new SmartPrintValidationException(
                    "calibration_submission_uncertain",
                    "上一次校准是否已经进入打印队列无法确定。请先核对队列和出纸，再重新选择打印机；系统不会自动重试。");
            }
            // Uses the "N" Guid format, giving "calibration_" plus 32 hex digits.
            // confirmCalibration later compares this id ordinally with the one the page sends
            // back.
            string calibrationId = $"calibration_{Guid.NewGuid():N}";
            SmartPrintJobSubmission submission;
            try
            {
                // ConfigureAwait(true) resumes on the captured context, if there is one, before
                // the profile is changed and saved.
                submission = await _smartPrintCalibration.RunAsync(profile, calibrationId)
                    .ConfigureAwait(true);
            }
            catch (SmartPrintValidationException error)
                when (error.ErrorCode == "calibration_submission_uncertain")
            {
                // Only the uncertain-submission case is persisted, as stale with VerifiedAt
                // cleared, which blocks the next run as checked above. The exception is rethrown
                // so the outer handler builds the reply; other failures leave the stored profile
                // as it was.
                profile.State = "stale";
                profile.StaleReason = error.ErrorCode;
                profile.VerifiedAt = null;
                _smartPrintState.SaveProfile(profile);
                throw;
            }

            // CalibrationFingerprint snapshots the printer fingerprint at print time. Confirmation
            // is refused later if the live fingerprint no longer equals it.
            profile.CalibrationId = calibrationId;
            profile.CalibrationJobId = submission.JobId;
            profile.CalibrationFingerprint = profile.Fingerprint;
            profile.CalibrationPrintedAt = DateTimeOffset.UtcNow;
            profile.VerifiedAt = null;
            profile.State = "calibration_pending";
            profile.StaleReason = "";
            _smartPrintState.SaveProfile(profile);

            // The reply status comes from the submission, not a fixed "success", so a submission
            // that could not be confirmed is reported as such.
            return SmartPrintBridgePolicy.CreateResultPayload(
                request.RequestId,
                request.Action,
                submission.State,
                CreateConfigurationProjection(profile),
                null,
                calibrationId,
                "",
                submission.JobId,
                "",
                submission.Message);
        }

        /// <summary>
        /// Confirmation needs a non-stale revalidated profile in "calibration_pending", with the
        /// same calibration id and an unchanged printer fingerprint. Any mismatch throws
        /// "calibration_mismatch".
        /// </summary>
        private string ConfirmSmartPrintCalibrationPayload(SmartPrintRequest request)
        {
            SmartPrintProfile profile = _smartPrintState.LoadProfile() ??
                throw new SmartPrintValidationException("printer_not_configured", "请先选择并测试打印机。");
            profile = _smartPrintWindows.RevalidateProfile(profile, null);
            // A revalidation that found a change is saved before throwing, so later requests also
            // see the stale state. Its StaleReason becomes the error code.
            if (profile.State == "stale")
            {
                _smartPrintState.SaveProfile(profile);
                throw new SmartPrintValidationException(profile.StaleReason, "打印机配置已变化，原测试结果不能继续使用，请重新配置。");
            }
            if (profile.State != "calibration_pending" ||
                !string.Equals(profile.CalibrationId, request.CalibrationId, StringComparison.Ordinal) ||
                !string.Equals(profile.CalibrationFingerprint, profile.Fingerprint, StringComparison.Ordinal))
            {
                throw new SmartPrintValidationException("calibration_mismatch", "测试编号或打印机指纹已经变化，不能确认这次测试。");
            }
            // A rejected test page is still a successful request: ApplyExplicitConfirmation
            // records the rejection, the profile is saved, and printing stays disabled.
            if (!request.Confirmed)
            {
                SmartPrintCalibrationPolicy.ApplyExplicitConfirmation(profile, false);
                _smartPrintState.SaveProfile(profile);
                return SmartPrintBridgePolicy.CreateResultPayload(
                    request.RequestId,
                    request.Action,
                    "success",
                    CreateConfigurationProjection(profile),
                    null,
                    request.CalibrationId,
                    "",
                    "",
                    "",
                    "已记录测试不符合，智能打印保持停用。请检查纸盒和驱动后重新测试。");
            }

            // Only this branch sets State to "verified", the one state PrintSmartDocumentAsync
            // accepts.
            profile.VerifiedAt = DateTimeOffset.UtcNow;
            profile.State = "verified";
            profile.StaleReason = "";
            _smartPrintState.SaveProfile(profile);
            return SmartPrintBridgePolicy.CreateResultPayload(
                request.RequestId,
                request.Action,
                "success",
                CreateConfigurationProjection(profile),
                null,
                request.CalibrationId,
                "",
                "",
                "",
                "智能打印已启用。后续业务可调用这台打印机按页面纸型自动选纸。");
        }

        /// <summary>
        /// Steps run in a fixed order: check the profile, claim the attempt id, download and
        /// verify, then submit. Each failure after the claim is written back to the attempt record
        /// before it leaves the method.
        /// </summary>
        private async Task<string> PrintSmartDocumentAsync(SmartPrintRequest request)
        {
            SmartPrintDocumentRequest document = request.Document ??
                throw new SmartPrintValidationException("invalid_document", "打印请求缺少文档清单。");
            SmartPrintProfile profile = _smartPrintState.LoadProfile() ??
                throw new SmartPrintValidationException("printer_not_configured", "请先在“我—智能打印”中配置并测试打印机。");

            // The revalidated profile is saved whatever its state, so a change found while
            // printing is remembered for later requests.
            profile = _smartPrintWindows.RevalidateProfile(profile, null);
            _smartPrintState.SaveProfile(profile);
            if (profile.State != "verified")
            {
                // A stale profile reports its own StaleReason. Any other non-verified state
                // reports "calibration_required", which the outer handler also uses as the status.
                throw new SmartPrintValidationException(
                    profile.State == "stale" ? profile.StaleReason : "calibration_required",
                    profile.State == "stale"
                        ? "打印机配置已变化，请重新配置并测试。"
                        : "请先在“我—智能打印”中完成 A4-A5-A4 实物测试。");
            }

            // The print fingerprint binds the attempt id to the request content. Reusing an
            // attempt id with different content gives a Conflict disposition, and the document is
            // not printed.
            string fingerprint = SmartPrintBridgePolicy.CreatePrintFingerprint(request);
            SmartPrintAttemptStart attempt = _smartPrintState.BeginAttempt(request.AttemptId, fingerprint);
            if (attempt.Disposition == SmartPrintAttemptDisposition.Replay &&
                !string.IsNullOrWhiteSpace(attempt.Entry?.ResultPayload))
            {
                // A finished attempt is answered from its stored payload, with the request id
                // rewritten so the reply matches the request that asked this time.
                return RewriteSmartPrintReplayRequestId(attempt.Entry.ResultPayload!, request.RequestId);
            }
            if (attempt.Disposition == SmartPrintAttemptDisposition.Conflict)
            {
                return SmartPrintBridgePolicy.CreateResultPayload(
                    request.RequestId,
                    request.Action,
                    "error",
                    null,
                    null,
                    "",
                    request.AttemptId,
                    "",
                    "attempt_id_conflict",
                    "同一个打印尝试编号不能用于不同文档。系统已停止打印。");
            }
            // An attempt that already started, whether still running or with an unknown boundary,
            // is never submitted again. It is reported as "uncertain_partial" with any job id that
            // was recorded.
            if (attempt.Disposition is SmartPrintAttemptDisposition.StartedSameInFlight
                or SmartPrintAttemptDisposition.StartedSameBoundaryUnknown)
            {
                return SmartPrintBridgePolicy.CreateResultPayload(
                    request.RequestId,
                    request.Action,
                    "uncertain_partial",
                    null,
                    null,
                    "",
                    request.AttemptId,
                    attempt.Entry?.JobId ?? "",
                    "attempt_already_started",
                    "这个打印尝试曾经开始，当前无法证明是否已经出纸。系统不会自动重试，请先核对打印机。");
            }

            // Everything in this block happens before submission. Validation errors are recorded
            // as "validation_failed". Any other exception is recorded as "download_failed" and
            // rethrown as a validation exception with the original message appended.
            string printablePdfPath;
            try
            {
                printablePdfPath = await DownloadAndVerifySmartPrintDocumentAsync(document, request.AttemptId);
            }
            catch (SmartPrintValidationException)
            {
                _smartPrintState.CompleteAttempt(request.AttemptId, fingerprint, "validation_failed", "", "");
                throw;
            }
            catch (Exception error)
            {
                _smartPrintState.CompleteAttempt(request.AttemptId, fingerprint, "download_failed", "", "");
                throw new SmartPrintValidationException(
                    "download_failed",
                    "打印文件下载或本地校验失败，尚未向打印机提交作业：" + error.Message);
            }

            // An int flag, since Volatile has no bool overload. The submission callback sets it,
            // and the catch block reads it to tell failures before submission from failures after
            // it.
            int submissionBoundaryCrossed = 0;
            try
            {
                SmartPrintJobSubmission submission = await _smartPrintWindows.PrintPdfAsync(
                    profile,
                    request.AttemptId,
                    printablePdfPath,
                    document,
                    _ =>
                    {
                        // The attempt is marked SubmissionStarted before the flag is set. Once the
                        // flag is visible, the stored record already shows that the job may have
                        // reached Windows.
                        _smartPrintState.CompleteAttempt(
                            request.AttemptId,
                            fingerprint,
                            SmartPrintStateStore.SubmissionStarted,
                            "",
                            "");
                        Volatile.Write(ref submissionBoundaryCrossed, 1);
                    },
                    CancellationToken.None);
                // A submission state of "uncertain_partial" gets the error code
                // "queue_result_uncertain". Other states carry no error code.
                string result = SmartPrintBridgePolicy.CreateResultPayload(
                    request.RequestId,
                    request.Action,
                    submission.State,
                    CreateConfigurationProjection(profile),
                    null,
                    "",
                    request.AttemptId,
                    submission.JobId,
                    submission.State == "uncertain_partial" ? "queue_result_uncertain" : "",
                    submission.Message);
                // The full payload is stored with the attempt, which the Replay branch above
                // returns for a repeated attempt id.
                _smartPrintState.CompleteAttempt(request.AttemptId, fingerprint, submission.State, submission.JobId, result);
                return result;
            }
            catch (SmartPrintValidationException)
            {
                _smartPrintState.CompleteAttempt(request.AttemptId, fingerprint, "validation_failed", "", "");
                throw;
            }
            catch (Exception error)
            {
                // With the flag set, the job may already be queued, so the result is
                // "uncertain_partial". Without it, nothing reached the printer, and the failure is
                // reported with a cause from DescribeSmartPrintFailureBeforeSubmission.
                bool uncertain = Volatile.Read(ref submissionBoundaryCrossed) != 0;
                string disposition = uncertain ? "uncertain_partial" : "failed_before_submission";
                string result = SmartPrintBridgePolicy.CreateResultPayload(
                    request.RequestId,
                    request.Action,
                    uncertain ? "uncertain_partial" : "error",
                    CreateConfigurationProjection(profile),
                    null,
                    "",
                    request.AttemptId,
                    "",
                    uncertain ? "native_print_state_unknown" : "native_print_failed_before_submission",
                    uncertain
                        ? "作业可能已经进入 Windows，但结果无法确定。系统不会自动重试，请核对队列和出纸。"
                        : DescribeSmartPrintFailureBeforeSubmission(error),
                    !uncertain,
                    uncertain);
                _smartPrintState.CompleteAttempt(request.AttemptId, fingerprint, disposition, "", result);
                return result;
            }
        }

        /// <summary>
        /// GetBaseException unwraps to the innermost exception, so a wrapped OutOfMemoryException
        /// or missing-file exception still gets its specific message. Otherwise that exception's
        /// message is appended, or a generic text is used if it is blank.
        /// </summary>
        private static string DescribeSmartPrintFailureBeforeSubmission(Exception error)
        {
            Exception exception = error.GetBaseException();
            return exception switch
            {
                OutOfMemoryException =>
                    "正式打印图像准备时内存不足，系统未向打印机提交作业。",
                FileNotFoundException or DirectoryNotFoundException =>
                    "正式打印包的本地缓存路径已失效，系统未向打印机提交作业。",
                _ when !string.IsNullOrWhiteSpace(exception.Message) =>
                    "正式打印在提交前失败：" + exception.Message,
                _ => "正式打印在提交前失败，系统未向打印机提交作业。",
            };
        }

        /// <summary>
        /// Files are cached under local application data, by hashed document id and then the first
        /// 16 characters of the expected Sha256. That slice throws when Sha256 is shorter than 16
        /// characters, and the caller reports it as "download_failed".
        /// </summary>
        private async Task<string> DownloadAndVerifySmartPrintDocumentAsync(SmartPrintDocumentRequest document, string attemptId)
        {
            StartExpensePrintCacheCleanup();
            string documentKey = CreateSmartPrintDiskKey(document.DocumentId);
            string attemptKey = CreateSmartPrintDiskKey(attemptId);
            string documentDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CaltaVia",
                "SmartPrint",
                "documents",
                documentKey,
                document.Sha256[..16]);
            Directory.CreateDirectory(documentDirectory);
            string finalPath = Path.Combine(documentDirectory, "package.pdf");
            // A cached package.pdf is reused only if its content still matches the expected hash.
            // Otherwise it is deleted, ignoring failures, and downloaded again.
            if (File.Exists(finalPath) && await ExpensePrintFileMatchesAsync(finalPath, document.Sha256))
            {
                return finalPath;
            }
            try { File.Delete(finalPath); } catch { }

            // The temporary name includes the hashed attempt id, so two attempts downloading the
            // same document write to different files.
            string temporaryPath = finalPath + "." + attemptKey + ".download";
            try
            {
                try
                {
                    // The browser path is tried only for failures IsSmartPrintTransportFailure
                    // accepts, and only while the WebView is connected. Other errors, such as a
                    // refused status code, propagate.
                    await DownloadSmartPrintWithHttpClientAsync(document, temporaryPath);
                }
                catch (Exception firstError) when (
                    IsSmartPrintTransportFailure(firstError) &&
                    Browser.CoreWebView2 != null)
                {
                    try { File.Delete(temporaryPath); } catch { }
                    // On some Windows profiles the browser session can download
                    // where the application cannot. The file fetched by the
                    // browser is still checked for length and SHA-256 before
                    // it is handed to the printer.
                    await DownloadSmartPrintWithBrowserAsync(document, temporaryPath);
                }
                // Both download paths pass through the same SHA-256 and PDF checks. Only a file
                // passing both is moved, with overwrite, to the cached path.
                if (!await ExpensePrintFileMatchesAsync(temporaryPath, document.Sha256))
                {
                    throw new SmartPrintValidationException("sha256_mismatch", "下载文件的 SHA-256 与服务器清单不一致，系统已停止打印。");
                }
                if (!await IsPdfFileAsync(temporaryPath))
                {
                    throw new SmartPrintValidationException("invalid_pdf", "下载内容不是有效 PDF，系统已停止打印。");
                }
                File.Move(temporaryPath, finalPath, true);
                return finalPath;
            }
            finally
            {
                // Runs on every exit. After a successful move the temporary file is gone, and
                // File.Delete on a missing path does not throw.
                try { File.Delete(temporaryPath); } catch { }
            }
        }

        /// <summary>
        /// One five-minute token covers sending, reading headers and copying the body. With
        /// ResponseHeadersRead, the body streams into the file instead of being buffered in memory.
        /// </summary>
        private async Task DownloadSmartPrintWithHttpClientAsync(SmartPrintDocumentRequest document, string destinationPath)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            // Cookies for the download address are attached only when the helper returns a
            // non-blank header.
            string cookieHeader = await GetExpensePrintCookieHeaderAsync(document.DownloadUri);
            using var message = new HttpRequestMessage(HttpMethod.Get, document.DownloadUri);
            message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/pdf"));
            message.Headers.TryAddWithoutValidation("X-Caltavik-Desktop-Client", GetVersion());
            message.Headers.TryAddWithoutValidation("X-Caltavik-Smart-Print-Source", document.SourceKind);
            message.Headers.TryAddWithoutValidation("X-Caltavik-Smart-Print-Document", document.DocumentId);
            if (!string.IsNullOrWhiteSpace(cookieHeader))
            {
                message.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
            }

            using HttpResponseMessage response = await ExpensePrintHttpClient.SendAsync(
                message,
                HttpCompletionOption.ResponseHeadersRead,
                timeout.Token);
            if (!response.IsSuccessStatusCode)
            {
                throw new SmartPrintValidationException("download_failed", $"服务器拒绝下载打印文件（{(int)response.StatusCode}），尚未向打印机提交作业。");
            }
            // The pattern fails when ContentLength is null, as with chunked responses. In that
            // case only CopyExpensePrintStreamWithLimitAsync enforces ExpensePrintMaximumBytes.
            if (response.Content.Headers.ContentLength is > ExpensePrintMaximumBytes)
            {
                throw new SmartPrintValidationException("document_too_large", "打印文件超过桌面客户端允许的大小，尚未向打印机提交作业。");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? throw new DirectoryNotFoundException("打印文件没有可用的本地目录。"));
            await using Stream input = await response.Content.ReadAsStreamAsync(timeout.Token);
            await using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true);
            await CopyExpensePrintStreamWithLimitAsync(input, output, ExpensePrintMaximumBytes, timeout.Token);
        }

        /// <summary>
        /// Two phases. A page script downloads the file with the page's same-origin credentials and
        /// keeps it in page memory as chunks. C# then pulls each chunk as base64 and writes it to
        /// disk.
        /// </summary>
        private async Task DownloadSmartPrintWithBrowserAsync(SmartPrintDocumentRequest document, string destinationPath)
        {
            if (Browser.CoreWebView2 == null)
            {
                throw new SmartPrintValidationException("download_failed", "桌面页面尚未连接，无法使用兼容安全通道下载打印文件。");
            }
            string requestId = $"smart_print_{Guid.NewGuid():N}";
            // Serializing to JSON gives quoted, escaped string literals that can be embedded
            // directly as JavaScript strings.
            string idJson = JsonSerializer.Serialize(requestId);
            string urlJson = JsonSerializer.Serialize(document.DownloadUri.AbsoluteUri);
            // The script refuses redirects, skips the cache and aborts after four minutes. It
            // enforces the size limit against Content-Length and again while reading, and splits
            // each read into slices of at most 384 KiB; a 1,000,000-byte read becomes slices of
            // 393,216, 393,216 and 213,568 bytes.
            string script = $@"(async () => {{
  const controller = new AbortController();
  const timer = window.setTimeout(() => controller.abort(), 4 * 60 * 1000);
  try {{
    const response = await fetch({urlJson}, {{
      credentials: 'same-origin',
      cache: 'no-store',
      redirect: 'error',
      signal: controller.signal
    }});
    if (!response.ok || !response.body) {{
      return JSON.stringify({{ ok: false, status: response.status, body: '', length: 0, chunkCount: 0, errorCode: 'download_failed' }});
    }}
    const announced = Number(response.headers.get('content-length') || 0);
    if (Number.isFinite(announced) && announced > {ExpensePrintMaximumBytes}) {{
      controller.abort();
      return JSON.stringify({{ ok: false, status: response.status, body: '', length: announced, chunkCount: 0, errorCode: 'document_too_large' }});
    }}
    const reader = response.body.getReader();
    const chunks = [];
    let total = 0;
    const maximumChunk = 384 * 1024;
    while (true) {{
      const next = await reader.read();
      if (next.done) break;
      const value = next.value || new Uint8Array();
      total += value.byteLength;
      if (total > {ExpensePrintMaximumBytes}) {{
        controller.abort();
        return JSON.stringify({{ ok: false, status: response.status, body: '', length: total, chunkCount: 0, errorCode: 'document_too_large' }});
      }}
      for (let offset = 0; offset < value.byteLength; offset += maximumChunk) {{
        chunks.push(value.slice(offset, Math.min(offset + maximumChunk, value.byteLength)));
      }}
    }}
    if (total <= 0 || chunks.length <= 0) {{
      return JSON.stringify({{ ok: false, status: response.status, body: '', length: total, chunkCount: 0, errorCode: 'download_failed' }});
    }}
    window.__caltavikSmartPrintDownloads = window.__caltavikSmartPrintDownloads || new Map();
    window.__caltavikSmartPrintDownloads.set({idJson}, {{ chunks, length: total }});
    return JSON.stringify({{ ok: true, status: response.status, body: '', length: total, chunkCount: chunks.length, errorCode: '' }});
  }} catch (error) {{
    return JSON.stringify({{ ok: false, status: 0, body: '', length: 0, chunkCount: 0, errorCode: 'download_failed' }});
  }} finally {{
    window.clearTimeout(timer);
  }}
}})()";
            // The returned metadata must show success with a positive length and chunk count
            // before any chunk is fetched. A "document_too_large" code keeps its own error code,
            // and everything else becomes "download_failed".
            SmartPrintBrowserDownloadResponse metadata = await ExecuteUpdateBrowserJsonAsync<SmartPrintBrowserDownloadResponse>(script);
            if (!metadata.Ok || metadata.Length <= 0 || metadata.ChunkCount <= 0)
            {
                throw new SmartPrintValidationException(
                    metadata.ErrorCode == "document_too_large" ? "document_too_large" : "download_failed",
                    metadata.ErrorCode == "document_too_large"
                        ? "打印文件超过桌面客户端允许的大小，尚未向打印机提交作业。"
                        : $"兼容安全通道无法下载打印文件（{metadata.Status}），尚未向打印机提交作业。");
            }

            try
            {
                using var transferTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? throw new DirectoryNotFoundException("打印文件没有可用的本地目录。"));
                await using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true);
                long written = 0;
                for (int chunkIndex = 0; chunkIndex < metadata.ChunkCount; chunkIndex++)
                {
                    // The script builds the binary string in 32,768-byte pieces, which keeps each
                    // String.fromCharCode.apply call's argument list small. It returns "" when the
                    // chunk is missing.
                    string chunkScript = $@"(() => {{
  const transfer = window.__caltavikSmartPrintDownloads?.get({idJson});
  const slice = transfer?.chunks?.[{chunkIndex}];
  if (!slice) return '';
  let binary = '';
  for (let index = 0; index < slice.length; index += 32768) {{
    binary += String.fromCharCode.apply(null, slice.subarray(index, Math.min(index + 32768, slice.length)));
  }}
  return btoa(binary);
}})()";
                    // ExecuteScriptAsync returns the script result JSON-encoded, hence the
                    // Deserialize to string. Each chunk gets 30 seconds, within the five-minute
                    // transfer token.
                    string chunkJson = await Browser.CoreWebView2.ExecuteScriptAsync(chunkScript)
                        .WaitAsync(TimeSpan.FromSeconds(30), transferTimeout.Token);
                    string chunkResult = JsonSerializer.Deserialize<string>(chunkJson) ?? "";
                    byte[] bytes = Convert.FromBase64String(chunkResult);
                    // An empty or missing chunk decodes to zero bytes and is rejected, as is any
                    // chunk that would pass the announced length. The final check catches a
                    // transfer that came up short. Both throw InvalidDataException, which the
                    // caller reports as "download_failed".
                    if (bytes.Length == 0 || written + bytes.Length > metadata.Length)
                    {
                        throw new InvalidDataException("Smart print browser download chunk length mismatch.");
                    }
                    await output.WriteAsync(bytes, transferTimeout.Token);
                    written += bytes.Length;
                }
                if (written != metadata.Length)
                {
                    throw new InvalidDataException("Smart print browser download length mismatch.");
                }
            }
            finally
            {
                // Frees the page-side buffers whether the transfer succeeded or not. It is capped
                // at three seconds, and its own errors are ignored so they cannot replace the
                // transfer result.
                try
                {
                    await Browser.CoreWebView2.ExecuteScriptAsync(
                            "window.__caltavikSmartPrintDownloads?.delete(" + idJson + ")")
                        .WaitAsync(TimeSpan.FromSeconds(3));
                }
                catch { }
            }
        }

        /// <summary>
        /// Accepts whatever IsUpdateTransportFailure accepts, then walks the InnerException chain
        /// for socket, HTTP I/O, cancellation or timeout errors. An HttpClient timeout through the
        /// token surfaces as an OperationCanceledException, so it also triggers the browser
        /// fallback.
        /// </summary>
        private static bool IsSmartPrintTransportFailure(Exception error)
        {
            if (IsUpdateTransportFailure(error))
            {
                return true;
            }
            for (Exception? current = error; current != null; current = current.InnerException)
            {
                if (current is System.Net.Sockets.SocketException or
                    HttpIOException or
                    OperationCanceledException or
                    TimeoutException)
                {
                    return true;
                }
                if (current.InnerException == null)
                {
                    break;
                }
            }
            return false;
        }

        /// <summary>
        /// Any id text maps to a fixed 64-character lowercase hex name, and the same input always
        /// gives the same key, so it can be used as a directory or file name part.
        /// </summary>
        private static string CreateSmartPrintDiskKey(string value)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
        }
    }
}
