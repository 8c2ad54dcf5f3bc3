/*
 * Holds the data shapes used when listing, paging and copying scanned documents, plus a copy
 * ledger that records each copied directory and file. The ledger's Record methods normalize paths
 * and add every entry both to an ordered list and to a lookup keyed by full source path. File
 * entries carry a source fingerprint, while directory entries carry creation ticks instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
namespace CaltaVia;

public partial class MainWindow : Window
{
    private sealed partial record ScanDocumentsItemReference
    {
        /// <summary>
        /// Lets a reference be unpacked positionally into eight variables, in exactly this
        /// parameter order, so callers must match this order when deconstructing.
        /// </summary>
        public void Deconstruct(
            out string? AccountKey,
            out string BindingId,
            out string RootPath,
            out string Path,
            out bool IsDirectory,
            out long? ExpectedLength,
            out long? ExpectedCreationTimeUtcTicks,
            out long? ExpectedLastWriteTimeUtcTicks)
        {
            AccountKey = this.AccountKey;
            BindingId = this.BindingId;
            RootPath = this.RootPath;
            Path = this.Path;
            IsDirectory = this.IsDirectory;
            ExpectedLength = this.ExpectedLength;
            ExpectedCreationTimeUtcTicks = this.ExpectedCreationTimeUtcTicks;
            ExpectedLastWriteTimeUtcTicks = this.ExpectedLastWriteTimeUtcTicks;
        }
    }

    private sealed record ScanDocumentsListItem(
        string Id,
        string Name,
        string Kind,
        string Extension,
        long? Size,
        string ModifiedAt,
        ScanDocumentsItemAttributes Attributes);

    /// <summary>
    /// Size is nullable and times are kept as UTC DateTime, so entries for directories and files
    /// share one shape.
    /// </summary>
    private sealed record ScanDocumentsDirectoryEntry(
        string Path,
        string Name,
        bool IsDirectory,
        string Extension,
        long? Size,
        DateTime CreationTimeUtc,
        DateTime ModifiedAtUtc,
        FileAttributes Attributes);

    /// <summary>
    /// Describes one slice of a listing: Offset is where Entries starts within Total, and HasMore
    /// tells whether further entries follow.
    /// </summary>
    private sealed record ScanDocumentsDirectoryPage(
        IReadOnlyList<ScanDocumentsDirectoryEntry> Entries,
        int Total,
        int Offset,
        bool HasMore);

    /// <summary>
    /// Being a record struct, two fingerprints are equal only when length, creation ticks and
    /// last-write ticks all match.
    /// </summary>
    private readonly record struct ScanDocumentsFileFingerprint(
        long Length,
        long CreationTimeUtcTicks,
        long LastWriteTimeUtcTicks);

    /// <summary>
    /// File entries set SourceFingerprint; directory entries set the creation-tick fields instead,
    /// as the ledger's two Record methods show.
    /// </summary>
    private sealed class ScanDocumentsCopyLedgerEntry
    {
        public ScanDocumentsCopyLedgerEntry(
            string sourcePath,
            string destinationPath,
            bool isDirectory,
            ScanDocumentsFileFingerprint? sourceFingerprint,
            ScanDocumentsFileFingerprint? destinationFingerprint,
            long? sourceDirectoryCreationTimeUtcTicks,
            long? destinationCreationTimeUtcTicks)
        {
            SourcePath = sourcePath;
            DestinationPath = destinationPath;
            IsDirectory = isDirectory;
            SourceFingerprint = sourceFingerprint;
            DestinationFingerprint = destinationFingerprint;
            SourceDirectoryCreationTimeUtcTicks = sourceDirectoryCreationTimeUtcTicks;
            DestinationCreationTimeUtcTicks = destinationCreationTimeUtcTicks;
        }

        internal string SourcePath { get; }

        internal string DestinationPath { get; }

        internal bool IsDirectory { get; }

        internal ScanDocumentsFileFingerprint? SourceFingerprint { get; }

        /// <summary>
        /// The only settable member, so a destination fingerprint can be filled in after the entry
        /// is recorded.
        /// </summary>
        internal ScanDocumentsFileFingerprint? DestinationFingerprint { get; set; }

        internal long? SourceDirectoryCreationTimeUtcTicks { get; }

        internal long? DestinationCreationTimeUtcTicks { get; }
    }

    /// <summary>
    /// Entries keeps insertion order, while SourceEntries gives lookup by source path to the same
    /// entry objects.
    /// </summary>
    private sealed class ScanDocumentsCopyLedger
    {
        internal List<ScanDocumentsCopyLedgerEntry> Entries { get; } = new();

        /// <summary>
        /// Keys compare case-insensitively, so "C:\Docs" and "c:\docs" count as the same source.
        /// </summary>
        internal Dictionary<string, ScanDocumentsCopyLedgerEntry> SourceEntries { get; }
            = new(StringComparer.OrdinalIgnoreCase);

        internal ScanDocumentsCopyLedgerEntry RecordDirectory(
            string sourcePath,
            string destinationPath,
            long sourceCreationTimeUtcTicks,
            long? destinationCreationTimeUtcTicks)
        {
            // Directory paths are made absolute and lose a trailing separator, e.g. "C:\Docs\"
            // becomes "C:\Docs", while a root such as "C:\" keeps its separator.
            var entry = new ScanDocumentsCopyLedgerEntry(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourcePath)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationPath)),
                isDirectory: true,
                sourceFingerprint: null,
                destinationFingerprint: null,
                sourceDirectoryCreationTimeUtcTicks: sourceCreationTimeUtcTicks,
                destinationCreationTimeUtcTicks: destinationCreationTimeUtcTicks);
            Entries.Add(entry);
            // Dictionary.Add throws on a duplicate key, so recording the same source path twice
            // fails after the entry is already in Entries.
            SourceEntries.Add(entry.SourcePath, entry);
            return entry;
        }

        internal ScanDocumentsCopyLedgerEntry RecordFile(
            string sourcePath,
            string destinationPath,
            ScanDocumentsFileFingerprint sourceFingerprint)
        {
            // File paths are made absolute but not trimmed, so keys depend on the caller passing
            // file paths without a trailing separator.
            var entry = new ScanDocumentsCopyLedgerEntry(
                Path.GetFullPath(sourcePath),
                Path.GetFullPath(destinationPath),
                isDirectory: false,
                sourceFingerprint: sourceFingerprint,
                destinationFingerprint: null,
                sourceDirectoryCreationTimeUtcTicks: null,
                destinationCreationTimeUtcTicks: null);
            Entries.Add(entry);
            SourceEntries.Add(entry.SourcePath, entry);
            return entry;
        }
    }
}
