/*
 * Tracks which web session and account the embedded browser is signed into, and ties local
 * scan-folder operations to that identity. A session probe injects a fetch into the page and waits
 * up to eight seconds for a matching waiter to be completed. An authenticated result becomes the
 * active session, and each request context records its account, cookie header, renderer generation
 * and the active session's cancellation token. Navigation, a cookie change or an account switch
 * raises the generation or resets the token, which invalidates those contexts. Folder bindings and
 * per-item id tokens are also kept here, and paths are re-checked against the bound root before
 * use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace CaltaVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a cached proof when allowed and still matching, otherwise runs a live probe.
    /// Cancellation requested through cancellationToken propagates to the caller; timeouts and
    /// other failures become NetworkUnavailable or SessionChanged results.
    /// </summary>
    private async Task<ScanDocumentsSessionProbeResult> GetScanDocumentsSessionProofAsync(
        string expectedAccountUsername,
        string cookieHeader,
        bool forceOnlineProbe,
        CancellationToken cancellationToken = default)
    {
        // Captured before any await so later comparisons can detect a navigation that happened
        // while the probe was running.
        var rendererGeneration = _scanDocumentsRendererGeneration;
        var proof = _scanDocumentsSessionProof;
        // A cached proof taken under a different session cookie is dropped, and every
        // identity-bound state is torn down, before anything else is decided.
        if (proof is not null && !ScanDocumentsBridgePolicy.IsSameSessionCookieSnapshot(proof.CookieHeader, cookieHeader))
        {
            InvalidateScanDocumentsIdentityState(ScanDocumentsSessionStatus.SessionChanged);
            proof = null;
        }
        // Fast path: with no forced probe and a surviving proof, the answer comes only from
        // comparing the snapshot, with no network call.
        if (!forceOnlineProbe && proof is not null)
            return ScanDocumentsBridgePolicy.IsSessionProofSnapshotCurrent(
                expectedAccountUsername,
                proof.AccountUsername,
                proof.CookieHeader,
                cookieHeader,
                proof.RendererGeneration,
                rendererGeneration)
                    ? ScanDocumentsSessionProbeResult.Authenticated(proof)
                    : ScanDocumentsSessionProbeResult.SessionChanged();
        // An empty cookie header means there is no session cookie, so nothing is probed and the
        // active session is released.
        if (string.IsNullOrWhiteSpace(cookieHeader))
        {
            InvalidateScanDocumentsIdentityState(ScanDocumentsSessionStatus.AuthRequired);
            return ScanDocumentsSessionProbeResult.AuthRequired();
        }
        if (Browser.CoreWebView2 is null)
            return ScanDocumentsSessionProbeResult.NetworkUnavailable();

        // The id is "probe_" plus 32 hex digits; it lets the page's response be matched to this
        // waiter.
        var probeId = $"probe_{Guid.NewGuid():N}";
        // RunContinuationsAsynchronously keeps the awaiting code below from running inline inside
        // whatever calls TrySetResult, such as the loop in InvalidateScanDocumentsIdentityState.
        var completion = new TaskCompletionSource<ScanDocumentsSessionProbeResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var waiter = new ScanDocumentsSessionProbeWaiter(cookieHeader, rendererGeneration, completion);
        // TryAdd fails only when the id is already present; that case is reported as a network
        // failure rather than overwriting another probe's waiter.
        if (!_scanDocumentsSessionProbeWaiters.TryAdd(probeId, waiter))
            return ScanDocumentsSessionProbeResult.NetworkUnavailable();
        try
        {
            // JsonSerializer.Serialize yields quoted, escaped JavaScript string literals, so the
            // header name and probe id can be spliced straight into the script text.
            var headerName = JsonSerializer.Serialize("X-Caltavik-Scan-Probe-Id");
            var headerValue = JsonSerializer.Serialize(probeId);
            // The fetch body is ignored and errors are swallowed in the page; the result arrives
            // only through the waiter registered above, never from ExecuteScriptAsync's return
            // value.
            var script = "void fetch('/api/session', {method:'GET',credentials:'same-origin',cache:'no-store',redirect:'error',headers:{["
                + headerName + "]:" + headerValue + "}}).then(response => response.text()).catch(() => {});";
            await Browser.CoreWebView2.ExecuteScriptAsync(script);
            ScanDocumentsSessionProbeResult result;
            try
            {
                // WaitAsync throws TimeoutException after eight seconds; the caller's token, if
                // canceled, raises OperationCanceledException instead, which the outer catches let
                // through.
                result = await completion.Task.WaitAsync(
                    TimeSpan.FromSeconds(8),
                    cancellationToken);
            }
            catch (TimeoutException)
            {
                result = ScanDocumentsSessionProbeResult.NetworkUnavailable();
            }
            // A navigation during the wait raised the generation, so any result is discarded as
            // SessionChanged.
            if (rendererGeneration != _scanDocumentsRendererGeneration)
                return ScanDocumentsSessionProbeResult.SessionChanged();
            // The cookie is re-read after the probe so a sign-out or account switch during the
            // round trip is caught.
            var completedCookieHeader = await GetScanDocumentsCookieHeaderAsync(ScanDocumentsAttachmentUri);
            if (!ScanDocumentsBridgePolicy.IsSameSessionCookieSnapshot(cookieHeader, completedCookieHeader))
            {
                InvalidateScanDocumentsIdentityState(ScanDocumentsSessionStatus.SessionChanged);
                return ScanDocumentsSessionProbeResult.SessionChanged();
            }
            // Even an Authenticated result is downgraded unless its proof matches the expected
            // account, the freshly read cookie and the current generation.
            if (result.Status == ScanDocumentsSessionStatus.Authenticated
                && (result.Proof is null
                    || !ScanDocumentsBridgePolicy.IsSessionProofSnapshotCurrent(
                        expectedAccountUsername,
                        result.Proof.AccountUsername,
                        result.Proof.CookieHeader,
                        completedCookieHeader,
                        result.Proof.RendererGeneration,
                        _scanDocumentsRendererGeneration)))
                return ScanDocumentsSessionProbeResult.SessionChanged();
            return result;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when cancellation came from somewhere other than the caller's token;
            // the caller sees a network failure, not an exception.
            return ScanDocumentsSessionProbeResult.NetworkUnavailable();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any other failure, such as the script call failing, is blamed on navigation if the
            // generation moved, otherwise on the network.
            if (rendererGeneration != _scanDocumentsRendererGeneration)
                return ScanDocumentsSessionProbeResult.SessionChanged();
            return ScanDocumentsSessionProbeResult.NetworkUnavailable();
        }
        finally
        {
            // Runs on every exit path so a finished or abandoned probe never leaves a waiter
            // behind.
            _scanDocumentsSessionProbeWaiters.TryRemove(probeId, out _);
        }
    }

    /// <summary>
    /// Links a request to the current authenticated session. Any non-authenticated status is
    /// returned unchanged without binding, and any exception is reported as NetworkUnavailable.
    /// </summary>
    private async Task<ScanDocumentsSessionStatus> TryBindScanDocumentsRequestContextAsync(
        ScanDocumentsRequest request)
    {
        try
        {
            var cookieHeader = await GetScanDocumentsCookieHeaderAsync(ScanDocumentsAttachmentUri);
            // forceOnlineProbe is false, so a still-valid cached proof avoids the fetch round
            // trip.
            var proof = await GetScanDocumentsSessionProofAsync(
                request.AccountUsername,
                cookieHeader,
                forceOnlineProbe: false);
            if (proof.Status != ScanDocumentsSessionStatus.Authenticated || proof.Proof is null)
                return proof.Status;
            // The active session is established before the context is bound, because binding reads
            // the active session's cancellation token, which Establish may replace.
            EstablishScanDocumentsActiveSession(proof.Proof.AccountUsername, proof.Proof.CookieHeader);
            BindScanDocumentsRequestContext(request, proof.Proof.CookieHeader);
            return ScanDocumentsSessionStatus.Authenticated;
        }
        catch
        {
            return ScanDocumentsSessionStatus.NetworkUnavailable;
        }
    }

    /// <summary>
    /// Overwrites any earlier context for the same request id. The stored token belongs to the
    /// cancellation source current at this moment, so a later reset cancels this context.
    /// </summary>
    private void BindScanDocumentsRequestContext(ScanDocumentsRequest request, string cookieHeader)
    {
        _scanDocumentsRequestContexts[request.RequestId] = new ScanDocumentsRequestContext(
            NormalizeScanDocumentsAccount(request.AccountUsername),
            cookieHeader,
            _scanDocumentsRendererGeneration,
            _scanDocumentsActiveSessionCancellation.Token);
    }

    /// <summary>
    /// Returns early when the same account, generation and cookie are already active, keeping the
    /// existing cancellation token so contexts bound earlier stay valid.
    /// </summary>
    private void EstablishScanDocumentsActiveSession(string accountUsername, string cookieHeader)
    {
        var accountKey = NormalizeScanDocumentsAccount(accountUsername);
        var current = _scanDocumentsActiveSession;
        if (current is not null
            && current.RendererGeneration == _scanDocumentsRendererGeneration
            && current.AccountUsername.Equals(accountKey, StringComparison.OrdinalIgnoreCase)
            && ScanDocumentsBridgePolicy.IsSameSessionCookieSnapshot(current.CookieHeader, cookieHeader))
            return;
        // Both branches reset the cancellation source: Release resets it because the current
        // session always matches its own account, and the else branch resets it directly.
        if (current is not null)
            ReleaseScanDocumentsActiveSession(current.AccountUsername);
        else
            ResetScanDocumentsSessionCancellation();
        _scanDocumentsActiveSession = new ScanDocumentsActiveSession(
            accountKey,
            cookieHeader,
            _scanDocumentsRendererGeneration);
    }

    /// <summary>
    /// Checks the active session against the expected account, the live cookie and the current
    /// generation; a missing session or any exception yields false.
    /// </summary>
    private async Task<bool> IsScanDocumentsActiveSessionCurrentAsync(string accountUsername)
    {
        try
        {
            var accountKey = NormalizeScanDocumentsAccount(accountUsername);
            var activeSession = _scanDocumentsActiveSession;
            if (activeSession is null)
                return false;
            var currentCookieHeader = await GetScanDocumentsCookieHeaderAsync(ScanDocumentsAttachmentUri);
            var current = ScanDocumentsBridgePolicy.IsActiveSessionSnapshotCurrent(
                accountKey,
                activeSession.AccountUsername,
                activeSession.CookieHeader,
                currentCookieHeader,
                activeSession.RendererGeneration,
                _scanDocumentsRendererGeneration);
            // A cookie change within the same generation is treated as a session change and tears
            // state down. A generation mismatch alone is left to the navigation handler.
            if (!current
                && activeSession.RendererGeneration == _scanDocumentsRendererGeneration
                && !ScanDocumentsBridgePolicy.IsSameSessionCookieSnapshot(
                    activeSession.CookieHeader,
                    currentCookieHeader))
                InvalidateScanDocumentsIdentityState(ScanDocumentsSessionStatus.SessionChanged);
            return current;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Drops everything tied to one account: the active session if it belongs to that account, its
    /// watcher, drop target, item tokens and pending requests. Account names are compared with
    /// OrdinalIgnoreCase throughout.
    /// </summary>
    private void ReleaseScanDocumentsActiveSession(string accountUsername)
    {
        var accountKey = NormalizeScanDocumentsAccount(accountUsername);
        var activeSessionChanged = false;
        var activeSession = _scanDocumentsActiveSession;
        if (activeSession is not null &&
            activeSession.AccountUsername.Equals(accountKey, StringComparison.OrdinalIgnoreCase))
        {
            _scanDocumentsActiveSession = null;
            activeSessionChanged = true;
        }
        // List cancellation and token reset happen only when the active session was actually this
        // account, so releasing another account does not cancel the current session's work.
        if (activeSessionChanged)
        {
            CancelLatestScanDocumentsListRequest();
            ResetScanDocumentsSessionCancellation();
        }
        if (_scanDocumentsWatcherAccount.Equals(accountKey, StringComparison.OrdinalIgnoreCase))
        {
            StopScanDocumentsWatcher();
        }
        if (_scanDocumentsDropTargetAccount.Equals(accountKey, StringComparison.OrdinalIgnoreCase))
        {
            _scanDocumentsDropTargetRequested = false;
            _scanDocumentsDropTargetActive = false;
            _scanDocumentsDropTargetAccount = "";
            _scanDocumentsDropTargetDirectoryId = "";
            // External drops in the browser are switched back on once this account no longer owns
            // the drop target.
            Browser.AllowExternalDrop = true;
        }
        ClearScanDocumentsItemTokens(accountKey);
        // Keys are copied with ToArray so the dictionary is not being enumerated while
        // DiscardScanDocumentsRequest runs.
        var requestIds = _scanDocumentsRequestContexts
            .Where(pair => pair.Value.AccountUsername.Equals(accountKey, StringComparison.OrdinalIgnoreCase))
            .Select(pair => pair.Key)
            .ToArray();
        foreach (var requestId in requestIds)
            DiscardScanDocumentsRequest(requestId);
        // Requests that only have an account mapping, with no bound context, are discarded through
        // a second pass over that separate dictionary.
        var forgottenRequestIds = _scanDocumentsRequestAccounts
            .Where(pair => pair.Value.Equals(accountKey, StringComparison.OrdinalIgnoreCase))
            .Select(pair => pair.Key)
            .ToArray();
        foreach (var requestId in forgottenRequestIds)
            DiscardScanDocumentsRequest(requestId);
    }

    /// <summary>
    /// Clears the cached proof, wakes every pending probe with a result derived from status, then
    /// releases the active session. Any status other than AuthRequired or NetworkUnavailable is
    /// reported as SessionChanged.
    /// </summary>
    private void InvalidateScanDocumentsIdentityState(ScanDocumentsSessionStatus status)
    {
        _scanDocumentsSessionProof = null;
        var result = status switch
        {
            ScanDocumentsSessionStatus.AuthRequired => ScanDocumentsSessionProbeResult.AuthRequired(),
            ScanDocumentsSessionStatus.NetworkUnavailable => ScanDocumentsSessionProbeResult.NetworkUnavailable(),
            _ => ScanDocumentsSessionProbeResult.SessionChanged(),
        };
        // TrySetResult does nothing for waiters that are already completed, so a probe that
        // finished first keeps its own result.
        foreach (var waiter in _scanDocumentsSessionProbeWaiters.Values)
            waiter.Completion.TrySetResult(result);
        var activeSession = _scanDocumentsActiveSession;
        if (activeSession is not null)
            ReleaseScanDocumentsActiveSession(activeSession.AccountUsername);
    }

    /// <summary>
    /// Handles the start of a navigation by invalidating all session-bound state for every account,
    /// not just the active one.
    /// </summary>
    private void OnScanDocumentsNavigationStarting()
    {
        // Incremented first so that probes and contexts already in flight compare unequal to the
        // new generation when they resume.
        _scanDocumentsRendererGeneration++;
        InvalidateScanDocumentsIdentityState(ScanDocumentsSessionStatus.SessionChanged);
        _scanDocumentsActiveSession = null;
        CancelLatestScanDocumentsListRequest();
        ResetScanDocumentsSessionCancellation();
        // Every request, item token and path mapping is cleared regardless of account, since all
        // item ids were issued under the previous page.
        _scanDocumentsRequestAccounts.Clear();
        _scanDocumentsRequestContexts.Clear();
        _scanDocumentsItems.Clear();
        _scanDocumentsPathIds.Clear();
        _scanDocumentsDropTargetRequested = false;
        _scanDocumentsDropTargetActive = false;
        _scanDocumentsDropTargetAccount = "";
        _scanDocumentsDropTargetDirectoryId = "";
        Browser.AllowExternalDrop = true;
        StopScanDocumentsWatcher();
    }

    /// <summary>
    /// The new source is stored before the old one is canceled, so anything that reads the field
    /// during cancellation gets a live token. The finally block disposes the old source even if a
    /// cancellation callback throws.
    /// </summary>
    private void ResetScanDocumentsSessionCancellation()
    {
        var previous = _scanDocumentsActiveSessionCancellation;
        _scanDocumentsActiveSessionCancellation = new CancellationTokenSource();
        try
        {
            previous.Cancel();
        }
        finally
        {
            previous.Dispose();
        }
    }

    private void CancelLatestScanDocumentsListRequest()
    {
        // Interlocked.Exchange takes and clears the field in one step, so concurrent callers
        // cancel a given source at most once. The source is canceled here but not disposed.
        Interlocked.Exchange(ref _scanDocumentsLatestListCancellation, null)?.Cancel();
    }

    /// <summary>
    /// Runs the synchronous structural check first, then compares the context's cookie with the
    /// live one; any exception yields false.
    /// </summary>
    private async Task<bool> IsScanDocumentsRequestContextCurrentAsync(
        ScanDocumentsRequestContext context)
    {
        try
        {
            if (!IsScanDocumentsRequestContextStructurallyCurrent(context))
                return false;
            var currentCookieHeader = await GetScanDocumentsCookieHeaderAsync(ScanDocumentsAttachmentUri);
            var current = ScanDocumentsBridgePolicy.IsSameSessionCookieSnapshot(
                context.CookieHeader,
                currentCookieHeader);
            // The generation is re-checked after the await: if a navigation happened meanwhile,
            // teardown has already occurred and is not repeated here.
            if (!current && context.RendererGeneration == _scanDocumentsRendererGeneration)
                InvalidateScanDocumentsIdentityState(ScanDocumentsSessionStatus.SessionChanged);
            return current;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Without awaiting, requires a live active session, an uncanceled context token, matching
    /// generations on all three sides, the same account and the same cookie snapshot.
    /// </summary>
    private bool IsScanDocumentsRequestContextStructurallyCurrent(
        ScanDocumentsRequestContext context)
    {
        var activeSession = _scanDocumentsActiveSession;
        return activeSession is not null
            && !context.CancellationToken.IsCancellationRequested
            && context.RendererGeneration == _scanDocumentsRendererGeneration
            && activeSession.RendererGeneration == context.RendererGeneration
            && activeSession.AccountUsername.Equals(
                context.AccountUsername,
                StringComparison.OrdinalIgnoreCase)
            && ScanDocumentsBridgePolicy.IsSameSessionCookieSnapshot(
                activeSession.CookieHeader,
                context.CookieHeader);
    }

    private async Task<bool> IsScanDocumentsRequestCookieSnapshotCurrentAsync(
        ScanDocumentsRequestContext context)
    {
        return await IsScanDocumentsRequestContextCurrentAsync(context);
    }

    /// <summary>
    /// Returns "name=value" for the session cookie, or "" when there is no WebView or no such
    /// cookie.
    /// </summary>
    private async Task<string> GetScanDocumentsCookieHeaderAsync(Uri url)
    {
        if (Browser.CoreWebView2 is null)
            return "";
        var candidates = await Browser.CoreWebView2.CookieManager.GetCookiesAsync(url.AbsoluteUri);
        // Names must match exactly, case-sensitive. If several paths carry the cookie, the longest
        // path wins: with "/" and "/api", the "/api" cookie is used. A null path counts as length
        // 0.
        var cookie = candidates
            .Where(cookie => cookie.Name.Equals(ScanDocumentsSessionCookieName, StringComparison.Ordinal))
            .OrderByDescending(cookie => cookie.Path?.Length ?? 0)
            .FirstOrDefault();
        return cookie is null ? "" : $"{cookie.Name}={cookie.Value}";
    }

    /// <summary>
    /// Validates and stores a new folder binding for the account, replacing any earlier one and
    /// persisting the whole set.
    /// </summary>
    private ScanDocumentsBinding BindScanDocumentsFolder(string accountUsername, string selectedPath)
    {
        // Relative segments are resolved and a trailing separator trimmed, so "C:\Scans\" and
        // "C:\Scans" map to the same root.
        var normalizedPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(selectedPath));
        if (!Directory.Exists(normalizedPath))
            throw new ScanDocumentsOperationException(
                "folder_missing", "所选文件夹已经不存在，请重新选择。");
        if (ScanDocumentsBridgePolicy.HasReparsePointBetweenRootAndTarget(
            normalizedPath, normalizedPath))
            throw new ScanDocumentsOperationException(
                "reparse_not_allowed", "不能投影快捷链接或目录联接，请选择真实文件夹。");

        var accountKey = NormalizeScanDocumentsAccount(accountUsername);
        // Every call creates a fresh binding id, even for the same folder, so item ids issued
        // under an older binding no longer match and fail as stale. The timestamp uses the
        // round-trip "O" format.
        var binding = new ScanDocumentsBinding(
            $"binding_{Guid.NewGuid():N}",
            normalizedPath,
            DateTime.UtcNow.ToString("O"));
        _scanDocumentsBindings[accountKey] = binding;
        RefreshScanDocumentsDropTargetState();
        // Old item tokens for the account are cleared because they carry the previous binding id.
        ClearScanDocumentsItemTokens(accountKey);
        SaveScanDocumentsBindings(_scanDocumentsBindings);
        return binding;
    }

    /// <summary>
    /// On failure binding is set to null and false is returned; callers must check the result
    /// before using it.
    /// </summary>
    private bool TryGetUsableScanDocumentsBinding(
        string accountKey,
        out ScanDocumentsBinding binding)
    {
        if (_scanDocumentsBindings.TryGetValue(accountKey, out binding!) &&
            CheckScanDocumentsBindingAvailability(binding).Usable)
            return true;
        binding = null!;
        return false;
    }

    /// <summary>
    /// Turns every failure to reach the bound root into a result with an error code and message
    /// instead of an exception.
    /// </summary>
    private static ScanDocumentsBindingAvailability CheckScanDocumentsBindingAvailability(
        ScanDocumentsBinding binding)
    {
        try
        {
            var attributes = File.GetAttributes(binding.RootPath);
            if ((attributes & FileAttributes.Directory) == 0)
                return new ScanDocumentsBindingAvailability(
                    false,
                    "binding_unavailable",
                    "原来连接的位置已经不是文件夹，请重新连接或更换文件夹。");
            // The root's own reparse flag is checked first, followed by the policy helper.
            if ((attributes & FileAttributes.ReparsePoint) != 0 ||
                ScanDocumentsBridgePolicy.HasReparsePointBetweenRootAndTarget(
                    binding.RootPath, binding.RootPath))
                return new ScanDocumentsBindingAvailability(
                    false,
                    "binding_unavailable",
                    "原来连接的文件夹现在是快捷链接或目录联接，请重新连接真实文件夹。");
            // Reading one entry forces an actual read of the folder so permission problems show up
            // here. An empty folder makes MoveNext return false and is still usable.
            using var enumerator = Directory.EnumerateFileSystemEntries(binding.RootPath).GetEnumerator();
            enumerator.MoveNext();
            return new ScanDocumentsBindingAvailability(true, "", "");
        }
        catch (UnauthorizedAccessException)
        {
            return new ScanDocumentsBindingAvailability(
                false,
                "access_denied",
                "没有权限读取原来连接的文件夹，请调整 Windows 权限后重新连接。");
        }
        catch (System.Security.SecurityException)
        {
            return new ScanDocumentsBindingAvailability(
                false,
                "access_denied",
                "没有权限读取原来连接的文件夹，请调整 Windows 权限后重新连接。");
        }
        catch (DirectoryNotFoundException)
        {
            return new ScanDocumentsBindingAvailability(
                false,
                "folder_missing",
                "原来连接的文件夹已经移动或删除，请重新连接。");
        }
        catch (FileNotFoundException)
        {
            return new ScanDocumentsBindingAvailability(
                false,
                "folder_missing",
                "原来连接的文件夹已经移动或删除，请重新连接。");
        }
        catch (DriveNotFoundException)
        {
            return new ScanDocumentsBindingAvailability(
                false,
                "drive_unavailable",
                "原来连接的磁盘当前不可用，请连接磁盘后重试或更换文件夹。");
        }
        catch (IOException)
        {
            return new ScanDocumentsBindingAvailability(
                false,
                "drive_unavailable",
                "原来连接的位置当前不可访问，请检查磁盘或网络位置后重试。");
        }
        catch (Exception)
        {
            return new ScanDocumentsBindingAvailability(
                false,
                "binding_unavailable",
                "原来连接的文件夹当前不可用，请重新连接或更换文件夹。");
        }
    }

    /// <summary>
    /// Throws binding_unavailable when there is no usable binding. As a side effect it makes sure a
    /// watcher is set up for the account's folder.
    /// </summary>
    private ScanDocumentsBinding RequireScanDocumentsBinding(string accountKey)
    {
        if (!TryGetUsableScanDocumentsBinding(accountKey, out var binding))
            throw new ScanDocumentsOperationException(
                "binding_unavailable", "本地文件夹未连接或已经移动，请重新选择文件夹。");
        EnsureScanDocumentsWatcher(accountKey, binding);
        return binding;
    }

    /// <summary>
    /// The returned path is the root's item id, not a file-system path, so the page never receives
    /// real paths.
    /// </summary>
    private object CreateScanDocumentsState(string accountKey, ScanDocumentsBinding binding)
    {
        var itemId = RegisterScanDocumentsItem(accountKey, binding, binding.RootPath, true);
        return new
        {
            available = true,
            bindingId = binding.BindingId,
            rootName = ScanDocumentsRootName(binding.RootPath),
            path = itemId,
            canCreateFolder = true,
            canRename = false,
        };
    }

    /// <summary>
    /// A blank id selects the bound root. Otherwise the id must belong to this account and binding
    /// and refer to a directory, and the directory is re-validated on disk before its path is
    /// returned.
    /// </summary>
    private string ResolveScanDocumentsDirectory(
        string accountKey,
        ScanDocumentsBinding binding,
        string directoryId)
    {
        if (string.IsNullOrWhiteSpace(directoryId))
            directoryId = RegisterScanDocumentsItem(accountKey, binding, binding.RootPath, true);
        if (!_scanDocumentsItems.TryGetValue(directoryId, out var reference) ||
            !reference.AccountKey.Equals(accountKey, StringComparison.OrdinalIgnoreCase) ||
            !reference.BindingId.Equals(binding.BindingId, StringComparison.Ordinal) ||
            !reference.IsDirectory)
            throw new ScanDocumentsOperationException("stale_item", "文件夹信息已经变化，请刷新后重试。");
        ValidateScanDocumentsReference(reference);
        return reference.Path;
    }

    /// <summary>
    /// Same lookup and checks as ResolveScanDocumentsDirectory, but returns the reference without
    /// touching the disk.
    /// </summary>
    private ScanDocumentsItemReference CaptureScanDocumentsDirectoryReference(
        string accountKey,
        ScanDocumentsBinding binding,
        string directoryId)
    {
        if (string.IsNullOrWhiteSpace(directoryId))
            directoryId = RegisterScanDocumentsItem(accountKey, binding, binding.RootPath, true);
        if (!_scanDocumentsItems.TryGetValue(directoryId, out var reference) ||
            !reference.AccountKey.Equals(accountKey, StringComparison.OrdinalIgnoreCase) ||
            !reference.BindingId.Equals(binding.BindingId, StringComparison.Ordinal) ||
            !reference.IsDirectory)
            throw new ScanDocumentsOperationException("stale_item", "文件夹信息已经变化，请刷新后重试。");
        return reference;
    }

    /// <summary>
    /// Reads attributes to require a real, non-reparse directory inside the root, and turns access
    /// and I/O errors into operation exceptions.
    /// </summary>
    private static void ValidateScanDocumentsDirectoryPath(
        ScanDocumentsBinding binding,
        string directoryPath)
    {
        try
        {
            var directoryAttributes = File.GetAttributes(directoryPath);
            if ((directoryAttributes & FileAttributes.Directory) == 0 ||
                (directoryAttributes & FileAttributes.ReparsePoint) != 0 ||
                !ScanDocumentsBridgePolicy.IsPathWithinRoot(binding.RootPath, directoryPath) ||
                ScanDocumentsBridgePolicy.HasReparsePointBetweenRootAndTarget(
                    binding.RootPath, directoryPath))
                throw new ScanDocumentsOperationException("stale_item", "文件夹信息已经变化，请刷新后重试。");
        }
        catch (ScanDocumentsOperationException)
        {
            // Rethrown as-is so the catch clauses below never rewrap the stale_item error raised
            // just above.
            throw;
        }
        catch (UnauthorizedAccessException originalError)
        {
            throw new ScanDocumentsOperationException(
                "access_denied",
                "没有权限读取这个文件夹，请在 Windows 中调整权限或更换文件夹。",
                originalError);
        }
        catch (IOException originalError)
        {
            throw new ScanDocumentsOperationException(
                "stale_item", "文件夹信息已经变化，请刷新后重试。", originalError);
        }
    }

    /// <summary>
    /// Resolves a single item id against the account's current binding and re-validates it on disk;
    /// any mismatch throws stale_item.
    /// </summary>
    private ScanDocumentsItemReference ResolveScanDocumentsItem(string accountUsername, string itemId)
    {
        var accountKey = NormalizeScanDocumentsAccount(accountUsername);
        var binding = RequireScanDocumentsBinding(accountKey);
        if (!_scanDocumentsItems.TryGetValue(itemId, out var reference) ||
            !reference.AccountKey.Equals(accountKey, StringComparison.OrdinalIgnoreCase) ||
            !reference.BindingId.Equals(binding.BindingId, StringComparison.Ordinal))
            throw new ScanDocumentsOperationException("stale_item", "文件信息已经变化，请刷新后重试。");
        ValidateScanDocumentsReference(reference);
        return reference;
    }

    private IReadOnlyList<ScanDocumentsItemReference> ResolveScanDocumentsItems(
        string accountUsername,
        IReadOnlyList<string> itemIds)
    {
        // Duplicate ids are collapsed with ordinal comparison. The first item that fails throws,
        // so no partial list is returned.
        return itemIds.Distinct(StringComparer.Ordinal)
            .Select(itemId => ResolveScanDocumentsItem(accountUsername, itemId))
            .ToArray();
    }

    /// <summary>
    /// Unlike ResolveScanDocumentsItems, this keeps duplicates and order and does no on-disk check;
    /// each id only needs to match the account and binding.
    /// </summary>
    private IReadOnlyList<ScanDocumentsItemReference> CaptureScanDocumentsItems(
        string accountKey,
        ScanDocumentsBinding binding,
        IReadOnlyList<string> itemIds)
    {
        var references = new List<ScanDocumentsItemReference>(itemIds.Count);
        foreach (var itemId in itemIds)
        {
            if (!_scanDocumentsItems.TryGetValue(itemId, out var reference) ||
                !reference.AccountKey.Equals(accountKey, StringComparison.OrdinalIgnoreCase) ||
                !reference.BindingId.Equals(binding.BindingId, StringComparison.Ordinal))
                throw new ScanDocumentsOperationException(
                    "stale_item", "文件信息已经变化，请刷新后重试。");
            references.Add(reference);
        }
        return references;
    }

    /// <summary>
    /// Requires the path to exist as the recorded kind, stay inside the root and have no reparse
    /// point. Files then get a snapshot check; directories must still have the same creation time
    /// as when the id was issued.
    /// </summary>
    private static void ValidateScanDocumentsReference(ScanDocumentsItemReference reference)
    {
        var pathExists = reference.IsDirectory
            ? Directory.Exists(reference.Path)
            : File.Exists(reference.Path);
        if (!pathExists ||
            !ScanDocumentsBridgePolicy.IsPathWithinRoot(reference.RootPath, reference.Path) ||
            ScanDocumentsBridgePolicy.HasReparsePointBetweenRootAndTarget(
                reference.RootPath, reference.Path))
            throw new ScanDocumentsOperationException("stale_item", "文件信息已经变化，请刷新后重试。");
        if (!reference.IsDirectory)
        {
            ValidateScanDocumentsFileSnapshot(reference);
            return;
        }
        var directoryCreationTimeUtcTicks = TryReadScanDocumentsDirectoryCreationTimeUtcTicks(reference.Path);
        // A creation time that cannot be read counts the same as a changed one, so a folder
        // replaced under the same name is rejected.
        if (directoryCreationTimeUtcTicks is null ||
            !ScanDocumentsBridgePolicy.IsDirectorySnapshotCurrent(
                reference.ExpectedCreationTimeUtcTicks,
                directoryCreationTimeUtcTicks.Value))
            throw new ScanDocumentsOperationException(
                "stale_item", "文件夹在选择后已经被替换，请刷新目录并重新选择后再操作。");
    }

    /// <summary>
    /// Returns a stable opaque id for a path under the binding. The same account, binding and path
    /// reuse their id unless the recorded snapshot values call for a new token.
    /// </summary>
    private string RegisterScanDocumentsItem(
        string accountKey,
        ScanDocumentsBinding binding,
        string path,
        bool isDirectory,
        long? expectedLength = null,
        long? expectedCreationTimeUtcTicks = null,
        long? expectedLastWriteTimeUtcTicks = null)
    {
        var normalizedPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (!ScanDocumentsBridgePolicy.IsPathWithinRoot(binding.RootPath, normalizedPath))
            throw new ScanDocumentsOperationException(
                "path_outside_binding", "文件不在当前投影文件夹内。");

        // For directories only the creation time is tracked. It is read from disk when not
        // supplied, and a failed read throws stale_item.
        if (isDirectory)
        {
            expectedLength = null;
            expectedCreationTimeUtcTicks ??= TryReadScanDocumentsDirectoryCreationTimeUtcTicks(normalizedPath)
                ?? throw new ScanDocumentsOperationException(
                    "stale_item", "文件夹信息已经变化，请刷新后重试。");
            expectedLastWriteTimeUtcTicks = null;
        }

        // The key joins account, binding id and normalized path with the U+001F unit separator,
        // for example "acct", U+001F, "binding_x", U+001F, "C:\Scans\a.pdf".
        var pathIdentity = $"{accountKey}\u001F{binding.BindingId}\u001F{normalizedPath}";
        if (_scanDocumentsPathIds.TryGetValue(pathIdentity, out var existingItemId) &&
            _scanDocumentsItems.TryGetValue(existingItemId, out var existingReference))
        {
            var replacementReference = new ScanDocumentsItemReference(
                accountKey,
                binding.BindingId,
                binding.RootPath,
                normalizedPath,
                isDirectory,
                expectedLength,
                expectedCreationTimeUtcTicks,
                expectedLastWriteTimeUtcTicks);
            
            // 如果存在的项与传入的参数不一致，移除并创建新标记
            if (ScanDocumentsBridgePolicy.RequiresNewItemToken(
                existingReference.IsDirectory,
                isDirectory,
                existingReference.ExpectedLength,
                expectedLength,
                existingReference.ExpectedCreationTimeUtcTicks,
                expectedCreationTimeUtcTicks,
                existingReference.ExpectedLastWriteTimeUtcTicks,
                expectedLastWriteTimeUtcTicks))
            {
                // The old id is removed so it can no longer resolve. Control then falls through to
                // issue a fresh id, and the path mapping is overwritten with it.
                _scanDocumentsItems.Remove(existingItemId);
            }
            else
            {
                // The id is kept, and the stored reference is updated to the newly supplied
                // values.
                if (existingReference != replacementReference)
                    _scanDocumentsItems[existingItemId] = replacementReference;
                return existingItemId;
            }
        }

        var itemId = $"item_{Guid.NewGuid():N}";
        _scanDocumentsItems[itemId] = new ScanDocumentsItemReference(
            accountKey,
            binding.BindingId,
            binding.RootPath,
            normalizedPath,
            isDirectory,
            expectedLength,
            expectedCreationTimeUtcTicks,
            expectedLastWriteTimeUtcTicks);
        // The path maps to the newest id, so later registrations of the same path find it.
        _scanDocumentsPathIds[pathIdentity] = itemId;
        return itemId;
    }
}
