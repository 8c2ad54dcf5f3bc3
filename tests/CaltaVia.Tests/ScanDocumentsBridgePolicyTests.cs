/*
 * Tests the static checks of ScanDocumentsBridgePolicy. These cover path containment and links
 * under a root, session cookie, account and generation snapshots, the exact session response and
 * endpoint, trusted sources, opaque ids, list cursors, Windows entry names, item token renewal,
 * and request parsing for each action. Most tests are table-driven theories. The request tests use
 * the TryParse helper, which wraps each action's fields in a fixed envelope before calling
 * TryParseRequest.
 */
using System.Text.Json;
using Xunit;

namespace CaltaVia.Tests;

public class ScanDocumentsBridgePolicyTests
{
    /// <summary>
    /// The containment tests only build path strings from this root and never create the folder.
    /// </summary>
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "scan-root");

    /// <summary>
    /// An empty relative path gives the root itself, which counts as inside. "../scan-root2" checks
    /// that a sibling whose name merely starts with the root's name is outside.
    /// "a/../../scan-root2" checks that .. segments are resolved before comparing.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData("a/b.pdf", true)]
    [InlineData("../scan-root2/b.pdf", false)]
    [InlineData("..", false)]
    [InlineData("a/../../scan-root2", false)]
    public void PathMustStayInsideTheRoot(string relative, bool expected)
    {
        Assert.Equal(expected, ScanDocumentsBridgePolicy.IsPathWithinRoot(Root, Path.Combine(Root, relative)));
    }

    [Fact]
    public void PathContainmentIgnoresCaseAndATrailingSeparator()
    {
        // The root is given with a trailing separator and the target is upper-cased, yet the
        // target still counts as inside.
        Assert.True(ScanDocumentsBridgePolicy.IsPathWithinRoot(Root + Path.DirectorySeparatorChar, Path.Combine(Root.ToUpperInvariant(), "X")));
    }

    [Fact]
    public void LinkBetweenRootAndTargetIsFoundButNotOneOutside()
    {
        // Builds a real tree on disk: root/plain/deeper with no links, a symbolic link root/link
        // pointing at outside (which contains inner), and linked-root, a symbolic link pointing at
        // root.
        var baseFolder = Directory.CreateTempSubdirectory("scan-reparse").FullName;
        var outside = Directory.CreateDirectory(Path.Combine(baseFolder, "outside")).FullName;
        Directory.CreateDirectory(Path.Combine(outside, "inner"));
        var root = Directory.CreateDirectory(Path.Combine(baseFolder, "root")).FullName;
        var plain = Directory.CreateDirectory(Path.Combine(root, "plain", "deeper")).FullName;
        var link = Path.Combine(root, "link");
        Directory.CreateSymbolicLink(link, outside);
        var linkedRoot = Path.Combine(baseFolder, "linked-root");
        Directory.CreateSymbolicLink(linkedRoot, root);

        // A plain nested folder and the root itself report false. The link, any path under it, and
        // a root that is itself a link all report true. So does the outside directory as a target.
        Assert.False(ScanDocumentsBridgePolicy.HasReparsePointBetweenRootAndTarget(root, plain));
        Assert.False(ScanDocumentsBridgePolicy.HasReparsePointBetweenRootAndTarget(root, root));
        Assert.True(ScanDocumentsBridgePolicy.HasReparsePointBetweenRootAndTarget(root, link));
        Assert.True(ScanDocumentsBridgePolicy.HasReparsePointBetweenRootAndTarget(root, Path.Combine(link, "inner")));
        Assert.True(ScanDocumentsBridgePolicy.HasReparsePointBetweenRootAndTarget(linkedRoot, linkedRoot));
        Assert.True(ScanDocumentsBridgePolicy.HasReparsePointBetweenRootAndTarget(root, outside));
    }

    /// <summary>
    /// Empty or whitespace snapshots never match, even when both sides are equal.
    /// </summary>
    [Theory]
    [InlineData("caltavik_session=a", "caltavik_session=a", true)]
    [InlineData("caltavik_session=a", "caltavik_session=b", false)]
    [InlineData("", "", false)]
    [InlineData(" ", " ", false)]
    public void CookieSnapshotsMatchOnlyWhenPresentAndEqual(string first, string second, bool expected)
    {
        Assert.Equal(expected, ScanDocumentsBridgePolicy.IsSameSessionCookieSnapshot(first, second));
    }

    /// <summary>
    /// The snapshot was taken with cookie "c=1" and generation 3. The account comparison ignores
    /// case, but an empty account fails. The current cookie and generation must still equal the
    /// snapshot values. The proof and active-session checks must agree on every row.
    /// </summary>
    [Theory]
    [InlineData("Alice", "alice", "c=1", 3, true)]
    [InlineData("bob", "alice", "c=1", 3, false)]
    [InlineData("", "", "c=1", 3, false)]
    [InlineData("alice", "alice", "c=2", 3, false)]
    [InlineData("alice", "alice", "c=1", 4, false)]
    public void SessionSnapshotNeedsSameAccountCookieAndGeneration(
        string expectedAccount, string sessionAccount, string currentCookie, long currentGeneration, bool expected)
    {
        Assert.Equal(expected, ScanDocumentsBridgePolicy.IsSessionProofSnapshotCurrent(
            expectedAccount, sessionAccount, "c=1", currentCookie, 3, currentGeneration));
        Assert.Equal(expected, ScanDocumentsBridgePolicy.IsActiveSessionSnapshotCurrent(
            expectedAccount, sessionAccount, "c=1", currentCookie, 3, currentGeneration));
    }

    [Fact]
    public void ReleaseNeedsTheOwningAccountOnTheCurrentPage()
    {
        // The owning account matches regardless of case, and the two numbers must be equal: 2 and
        // 2 pass, 2 and 3 fail.
        Assert.True(ScanDocumentsBridgePolicy.CanReleaseActiveSession("ALICE", "alice", 2, 2));
        Assert.False(ScanDocumentsBridgePolicy.CanReleaseActiveSession("bob", "alice", 2, 2));
        Assert.False(ScanDocumentsBridgePolicy.CanReleaseActiveSession("alice", "alice", 2, 3));
    }

    /// <summary>
    /// The dialog was opened for account "Alice" with cookie "c=1" and generation 1. A commit needs
    /// the dialog not cancelled, the same account ignoring case, an unchanged cookie, and both the
    /// active and the current generation still 1.
    /// </summary>
    [Theory]
    [InlineData(false, "alice", "c=1", 1, 1, true)]
    [InlineData(true, "alice", "c=1", 1, 1, false)]
    [InlineData(false, "bob", "c=1", 1, 1, false)]
    [InlineData(false, "alice", "c=2", 1, 1, false)]
    [InlineData(false, "alice", "c=1", 2, 1, false)]
    [InlineData(false, "alice", "c=1", 1, 2, false)]
    public void ModalFolderChoiceCommitsOnlyForTheSessionThatOpenedIt(
        bool cancelled, string activeAccount, string cookieAfterDialog, long activeGeneration, long currentGeneration, bool expected)
    {
        Assert.Equal(expected, ScanDocumentsBridgePolicy.CanCommitModalFolderSelection(
            cancelled, "Alice", activeAccount, "c=1", cookieAfterDialog, 1, activeGeneration, currentGeneration));
    }

    /// <summary>
    /// authenticated must be a JSON boolean, and username is trimmed. An authenticated false reads
    /// successfully with an empty name. An authenticated true without a username, a string "true",
    /// a non-object, HTML or an empty payload all fail with both outputs reset.
    /// </summary>
    [Theory]
    [InlineData("{\"authenticated\":true,\"username\":\" alice \"}", true, true, "alice")]
    [InlineData("{\"authenticated\":false}", true, false, "")]
    [InlineData("{\"authenticated\":true}", false, false, "")]
    [InlineData("{\"authenticated\":\"true\",\"username\":\"alice\"}", false, false, "")]
    [InlineData("[true]", false, false, "")]
    [InlineData("<html>login</html>", false, false, "")]
    [InlineData("", false, false, "")]
    public void SessionResponseIsReadOnlyInItsExactShape(string payload, bool read, bool authenticated, string account)
    {
        Assert.Equal(read, ScanDocumentsBridgePolicy.TryReadSessionResponse(payload, out var isAuthenticated, out var username));
        Assert.Equal(authenticated, isAuthenticated);
        Assert.Equal(account, username);
    }

    [Theory]
    [InlineData("probe_0123456789abcdef", true)]
    [InlineData("req-1:2.3", true)]
    [InlineData("", false)]
    [InlineData("a/b", false)]
    [InlineData("a b", false)]
    [InlineData("a\r\nX-Other: 1", false)]
    public void OpaqueIdsAreShortAndPlain(string value, bool expected)
    {
        Assert.Equal(expected, ScanDocumentsBridgePolicy.IsOpaqueId(value));
        Assert.False(ScanDocumentsBridgePolicy.IsOpaqueId(new string('a', 129)));
    }

    /// <summary>
    /// Only a GET to https on the default port, with that exact host and the path /api/session and
    /// no query, passes.
    /// </summary>
    [Theory]
    [InlineData("GET", "https://oa.health-office.example/api/session", true)]
    [InlineData("POST", "https://oa.health-office.example/api/session", false)]
    [InlineData("GET", "https://oa.health-office.example/api/session?x=1", false)]
    [InlineData("GET", "https://oa.health-office.example/api/session/x", false)]
    [InlineData("GET", "https://oa.health-office.example:8443/api/session", false)]
    [InlineData("GET", "http://oa.health-office.example/api/session", false)]
    [InlineData("GET", "https://evil.example/api/session", false)]
    public void OnlyTheExactSessionEndpointCompletesAProbe(string method, string uri, bool expected)
    {
        Assert.Equal(expected, ScanDocumentsBridgePolicy.IsExactSessionEndpointRequest(method, new Uri(uri)));
    }

    /// <summary>
    /// The host must match exactly, so a longer host that merely starts with the portal host fails,
    /// as does plain http.
    /// </summary>
    [Theory]
    [InlineData("https://oa.health-office.example/portal", true)]
    [InlineData("http://oa.health-office.example/portal", false)]
    [InlineData("https://oa.health-office.example.evil.test/", false)]
    public void OnlyThePortalMayAsk(string source, bool expected)
    {
        Assert.Equal(expected, ScanDocumentsBridgePolicy.IsTrustedSource(new Uri(source)));
    }

    [Fact]
    public void ListCursorRoundTripsAndRejectsForeignValues()
    {
        // A created cursor parses back to offset 150, and an empty cursor means offset 0. A bare
        // number, a negative value, a non-number or a value too large all fail and leave offset at
        // 0.
        Assert.True(ScanDocumentsBridgePolicy.TryParseListCursor(ScanDocumentsBridgePolicy.CreateListCursor(150), out var offset));
        Assert.Equal(150, offset);
        Assert.True(ScanDocumentsBridgePolicy.TryParseListCursor("", out offset));
        Assert.Equal(0, offset);
        foreach (var cursor in new[] { "150", "offset_-1", "offset_x", "offset_99999999999" })
        {
            Assert.False(ScanDocumentsBridgePolicy.TryParseListCursor(cursor, out offset));
            Assert.Equal(0, offset);
        }
    }

    /// <summary>
    /// Non-ASCII names and a leading dot are accepted. Refused are: empty names, "..", either
    /// separator, a colon, a trailing dot or space, reserved device names with or without an
    /// extension, and control characters such as tab.
    /// </summary>
    [Theory]
    [InlineData("扫描件 2024.pdf", true)]
    [InlineData(".hidden", true)]
    [InlineData("", false)]
    [InlineData("..", false)]
    [InlineData("a/b", false)]
    [InlineData("a\\b", false)]
    [InlineData("a:b", false)]
    [InlineData("name.", false)]
    [InlineData("name ", false)]
    [InlineData("con", false)]
    [InlineData("LPT1.txt", false)]
    [InlineData("tab\tname", false)]
    public void EntryNamesFollowWindowsRules(string name, bool expected)
    {
        Assert.Equal(expected, ScanDocumentsBridgePolicy.IsSafeEntryName(name));
    }

    [Fact]
    public void ItemTokenIsRenewedWhenAnySnapshotFieldChanges()
    {
        // The arguments come in pairs. The first call keeps every pair equal and needs no renewal.
        // Each later call changes one pair's second value, including 1 becoming null, and requires
        // a new token.
        Assert.False(ScanDocumentsBridgePolicy.RequiresNewItemToken(false, false, 10, 10, 1, 1, 2, 2));
        Assert.True(ScanDocumentsBridgePolicy.RequiresNewItemToken(false, true, 10, 10, 1, 1, 2, 2));
        Assert.True(ScanDocumentsBridgePolicy.RequiresNewItemToken(false, false, 10, 11, 1, 1, 2, 2));
        Assert.True(ScanDocumentsBridgePolicy.RequiresNewItemToken(false, false, 10, 10, 1, null, 2, 2));
        Assert.True(ScanDocumentsBridgePolicy.RequiresNewItemToken(false, false, 10, 10, 1, 1, 2, 3));
    }

    [Theory]
    [InlineData("getState", "")]
    [InlineData("list", ",\"directoryId\":\"item_1\",\"cursor\":\"offset_100\",\"query\":\"扫描\"")]
    [InlineData("open", ",\"itemId\":\"item_1\"")]
    [InlineData("rename", ",\"itemId\":\"item_1\",\"name\":\"新名称.pdf\"")]
    [InlineData("createFolder", ",\"name\":\"新建文件夹\"")]
    [InlineData("recycle", ",\"itemIds\":[\"item_1\",\"item_2\"]")]
    [InlineData("send", ",\"itemIds\":[\"item_1\"],\"recipientType\":\"user\",\"recipientUsername\":\"bob\"")]
    [InlineData("send", ",\"itemIds\":[\"item_1\"],\"recipientType\":\"assistant\",\"assistantOwnerUsername\":\"carol\"")]
    [InlineData("setDropTarget", ",\"active\":true")]
    public void EachActionShapeParses(string action, string fields)
    {
        Assert.True(TryParse(action, fields, out var request));
        Assert.Equal("r1", request!.RequestId);
        Assert.Equal(action, request.Action);
        Assert.Equal("alice", request.AccountUsername);
    }

    /// <summary>
    /// Refused rows: an unknown action, rename without a name, a name containing a slash, open
    /// without itemId, empty or path-like itemIds, a recipient type paired with the wrong recipient
    /// field, and a list cursor not produced by CreateListCursor.
    /// </summary>
    [Theory]
    [InlineData("delete", "")]
    [InlineData("rename", ",\"itemId\":\"item_1\"")]
    [InlineData("createFolder", ",\"name\":\"a/b\"")]
    [InlineData("open", "")]
    [InlineData("copy", ",\"itemIds\":[]")]
    [InlineData("copy", ",\"itemIds\":[\"item_1\",\"../x\"]")]
    [InlineData("send", ",\"itemIds\":[\"item_1\"],\"recipientType\":\"direct\",\"assistantOwnerUsername\":\"carol\"")]
    [InlineData("send", ",\"itemIds\":[\"item_1\"],\"recipientType\":\"assistant\",\"recipientUsername\":\"bob\"")]
    [InlineData("list", ",\"cursor\":\"page-2\"")]
    public void RequestMissingWhatItsActionNeedsIsRefused(string action, string fields)
    {
        Assert.False(TryParse(action, fields, out _));
    }

    [Fact]
    public void RequestNeedsAPlainIdAndAnAccountAndIsNormalised()
    {
        // This hand-built document has a non-plain requestId and also has no type field.
        using (var document = JsonDocument.Parse("{\"requestId\":\"a/b\",\"action\":\"getState\",\"accountUsername\":\"alice\"}"))
        {
            Assert.False(ScanDocumentsBridgePolicy.TryParseRequest(document.RootElement, out _));
        }

        Assert.False(TryParse("getState", "", out _, account: " "));
        // An oversized pageSize is clamped to MaximumPageSize, an unknown sortKey falls back to
        // "name", and a valid direction is kept. A pageSize of 0 gives DefaultPageSize. Duplicate
        // item ids are dropped, keeping first-seen order.
        Assert.True(TryParse("list", ",\"pageSize\":100000,\"sortKey\":\"evil\",\"sortDirection\":\"desc\"", out var request));
        Assert.Equal(ScanDocumentsBridgePolicy.MaximumPageSize, request!.PageSize);
        Assert.Equal("name", request.SortKey);
        Assert.Equal("desc", request.SortDirection);
        Assert.True(TryParse("list", ",\"pageSize\":0", out request));
        Assert.Equal(ScanDocumentsBridgePolicy.DefaultPageSize, request!.PageSize);
        Assert.True(TryParse("copy", ",\"itemIds\":[\"item_2\",\"item_1\",\"item_2\"]", out request));
        Assert.Equal(new[] { "item_2", "item_1" }, request!.ItemIds);
    }

    /// <summary>
    /// The account defaults to " alice " with surrounding spaces, so every caller also exercises
    /// trimming. action, account and fields are inserted raw, so fields must be a valid JSON
    /// fragment starting with a comma.
    /// </summary>
    private static bool TryParse(string action, string fields, out ScanDocumentsRequest? request, string account = " alice ")
    {
        using var document = JsonDocument.Parse(
            $"{{\"type\":\"desktop.scanDocuments.request\",\"requestId\":\"r1\",\"action\":\"{action}\",\"accountUsername\":\"{account}\"{fields}}}");
        return ScanDocumentsBridgePolicy.TryParseRequest(document.RootElement, out request);
    }
}
