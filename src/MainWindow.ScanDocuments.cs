/*
 * Receives the portal page's scan-documents messages, screens them by type and source, parses
 * them, records each request's account and runs the work without waiting, sending every reply back
 * to the page as JSON. A request is tracked while its id is held in the context or account map. A
 * scoped reply removes both entries, so each tracked request is answered at most once, and a
 * request that is no longer tracked is dropped silently. Per-account folder bindings are read from
 * a JSON file under local application data when the window is built, and they are saved by
 * replacing that file through a temporary copy. A file-system watcher on the bound folder turns
 * each burst of events into one change notice. Explorer drops onto the window are copied into the
 * folder the page chose, provided the account's session is still current.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace CaltaVia;

public partial class MainWindow : Window
{
    private const string ScanDocumentsSessionCookieName = "caltavik_session";
    /// <summary>
    /// The first event of a burst schedules one notice to post after this delay; events that arrive
    /// before it ends add nothing, and later ones start a new burst.
    /// </summary>
    private static readonly TimeSpan ScanDocumentsWatcherDelay = TimeSpan.FromMilliseconds(600);
    /// <summary>
    /// Read once by LoadScanDocumentsBindings when the bindings field is initialised, and rewritten
    /// as a whole by SaveScanDocumentsBindings.
    /// </summary>
    private static readonly string ScanDocumentsBindingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CaltaVia",
        "scan-documents-bindings.json");

    /// <summary>
    /// Admits one holder at a time; the drop handler holds it only while it checks the drop target
    /// and resolves the destination, and releases it before any file is touched.
    /// </summary>
    private readonly SemaphoreSlim _scanDocumentsGate = new(1, 1);
    private readonly SemaphoreSlim _scanDocumentsListWorkGate = new(1, 1);
    private readonly SemaphoreSlim _scanDocumentsUploadGate = new(1, 1);
    /// <summary>
    /// Keyed by the trimmed account name and compared ignoring case, because the loader builds the
    /// dictionary with that comparer.
    /// </summary>
    private readonly Dictionary<string, ScanDocumentsBinding> _scanDocumentsBindings = LoadScanDocumentsBindings();
    /// <summary>
    /// Item ids are compared exactly; ClearScanDocumentsItemTokens removes every reference whose
    /// AccountKey matches an account, ignoring case.
    /// </summary>
    private readonly Dictionary<string, ScanDocumentsItemReference> _scanDocumentsItems = new(StringComparer.Ordinal);
    /// <summary>
    /// Each key starts with the account key and U+001F, which is how ClearScanDocumentsItemTokens
    /// picks out an account's entries.
    /// </summary>
    private readonly Dictionary<string, string> _scanDocumentsPathIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A request counts as tracked while its id is a key here or in the account map below;
    /// DiscardScanDocumentsRequest always clears both.
    /// </summary>
    private readonly Dictionary<string, ScanDocumentsRequestContext> _scanDocumentsRequestContexts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _scanDocumentsRequestAccounts = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, ScanDocumentsSessionProbeWaiter> _scanDocumentsSessionProbeWaiters = new(StringComparer.Ordinal);
    private ScanDocumentsActiveSession? _scanDocumentsActiveSession;
    private ScanDocumentsSessionProof? _scanDocumentsSessionProof;
    /// <summary>
    /// The drop handler reads this source's token when it starts, so cancelling it stops that
    /// drop's gate wait and its copy.
    /// </summary>
    private CancellationTokenSource _scanDocumentsActiveSessionCancellation = new();
    private CancellationTokenSource? _scanDocumentsLatestListCancellation;
    private long _scanDocumentsRendererGeneration;
    private FileSystemWatcher? _scanDocumentsWatcher;
    /// <summary>
    /// Empty whenever no watcher runs; together with the binding id below it names the folder the
    /// current watcher reports on.
    /// </summary>
    private string _scanDocumentsWatcherAccount = "";
    private string _scanDocumentsWatcherBindingId = "";
    /// <summary>
    /// Set to 1 with Interlocked while a change notice is scheduled and reset to 0 just before the
    /// notice posts, so at most one notice is pending at any time.
    /// </summary>
    private int _scanDocumentsWatcherChangePending;
    /// <summary>
    /// True only while HandleScanDocumentsDragOut runs, so the window refuses a drop of the page's
    /// own items during that time.
    /// </summary>
    private bool _scanDocumentsDragOutInProgress;
    /// <summary>
    /// What the page asked for; _scanDocumentsDropTargetActive is derived from this, the account
    /// and the binding's usability.
    /// </summary>
    private bool _scanDocumentsDropTargetRequested;
    private bool _scanDocumentsDropTargetActive;
    /// <summary>
    /// The drop handler reads the account and directory id before it awaits, then compares them
    /// again under the gate to catch a target that changed in the meantime.
    /// </summary>
    private string _scanDocumentsDropTargetAccount = "";
    private string _scanDocumentsDropTargetDirectoryId = "";

    /// <summary>
    /// Claims the page's scan-documents requests. A request from another origin gets no answer;
    /// the work runs on without blocking the message loop, and every reply goes back through
    /// PostScanDocumentsResult or PostUnscopedScanDocumentsResult.
    /// </summary>
    private bool TryHandleScanDocumentsMessage(JsonElement root, Uri source)
    {
        // Anything other than a JSON object with a string "type" gives "", which is then treated
        // as a message for another handler.
        var type = root.ValueKind == JsonValueKind.Object &&
                   root.TryGetProperty("type", out var typeElement) &&
                   typeElement.ValueKind == JsonValueKind.String
            ? typeElement.GetString() ?? ""
            : "";
        // Returning false leaves the message to the window's other bridges.
        if (type != "desktop.scanDocuments.request")
        {
            return false;
        }

        // The message is claimed, so no other handler acts on it, but an untrusted source receives
        // no reply at all.
        if (!ScanDocumentsBridgePolicy.IsTrustedSource(source))
        {
            return true;
        }

        // A failed parse has no typed request, so the reply is built from the raw fields and is
        // posted whether or not anything is tracked.
        if (!ScanDocumentsBridgePolicy.TryParseRequest(root, out var request))
        {
            // The raw id and action, when readable, let the page match the error to its request.
            PostUnscopedScanDocumentsResult(
                ReadScanDocumentsRawString(root, "requestId"),
                ReadScanDocumentsRawString(root, "action"),
                "error",
                "invalid_request",
                "扫描文档请求没有通过本机安全校验。");
            return true;
        }

        // Recording the account is what makes PostScanDocumentsResult answer this id later; a
        // repeated request id overwrites the earlier entry.
        _scanDocumentsRequestAccounts[request.RequestId] = NormalizeScanDocumentsAccount(request.AccountUsername);
        // The task is discarded: the method returns at once and ExecuteScanDocumentsRequestAsync
        // turns failures into error replies on its own.
        _ = ExecuteScanDocumentsRequestAsync(request);
        return true;
    }

    private async Task ExecuteScanDocumentsRequestAsync(ScanDocumentsRequest request)
    {
        try
        {
            // Send and releaseSession check the active session themselves; binding them here
            // would let a fresh probe stand in for the session they must match.
            if (request.Action == "send")
            {
                await HandleScanDocumentsSendRequestAsync(request);
                return;
            }

            if (request.Action == "releaseSession")
            {
                await HandleScanDocumentsReleaseSessionAsync(request);
                return;
            }

            // Every action below needs a bound context, and therefore an authenticated session,
            // before it is handled.
            var status = await TryBindScanDocumentsRequestContextAsync(request);
            if (status != ScanDocumentsSessionStatus.Authenticated)
            {
                // The request is forgotten first and then answered unscoped, so any later scoped
                // reply for this id posts nothing.
                DiscardScanDocumentsRequest(request.RequestId);
                PostUnscopedScanDocumentsResult(
                    request.RequestId,
                    request.Action,
                    "error",
                    ScanDocumentsSessionErrorCode(status),
                    ScanDocumentsSessionErrorMessage(status, false));
                return;
            }

            switch (request.Action)
            {
                case "getState":
                    await HandleScanDocumentsGetStateAsync(request);
                    break;
                case "chooseFolder":
                    await HandleScanDocumentsChooseFolderAsync(request);
                    break;
                case "list":
                    await HandleScanDocumentsListAsync(request);
                    break;
                case "unbind":
                    HandleScanDocumentsUnbind(request);
                    break;
                case "setDropTarget":
                    HandleScanDocumentsSetDropTarget(request);
                    break;
                case "open" or "reveal" or "openWith" or "properties":
                    HandleScanDocumentsOpenAction(request);
                    break;
                case "copy" or "cut":
                    HandleScanDocumentsClipboardAction(request);
                    break;
                case "paste":
                    await HandleScanDocumentsPasteAsync(request);
                    break;
                case "rename":
                    HandleScanDocumentsRename(request);
                    break;
                case "createFolder":
                    HandleScanDocumentsCreateFolder(request);
                    break;
                case "recycle":
                    await HandleScanDocumentsRecycleAsync(request);
                    break;
                case "dragOut":
                    // Items dragged out of the page and let go over this window are not an
                    // Explorer drop: copying them back would only duplicate them.
                    _scanDocumentsDragOutInProgress = true;
                    // The handler is called without awaiting, so the flag covers exactly that
                    // call; finally clears it even when the call throws.
                    try
                    {
                        HandleScanDocumentsDragOut(request);
                    }
                    finally
                    {
                        _scanDocumentsDragOutInProgress = false;
                    }

                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled request gets no reply; it is only removed from tracking.
            DiscardScanDocumentsRequest(request.RequestId);
        }
        catch (ScanDocumentsOperationException exception)
        {
            // These exceptions carry a code and a message meant for the page; they are sent only
            // if the request is still tracked.
            PostScanDocumentsResult(request.RequestId, request.Action, "error", exception.ErrorCode, exception.Message);
        }
        catch (Exception)
        {
            // Exception text may hold local paths; the page gets a generic message only.
            PostScanDocumentsResult(
                request.RequestId,
                request.Action,
                "error",
                "operation_failed",
                "扫描文档操作没有完成，请检查文件占用或权限后重试。");
        }
    }

    /// <summary>
    /// Gives the trimmed string value, or "" for a non-object root, a missing property or a
    /// non-string value.
    /// </summary>
    private static string ReadScanDocumentsRawString(JsonElement root, string propertyName)
        => root.ValueKind == JsonValueKind.Object &&
           root.TryGetProperty(propertyName, out var element) &&
           element.ValueKind == JsonValueKind.String
            ? element.GetString()?.Trim() ?? ""
            : "";

    /// <summary>
    /// Null becomes "", and " ab " becomes "ab"; all account keys in this class pass through here.
    /// </summary>
    private static string NormalizeScanDocumentsAccount(string? accountUsername) => accountUsername?.Trim() ?? "";

    /// <summary>
    /// Any status other than the two named ones, Authenticated included, maps to session_changed.
    /// </summary>
    private static string ScanDocumentsSessionErrorCode(ScanDocumentsSessionStatus status) => status switch
    {
        ScanDocumentsSessionStatus.AuthRequired => "auth_required",
        ScanDocumentsSessionStatus.NetworkUnavailable => "network_unavailable",
        _ => "session_changed",
    };

    /// <summary>
    /// With sending true the notSent clause is added to each of the three messages; the bind
    /// failure in ExecuteScanDocumentsRequestAsync passes false.
    /// </summary>
    private static string ScanDocumentsSessionErrorMessage(ScanDocumentsSessionStatus status, bool sending)
    {
        var notSent = sending ? "文件没有发送，" : "";
        return status switch
        {
            ScanDocumentsSessionStatus.AuthRequired => $"OA 登录已经失效，{notSent}请重新登录后再试。",
            ScanDocumentsSessionStatus.NetworkUnavailable => $"暂时无法确认 OA 登录状态，{notSent}请检查网络后重试。",
            _ => $"OA 身份状态已经变化，{notSent}请重新打开扫描文档后再试。",
        };
    }

    /// <summary>
    /// Answers a request that is still tracked, or whose context was bound after a release forgot
    /// it, and then forgets it, so a request released with its session, or already answered, is
    /// never answered again.
    /// </summary>
    private void PostScanDocumentsResult(
        string requestId,
        string action,
        string status,
        string errorCode = "",
        string message = "",
        object? payload = null)
    {
        // Tracking has to be read before the discard below removes the evidence.
        var tracked = _scanDocumentsRequestAccounts.ContainsKey(requestId) || _scanDocumentsRequestContexts.ContainsKey(requestId);
        DiscardScanDocumentsRequest(requestId);
        if (tracked)
        {
            PostUnscopedScanDocumentsResult(requestId, action, status, errorCode, message, payload);
        }
    }

    /// <summary>
    /// Posts without consulting tracking; it serves unparsed requests, failed session binds and
    /// drops, whose ids are never tracked.
    /// </summary>
    private void PostUnscopedScanDocumentsResult(
        string requestId,
        string action,
        string status,
        string errorCode = "",
        string message = "",
        object? payload = null)
    {
        PostScanDocumentsMessage(new
        {
            type = "desktop.scanDocuments.result",
            requestId,
            action,
            status,
            errorCode,
            message,
            payload,
        });
    }

    /// <summary>
    /// Replies only when the request has a bound context whose cookie snapshot is still current;
    /// otherwise the request is forgotten and nothing is posted.
    /// </summary>
    private async Task PostScanDocumentsResultAsync(
        string requestId,
        string action,
        string status,
        string errorCode = "",
        string message = "",
        object? payload = null)
    {
        if (!_scanDocumentsRequestContexts.TryGetValue(requestId, out var context) ||
            !await IsScanDocumentsRequestCookieSnapshotCurrentAsync(context))
        {
            DiscardScanDocumentsRequest(requestId);
            return;
        }

        PostScanDocumentsResult(requestId, action, status, errorCode, message, payload);
    }

    /// <summary>
    /// False tells the sender to stop: the request is no longer tracked or its session is gone.
    /// </summary>
    private async Task<bool> PostScanDocumentsSendProgressAsync(
        ScanDocumentsRequest request,
        int index,
        int total,
        string state)
    {
        // Tracking is checked after the cookie read too: the request may be dropped meanwhile.
        if (!_scanDocumentsRequestContexts.TryGetValue(request.RequestId, out var context) ||
            !await IsScanDocumentsRequestCookieSnapshotCurrentAsync(context) ||
            !_scanDocumentsRequestAccounts.ContainsKey(request.RequestId))
        {
            return false;
        }

        // Progress leaves the request tracked; only the final result removes it.
        PostScanDocumentsMessage(new
        {
            type = "desktop.scanDocuments.progress",
            requestId = request.RequestId,
            action = request.Action,
            index,
            total,
            state,
        });
        return true;
    }

    /// <summary>
    /// Not tied to any request; the account key and binding id let the page decide whether the
    /// change concerns what it shows.
    /// </summary>
    private void PostScanDocumentsChanged(string accountKey, string bindingId, string reason)
    {
        PostScanDocumentsMessage(new
        {
            type = "desktop.scanDocuments.changed",
            accountUsername = accountKey,
            bindingId,
            reason,
        });
    }

    private void PostScanDocumentsMessage(object message)
    {
        // When CoreWebView2 is null the message is dropped without an error.
        Browser.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message, ScanDocumentsWebJsonOptions));
    }

    private void DiscardScanDocumentsRequest(string requestId)
    {
        _scanDocumentsRequestContexts.Remove(requestId);
        _scanDocumentsRequestAccounts.Remove(requestId);
    }

    /// <summary>
    /// Returns an empty map when the file is missing or cannot be read or parsed. An entry is kept
    /// only with a non-empty trimmed account, a non-null binding, an opaque binding id and a fully
    /// qualified root path; names such as " A" and "a" collapse into one key, and the later entry
    /// wins.
    /// </summary>
    private static Dictionary<string, ScanDocumentsBinding> LoadScanDocumentsBindings()
    {
        var bindings = new Dictionary<string, ScanDocumentsBinding>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(ScanDocumentsBindingsPath))
            {
                return bindings;
            }

            var stored = JsonSerializer.Deserialize<Dictionary<string, ScanDocumentsBinding>>(
                File.ReadAllText(ScanDocumentsBindingsPath),
                ScanDocumentsWebJsonOptions);
            // A file holding JSON null yields an empty loop instead of a null reference.
            foreach (var (account, binding) in stored ?? new())
            {
                var accountKey = NormalizeScanDocumentsAccount(account);
                if (accountKey.Length > 0 &&
                    binding is not null &&
                    ScanDocumentsBridgePolicy.IsOpaqueId(binding.BindingId) &&
                    Path.IsPathFullyQualified(binding.RootPath ?? ""))
                {
                    bindings[accountKey] = binding;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable file only costs the saved folders: the user binds them again.
        }

        return bindings;
    }

    /// <summary>
    /// The JSON is written to a .tmp file and then moved over the real one, so the existing file is
    /// replaced only by a fully written copy.
    /// </summary>
    private static void SaveScanDocumentsBindings(Dictionary<string, ScanDocumentsBinding> bindings)
    {
        try
        {
            // The path is built from a known folder, so GetDirectoryName cannot return null here.
            Directory.CreateDirectory(Path.GetDirectoryName(ScanDocumentsBindingsPath)!);
            var temporaryPath = ScanDocumentsBindingsPath + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(bindings, ScanDocumentsWebJsonOptions));
            File.Move(temporaryPath, ScanDocumentsBindingsPath, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The binding in memory stays usable; only its survival across a restart is lost.
        }
    }

    private void ClearScanDocumentsItemTokens(string accountKey)
    {
        // The matching ids are copied with ToArray first, because a dictionary cannot be changed
        // while it is being enumerated.
        foreach (var itemId in _scanDocumentsItems
                     .Where(pair => pair.Value.AccountKey.Equals(accountKey, StringComparison.OrdinalIgnoreCase))
                     .Select(pair => pair.Key)
                     .ToArray())
        {
            _scanDocumentsItems.Remove(itemId);
        }

        // The separator in the prefix stops account "ab" from also clearing keys that belong to
        // account "abc".
        var prefix = accountKey + "\u001F";
        foreach (var pathIdentity in _scanDocumentsPathIds.Keys
                     .Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                     .ToArray())
        {
            _scanDocumentsPathIds.Remove(pathIdentity);
        }
    }

    /// <summary>
    /// For example, "D:\Scans\" trims to "D:\Scans" and names "Scans"; "D:\" keeps its separator,
    /// has no file name and becomes "D:".
    /// </summary>
    private static string ScanDocumentsRootName(string rootPath)
    {
        var trimmed = Path.TrimEndingDirectorySeparator(rootPath);
        var name = Path.GetFileName(trimmed);
        // A drive root has no folder name; "D:" names it well enough.
        return string.IsNullOrEmpty(name) ? trimmed.TrimEnd('\\', '/') : name;
    }

    /// <summary>
    /// The folders from the bound root down to the listed one, each with an id the page can list.
    /// </summary>
    private object[] CreateScanDocumentsBreadcrumb(string accountKey, ScanDocumentsBinding binding, string directoryPath)
    {
        // For example, root "D:\Scans" and directory "D:\Scans\in\a" collect "a", "in" and the
        // root, which are then reversed; a directory outside the root gives an empty array.
        var paths = new List<string>();
        var current = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directoryPath));
        while (ScanDocumentsBridgePolicy.IsPathWithinRoot(binding.RootPath, current))
        {
            paths.Add(current);
            if (current.Equals(binding.RootPath, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            // At a drive root GetDirectoryName returns null, so the loop falls back to the root,
            // adds it on the next pass and stops.
            current = Path.GetDirectoryName(current) ?? binding.RootPath;
        }

        paths.Reverse();
        return paths
            .Select(path => (object)new
            {
                // Each crumb is registered as a directory item, so the page can list any level by
                // its id.
                id = RegisterScanDocumentsItem(accountKey, binding, path, true),
                name = path.Equals(binding.RootPath, StringComparison.OrdinalIgnoreCase)
                    ? ScanDocumentsRootName(binding.RootPath)
                    : Path.GetFileName(path),
            })
            .ToArray();
    }

    /// <summary>
    /// One watcher for the bound folder shown now. A burst of file events becomes one "watcher"
    /// change after a short delay, posted on the UI thread.
    /// </summary>
    private void EnsureScanDocumentsWatcher(string accountKey, ScanDocumentsBinding binding)
    {
        // The same account and binding keep the running watcher instead of creating a new one.
        if (_scanDocumentsWatcher is not null &&
            _scanDocumentsWatcherAccount.Equals(accountKey, StringComparison.OrdinalIgnoreCase) &&
            _scanDocumentsWatcherBindingId.Equals(binding.BindingId, StringComparison.Ordinal))
        {
            return;
        }

        // The old watcher is stopped first, so at most one watcher ever exists, even when creating
        // the new one fails.
        StopScanDocumentsWatcher();
        FileSystemWatcher? watcher = null;
        try
        {
            // The constructor throws ArgumentException when the root folder does not exist, and
            // that case is caught below.
            watcher = new FileSystemWatcher(binding.RootPath)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size |
                               NotifyFilters.LastWrite | NotifyFilters.Attributes,
            };
            watcher.Created += (_, _) => OnScanDocumentsWatcherEvent();
            watcher.Deleted += (_, _) => OnScanDocumentsWatcherEvent();
            watcher.Changed += (_, _) => OnScanDocumentsWatcherEvent();
            watcher.Renamed += (_, _) => OnScanDocumentsWatcherEvent();
            // A lost event buffer or a vanished root also means the page's view may be stale.
            watcher.Error += (_, _) => OnScanDocumentsWatcherEvent();
            watcher.EnableRaisingEvents = true;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // Without a watcher the page still sees changes on its next listing.
            watcher?.Dispose();
            return;
        }

        // The fields are set only after events are enabled, so a failed attempt leaves no watcher
        // and the next call tries again.
        _scanDocumentsWatcher = watcher;
        _scanDocumentsWatcherAccount = accountKey;
        _scanDocumentsWatcherBindingId = binding.BindingId;
    }

    /// <summary>
    /// The fields are cleared before the watcher is disposed, so a notice still waiting on its
    /// delay sees no watcher and posts nothing.
    /// </summary>
    private void StopScanDocumentsWatcher()
    {
        var watcher = _scanDocumentsWatcher;
        _scanDocumentsWatcher = null;
        _scanDocumentsWatcherAccount = "";
        _scanDocumentsWatcherBindingId = "";
        if (watcher is not null)
        {
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }
    }

    private void OnScanDocumentsWatcherEvent()
    {
        // Runs on a thread-pool thread: only the first event of a burst schedules a notice.
        if (Interlocked.Exchange(ref _scanDocumentsWatcherChangePending, 1) == 1)
        {
            return;
        }

        // InvokeAsync moves the work onto the UI thread, and the delay is awaited there without
        // blocking it.
        Dispatcher.InvokeAsync(async () =>
        {
            await Task.Delay(ScanDocumentsWatcherDelay);
            // The flag is reset before posting, so any event from this point on schedules a new
            // notice.
            Interlocked.Exchange(ref _scanDocumentsWatcherChangePending, 0);
            // The account and binding are read when the notice posts, so a watcher that was
            // replaced during the delay reports its new binding.
            if (_scanDocumentsWatcher is not null)
            {
                PostScanDocumentsChanged(_scanDocumentsWatcherAccount, _scanDocumentsWatcherBindingId, "watcher");
            }
        });
    }

    /// <summary>
    /// The window takes Explorer drops only while the page asks for them and the account's folder
    /// is usable; otherwise drops go to the browser as usual.
    /// </summary>
    private void RefreshScanDocumentsDropTargetState()
    {
        // The state is recomputed from scratch, so a binding that has become unusable switches the
        // drop target off even if the page still asks for it.
        _scanDocumentsDropTargetActive = _scanDocumentsDropTargetRequested &&
                                         _scanDocumentsDropTargetAccount.Length > 0 &&
                                         TryGetUsableScanDocumentsBinding(_scanDocumentsDropTargetAccount, out _);
        // The window and the browser never both take external drops: exactly one of these two
        // settings is true.
        AllowDrop = _scanDocumentsDropTargetActive;
        Browser.AllowExternalDrop = !_scanDocumentsDropTargetActive;
    }

    /// <summary>
    /// A drop is taken only while the target is active and the page is not dragging its own items
    /// out.
    /// </summary>
    private bool CanTakeScanDocumentsDrop => _scanDocumentsDropTargetActive && !_scanDocumentsDragOutInProgress;

    protected override void OnDragEnter(DragEventArgs e)
    {
        base.OnDragEnter(e);
        SetScanDocumentsDropEffect(e);
    }

    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        SetScanDocumentsDropEffect(e);
    }

    private void SetScanDocumentsDropEffect(DragEventArgs e)
    {
        // Copy only: a drop must never move the user's files out of where they were.
        e.Effects = CanTakeScanDocumentsDrop && e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        // Marked handled so that the browser underneath does not replace the effect set here.
        e.Handled = true;
    }

    protected override void OnDrop(DragEventArgs e)
    {
        base.OnDrop(e);
        // Handled even when refused, so the drop never falls through to the browser.
        e.Handled = true;
        // The drop must carry a non-empty FileDrop string array; anything else is refused with no
        // effect.
        if (!CanTakeScanDocumentsDrop ||
            e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } paths)
        {
            e.Effects = DragDropEffects.None;
            return;
        }

        e.Effects = DragDropEffects.Copy;
        // The copy runs on in the background while OnDrop returns at once.
        _ = HandleScanDocumentsDropAsync(paths);
    }

    /// <summary>
    /// Copies dropped files into the drop-target folder like a paste of copied files, for the
    /// account that set the target and only while that account's session is still the active one.
    /// </summary>
    private async Task HandleScanDocumentsDropAsync(IReadOnlyList<string> paths)
    {
        // The target and the session token are captured before the first await, so a change that
        // happens later is caught by the check under the gate.
        var accountKey = _scanDocumentsDropTargetAccount;
        var directoryId = _scanDocumentsDropTargetDirectoryId;
        // Drop ids are created here and never tracked, which is why every drop reply is posted
        // unscoped.
        var requestId = $"drop_{Guid.NewGuid():N}";
        var cancellationToken = _scanDocumentsActiveSessionCancellation.Token;
        try
        {
            // An account whose session is not the active one gets no reply at all.
            if (!await IsScanDocumentsActiveSessionCurrentAsync(accountKey))
            {
                return;
            }

            ScanDocumentsBinding binding;
            ScanDocumentsItemReference destinationReference;
            // Cancelling the session makes this wait throw OperationCanceledException, which ends
            // the drop silently.
            await _scanDocumentsGate.WaitAsync(cancellationToken);
            try
            {
                // The target may have been switched off or moved while the session was checked.
                if (!_scanDocumentsDropTargetActive ||
                    !_scanDocumentsDropTargetAccount.Equals(accountKey, StringComparison.OrdinalIgnoreCase) ||
                    !_scanDocumentsDropTargetDirectoryId.Equals(directoryId, StringComparison.Ordinal) ||
                    !_scanDocumentsBindings.TryGetValue(accountKey, out binding!))
                {
                    return;
                }

                // The reference is captured under the gate, so the directory id resolves against
                // bindings that cannot change during the check.
                destinationReference = CaptureScanDocumentsDirectoryReference(accountKey, binding, directoryId);
            }
            finally
            {
                _scanDocumentsGate.Release();
            }

            // Availability, the reference and the folder path are checked on the worker thread
            // just before copying, because the folder may have gone while the gate was awaited.
            var results = await Task.Run(() =>
            {
                var availability = CheckScanDocumentsBindingAvailability(binding);
                if (!availability.Usable)
                {
                    throw new ScanDocumentsOperationException(availability.ErrorCode, availability.Message);
                }

                ValidateScanDocumentsReference(destinationReference);
                ValidateScanDocumentsDirectoryPath(binding, destinationReference.Path);
                // Cut is false, so dropped files are always copied and their sources stay where
                // they are.
                return ExecuteScanDocumentsPaste(
                    new ScanDocumentsClipboardPayload(paths, false),
                    destinationReference.Path,
                    cancellationToken);
            }, cancellationToken);

            // The session is checked again after the copy; if it changed, no reply is posted,
            // although the copied files stay in place.
            if (!await IsScanDocumentsActiveSessionCurrentAsync(accountKey))
            {
                return;
            }

            // For example, 3 completed and 1 error give partial true; 0 completed and 2 errors
            // give false, and no change notice is posted.
            var completedCount = results.Count(item => item.Status == "completed");
            var failedCount = results.Count(item => item.Status == "error");
            PostUnscopedScanDocumentsResult(requestId, "drop", "ok", payload: new
            {
                completedCount,
                failedCount,
                partial = completedCount > 0 && failedCount > 0,
                results,
            });
            if (completedCount > 0)
            {
                PostScanDocumentsChanged(accountKey, binding.BindingId, "operation");
            }
        }
        catch (OperationCanceledException)
        {
            // The session ended during the drop: its page no longer waits for an answer.
        }
        catch (ScanDocumentsOperationException exception)
        {
            PostUnscopedScanDocumentsResult(requestId, "drop", "error", exception.ErrorCode, exception.Message);
        }
        catch (Exception)
        {
            PostUnscopedScanDocumentsResult(
                requestId,
                "drop",
                "error",
                "operation_failed",
                "拖入的文件没有复制完成，请检查文件占用或权限后重试。");
        }
    }
}
