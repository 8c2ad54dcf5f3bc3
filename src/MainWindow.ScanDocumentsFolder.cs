/*
 * Handles the renderer's requests for a local folder shown in the page: reading binding state,
 * choosing and unbinding a folder, listing one directory page, switching the drop target,
 * releasing the session, opening items, and clipboard copy, cut and paste. Most async handlers
 * follow one pattern. They look up the context saved under the request id and check that it is
 * still current. They capture binding state under _scanDocumentsGate, then do slow filesystem work
 * on the thread pool outside the gate. Before posting, they check the context and the BindingId
 * again under the gate. A request whose context is gone or stale is discarded instead of answered,
 * so a result never reaches a later account or renderer generation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace CaltaVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reports whether the account has a folder binding and, if so, whether its root is still
    /// usable. The gate is taken twice, with an unlocked availability check in between. The second
    /// pass therefore has to confirm that the same BindingId is still stored; a folder chosen or
    /// unbound in the meantime makes the earlier check meaningless.
    /// </summary>
    private async Task HandleScanDocumentsGetStateAsync(ScanDocumentsRequest request)
    {
        // The bindings dictionary is keyed by this normalized value, and the watcher account is
        // compared against it case-insensitively.
        var accountKey = NormalizeScanDocumentsAccount(request.AccountUsername);

        // Bind the request to one exact lifecycle and renderer generation BEFORE consulting
        // cached state. A queued legacy GetState may not use an old binding after logout or
        // generation release has retired its owner.
        if (!_scanDocumentsRequestContexts.TryGetValue(request.RequestId, out var context) ||
            _scanDocumentsActiveSession is null)
        {
            // Without a saved context or an active session there is nothing to answer for, so no
            // result is posted.
            DiscardScanDocumentsRequest(request.RequestId);
            return;
        }

        ScanDocumentsBinding? cachedBinding;
        // The wait uses the request's token, so a cancelled context ends here with
        // OperationCanceledException instead of producing a result.
        await _scanDocumentsGate.WaitAsync(context.CancellationToken);
        try
        {
            if (!IsScanDocumentsRequestContextStructurallyCurrent(context))
            {
                DiscardScanDocumentsRequest(request.RequestId);
                return;
            }

            _scanDocumentsBindings.TryGetValue(accountKey, out cachedBinding);

            // No binding exists after the current authority is proven, so this account has no
            // eligible watcher.
            if (cachedBinding is null &&
                _scanDocumentsWatcherAccount.Equals(accountKey, StringComparison.OrdinalIgnoreCase))
            {
                // Once the account is proven to have no binding, a watcher still running for it is
                // stopped.
                StopScanDocumentsWatcher();
            }
        }
        finally
        {
            _scanDocumentsGate.Release();
        }

        // With no binding the answer is connected but unbound, and no availability check is
        // needed.
        if (cachedBinding is null)
        {
            PostScanDocumentsResult(request.RequestId, request.Action, "ok", "", "", new
            {
                bound = false,
                connected = true
            });
            return;
        }

        // No WebView renderer or cookie read is required once the original binding is already
        // committed.
        var availability = await Task.Run(
            () => CheckScanDocumentsBindingAvailability(cachedBinding),
            context.CancellationToken);

        // The availability check ran without the gate, so the context is checked again, including
        // its asynchronous part, before the gate is retaken.
        if (!await IsScanDocumentsRequestContextCurrentAsync(context))
        {
            DiscardScanDocumentsRequest(request.RequestId);
            return;
        }

        await _scanDocumentsGate.WaitAsync(context.CancellationToken);
        object result;
        try
        {
            // Example: folder A was bound when the check started and folder B was chosen
            // meanwhile; B has a different BindingId, so A's availability result is dropped.
            if (!IsScanDocumentsRequestContextStructurallyCurrent(context) ||
                !_scanDocumentsBindings.TryGetValue(accountKey, out var binding) ||
                !binding.BindingId.Equals(cachedBinding.BindingId, StringComparison.Ordinal))
            {
                DiscardScanDocumentsRequest(request.RequestId);
                return;
            }

            // Revalidate the binding before either connected or disconnected state is
            // produced. A missing/moved root must not publish a stale tokenized launcher.
            if (!availability.Usable)
            {
                // Only a watcher belonging to this same account is stopped; a watcher for another
                // account keeps running.
                if (_scanDocumentsWatcherAccount.Equals(accountKey, StringComparison.OrdinalIgnoreCase))
                {
                    StopScanDocumentsWatcher();
                }

                // The unusable state still reports bound = true and the root's name, so the
                // renderer can show which folder went missing.
                result = new
                {
                    connected = false,
                    bound = true,
                    error = availability.ErrorCode,
                    message = availability.Message,
                    name = ScanDocumentsRootName(binding.RootPath),
                    missing = true
                };
            }
            else
            {
                // The watcher is started or kept only for a usable root, and only inside the gate,
                // so it matches the binding just verified.
                EnsureScanDocumentsWatcher(accountKey, binding);
                result = CreateScanDocumentsState(accountKey, binding);
            }
        }
        finally
        {
            _scanDocumentsGate.Release();
        }

        // The result object was fully built while the binding was verified; only the post happens
        // after the gate is released.
        PostScanDocumentsResult(request.RequestId, request.Action, "ok", "", "", result);
    }
    /// <summary>
    /// Shows a folder picker. If the user confirms and the session is unchanged, it binds the
    /// chosen folder for the request's account, makes sure a watcher runs, returns the new state
    /// and announces the binding change. The request context is looked up only after the modal
    /// closes, because it may have been retired while the picker was open.
    /// </summary>
    private async Task HandleScanDocumentsChooseFolderAsync(ScanDocumentsRequest request)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "选择需要在 OA 中投影的本地文件夹",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };

        // Any result other than OK, including closing the dialog, is reported as cancelled.
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            PostScanDocumentsResult(request.RequestId, request.Action, "cancelled");
            return;
        }

        // A native picker may remain open across a context switch. Commit only when the saved
        // context is still structurally current for the still-active host session.
        var activeSession = _scanDocumentsActiveSession;
        // Both the saved context and the active session are read after the picker closes, not
        // before it opened.
        if (!_scanDocumentsRequestContexts.TryGetValue(request.RequestId, out var context) ||
            activeSession is null ||
            !IsScanDocumentsRequestContextStructurallyCurrent(context))
        {
            DiscardScanDocumentsRequest(request.RequestId);
            return;
        }

        // A native picker can remain open across a same-user logout/login, so the cookie read
        // is intentionally post-modal: the saved cookie from before the picker is not
        // authority for the account that chose the folder.
        var currentCookieHeader = await GetScanDocumentsCookieHeaderAsync(ScanDocumentsAttachmentUri);
        // The policy refuses a cancelled token. It also refuses when the saved account, cookie or
        // renderer generation no longer matches the active session's values or the current
        // generation. Any such mismatch means the identity changed while the picker was open.
        if (!ScanDocumentsBridgePolicy.CanCommitModalFolderSelection(
                context.CancellationToken.IsCancellationRequested,
                context.AccountUsername,
                activeSession.AccountUsername,
                context.CookieHeader,
                currentCookieHeader,
                context.RendererGeneration,
                activeSession.RendererGeneration,
                _scanDocumentsRendererGeneration))
        {
            // A mismatch invalidates the whole identity state, not only this request, before the
            // request itself is discarded.
            InvalidateScanDocumentsIdentityState(ScanDocumentsSessionStatus.SessionChanged);
            DiscardScanDocumentsRequest(request.RequestId);
            return;
        }

        // BindScanDocumentsFolder receives the raw username, while the watcher and the returned
        // state use the normalized key.
        var binding = BindScanDocumentsFolder(request.AccountUsername, dialog.SelectedPath);
        var accountKey = NormalizeScanDocumentsAccount(request.AccountUsername);
        EnsureScanDocumentsWatcher(accountKey, binding);
        PostScanDocumentsResult(request.RequestId, request.Action, "ok", "", "", CreateScanDocumentsState(accountKey, binding));
        // The change notice is posted after the request's own result and carries the reason
        // binding.
        PostScanDocumentsChanged(accountKey, binding.BindingId, "binding");
    }

    /// <summary>
    /// Entry point for directory listing. Each call installs its own cancellation source as the
    /// latest one and cancels the previous call's source. It then waits on the list work gate, so
    /// enumerations run one at a time. A superseded call that is queued on the gate or still
    /// enumerating stops with OperationCanceledException.
    /// </summary>
    private async Task HandleScanDocumentsListAsync(ScanDocumentsRequest request)
    {
        // Claim the generation-scoped context before any cross-thread work, so a stale request's
        // result is suppressed rather than resolved against the next account or renderer.
        if (!_scanDocumentsRequestContexts.TryGetValue(request.RequestId, out var context) ||
            !await IsScanDocumentsRequestContextCurrentAsync(context))
        {
            DiscardScanDocumentsRequest(request.RequestId);
            return;
        }

        // The renderer can send a new search for each keystroke. This latest-list scope cancels
        // the predecessor while keeping one linked token through the complete current call, from
        // here to after the result has been posted.
        var listCancellation = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
        // Exchange is atomic, so when calls overlap each one cancels exactly the source it
        // replaced.
        var previousListCancellation = Interlocked.Exchange(ref _scanDocumentsLatestListCancellation, listCancellation);
        previousListCancellation?.Cancel();
        // The context stored under the request id is replaced with one carrying the linked token,
        // so the core method and any later lookup of this request use the list-scoped token.
        context = context with { CancellationToken = listCancellation.Token };
        _scanDocumentsRequestContexts[request.RequestId] = context;

        try
        {
            // Queue only after picking the newest generation. A predecessor's file enumeration
            // exits at its next entry.
            await _scanDocumentsListWorkGate.WaitAsync(listCancellation.Token);
            try
            {
                await HandleScanDocumentsListCoreAsync(request, context, listCancellation.Token);
            }
            finally
            {
                _scanDocumentsListWorkGate.Release();
            }
        }
        finally
        {
            // The field is cleared only if it still holds this call's source; if a newer call has
            // already replaced it, the newer source stays in place.
            Interlocked.CompareExchange(ref _scanDocumentsLatestListCancellation, null, listCancellation);
            // The linked source is disposed on every exit path, including cancellation and
            // exceptions from the core method.
            listCancellation.Dispose();
        }
    }

    /// <summary>
    /// Performs one listing. Under the gate it captures the binding and the requested directory; on
    /// the thread pool it enumerates and sorts one page. Back under the gate it checks that the
    /// same binding is still current, registers an item for each entry and for the directory, and
    /// builds the result. A missing binding or an unusable root surfaces as a
    /// ScanDocumentsOperationException with an error code.
    /// </summary>
    private async Task HandleScanDocumentsListCoreAsync(
        ScanDocumentsRequest request,
        ScanDocumentsRequestContext context,
        CancellationToken listCancellationToken)
    {
        var accountKey = NormalizeScanDocumentsAccount(request.AccountUsername);

        ScanDocumentsBinding binding;
        ScanDocumentsItemReference directoryReference;
        string directoryPath;
        await _scanDocumentsGate.WaitAsync(listCancellationToken);
        try
        {
            // Structural validation and capture must be atomic in this serialized state domain.
            if (!IsScanDocumentsRequestContextStructurallyCurrent(context) ||
                !_scanDocumentsBindings.TryGetValue(accountKey, out binding!))
            {
                // This throws while the gate is held; the finally block still releases it.
                throw new ScanDocumentsOperationException("binding_unavailable", "本地文件夹未连接或已经移动，请重新选择文件夹。");
            }

            // The renderer's DirectoryId is resolved while the binding is known to be current; the
            // reference is validated again off the gate.
            directoryReference = CaptureScanDocumentsDirectoryReference(accountKey, binding, request.DirectoryId);
            directoryPath = directoryReference.Path;
        }
        finally
        {
            _scanDocumentsGate.Release();
        }

        var loadedPage = await Task.Run(() =>
        {
            // The root and the captured directory are checked again on the worker thread, right
            // before enumeration, because the filesystem may have changed since capture.
            var availability = CheckScanDocumentsBindingAvailability(binding);
            if (!availability.Usable)
            {
                throw new ScanDocumentsOperationException(availability.ErrorCode, availability.Message);
            }

            ValidateScanDocumentsReference(directoryReference);
            ValidateScanDocumentsDirectoryPath(binding, directoryPath);
            return LoadScanDocumentsDirectoryPage(directoryPath, request, listCancellationToken);
        }, listCancellationToken);

        // A context retired during enumeration causes the loaded page to be thrown away.
        if (!await IsScanDocumentsRequestContextCurrentAsync(context))
        {
            DiscardScanDocumentsRequest(request.RequestId);
            return;
        }

        await _scanDocumentsGate.WaitAsync(listCancellationToken);
        object result;
        try
        {
            if (!IsScanDocumentsRequestContextStructurallyCurrent(context) ||
                !_scanDocumentsBindings.TryGetValue(accountKey, out var currentBinding) ||
                !currentBinding.BindingId.Equals(binding.BindingId, StringComparison.Ordinal))
            {
                DiscardScanDocumentsRequest(request.RequestId);
                return;
            }

            EnsureScanDocumentsWatcher(accountKey, binding);
            // Each list item carries the value returned by RegisterScanDocumentsItem in place of
            // the entry's path. Folders keep a null size, and the modified time is sent as a
            // round-trip ISO 8601 string.
            var items = loadedPage.Entries.Select(entry => new ScanDocumentsListItem(
                    RegisterScanDocumentsItem(
                        accountKey,
                        binding,
                        entry.Path,
                        entry.IsDirectory,
                        entry.Size,
                        entry.CreationTimeUtc.Ticks,
                        entry.ModifiedAtUtc.Ticks),
                    entry.Name,
                    entry.IsDirectory ? "folder" : "file",
                    entry.Extension,
                    entry.Size,
                    entry.ModifiedAtUtc.ToString("O"),
                    new ScanDocumentsItemAttributes(
                        (entry.Attributes & FileAttributes.ReadOnly) != 0,
                        (entry.Attributes & FileAttributes.Hidden) != 0,
                        (entry.Attributes & FileAttributes.System) != 0)))
                .ToArray();
            // The directory token is the security context for paste and drop validation. It is
            // registered only after structural validation and a completed enumeration.
            var directoryId = RegisterScanDocumentsItem(accountKey, binding, directoryPath, true);

            // directoryName is the root's display name when the listing is the root itself
            // (compared case-insensitively) and the last path segment otherwise.
            result = new
            {
                connected = true,
                bindingId = binding.BindingId,
                rootName = ScanDocumentsRootName(binding.RootPath),
                directoryId,
                directoryName = directoryPath.Equals(binding.RootPath, StringComparison.OrdinalIgnoreCase)
                    ? ScanDocumentsRootName(binding.RootPath)
                    : Path.GetFileName(directoryPath),
                breadcrumb = CreateScanDocumentsBreadcrumb(accountKey, binding, directoryPath),
                items,
                total = loadedPage.Total,
                hasMore = loadedPage.HasMore,
                nextCursor = loadedPage.HasMore
                    ? ScanDocumentsBridgePolicy.CreateListCursor(loadedPage.Offset + items.Length)
                    : "",
                pageSize = request.PageSize,
                query = request.Query,
                sortKey = request.SortKey,
                sortDirection = request.SortDirection,
                truncated = false,
                loadMoreSupported = true
            };
        }
        finally
        {
            _scanDocumentsGate.Release();
        }

        // Between releasing the gate and posting, a newer listing may have cancelled this one;
        // throwing here keeps a superseded page from being posted.
        listCancellationToken.ThrowIfCancellationRequested();
        PostScanDocumentsResult(request.RequestId, request.Action, "ok", "", "", result);
    }

    /// <summary>
    /// Enumerates one directory without recursion. It keeps entries whose name contains the query
    /// (case-insensitive, current culture) and skips reparse points and entries that fail with IO
    /// or access errors. Folders are sorted before files, and one page is returned starting at the
    /// cursor offset. Total counts every kept entry, not only the page.
    /// </summary>
    private static ScanDocumentsDirectoryPage LoadScanDocumentsDirectoryPage(
        string directoryPath,
        ScanDocumentsRequest request,
        CancellationToken cancellationToken)
    {
        var entries = new List<ScanDocumentsDirectoryEntry>();
        try
        {
            // Cancellation is checked once per entry, so a superseded listing stops at its next
            // entry.
            foreach (var entryPath in Directory.EnumerateFileSystemEntries(directoryPath))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = Path.GetFileName(entryPath);
                // The query filter runs before any attribute read, so non-matching names cost no
                // further filesystem calls; a blank or whitespace query keeps every name.
                if (!string.IsNullOrWhiteSpace(request.Query) &&
                    !name.Contains(request.Query, StringComparison.CurrentCultureIgnoreCase))
                {
                    continue;
                }

                try
                {
                    var initialAttributes = File.GetAttributes(entryPath);
                    // Reparse entries are not presented as actionable, so root/share/volume
                    // redirection cannot become an unscoped traversal path.
                    if ((initialAttributes & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }

                    var isDirectory = (initialAttributes & FileAttributes.Directory) != 0;
                    // Files take size and times from one FileInfo; folders get a null size and
                    // read their times through Directory calls.
                    FileInfo? fileInfo = isDirectory ? null : new FileInfo(entryPath);
                    entries.Add(new ScanDocumentsDirectoryEntry(
                        entryPath,
                        name,
                        isDirectory,
                        isDirectory ? "" : Path.GetExtension(entryPath),
                        fileInfo?.Length,
                        isDirectory ? Directory.GetCreationTimeUtc(entryPath) : fileInfo!.CreationTimeUtc,
                        isDirectory ? Directory.GetLastWriteTimeUtc(entryPath) : fileInfo!.LastWriteTimeUtc,
                        initialAttributes));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A child file/directory disappearing or becoming inaccessible must not
                    // collapse the whole folder listing.
                }
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            // Only an access error on the enumeration itself fails the whole listing, mapped to
            // access_denied; other exceptions from the enumeration propagate unchanged.
            throw new ScanDocumentsOperationException("access_denied", "没有权限读取这个文件夹，请在 Windows 中调整权限或更换文件夹。", ex);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Folders always come first (key 0) and files second (key 1); the chosen sort applies
        // within each group.
        IOrderedEnumerable<ScanDocumentsDirectoryEntry> ordered = entries.OrderBy(entry => entry.IsDirectory ? 0 : 1);
        switch (request.SortKey)
        {
            case "modifiedAt":
                // Any direction other than desc sorts ascending.
                ordered = request.SortDirection == "desc"
                    ? ordered.ThenByDescending(entry => entry.ModifiedAtUtc)
                    : ordered.ThenBy(entry => entry.ModifiedAtUtc);
                break;
            case "size":
                // Folders have a null size, so inside the folder group they tie and fall through
                // to the name tie-breaker added below.
                ordered = request.SortDirection == "desc"
                    ? ordered.ThenByDescending(entry => entry.Size)
                    : ordered.ThenBy(entry => entry.Size);
                break;
            // An empty or unrecognised sort key also sorts by name.
            default:
                ordered = request.SortDirection == "desc"
                    ? ordered.ThenByDescending(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase)
                    : ordered.ThenBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase);
                break;
        }

        // For sort keys other than name, the name becomes the final tie-breaker, so entries with
        // equal times or sizes keep a stable order.
        if (request.SortKey != "name")
        {
            ordered = ordered.ThenBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase);
        }

        // The renderer starts from page one and follows the continuation cursor.
        ScanDocumentsBridgePolicy.TryParseListCursor(request.Cursor, out var offset);
        var pageEntries = ordered
            .Skip(offset)
            .Take(request.PageSize)
            .ToArray();
        // Example: 120 kept entries, page size 50, offset 50. Skip and Take give 50 entries,
        // HasMore is 100 < 120, which is true, and the caller builds the next cursor from 50 + 50
        // = 100. At offset 100 only 20 remain, and HasMore becomes false.
        return new ScanDocumentsDirectoryPage(
            pageEntries,
            entries.Count,
            offset,
            offset + pageEntries.Length < entries.Count);
    }

    /// <summary>
    /// Removes the account's binding, refreshes the drop-target state, clears the account's item
    /// tokens, saves the remaining bindings and stops that account's watcher. It then reports
    /// unbound and posts a binding change carrying the old BindingId, or an empty id when there was
    /// none. Unbinding an account that has no binding still answers ok.
    /// </summary>
    private void HandleScanDocumentsUnbind(ScanDocumentsRequest request)
    {
        var accountKey = NormalizeScanDocumentsAccount(request.AccountUsername);
        var bindingId = _scanDocumentsBindings.TryGetValue(accountKey, out var binding) ? binding.BindingId : "";
        _scanDocumentsBindings.Remove(accountKey);

        // Unbind revokes both ambient directory launchers and the tokenized item set they could
        // expose.
        RefreshScanDocumentsDropTargetState();
        ClearScanDocumentsItemTokens(accountKey);
        SaveScanDocumentsBindings(_scanDocumentsBindings);
        if (_scanDocumentsWatcherAccount.Equals(accountKey, StringComparison.OrdinalIgnoreCase))
        {
            StopScanDocumentsWatcher();
        }

        PostScanDocumentsResult(request.RequestId, request.Action, "ok", "", "", new { bound = false });
        PostScanDocumentsChanged(accountKey, bindingId, "binding");
    }

    /// <summary>
    /// Records the requested drop target, clearing account and directory when inactive, and
    /// recomputes the effective state. Activation answers with the computed active flag, which can
    /// differ from what was requested. Deactivation also cancels the latest listing, stops the
    /// watcher, discards the request's context and answers through the unscoped path.
    /// </summary>
    private void HandleScanDocumentsSetDropTarget(ScanDocumentsRequest request)
    {
        _scanDocumentsDropTargetRequested = request.Active;
        _scanDocumentsDropTargetAccount = request.Active ? NormalizeScanDocumentsAccount(request.AccountUsername) : "";
        _scanDocumentsDropTargetDirectoryId = request.Active ? request.DirectoryId : "";
        RefreshScanDocumentsDropTargetState();
        if (request.Active)
        {
            PostScanDocumentsResult(request.RequestId, request.Action, "ok", "", "", new
            {
                active = _scanDocumentsDropTargetActive,
                attached = true
            });
        }
        else
        {
            CancelLatestScanDocumentsListRequest();
            StopScanDocumentsWatcher();
            DiscardScanDocumentsRequest(request.RequestId);
            PostUnscopedScanDocumentsResult(request.RequestId, request.Action, "ok", "", "", new { active = false });
        }
    }
    /// <summary>
    /// Releases the host session only when the policy accepts the request's account against the
    /// active session and the session's renderer generation against the current one. Otherwise the
    /// request is discarded without a reply. A release invalidates the identity state with
    /// SessionChanged. All the work is synchronous, so a completed task is returned.
    /// </summary>
    private Task HandleScanDocumentsReleaseSessionAsync(ScanDocumentsRequest request)
    {
        var requestAccount = NormalizeScanDocumentsAccount(request.AccountUsername);
        var activeSession = _scanDocumentsActiveSession;
        if (activeSession is null ||
            !ScanDocumentsBridgePolicy.CanReleaseActiveSession(
                requestAccount,
                activeSession.AccountUsername,
                activeSession.RendererGeneration,
                _scanDocumentsRendererGeneration))
        {
            DiscardScanDocumentsRequest(request.RequestId);
            return Task.CompletedTask;
        }

        InvalidateScanDocumentsIdentityState(ScanDocumentsSessionStatus.SessionChanged);
        PostUnscopedScanDocumentsResult(request.RequestId, request.Action, "ok", "", "", new
        {
            released = true,
            operationsCancelled = true
        });
        return Task.CompletedTask;
    }
    /// <summary>
    /// Resolves one item id for the account and opens, reveals, offers open-with for, or shows
    /// properties of its path. The reply carries the item id and the bare file name, never the full
    /// path.
    /// </summary>
    private void HandleScanDocumentsOpenAction(ScanDocumentsRequest request)
    {
        var item = ResolveScanDocumentsItem(request.AccountUsername, request.ItemId);
        switch (request.Action)
        {
            case "open":
                StartScanDocumentsProcess(item.Path, "open");
                break;
            case "reveal":
                RevealScanDocumentsItem(item.Path, item.IsDirectory);
                break;
            case "openWith":
                if (item.IsDirectory)
                {
                    throw new ScanDocumentsOperationException("folder_not_supported", "文件夹不需要选择打开方式。");
                }

                // rundll32 runs directly with ArgumentList, so the path is passed as a separate
                // argument rather than through shell parsing; folders are refused just above.
                Process.Start(new ProcessStartInfo(
                    "rundll32.exe")
                {
                    UseShellExecute = false,
                    ArgumentList = { "shell32.dll,OpenAs_RunDLL", item.Path }
                });
                break;
            case "properties":
                StartScanDocumentsProcess(item.Path, "properties");
                break;
        }

        PostScanDocumentsResult(request.RequestId, request.Action, "ok", "", "", new
        {
            itemId = request.ItemId,
            name = Path.GetFileName(item.Path)
        });
    }

    /// <summary>
    /// Resolves every requested id, then puts their paths on the clipboard marked as cut when the
    /// action is cut, and as copy for any other action.
    /// </summary>
    private void HandleScanDocumentsClipboardAction(ScanDocumentsRequest request)
    {
        var items = ResolveScanDocumentsItems(request.AccountUsername, request.ItemIds);
        SetScanDocumentsClipboard(items.Select(item => item.Path), request.Action == "cut");
        PostScanDocumentsResult(request.RequestId, request.Action, "ok", "", "", new
        {
            count = items.Count,
            operation = request.Action
        });
    }

    /// <summary>
    /// Pastes the clipboard's files and folders into one directory of the bound folder. The
    /// clipboard is read once. The destination is captured under the gate and validated again on
    /// the worker thread. Each source is copied or moved, and each gets its own result. After a
    /// cut, the clipboard is reduced to the items still waiting to move, but only if it still holds
    /// the snapshot that was pasted.
    /// </summary>
    private async Task HandleScanDocumentsPasteAsync(ScanDocumentsRequest request)
    {
        var accountKey = NormalizeScanDocumentsAccount(request.AccountUsername);

        // Do not mutate the clipboard, filesystem, or source files until the request context
        // has been confirmed as current.
        if (!_scanDocumentsRequestContexts.TryGetValue(request.RequestId, out var context) ||
            !await IsScanDocumentsRequestContextCurrentAsync(context))
        {
            DiscardScanDocumentsRequest(request.RequestId);
            return;
        }

        // The clipboard is read after the context check and before the gate; this one snapshot
        // drives both the paste and the later clipboard update.
        var clipboard = ReadScanDocumentsClipboard();
        if (clipboard.Paths.Count == 0)
        {
            throw new ScanDocumentsOperationException("clipboard_empty", "剪贴板中没有可以粘贴的文件或文件夹。");
        }

        ScanDocumentsBinding binding;
        ScanDocumentsItemReference destinationReference;
        string destinationDirectory;
        await _scanDocumentsGate.WaitAsync(context.CancellationToken);
        try
        {
            if (!IsScanDocumentsRequestContextStructurallyCurrent(context) ||
                !_scanDocumentsBindings.TryGetValue(accountKey, out binding!))
            {
                throw new ScanDocumentsOperationException("binding_unavailable", "本地文件夹未连接或已经移动，请重新选择文件夹。");
            }

            destinationReference = CaptureScanDocumentsDirectoryReference(accountKey, binding, request.DirectoryId);
            destinationDirectory = destinationReference.Path;
        }
        finally
        {
            _scanDocumentsGate.Release();
        }

        // The root and the destination are checked again on the worker thread, right before any
        // file is touched.
        var results = await Task.Run(() =>
        {
            var availability = CheckScanDocumentsBindingAvailability(binding);
            if (!availability.Usable)
            {
                throw new ScanDocumentsOperationException(availability.ErrorCode, availability.Message);
            }

            ValidateScanDocumentsReference(destinationReference);
            ValidateScanDocumentsDirectoryPath(binding, destinationDirectory);
            return ExecuteScanDocumentsPaste(clipboard, destinationDirectory, context.CancellationToken);
        }, context.CancellationToken);

        if (!await IsScanDocumentsRequestContextCurrentAsync(context))
        {
            DiscardScanDocumentsRequest(request.RequestId);
            return;
        }

        // ExecuteScanDocumentsPaste only produces completed or error statuses, so these two counts
        // cover every result.
        var completedCount = results.Count(item => item.Status == "completed");
        var failedCount = results.Count(item => item.Status == "error");
        await _scanDocumentsGate.WaitAsync(context.CancellationToken);
        try
        {
            if (!IsScanDocumentsRequestContextStructurallyCurrent(context) ||
                !_scanDocumentsBindings.TryGetValue(accountKey, out var currentBinding) ||
                !currentBinding.BindingId.Equals(binding.BindingId, StringComparison.Ordinal))
            {
                DiscardScanDocumentsRequest(request.RequestId);
                return;
            }

            // The clipboard is changed only for a cut that had at least one success and only while
            // it still holds the same snapshot, so a newer copy made by the user is not
            // overwritten.
            if (clipboard.Cut && completedCount > 0 && IsScanDocumentsClipboardSnapshotCurrent(clipboard))
            {
                // Zip pairs paths and results by position; each path yields exactly one result or
                // the paste is aborted, so the positions line up. Example: completed,
                // source_missing, operation_failed leaves only the third path; if no path remains,
                // the clipboard is cleared.
                var remainder = clipboard.Paths
                    .Zip(results, (path, result) => new { path, result.Status, result.ErrorCode })
                    .Where(item => item.Status != "completed" && item.ErrorCode != "source_missing")
                    .Select(item => item.path)
                    .ToArray();
                if (remainder.Length == 0)
                {
                    System.Windows.Clipboard.Clear();
                }
                else
                {
                    SetScanDocumentsClipboard(remainder, true);
                }
            }
        }
        finally
        {
            _scanDocumentsGate.Release();
        }

        // success and completedCount carry the same number; partial is true only when some items
        // succeeded and others failed.
        PostScanDocumentsResult(request.RequestId, request.Action, "ok", "", "", new
        {
            success = completedCount,
            completedCount,
            failedCount,
            partial = completedCount > 0 && failedCount > 0,
            results
        });
        // The change notice is posted only when at least one item was written.
        if (completedCount > 0)
        {
            PostScanDocumentsChanged(accountKey, binding.BindingId, "operation");
        }
    }
    /// <summary>
    /// Handles each clipboard path in order and returns one result per path. A path becomes an
    /// error result when it is missing, is a reparse point, is rejected by the source safety check,
    /// has an unsafe name, or is a folder that would land inside itself. Any other exception
    /// becomes operation_failed. Cancellation is rethrown, which ends the loop and returns no
    /// results at all.
    /// </summary>
    private static IReadOnlyList<ScanDocumentsOperationItemResult> ExecuteScanDocumentsPaste(
        ScanDocumentsClipboardPayload clipboard,
        string destinationDirectory,
        CancellationToken cancellationToken)
    {
        var results = new List<ScanDocumentsOperationItemResult>();
        foreach (var sourcePath in clipboard.Paths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Trailing separators are trimmed first so a folder path ending in a separator still
            // yields its last segment; a drive root yields an empty name.
            var trimmedName = Path.GetFileName(Path.TrimEndingDirectorySeparator(sourcePath));
            // itemName only labels error results; the destination is built from trimmedName, which
            // must pass the safe-name check below.
            var itemName = string.IsNullOrWhiteSpace(trimmedName) ? "未命名项目" : trimmedName;
            try
            {
                if (!File.Exists(sourcePath) && !Directory.Exists(sourcePath))
                {
                    throw new ScanDocumentsOperationException("source_missing", "源项目已经不存在。");
                }

                // The attributes are read from the source itself, so a shortcut-like link or
                // junction is refused before anything follows it.
                var sourceAttributes = File.GetAttributes(sourcePath);
                if ((sourceAttributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new ScanDocumentsOperationException("reparse_not_allowed", "快捷链接或目录联接不能安全粘贴到投影目录。");
                }

                EnsureScanDocumentsClipboardSourceIsSafe(sourcePath, cancellationToken);

                if (!ScanDocumentsBridgePolicy.IsSafeEntryName(trimmedName))
                {
                    throw new ScanDocumentsOperationException("invalid_source", "不能把磁盘根目录或无效项目粘贴到投影目录。");
                }

                // The unique destination is chosen before the folder-in-itself check, which
                // compares the source against this final path.
                var destinationPath = CreateUniqueScanDocumentsDestination(destinationDirectory, trimmedName);
                if (Directory.Exists(sourcePath))
                {
                    // The source is passed as the root, so a destination inside the source folder
                    // is refused before anything is copied or moved.
                    if (ScanDocumentsBridgePolicy.IsPathWithinRoot(sourcePath, destinationPath))
                    {
                        throw new ScanDocumentsOperationException("recursive_copy", "不能把文件夹粘贴到它自身或它的子文件夹中。");
                    }

                    if (clipboard.Cut)
                    {
                        MoveScanDocumentsDirectory(sourcePath, destinationPath, cancellationToken);
                    }
                    else
                    {
                        CopyScanDocumentsDirectory(sourcePath, destinationPath, cancellationToken);
                    }
                }
                else if (clipboard.Cut)
                {
                    MoveScanDocumentsFile(sourcePath, destinationPath, cancellationToken);
                }
                else
                {
                    CopyScanDocumentsFile(sourcePath, destinationPath, cancellationToken);
                }

                // File-operation results are item-scoped. Never emit a tokenized identity
                // or an absolute destination path back across the renderer boundary.
                results.Add(new ScanDocumentsOperationItemResult("", Path.GetFileName(destinationPath), "completed"));
            }
            catch (OperationCanceledException)
            {
                // An explicit cancellation is an operation boundary, not ordinary file conflict.
                throw;
            }
            catch (ScanDocumentsOperationException ex)
            {
                // Known failures keep their code and message; source_missing later lets a cut drop
                // that path from the clipboard.
                results.Add(new ScanDocumentsOperationItemResult("", itemName, "error", ex.ErrorCode, ex.Message));
            }
            catch (Exception)
            {
                // Any other exception, for example a locked file or a denied write, becomes a
                // generic operation_failed result, and the loop moves on to the next path.
                results.Add(new ScanDocumentsOperationItemResult("", itemName, "error", "operation_failed", "这个项目没有粘贴完成，请检查文件占用或权限后重试。"));
            }
        }

        return results;
    }
}
