/*
 * Helpers for sending a bound file as an attachment: a stable temporary copy to upload from, a
 * client request id that repeats for the same send, and the kind, size limit, labels and content
 * type taken from the file name. The copy is checked against the item's recorded file state before
 * reading and compared with a fresh fingerprint afterwards, so a source whose size or timestamps
 * changed during the copy is refused.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace CaltaVia;

public partial class MainWindow : Window
{
    private const long ScanDocumentsMegabyte = 1024 * 1024;

    /// <summary>
    /// Copies the file into a temporary file only this process can open, deleted when the stream
    /// closes, and hands it out only when the source did not change while it was read.
    /// </summary>
    private static async Task<FileStream> CreateStableScanDocumentsUploadSnapshotAsync(
        ScanDocumentsItemReference reference,
        CancellationToken cancellationToken)
    {
        // A stale file throws stale_item here; a missing file passes through and is caught by the
        // null fingerprint on the next line.
        ValidateScanDocumentsFileSnapshot(reference);
        var before = ReadScanDocumentsFileFingerprint(reference.Path)
            ?? throw new ScanDocumentsOperationException("empty_file", "文件内容为空或文件已经不存在。");
        // The GUID name with CreateNew never reuses an existing file, FileShare.None keeps other
        // handles out, and DeleteOnClose removes the file when the caller disposes the stream.
        var snapshot = new FileStream(
            Path.Combine(Path.GetTempPath(), $"CaltaVia-upload-{Guid.NewGuid():N}.tmp"),
            FileMode.CreateNew,
            FileAccess.ReadWrite,
            FileShare.None,
            128 * 1024,
            FileOptions.DeleteOnClose | FileOptions.Asynchronous);
        try
        {
            await using (var source = new FileStream(
                reference.Path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                128 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                await source.CopyToAsync(snapshot, cancellationToken);
            }

            // Both the copied length and a fresh fingerprint must equal what was read before
            // copying, otherwise the snapshot is discarded.
            if (snapshot.Length != before.Length || ReadScanDocumentsFileFingerprint(reference.Path) != before)
            {
                throw new ScanDocumentsOperationException("source_changed", "文件在读取过程中发生了变化，没有发送，请稍后重试。");
            }

            // The stream is rewound so that the caller reads the copy from its start.
            snapshot.Position = 0;
            return snapshot;
        }
        catch
        {
            // Disposing the stream also deletes the temporary file before the error is rethrown.
            await snapshot.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// The page's clientRequestId (else the request id) with the item and binding, hashed, so a
    /// retried send of the same item carries the same id.
    /// </summary>
    private static string CreateScanDocumentsClientRequestId(ScanDocumentsRequest request, string itemId, string bindingId)
    {
        var requestKey = string.IsNullOrWhiteSpace(request.ClientRequestId) ? request.RequestId : request.ClientRequestId;
        // The three parts are joined by U+001F and hashed, so the same key, item and binding
        // always give the same 64 hex characters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{requestKey}\u001F{itemId}\u001F{bindingId}")));
    }

    private static string ScanDocumentsAttachmentKind(string path)
    {
        var extension = Path.GetExtension(path);
        if (ScanDocumentsImageExtensions.Contains(extension))
        {
            return "image";
        }

        return ScanDocumentsVideoExtensions.Contains(extension) ? "video" : "file";
    }

    /// <summary>
    /// For example, a 150 MB video is under its 200 MB limit, while a 150 MB document exceeds the
    /// 100 MB limit for files.
    /// </summary>
    private static long ScanDocumentsMaximumBytes(string kind) => kind switch
    {
        "image" => 20 * ScanDocumentsMegabyte,
        "video" => 200 * ScanDocumentsMegabyte,
        _ => 100 * ScanDocumentsMegabyte,
    };

    private static string ScanDocumentsKindLabel(string kind) => kind switch
    {
        "image" => "图片",
        "video" => "视频",
        _ => "文件",
    };

    /// <summary>
    /// Integer division, so a limit of 20 * ScanDocumentsMegabyte reads "20 MB".
    /// </summary>
    private static string ScanDocumentsLimitLabel(long bytes) => $"{bytes / ScanDocumentsMegabyte} MB";

    private static string ScanDocumentsContentType(string path) => MimeTypes.GetMimeType(Path.GetFileName(path));
}
