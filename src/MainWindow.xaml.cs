/*
 * Carries out file actions that the embedded web page requests on a bound local documents folder:
 * renaming, creating folders, moving items to the Windows Recycle Bin, dragging files out and
 * uploading files as attachments. Each request names an account and opaque item ids, which are
 * resolved to paths under the binding's root, and the outcome goes back through
 * PostScanDocumentsResult, with PostScanDocumentsChanged added when something on disk changed. The
 * async handlers check that the request context, renderer generation and session are still current
 * before and after slow steps, and otherwise discard the request without a reply. Bindings and
 * item lookups are read under _scanDocumentsGate, uploads also wait on _scanDocumentsUploadGate,
 * and session probes sent by the page are completed from WebView2 response events into waiters
 * keyed by probe id.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace CaltaVia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Renames one resolved item within its own parent folder. The root is refused, and so is a
        /// target that leaves the root or is already taken. On success the request's own item id is
        /// posted back with the new name.
        /// </summary>
        private void HandleScanDocumentsRename(ScanDocumentsRequest request)
        {
            var item = ResolveScanDocumentsItem(request.AccountUsername, request.ItemId);
            // The comparison ignores case, as Windows paths do, so the root is caught even when
            // the stored paths differ only in letter case.
            if (item.Path.Equals(item.RootPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ScanDocumentsOperationException("root_protected", "不能在 OA 中重命名投影根文件夹。");
            }
            // GetDirectoryName returns null for a path that is itself a drive root, and then the
            // binding root is used as the parent.
            string parent = Path.GetDirectoryName(item.Path) ?? item.RootPath;
            // The name comes from the page and is not checked here, so the combined path is tested
            // against the root on the next line rather than assumed to stay inside the parent.
            string destination = Path.Combine(parent, request.Name);
            // A target outside the root and an existing entry both give the same name_conflict
            // code. Both File.Exists and Directory.Exists are tested because a file and a folder
            // cannot share a name in one directory.
            if (!ScanDocumentsBridgePolicy.IsPathWithinRoot(item.RootPath, destination) || File.Exists(destination) || Directory.Exists(destination))
            {
                throw new ScanDocumentsOperationException("name_conflict", "同一文件夹内已经有同名项目，请换一个名称。");
            }
            // Nothing is locked between the checks above and the move, so if the source disappears
            // or the name is taken in the meantime, the Move call throws and the exception goes to
            // the caller.
            if (item.IsDirectory)
            {
                Directory.Move(item.Path, destination);
            }
            else
            {
                File.Move(item.Path, destination);
            }
            // The normalized account key is used only to address the change notification.
            string accountKey = NormalizeScanDocumentsAccount(request.AccountUsername);
            PostScanDocumentsResult(request.RequestId, request.Action, "ok", payload: new { item_id = request.ItemId, name = request.Name });
            // The change notice is sent after the result and is keyed by the binding the renamed
            // item belongs to.
            PostScanDocumentsChanged(accountKey, item.BindingId, "operation");
        }

        /// <summary>
        /// Creates a new folder inside the directory that the page names by id. The new path is
        /// then registered, and the item id from that registration is returned in the payload.
        /// </summary>
        private void HandleScanDocumentsCreateFolder(ScanDocumentsRequest request)
        {
            string accountKey = NormalizeScanDocumentsAccount(request.AccountUsername);
            // The binding supplies both the root used for the containment check and the binding id
            // used for the change notification.
            ScanDocumentsBinding binding = RequireScanDocumentsBinding(accountKey);
            string directory = ResolveScanDocumentsDirectory(accountKey, binding, request.DirectoryId);
            string destination = Path.Combine(directory, request.Name);
            // This check matters because Directory.CreateDirectory succeeds silently when the
            // folder already exists, so without it a duplicate name would report success.
            if (!ScanDocumentsBridgePolicy.IsPathWithinRoot(binding.RootPath, destination) || File.Exists(destination) || Directory.Exists(destination))
            {
                throw new ScanDocumentsOperationException("name_conflict", "同一文件夹内已经有同名项目，请换一个名称。");
            }
            Directory.CreateDirectory(destination);
            string itemId = RegisterScanDocumentsItem(accountKey, binding, destination, true);
            PostScanDocumentsResult(request.RequestId, request.Action, "ok", payload: new { item_id = itemId, name = request.Name });
            PostScanDocumentsChanged(accountKey, binding.BindingId, "operation");
        }

        /// <summary>
        /// Recycle flow: check the request context, capture references under the gate, release the
        /// gate and run the recycle on the STA helper, check the context and binding again, then
        /// post counts and per-item results.
        /// </summary>
        private async Task HandleScanDocumentsRecycleAsync(ScanDocumentsRequest request)
        {
            string accountKey = NormalizeScanDocumentsAccount(request.AccountUsername);
            // A missing or stale context means the page that asked is gone, so the request is
            // dropped without any result.
            if (!_scanDocumentsRequestContexts.TryGetValue(request.RequestId, out var requestContext) ||
                !await IsScanDocumentsRequestContextCurrentAsync(requestContext))
            {
                DiscardScanDocumentsRequest(request.RequestId);
                return;
            }
            // Waiting on the gate honors the request's cancellation token, and a cancellation
            // throws out of this method.
            await _scanDocumentsGate.WaitAsync(requestContext.CancellationToken);
            IReadOnlyList<ScanDocumentsItemReference> references;
            ScanDocumentsBinding binding;
            try
            {
                // The structural check and the binding lookup happen under the gate so that the
                // captured binding matches the item map that CaptureScanDocumentsItems reads.
                if (!IsScanDocumentsRequestContextStructurallyCurrent(requestContext) ||
                    !_scanDocumentsBindings.TryGetValue(accountKey, out binding!))
                {
                    throw new ScanDocumentsOperationException(
                        "binding_unavailable",
                        "本地文件夹未连接或已经移动，请重新选择文件夹。"
                    );
                }
                references = CaptureScanDocumentsItems(accountKey, binding, request.ItemIds);
            }
            finally
            {
                // The gate is released before the recycle runs, so a slow shell operation does not
                // hold up other handlers.
                _scanDocumentsGate.Release();
            }
            // Each reference is paired with the item id at the same index of request.ItemIds, and
            // the pairs are sorted by path length, longest first. For example, C:\r\a\b.txt (12
            // characters) comes before C:\r\a (6), so a child is recycled before its folder.
            ScanDocumentsRecycleWorkItem[] workItems = references
                .Select((reference, index) => new ScanDocumentsRecycleWorkItem(request.ItemIds[index], reference))
                .OrderByDescending(item => item.Reference.Path.Length)
                .ToArray();
            // The recycle runs through RunScanDocumentsStaAsync. Its results follow the sorted
            // work-item order, not the order the page sent.
            IReadOnlyList<ScanDocumentsOperationItemResult> results = await RunScanDocumentsStaAsync(
                () => ExecuteScanDocumentsRecycle(workItems, requestContext.CancellationToken),
                requestContext.CancellationToken
            );
            // The context is checked again after the possibly long shell work. If it is stale, the
            // result is discarded even though items may already have been moved.
            if (!await IsScanDocumentsRequestContextCurrentAsync(requestContext))
            {
                DiscardScanDocumentsRequest(request.RequestId);
                return;
            }
            // The status strings counted here are the ones that ExecuteScanDocumentsRecycle
            // writes.
            int completedCount = results.Count(item => item.Status == "completed");
            int failedCount = results.Count(item => item.Status == "error");
            int pendingCount = results.Count(item => item.Status == "pending");
            // The binding id for the change notice is taken from the first captured reference.
            string bindingId = references.First().BindingId;
            // The gate is taken again to confirm that the account is still bound to the same
            // binding id. If a rebind happened during the recycle, the result is dropped.
            await _scanDocumentsGate.WaitAsync(requestContext.CancellationToken);
            try
            {
                if (!IsScanDocumentsRequestContextStructurallyCurrent(requestContext) ||
                    !_scanDocumentsBindings.TryGetValue(accountKey, out ScanDocumentsBinding? currentBinding) ||
                    !currentBinding.BindingId.Equals(binding.BindingId, StringComparison.Ordinal))
                {
                    DiscardScanDocumentsRequest(request.RequestId);
                    return;
                }
            }
            finally
            {
                _scanDocumentsGate.Release();
            }
            // completed_count and succeeded_count carry the same number. With 2 completed and 1
            // error, partial is true and unknown is false. unknown is true only when nothing
            // completed but some items are pending.
            PostScanDocumentsResult(request.RequestId, request.Action, "ok", payload: new
            {
                completed_count = completedCount,
                succeeded_count = completedCount,
                failed_count = failedCount,
                pending_count = pendingCount,
                partial = completedCount > 0 && (failedCount > 0 || pendingCount > 0),
                unknown = completedCount == 0 && pendingCount > 0,
                validation_finalized = true,
                terminal_barrier = false,
                items = results
            });
            // Listeners are only told about a change when at least one item actually left the
            // folder.
            if (completedCount > 0)
            {
                PostScanDocumentsChanged(accountKey, bindingId, "operation");
            }
        }

        /// <summary>
        /// Runs in two passes. The first pass validates every item, and if any fail, nothing is
        /// recycled. The second pass recycles items one at a time, records each failure per item
        /// and keeps going, and only cancellation stops the batch.
        /// </summary>
        private static IReadOnlyList<ScanDocumentsOperationItemResult> ExecuteScanDocumentsRecycle(
            IReadOnlyList<ScanDocumentsRecycleWorkItem> workItems,
            CancellationToken cancellationToken
        )
        {
            // Errors are keyed by item id with ordinal comparison. Repeated ids share one entry,
            // so the last error stored for an id is the one reported.
            var validationErrors = new Dictionary<string, ScanDocumentsOperationException>(StringComparer.Ordinal);
            foreach (ScanDocumentsRecycleWorkItem workItem in workItems)
            {
                // Cancellation is checked once per item, so a cancelled batch stops before it
                // reaches the next item.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    ValidateScanDocumentsReference(workItem.Reference);
                    if (workItem.Reference.Path.Equals(workItem.Reference.RootPath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ScanDocumentsOperationException("root_protected", "不能把投影根文件夹移入回收站。");
                    }
                    // This rejects network paths, roots that cannot be determined, and drives that
                    // are not ready or are of a type the policy does not accept.
                    EnsureScanDocumentsRecycleIsAvailable(workItem.Reference.Path);
                }
                catch (ScanDocumentsOperationException exception)
                {
                    validationErrors[workItem.ItemId] = exception;
                }
            }
            // For example, with three items where one is on a network share, that item becomes
            // error/recycle_unavailable and the other two become pending/batch_blocked, and
            // nothing on disk is touched.
            if (validationErrors.Count > 0)
            {
                return workItems.Select(item => validationErrors.TryGetValue(item.ItemId, out var error)
                    ? new ScanDocumentsOperationItemResult(item.ItemId, Path.GetFileName(item.Reference.Path), "error", error.ErrorCode, error.Message)
                    : new ScanDocumentsOperationItemResult(item.ItemId, Path.GetFileName(item.Reference.Path), "pending", "batch_blocked", "本批次包含无法安全移入回收站的项目，因此这个项目尚未处理。"))
                    .ToArray();
            }
            var results = new List<ScanDocumentsOperationItemResult>();
            foreach (ScanDocumentsRecycleWorkItem workItem in workItems)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Time has passed since the first pass, so the reference is validated again
                    // right before it is moved.
                    ValidateScanDocumentsReference(workItem.Reference);
                    WindowsRecycleBinResult recycleResult = WindowsRecycleBin.MoveToRecycleBin(workItem.Reference.Path);
                    // Unavailable gets its own code. Every other status that is not Completed
                    // becomes recycle_not_completed.
                    if (recycleResult.Status == WindowsRecycleBinStatus.Unavailable)
                    {
                        throw new ScanDocumentsOperationException(
                            "recycle_unavailable",
                            "当前 Windows 环境无法建立受保护的回收站操作，因此没有删除这个项目。"
                        );
                    }
                    if (recycleResult.Status != WindowsRecycleBinStatus.Completed)
                    {
                        throw new ScanDocumentsOperationException(
                            "recycle_not_completed",
                            "Windows 回收站操作没有完成或已被中止。系统没有执行永久删除，请刷新后重试。"
                        );
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    // Even after a Completed status, an item that still exists at its path counts
                    // as not completed, so success is only reported once the item is confirmed
                    // gone.
                    if (File.Exists(workItem.Reference.Path) || Directory.Exists(workItem.Reference.Path))
                    {
                        throw new ScanDocumentsOperationException(
                            "recycle_not_completed",
                            "项目仍在原位置，回收站操作没有完成。系统没有执行永久删除，请刷新后重试。"
                        );
                    }
                    results.Add(new ScanDocumentsOperationItemResult(
                        workItem.ItemId,
                        Path.GetFileName(workItem.Reference.Path),
                        "completed"
                    ));
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so that it ends the whole batch instead of being
                    // recorded as an item error. The results gathered so far are not returned.
                    throw;
                }
                catch (ScanDocumentsOperationException exception)
                {
                    results.Add(new ScanDocumentsOperationItemResult(
                        workItem.ItemId,
                        Path.GetFileName(workItem.Reference.Path),
                        "error",
                        exception.ErrorCode,
                        exception.Message
                    ));
                }
                catch (Exception)
                {
                    // Any other failure gets the generic recycle_not_completed code, and the
                    // exception's own message is not passed to the page.
                    results.Add(new ScanDocumentsOperationItemResult(
                        workItem.ItemId,
                        Path.GetFileName(workItem.Reference.Path),
                        "error",
                        "recycle_not_completed",
                        "Windows 未能把项目移入回收站。系统没有执行永久删除，请刷新后重试。"
                    ));
                }
            }
            return results;
        }

        /// <summary>
        /// Returns normally only for a path on a ready local drive whose type the policy accepts.
        /// Every other case ends in recycle_unavailable.
        /// </summary>
        private static void EnsureScanDocumentsRecycleIsAvailable(string path)
        {
            if (ScanDocumentsBridgePolicy.IsUncPath(path))
            {
                throw new ScanDocumentsOperationException(
                    "recycle_unavailable",
                    "网络位置不支持 OA 的可恢复删除，请在资源管理器中自行处理。"
                );
            }
            try
            {
                string fullPath = Path.GetFullPath(path);
                string root = Path.GetPathRoot(fullPath) ?? "";
                // GetPathRoot can return null or empty, which becomes "" here. A root in UNC form
                // is refused just as a UNC path is.
                if (string.IsNullOrWhiteSpace(root) || ScanDocumentsBridgePolicy.IsUncPath(root))
                {
                    throw new ScanDocumentsOperationException(
                        "recycle_unavailable",
                        "这个位置无法确认支持 Windows 回收站，因此没有执行删除。"
                    );
                }
                DriveInfo drive = new(root);
                // IsReady is false for a drive with no media, for example an empty card reader, so
                // such drives are refused before their type is considered.
                if (!drive.IsReady || !ScanDocumentsBridgePolicy.SupportsRecoverableRecycleDriveType(drive.DriveType))
                {
                    throw new ScanDocumentsOperationException(
                        "recycle_unavailable",
                        "只有本机固定磁盘上的项目才能通过 OA 移入回收站，因此没有执行删除。"
                    );
                }
            }
            catch (ScanDocumentsOperationException)
            {
                // The method's own exceptions are rethrown unchanged so their specific message
                // reaches the page. Anything else, such as a DriveInfo or path error, is wrapped
                // with a generic message.
                throw;
            }
            catch (Exception exception)
            {
                throw new ScanDocumentsOperationException(
                    "recycle_unavailable",
                    "无法确认这个位置支持 Windows 回收站，因此没有执行删除。",
                    exception
                );
            }
        }

        /// <summary>
        /// Starts a WPF drag from the browser control that carries the resolved paths as a file
        /// drop list and offers copy only. DoDragDrop blocks until the drop ends, and the resulting
        /// effect, such as "copy" or "none", is posted back.
        /// </summary>
        private void HandleScanDocumentsDragOut(ScanDocumentsRequest request)
        {
            IReadOnlyList<ScanDocumentsItemReference> references = ResolveScanDocumentsItems(
                request.AccountUsername,
                request.ItemIds
            );
            var paths = new StringCollection();
            paths.AddRange(references.Select(item => item.Path).ToArray());
            var data = new DataObject();
            data.SetFileDropList(paths);
            DragDropEffects result = DragDrop.DoDragDrop(Browser, data, DragDropEffects.Copy);
            PostScanDocumentsResult(request.RequestId, request.Action, "ok", payload: new
            {
                item_count = references.Count,
                drop_effect = result.ToString().ToLowerInvariant()
            });
        }

        /// <summary>
        /// Send flow: take a receipt of the active session, bind the request context, wait on the
        /// upload gate, check the receipt and cookies again, get a server session proof, resolve
        /// files under the gate, then upload outside it.
        /// </summary>
        private async Task HandleScanDocumentsSendRequestAsync(ScanDocumentsRequest request)
        {
            // With no usable session, the page gets session_unavailable as an unscoped result, and
            // the request is discarded first.
            if (!TryCreateScanDocumentsSendReceipt(request, out ScanDocumentsSendReceipt? receipt))
            {
                DiscardScanDocumentsRequest(request.RequestId);
                PostUnscopedScanDocumentsResult(
                    request.RequestId,
                    request.Action,
                    "error",
                    "session_unavailable",
                    "需要先打开扫描文档并确认当前 OA 身份后再发送。"
                );
                return;
            }
            // The request context is bound with the receipt's cookie header, and the later lookups
            // in _scanDocumentsRequestContexts depend on this step.
            BindScanDocumentsRequestContext(request, receipt.CookieHeader);
            try
            {
                // This wait sits in its own try block, so a cancelled wait returns without
                // reaching the finally that releases the upload gate, which is never acquired in
                // that case.
                await _scanDocumentsUploadGate.WaitAsync(receipt.CancellationToken);
            }
            catch (OperationCanceledException)
            {
                DiscardScanDocumentsRequest(request.RequestId);
                return;
            }
            try
            {
                receipt.CancellationToken.ThrowIfCancellationRequested();
                // If the renderer generation has changed, the page that sent the request is gone,
                // so the error result further down is only posted while the renderer is still
                // current.
                bool rendererCurrent = receipt.RendererGeneration == _scanDocumentsRendererGeneration;
                // The receipt must still refer to the same session object and renderer, and the
                // account recorded for this request id must equal the receipt's account, ignoring
                // case.
                bool receiptCurrent = ReferenceEquals(receipt.ActiveSession, _scanDocumentsActiveSession) &&
                                      rendererCurrent &&
                                      _scanDocumentsRequestAccounts.TryGetValue(request.RequestId, out string? requestAccount) &&
                                      requestAccount.Equals(receipt.AccountUsername, StringComparison.OrdinalIgnoreCase);
                if (!receiptCurrent)
                {
                    DiscardScanDocumentsRequest(request.RequestId);
                    if (rendererCurrent)
                    {
                        PostUnscopedScanDocumentsResult(
                            request.RequestId,
                            request.Action,
                            "error",
                            "session_changed",
                            "OA 身份状态已经变化，文件没有发送，请重新打开扫描文档后再试。"
                        );
                    }
                    return;
                }
                // Cookies are read fresh for the upload and compared with the receipt's snapshot,
                // so a sign-out or account switch after the request stops the send.
                string uploadCookieHeader = await GetScanDocumentsCookieHeaderAsync(ScanDocumentsAttachmentUri);
                if (!ScanDocumentsBridgePolicy.IsSameSessionCookieSnapshot(receipt.CookieHeader, uploadCookieHeader))
                {
                    DiscardScanDocumentsRequest(request.RequestId);
                    PostUnscopedScanDocumentsResult(
                        request.RequestId,
                        request.Action,
                        "error",
                        "session_changed",
                        "OA 身份状态已经变化，文件没有发送，请重新确认当前账号后再试。"
                    );
                    return;
                }
                if (!_scanDocumentsRequestContexts.TryGetValue(request.RequestId, out ScanDocumentsRequestContext? requestContext))
                {
                    DiscardScanDocumentsRequest(request.RequestId);
                    return;
                }
                // The server is asked to prove the session with the upload cookies. Any status
                // other than Authenticated is turned into an error code and message.
                ScanDocumentsSessionProbeResult sessionResult = await GetScanDocumentsSessionProofAsync(
                    request.AccountUsername,
                    uploadCookieHeader,
                    true,
                    receipt.CancellationToken
                );
                if (sessionResult.Status != ScanDocumentsSessionStatus.Authenticated)
                {
                    // The generation is read again after the probe's await, because the renderer
                    // may have changed while the probe was running.
                    bool rendererWasCurrentForAuthFailure = receipt.RendererGeneration == _scanDocumentsRendererGeneration;
                    DiscardScanDocumentsRequest(request.RequestId);
                    if (rendererWasCurrentForAuthFailure)
                    {
                        PostUnscopedScanDocumentsResult(
                            request.RequestId,
                            request.Action,
                            "error",
                            ScanDocumentsSessionErrorCode(sessionResult.Status),
                            ScanDocumentsSessionErrorMessage(sessionResult.Status, true)
                        );
                    }
                    return;
                }
                // Under the shared gate, the context is checked once more and the items are
                // resolved. ToArray gives a fixed list to upload after the gate is released.
                await _scanDocumentsGate.WaitAsync(receipt.CancellationToken);
                IReadOnlyList<ScanDocumentsItemReference> references;
                try
                {
                    if (!_scanDocumentsRequestContexts.TryGetValue(request.RequestId, out requestContext!) ||
                        !await IsScanDocumentsRequestContextCurrentAsync(requestContext))
                    {
                        DiscardScanDocumentsRequest(request.RequestId);
                        return;
                    }
                    references = ResolveScanDocumentsItems(request.AccountUsername, request.ItemIds).ToArray();
                    // One folder in the selection rejects the whole batch with
                    // folder_not_supported. The gate is released by the finally below, and the
                    // exception leaves this method, since only cancellation is caught here.
                    if (references.Any(item => item.IsDirectory))
                    {
                        throw new ScanDocumentsOperationException("folder_not_supported", "文件夹不能直接发送，请进入文件夹后选择文件。");
                    }
                }
                finally
                {
                    _scanDocumentsGate.Release();
                }
                // The upload runs outside _scanDocumentsGate but still holds the upload gate.
                await HandleScanDocumentsSendAsync(
                    request,
                    references,
                    uploadCookieHeader,
                    receipt.CancellationToken
                );
            }
            catch (OperationCanceledException)
            {
                // A cancellation at any step discards the request without posting a result.
                DiscardScanDocumentsRequest(request.RequestId);
            }
            finally
            {
                // This release matches the successful wait above and runs on every path that
                // acquired the gate.
                _scanDocumentsUploadGate.Release();
            }
        }

        /// <summary>
        /// Fills a receipt with the active session, its cookie header, its renderer generation and
        /// the current cancellation token. Returns false when there is no session, the token is
        /// already cancelled, or the policy will not release the session for this account and
        /// generation.
        /// </summary>
        private bool TryCreateScanDocumentsSendReceipt(
            ScanDocumentsRequest request,
            out ScanDocumentsSendReceipt? receipt
        )
        {
            receipt = null;
            string accountKey = NormalizeScanDocumentsAccount(request.AccountUsername);
            // The session field and the token are read once into locals, so the checks and the
            // receipt use the same values even if the fields are replaced meanwhile.
            ScanDocumentsActiveSession? activeSession = _scanDocumentsActiveSession;
            CancellationToken cancellationToken = _scanDocumentsActiveSessionCancellation.Token;
            if (activeSession is null ||
                cancellationToken.IsCancellationRequested ||
                !ScanDocumentsBridgePolicy.CanReleaseActiveSession(
                    accountKey,
                    activeSession.AccountUsername,
                    activeSession.RendererGeneration,
                    _scanDocumentsRendererGeneration
                ))
            {
                return false;
            }
            receipt = new ScanDocumentsSendReceipt(
                accountKey,
                activeSession.CookieHeader,
                activeSession.RendererGeneration,
                cancellationToken,
                activeSession
            );
            return true;
        }

        /// <summary>
        /// Uploads files one at a time and posts progress before and after each one. Per-item
        /// failures are recorded and the loop continues. If a progress post fails, the request is
        /// discarded and no final result is sent.
        /// </summary>
        private async Task HandleScanDocumentsSendAsync(
            ScanDocumentsRequest request,
            IReadOnlyList<ScanDocumentsItemReference> references,
            string uploadCookieHeader,
            CancellationToken cancellationToken
        )
        {
            var results = new List<object>();
            for (int index = 0; index < references.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ScanDocumentsItemReference reference = references[index];
                string name = Path.GetFileName(reference.Path);
                // An "uploading" progress message goes out before each file, and a false return
                // means the page can no longer receive replies.
                if (!await PostScanDocumentsSendProgressAsync(request, index, references.Count, "uploading"))
                {
                    DiscardScanDocumentsRequest(request.RequestId);
                    return;
                }
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ValidateScanDocumentsReference(reference);
                    // The file is checked against its snapshot, then against size rules for its
                    // kind. A 0-byte or missing file gives empty_file, and anything over the
                    // kind's maximumBytes gives file_too_large.
                    FileInfo sourceInfo = ValidateScanDocumentsFileSnapshot(reference);
                    string kind = ScanDocumentsAttachmentKind(reference.Path);
                    long maximumBytes = ScanDocumentsMaximumBytes(kind);
                    if (!sourceInfo.Exists || sourceInfo.Length <= 0)
                    {
                        throw new ScanDocumentsOperationException("empty_file", "文件内容为空或文件已经不存在。");
                    }
                    if (sourceInfo.Length > maximumBytes)
                    {
                        throw new ScanDocumentsOperationException("file_too_large", $"{ScanDocumentsKindLabel(kind)}不能超过 {ScanDocumentsLimitLabel(maximumBytes)}。");
                    }
                    using FileStream snapshot = await CreateStableScanDocumentsUploadSnapshotAsync(
                        reference,
                        cancellationToken
                    );
                    // Each file gets its own id, sent as X-Client-Request-Id and built from the
                    // request, the item id and the binding id.
                    string clientRequestId = CreateScanDocumentsClientRequestId(
                        request,
                        request.ItemIds[index],
                        reference.BindingId
                    );
                    bool sendToAssistant = request.RecipientType.Equals(
                        "assistant",
                        StringComparison.Ordinal
                    );
                    // Sending to the assistant uses a separate endpoint and an owner header.
                    // Otherwise the recipient username header is sent.
                    Uri uploadUri = sendToAssistant
                        ? ScanDocumentsAssistantAttachmentUri
                        : ScanDocumentsAttachmentUri;
                    using HttpRequestMessage message = new(HttpMethod.Post, uploadUri);
                    // Headers are added with TryAddWithoutValidation, so HttpClient does not parse
                    // or reject their values, and the cookie string is sent exactly as read.
                    message.Headers.TryAddWithoutValidation("Cookie", uploadCookieHeader);
                    message.Headers.TryAddWithoutValidation("X-Caltavik-Desktop-Client", GetVersion());
                    if (sendToAssistant)
                    {
                        message.Headers.TryAddWithoutValidation(
                            "X-Assistant-Owner-Username",
                            request.AssistantOwnerUsername
                        );
                    }
                    else
                    {
                        message.Headers.TryAddWithoutValidation(
                            "X-Recipient-Username",
                            request.RecipientUsername
                        );
                    }
                    // The file name is percent-escaped so that characters not allowed in a header
                    // survive; a space, for example, becomes %20.
                    message.Headers.TryAddWithoutValidation("X-File-Name", Uri.EscapeDataString(name));
                    message.Headers.TryAddWithoutValidation("X-Chat-Attachment-Type", kind);
                    message.Headers.TryAddWithoutValidation("X-Client-Request-Id", clientRequestId);
                    message.Headers.TryAddWithoutValidation("X-Caltavik-Minimal-Response", "1");
                    // The body streams from the snapshot through a 128 KiB buffer. The explicit
                    // ContentLength below fixes the body size to the snapshot length.
                    message.Content = new StreamContent(snapshot, 128 * 1024);
                    message.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(ScanDocumentsContentType(reference.Path));
                    message.Content.Headers.ContentLength = snapshot.Length;
                    using HttpResponseMessage response = await ScanDocumentsHttpClient.SendAsync(
                        message,
                        HttpCompletionOption.ResponseHeadersRead,
                        cancellationToken
                    );
                    // A non-success status records upload_rejected for this file, and the loop
                    // moves on to the next one.
                    if (!response.IsSuccessStatusCode)
                    {
                        results.Add(new { item_id = request.ItemIds[index], status = "error", error_code = "upload_rejected", message = "附件发送失败。" });
                        if (!await PostScanDocumentsSendProgressAsync(request, index, references.Count, "error"))
                        {
                            DiscardScanDocumentsRequest(request.RequestId);
                            return;
                        }
                        continue;
                    }
                    results.Add(new { item_id = request.ItemIds[index], status = "sent" });
                    if (!await PostScanDocumentsSendProgressAsync(request, index, references.Count, "sent"))
                    {
                        DiscardScanDocumentsRequest(request.RequestId);
                        return;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the whole batch, and no final result is posted.
                    DiscardScanDocumentsRequest(request.RequestId);
                    return;
                }
                catch (ScanDocumentsOperationException exception)
                {
                    results.Add(new { item_id = request.ItemIds[index], status = "error", message = exception.Message, error_code = exception.ErrorCode });
                    if (!await PostScanDocumentsSendProgressAsync(request, index, references.Count, "error"))
                    {
                        DiscardScanDocumentsRequest(request.RequestId);
                        return;
                    }
                }
                catch (Exception)
                {
                    // Unexpected failures, such as network or file-lock errors, get a generic
                    // message with no error_code.
                    results.Add(new { item_id = request.ItemIds[index], status = "error", message = "发送没有完成，请检查网络或文件占用后重试。" });
                    if (!await PostScanDocumentsSendProgressAsync(request, index, references.Count, "error"))
                    {
                        DiscardScanDocumentsRequest(request.RequestId);
                        return;
                    }
                }
            }
            // The single final result lists one entry per file, in upload order.
            await PostScanDocumentsResultAsync(request.RequestId, request.Action, "ok", payload: new { items = results });
        }

        /// <summary>
        /// Handles WebView2 response events. Only requests that match the exact session endpoint
        /// and carry a valid probe id with a waiting entry go on to be completed. Every exception
        /// is swallowed, because an exception escaping an async void handler would reach the
        /// dispatcher.
        /// </summary>
        private async void Core_ScanDocumentsWebResourceResponseReceived(
            object? sender,
            CoreWebView2WebResourceResponseReceivedEventArgs e
        )
        {
            try
            {
                if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out Uri? requestUri) ||
                    !ScanDocumentsBridgePolicy.IsExactSessionEndpointRequest(e.Request.Method, requestUri))
                {
                    return;
                }
                string probeId = ReadScanDocumentsProbeId(e.Request);
                // TryRemove means each probe is completed only once, and a second response with
                // the same id finds no waiter and is ignored.
                if (string.IsNullOrWhiteSpace(probeId) ||
                    !_scanDocumentsSessionProbeWaiters.TryRemove(probeId, out ScanDocumentsSessionProbeWaiter? waiter))
                {
                    return;
                }
                // The generation is captured before any await, so the later comparison can detect
                // a renderer change that happens while the body is being read.
                long responseRendererGeneration = _scanDocumentsRendererGeneration;
                await CompleteScanDocumentsSessionProbeAsync(e, waiter, responseRendererGeneration);
            }
            catch
            {
                // Ignore resource-response exceptions.
            }
        }

        /// <summary>
        /// Completes the waiter in this order: SessionChanged when the generation or cookies moved,
        /// NetworkUnavailable for a non-200 status or an unreadable body, AuthRequired when signed
        /// out, and otherwise Authenticated with a new proof. The body is read only for status 200.
        /// </summary>
        private async Task CompleteScanDocumentsSessionProbeAsync(
            CoreWebView2WebResourceResponseReceivedEventArgs e,
            ScanDocumentsSessionProbeWaiter waiter,
            long responseRendererGeneration
        )
        {
            try
            {
                int statusCode = e.Response.StatusCode;
                string payload = "";
                if (statusCode == 200)
                {
                    using (Stream responseStream = await e.Response.GetContentAsync())
                    {
                        payload = await ReadScanDocumentsSessionResponseAsync(responseStream);
                    }
                }
                string currentCookieHeader = await GetScanDocumentsCookieHeaderAsync(
                    ScanDocumentsAttachmentUri
                );
                // The generation and cookie checks come before the status code, so a stale
                // response can never produce an authenticated proof.
                if (waiter.RendererGeneration != responseRendererGeneration ||
                    responseRendererGeneration != _scanDocumentsRendererGeneration ||
                    !ScanDocumentsBridgePolicy.IsSameSessionCookieSnapshot(
                        waiter.CookieHeader,
                        currentCookieHeader
                    ))
                {
                    waiter.Completion.TrySetResult(ScanDocumentsSessionProbeResult.SessionChanged());
                    return;
                }
                if (statusCode != 200)
                {
                    waiter.Completion.TrySetResult(ScanDocumentsSessionProbeResult.NetworkUnavailable());
                    return;
                }
                if (!ScanDocumentsBridgePolicy.TryReadSessionResponse(
                    payload,
                    out bool authenticated,
                    out string currentAccount
                ))
                {
                    waiter.Completion.TrySetResult(ScanDocumentsSessionProbeResult.NetworkUnavailable());
                    return;
                }
                if (!authenticated)
                {
                    waiter.Completion.TrySetResult(ScanDocumentsSessionProbeResult.AuthRequired());
                    // A signed-out answer also clears the stored identity state, in addition to
                    // completing the waiter.
                    InvalidateScanDocumentsIdentityState(ScanDocumentsSessionStatus.AuthRequired);
                    return;
                }
                ScanDocumentsActiveSession? activeSession = _scanDocumentsActiveSession;
                // An active session that disagrees with this response in generation, account
                // (ignoring case) or cookies is released before the new proof is stored.
                if (activeSession is not null &&
                    (
                        activeSession.RendererGeneration != responseRendererGeneration ||
                        !activeSession.AccountUsername.Equals(currentAccount, StringComparison.OrdinalIgnoreCase) ||
                        !ScanDocumentsBridgePolicy.IsSameSessionCookieSnapshot(
                            activeSession.CookieHeader,
                            currentCookieHeader
                        )
                    ))
                {
                    ReleaseScanDocumentsActiveSession(activeSession.AccountUsername);
                }
                var proof = new ScanDocumentsSessionProof(
                    NormalizeScanDocumentsAccount(currentAccount),
                    currentCookieHeader,
                    responseRendererGeneration
                );
                // The new proof replaces any earlier one.
                _scanDocumentsSessionProof = proof;
                waiter.Completion.TrySetResult(ScanDocumentsSessionProbeResult.Authenticated(proof));
            }
            catch
            {
                // Any failure while reading or checking ends as NetworkUnavailable. TrySetResult
                // does not throw if the waiter was already completed.
                waiter.Completion.TrySetResult(ScanDocumentsSessionProbeResult.NetworkUnavailable());
            }
        }

        /// <summary>
        /// Returns the trimmed probe id header only when the policy accepts it as an opaque id. Any
        /// other value, or an error while reading, gives "", which the caller treats as having no
        /// probe.
        /// </summary>
        private static string ReadScanDocumentsProbeId(CoreWebView2WebResourceRequest request)
        {
            try
            {
                string value = request.Headers.GetHeader("X-Caltavik-Scan-Probe-Id")?.Trim() ?? "";
                return ScanDocumentsBridgePolicy.IsOpaqueId(value) ? value : "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Reads the body in 4096-character chunks while fewer than 65537 characters have been
        /// gathered. A body of exactly 65536 characters is returned whole once the next read
        /// returns 0, while a longer one pushes the length past the cap and gives "". Disposing the
        /// reader also disposes the response stream.
        /// </summary>
        private static async Task<string> ReadScanDocumentsSessionResponseAsync(Stream responseStream)
        {
            using StreamReader reader = new(
                responseStream,
                encoding: null,
                detectEncodingFromByteOrderMarks: true,
                bufferSize: -1,
                leaveOpen: false
            );
            const int MaximumResponseChars = 64 * 1024;
            char[] buffer = new char[4096];
            var payload = new StringBuilder();
            while (payload.Length <= MaximumResponseChars)
            {
                int readCount = await reader.ReadAsync(buffer.AsMemory(0, buffer.Length));
                if (readCount <= 0)
                {
                    return payload.ToString();
                }
                payload.Append(buffer, 0, readCount);
            }
            // An oversized body comes back as the same empty string the caller starts with when it
            // reads no body.
            return "";
        }
    }
}
