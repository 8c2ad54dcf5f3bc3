/*
 * Declares private immutable records nested in the main window for scan-document item attributes,
 * clipboard contents, per-item operation results and request or session identity; positional
 * records compare by value.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Windows;

namespace CaltaVia
{
    public partial class MainWindow : Window
    {
        private sealed record ScanDocumentsItemAttributes(bool ReadOnly, bool Hidden, bool System);

        private sealed record ScanDocumentsClipboardPayload(IReadOnlyList<string> Paths, bool Cut);

        /// <summary>
        /// ErrorCode and Message default to empty strings, so a result can be built from ItemId,
        /// Name and Status alone.
        /// </summary>
        private sealed record ScanDocumentsOperationItemResult(
            string ItemId,
            string Name,
            string Status,
            string ErrorCode = "",
            string Message = "");

        private sealed record ScanDocumentsRecycleWorkItem(
            string ItemId,
            ScanDocumentsItemReference Reference);

        /// <summary>
        /// ActiveSession is nullable, so a receipt can exist with no session attached.
        /// </summary>
        private sealed record ScanDocumentsSendReceipt(
            string AccountUsername,
            string CookieHeader,
            long RendererGeneration,
            CancellationToken CancellationToken,
            ScanDocumentsActiveSession? ActiveSession);

        private sealed record ScanDocumentsRequestContext(
            string AccountUsername,
            string CookieHeader,
            long RendererGeneration,
            CancellationToken CancellationToken);

        private sealed record ScanDocumentsActiveSession(
            string AccountUsername,
            string CookieHeader,
            long RendererGeneration);

        /// <summary>
        /// This record has the same three members as ScanDocumentsActiveSession, but record
        /// equality also compares the runtime type, so an instance of one never equals an instance
        /// of the other.
        /// </summary>
        private sealed record ScanDocumentsSessionProof(
            string AccountUsername,
            string CookieHeader,
            long RendererGeneration);
    }
}
