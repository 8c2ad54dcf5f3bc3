using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace CaltaVia;

public partial class MainWindow : Window
{
    private const string ScanDocumentsDropEffectFormat = "Preferred DropEffect";
    private const int ScanDocumentsDropEffectCopy = 1;
    private const int ScanDocumentsDropEffectMove = 2;
    private const int ScanDocumentsDropEffectLink = 4;
    private const uint ScanDocumentsInvokeIdList = 0x0000000C;
    private const int ScanDocumentsShowNormal = 1;

    private static readonly EnumerationOptions ScanDocumentsChildEnumeration = new()
    {
        // Hidden and system entries are checked and copied like any other, as Explorer does.
        AttributesToSkip = 0,
        IgnoreInaccessible = false,
    };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ScanDocumentsShellExecuteInfo
    {
        public int Size;
        public uint Mask;
        public IntPtr Window;
        public string Verb;
        public string File;
        public string? Parameters;
        public string? Directory;
        public int Show;
        public IntPtr InstanceApplication;
        public IntPtr IdList;
        public string? Class;
        public IntPtr ClassKey;
        public uint HotKey;
        public IntPtr IconOrMonitor;
        public IntPtr Process;
    }

    [DllImport("shell32.dll", EntryPoint = "ShellExecuteExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ScanDocumentsShellExecuteEx(ref ScanDocumentsShellExecuteInfo info);

    private static void SetScanDocumentsClipboard(IEnumerable<string> paths, bool cut)
    {
        var files = new StringCollection();
        files.AddRange(paths.ToArray());
        var data = new DataObject();
        data.SetFileDropList(files);
        // Explorer reads this 4-byte drop effect to tell a cut (move) from a copy (copy | link).
        var effect = cut ? ScanDocumentsDropEffectMove : ScanDocumentsDropEffectCopy | ScanDocumentsDropEffectLink;
        data.SetData(ScanDocumentsDropEffectFormat, new MemoryStream(BitConverter.GetBytes(effect)));
        Clipboard.SetDataObject(data, true);
    }

    private static ScanDocumentsClipboardPayload ReadScanDocumentsClipboard()
    {
        var data = Clipboard.GetDataObject();
        if (data?.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } paths)
        {
            return new ScanDocumentsClipboardPayload(Array.Empty<string>(), false);
        }

        var effect = 0;
        if (data.GetData(ScanDocumentsDropEffectFormat) is Stream stream)
        {
            var bytes = new byte[4];
            if (stream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false) == bytes.Length)
            {
                effect = BitConverter.ToInt32(bytes);
            }
        }

        // Only a plain move counts as a cut; anything that also offers a copy is pasted as a copy,
        // so a source is never removed on a guess.
        var cut = (effect & ScanDocumentsDropEffectMove) != 0 && (effect & ScanDocumentsDropEffectCopy) == 0;
        return new ScanDocumentsClipboardPayload(paths, cut);
    }

    private static bool IsScanDocumentsClipboardSnapshotCurrent(ScanDocumentsClipboardPayload snapshot)
    {
        try
        {
            var current = ReadScanDocumentsClipboard();
            return current.Cut == snapshot.Cut &&
                   current.Paths.SequenceEqual(snapshot.Paths, StringComparer.OrdinalIgnoreCase);
        }
        catch (ExternalException)
        {
            // A clipboard held by another program cannot be confirmed, so it is left alone.
            return false;
        }
    }

    private static void EnsureScanDocumentsClipboardSourceIsSafe(string source, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(source))
        {
            return;
        }

        var pending = new Stack<string>();
        pending.Push(source);
        while (pending.TryPop(out var directory))
        {
            foreach (var child in ReadScanDocumentsChildren(directory))
            {
                cancellationToken.ThrowIfCancellationRequested();
                ThrowIfScanDocumentsReparsePoint(child);
                if (child is DirectoryInfo)
                {
                    pending.Push(child.FullName);
                }
            }
        }
    }

    private static string CreateUniqueScanDocumentsDestination(string directory, string name)
    {
        var candidate = Path.Combine(directory, name);
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        for (var index = 2; File.Exists(candidate) || Directory.Exists(candidate); index++)
        {
            candidate = Path.Combine(directory, $"{stem} ({index}){extension}");
        }

        return candidate;
    }

    private static void CopyScanDocumentsFile(string source, string destination, CancellationToken cancellationToken)
        => RunScanDocumentsCopy(ledger => CopyScanDocumentsFileEntry(ledger, source, destination, cancellationToken));

    private static void CopyScanDocumentsDirectory(string source, string destination, CancellationToken cancellationToken)
        => RunScanDocumentsCopy(ledger => CopyScanDocumentsDirectoryEntry(ledger, source, destination, cancellationToken));

    private static void MoveScanDocumentsFile(string source, string destination, CancellationToken cancellationToken)
        => DeleteScanDocumentsMovedSources(
            RunScanDocumentsCopy(ledger => CopyScanDocumentsFileEntry(ledger, source, destination, cancellationToken)),
            cancellationToken);

    private static void MoveScanDocumentsDirectory(string source, string destination, CancellationToken cancellationToken)
        => DeleteScanDocumentsMovedSources(
            RunScanDocumentsCopy(ledger => CopyScanDocumentsDirectoryEntry(ledger, source, destination, cancellationToken)),
            cancellationToken);

    /// <summary>
    /// Runs one copy against a fresh ledger; on any failure or cancellation it removes what this
    /// copy created and nothing else, then rethrows.
    /// </summary>
    private static ScanDocumentsCopyLedger RunScanDocumentsCopy(Action<ScanDocumentsCopyLedger> copy)
    {
        var ledger = new ScanDocumentsCopyLedger();
        try
        {
            copy(ledger);
            return ledger;
        }
        catch
        {
            RollBackScanDocumentsCopy(ledger);
            throw;
        }
    }

    private static void CopyScanDocumentsFileEntry(
        ScanDocumentsCopyLedger ledger,
        string source,
        string destination,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var before = ReadScanDocumentsFileFingerprint(source)
            ?? throw new ScanDocumentsOperationException("source_missing", "源项目已经不存在。");
        ScanDocumentsCopyLedgerEntry entry;
        // Sharing only for reading keeps writers out while the bytes are read.
        using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
        {
            FileStream output;
            try
            {
                output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20);
            }
            catch (IOException exception) when (File.Exists(destination) || Directory.Exists(destination))
            {
                throw new ScanDocumentsOperationException("name_conflict", "目标位置刚刚出现了同名项目，请重试。", exception);
            }

            using (output)
            {
                // Recorded only once CreateNew succeeded, so a rollback never removes a file that
                // someone else put there.
                entry = ledger.RecordFile(source, destination, before);
                var buffer = new byte[1 << 20];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                }
            }
        }

        File.SetLastWriteTimeUtc(destination, new DateTime(before.LastWriteTimeUtcTicks, DateTimeKind.Utc));
        if (ReadScanDocumentsFileFingerprint(source) != before)
        {
            throw new ScanDocumentsOperationException("source_changed", "源文件在复制过程中发生了变化，没有粘贴，请稍后重试。");
        }

        entry.DestinationFingerprint = ReadScanDocumentsFileFingerprint(destination);
    }

    private static void CopyScanDocumentsDirectoryEntry(
        ScanDocumentsCopyLedger ledger,
        string source,
        string destination,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var sourceCreationTimeUtcTicks = TryReadScanDocumentsDirectoryCreationTimeUtcTicks(source)
            ?? throw new ScanDocumentsOperationException("source_missing", "源项目已经不存在。");
        // CreateDirectory accepts an existing folder, so one that appeared meanwhile is refused
        // here rather than merged into and later rolled back.
        if (File.Exists(destination) || Directory.Exists(destination))
        {
            throw new ScanDocumentsOperationException("name_conflict", "目标位置刚刚出现了同名项目，请重试。");
        }

        Directory.CreateDirectory(destination);
        ledger.RecordDirectory(source, destination, sourceCreationTimeUtcTicks, TryReadScanDocumentsDirectoryCreationTimeUtcTicks(destination));
        foreach (var child in ReadScanDocumentsChildren(source))
        {
            ThrowIfScanDocumentsReparsePoint(child);
            var target = Path.Combine(destination, child.Name);
            if (child is DirectoryInfo)
            {
                CopyScanDocumentsDirectoryEntry(ledger, child.FullName, target, cancellationToken);
            }
            else
            {
                CopyScanDocumentsFileEntry(ledger, child.FullName, target, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Removes, newest first, each destination this copy created while it is still as the copy
    /// left it; folders only when empty. Best effort: a failed removal leaves that item in place.
    /// </summary>
    private static void RollBackScanDocumentsCopy(ScanDocumentsCopyLedger ledger)
    {
        for (var index = ledger.Entries.Count - 1; index >= 0; index--)
        {
            var entry = ledger.Entries[index];
            try
            {
                if (entry.IsDirectory)
                {
                    // Delete without recursion fails on a folder that is not empty.
                    if (entry.DestinationCreationTimeUtcTicks is { } created &&
                        TryReadScanDocumentsDirectoryCreationTimeUtcTicks(entry.DestinationPath) == created)
                    {
                        Directory.Delete(entry.DestinationPath, false);
                    }
                }
                else if (File.Exists(entry.DestinationPath) &&
                         (entry.DestinationFingerprint is null ||
                          ReadScanDocumentsFileFingerprint(entry.DestinationPath) == entry.DestinationFingerprint))
                {
                    // A null fingerprint is a file this copy created and had not finished.
                    File.Delete(entry.DestinationPath);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Completes a move: the copy is kept only when every source still matches what was copied
    /// and nothing was added to a copied folder; then each source is deleted only while it still
    /// matches. Until the first source is deleted a failure rolls the copy back, after it the copy
    /// stays so that nothing is lost.
    /// </summary>
    private static void DeleteScanDocumentsMovedSources(ScanDocumentsCopyLedger ledger, CancellationToken cancellationToken)
    {
        var deletedAny = false;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var entry in ledger.Entries)
            {
                if (!IsScanDocumentsSourceUnchanged(entry) ||
                    (entry.IsDirectory && ReadScanDocumentsChildren(entry.SourcePath)
                        .Any(child => !ledger.SourceEntries.ContainsKey(child.FullName))))
                {
                    throw SourceChanged();
                }
            }

            foreach (var entry in ledger.Entries.Where(entry => !entry.IsDirectory))
            {
                if (!IsScanDocumentsSourceUnchanged(entry))
                {
                    throw SourceChanged();
                }

                File.SetAttributes(entry.SourcePath, File.GetAttributes(entry.SourcePath) & ~FileAttributes.ReadOnly);
                File.Delete(entry.SourcePath);
                deletedAny = true;
            }

            // Recorded parents come before their children, so the reverse order empties each
            // folder before it is removed.
            foreach (var entry in Enumerable.Reverse(ledger.Entries).Where(entry => entry.IsDirectory))
            {
                if (!IsScanDocumentsSourceUnchanged(entry))
                {
                    throw SourceChanged();
                }

                File.SetAttributes(entry.SourcePath, File.GetAttributes(entry.SourcePath) & ~FileAttributes.ReadOnly);
                Directory.Delete(entry.SourcePath, false);
                deletedAny = true;
            }
        }
        catch (Exception exception) when (deletedAny && exception is not OperationCanceledException)
        {
            throw new ScanDocumentsOperationException(
                "move_incomplete",
                "项目已经复制到目标位置，但部分源项目没有删除，请检查文件占用后在资源管理器中处理。",
                exception);
        }
        catch when (!deletedAny)
        {
            RollBackScanDocumentsCopy(ledger);
            throw;
        }

        static ScanDocumentsOperationException SourceChanged()
            => new("source_changed", "源项目在移动过程中发生了变化，没有移动，请稍后重试。");
    }

    private static bool IsScanDocumentsSourceUnchanged(ScanDocumentsCopyLedgerEntry entry)
        => entry.IsDirectory
            ? TryReadScanDocumentsDirectoryCreationTimeUtcTicks(entry.SourcePath) == entry.SourceDirectoryCreationTimeUtcTicks
            : ReadScanDocumentsFileFingerprint(entry.SourcePath) == entry.SourceFingerprint;

    private static FileSystemInfo[] ReadScanDocumentsChildren(string directory)
        => new DirectoryInfo(directory).GetFileSystemInfos("*", ScanDocumentsChildEnumeration);

    private static void ThrowIfScanDocumentsReparsePoint(FileSystemInfo entry)
    {
        if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new ScanDocumentsOperationException("reparse_not_allowed", "文件夹中包含快捷链接或目录联接，不能安全粘贴到投影目录。");
        }
    }

    private static ScanDocumentsFileFingerprint? ReadScanDocumentsFileFingerprint(string path)
    {
        var info = new FileInfo(path);
        return info.Exists
            ? new ScanDocumentsFileFingerprint(info.Length, info.CreationTimeUtc.Ticks, info.LastWriteTimeUtc.Ticks)
            : null;
    }

    /// <summary>
    /// Compares the file with the snapshot its item id was issued for; a missing file is returned
    /// as it is, for the caller to judge.
    /// </summary>
    private static FileInfo ValidateScanDocumentsFileSnapshot(ScanDocumentsItemReference reference)
    {
        var info = new FileInfo(reference.Path);
        if (!info.Exists)
        {
            return info;
        }

        if ((reference.ExpectedLength is { } length && info.Length != length) ||
            (reference.ExpectedCreationTimeUtcTicks is { } created && info.CreationTimeUtc.Ticks != created) ||
            (reference.ExpectedLastWriteTimeUtcTicks is { } written && info.LastWriteTimeUtc.Ticks != written))
        {
            throw new ScanDocumentsOperationException("stale_item", "文件在选择后已经被修改，请刷新目录并重新选择后再操作。");
        }

        return info;
    }

    private static long? TryReadScanDocumentsDirectoryCreationTimeUtcTicks(string path)
    {
        try
        {
            var info = new DirectoryInfo(path);
            return info.Exists ? info.CreationTimeUtc.Ticks : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Shell execute by item id list, which also reaches verbs only the context menu offers, such
    /// as "properties". The shell shows its own dialogs, owned by this window.
    /// </summary>
    private void StartScanDocumentsProcess(string path, string verb)
    {
        var info = new ScanDocumentsShellExecuteInfo
        {
            Size = Marshal.SizeOf<ScanDocumentsShellExecuteInfo>(),
            Mask = ScanDocumentsInvokeIdList,
            Window = new WindowInteropHelper(this).Handle,
            Verb = verb,
            File = path,
            Show = ScanDocumentsShowNormal,
        };
        if (!ScanDocumentsShellExecuteEx(ref info))
        {
            throw new ScanDocumentsOperationException("open_failed", "Windows 没有完成这个操作，请在资源管理器中重试。");
        }
    }

    private static void RevealScanDocumentsItem(string path, bool isDirectory)
    {
        // A folder path with a trailing separator would be opened instead of selected.
        var target = isDirectory ? Path.TrimEndingDirectorySeparator(path) : path;
        using var _ = Process.Start(new ProcessStartInfo("explorer.exe")
        {
            UseShellExecute = false,
            ArgumentList = { "/select,", target },
        });
    }

    /// <summary>
    /// Shell file operations need a single-threaded apartment; the work gets a thread of its own
    /// and the task ends with its result or its exception.
    /// </summary>
    private static Task<T> RunScanDocumentsStaAsync<T>(Func<T> work, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<T>(cancellationToken);
        }

        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                completion.TrySetResult(work());
            }
            catch (OperationCanceledException exception)
            {
                completion.TrySetCanceled(exception.CancellationToken);
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
        })
        {
            IsBackground = true,
            Name = "CaltaVia scan documents shell",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}
