/*
 * Moves one path into the recycle bin through the shell's file operation COM object and reports
 * one of four outcomes. MoveToRecycleBin creates the operation, turns the path into a shell item,
 * sets undoable delete flags with no UI, registers a RecycleOnlySink as the progress sink and
 * queues a single delete. A failure in any of these setup steps gives Unavailable. After
 * PerformOperations, the sink's two flags and the operation's aborted query choose between
 * Aborted, Failed and Completed. The shell item and the operation are released in the finally
 * block once they were created, whatever the outcome.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CaltaVia;

/// <summary>
/// Unavailable means the delete could not even be queued. Aborted means the operation was
/// cancelled, including by the sink's refusal. Failed means it ran but reported an error. Completed
/// means no error was reported.
/// </summary>
internal enum WindowsRecycleBinStatus
{
    Completed,
    Unavailable,
    Aborted,
    Failed,
}

/// <summary>
/// Callers receive one record carrying the status rather than the bare enum value.
/// </summary>
internal sealed record WindowsRecycleBinResult(WindowsRecycleBinStatus Status);

/// <summary>
/// The shell's undoable delete of one item into the recycle bin, without any UI. Must run on an
/// STA thread. An item the shell could only delete for good is refused, never deleted; the nuke
/// warning stays on so that even then the shell would ask rather than delete silently.
/// </summary>
internal static class WindowsRecycleBin
{
    /// <summary>
    /// Shell operation flags that are OR-ed together in SetOperationFlags. They ask for an undoable
    /// delete with no progress, confirmation or error UI, keep the nuke warning, and ask for
    /// recycling on delete.
    /// </summary>
    private const uint FofSilent = 0x0004;
    private const uint FofNoConfirmation = 0x0010;
    private const uint FofAllowUndo = 0x0040;
    private const uint FofNoErrorUi = 0x0400;
    private const uint FofWantNukeWarning = 0x4000;
    private const uint FofxRecycleOnDelete = 0x00080000;
    /// <summary>
    /// Bit the shell sets in the flags passed to PreDeleteItem when that delete will go to the
    /// recycle bin. RecycleOnlySink checks for it.
    /// </summary>
    private const uint TsfDeleteRecycleIfPossible = 0x0080;
    /// <summary>
    /// The COM abort HRESULT. unchecked is needed because 0x80004004 is larger than int.MaxValue,
    /// so it is stored as a negative int. Returning it from a sink callback cancels the operation.
    /// </summary>
    private const int EAbort = unchecked((int)0x80004004);
    /// <summary>
    /// Class id passed to Type.GetTypeFromCLSID to create the shell's file operation object.
    /// </summary>
    private static readonly Guid FileOperationClassId = new("3ad05575-8857-4850-9277-11b85bdb8e09");

    internal static WindowsRecycleBinResult MoveToRecycleBin(string path)
    {
        // These are declared outside the try blocks so that the finally block can release
        // whichever COM objects were created before a later step failed.
        IFileOperation? operation = null;
        IShellItem? item = null;
        var sink = new RecycleOnlySink();
        try
        {
            try
            {
                // Creation problems surface here as exceptions, and the catch below turns them
                // into Unavailable.
                operation = (IFileOperation)Activator.CreateInstance(Type.GetTypeFromCLSID(FileOperationClassId, true)!)!;
                var shellItemId = typeof(IShellItem).GUID;
                // The short-circuiting || runs the four steps in order and stops at the first
                // negative HRESULT. The item has to exist before DeleteItem, and the sink is
                // advised before the delete is queued. Path.GetFullPath makes a relative path
                // absolute against the current directory before the shell parses it.
                if (SHCreateItemFromParsingName(Path.GetFullPath(path), IntPtr.Zero, ref shellItemId, out item) < 0 ||
                    operation.SetOperationFlags(FofSilent | FofNoConfirmation | FofAllowUndo | FofNoErrorUi | FofWantNukeWarning | FofxRecycleOnDelete) < 0 ||
                    operation.Advise(sink, out _) < 0 ||
                    operation.DeleteItem(item, null) < 0)
                {
                    // Nothing has been performed at this point, so the item on disk is untouched.
                    return new WindowsRecycleBinResult(WindowsRecycleBinStatus.Unavailable);
                }
            }
            catch (Exception exception) when (exception is COMException or InvalidCastException or ArgumentException or IOException)
            {
                // Only the four listed exception types are mapped to Unavailable. Any other
                // exception propagates to the caller once finally has released the objects.
                return new WindowsRecycleBinResult(WindowsRecycleBinStatus.Unavailable);
            }

            // Runs the queued delete. Its HRESULT is kept rather than checked now, so that an
            // abort can take precedence over a failure below.
            var result = operation.PerformOperations();
            // Aborted wins in three cases: the sink refused the delete, GetAnyOperationsAborted
            // itself failed, or the shell reports an aborted operation. This holds even when
            // result is also negative.
            if (sink.RefusedPermanentDelete ||
                operation.GetAnyOperationsAborted(out var aborted) < 0 ||
                aborted)
            {
                return new WindowsRecycleBinResult(WindowsRecycleBinStatus.Aborted);
            }

            // Otherwise, a negative PerformOperations HRESULT or any failure the sink saw in
            // PostDeleteItem gives Failed. For example, result 0 with sink.Failed false gives
            // Completed.
            return new WindowsRecycleBinResult(result < 0 || sink.Failed
                ? WindowsRecycleBinStatus.Failed
                : WindowsRecycleBinStatus.Completed);
        }
        finally
        {
            if (item is not null)
            {
                // FinalReleaseComObject drops the runtime wrapper's references at once instead of
                // waiting for finalization.
                Marshal.FinalReleaseComObject(item);
            }

            if (operation is not null)
            {
                Marshal.FinalReleaseComObject(operation);
            }
        }
    }

    /// <summary>
    /// CharSet.Unicode marshals the path as UTF-16. The int return value is the HRESULT, which is
    /// negative on failure.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
        string path,
        IntPtr bindContext,
        ref Guid interfaceId,
        [MarshalAs(UnmanagedType.Interface)] out IShellItem item);

    /// <summary>
    /// Declared with no members because this code only hands the item to DeleteItem and never calls
    /// it. The Guid is the interface id passed to SHCreateItemFromParsingName.
    /// </summary>
    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
    }

    /// <summary>
    /// Slots this class never calls are declared without parameters; only their place in the
    /// table matters.
    /// </summary>
    [ComImport, Guid("947aab5f-0a5c-4c13-b4d6-4bf7836fc9f8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOperation
    {
        /// <summary>
        /// PreserveSig keeps the HRESULT as the return value instead of throwing on failure, which
        /// the || chain in MoveToRecycleBin relies on. The advise cookie is discarded and Unadvise
        /// is never called.
        /// </summary>
        [PreserveSig] int Advise(IFileOperationProgressSink sink, out uint cookie);
        void Unadvise();
        [PreserveSig] int SetOperationFlags(uint flags);
        void SetProgressMessage();
        void SetProgressDialog();
        void SetProperties();
        void SetOwnerWindow();
        void ApplyPropertiesToItem();
        void ApplyPropertiesToItems();
        void RenameItem();
        void RenameItems();
        void MoveItem();
        void MoveItems();
        void CopyItem();
        void CopyItems();
        /// <summary>
        /// MoveToRecycleBin passes null here, so no per-item sink is given. Callbacks come through
        /// the sink registered with Advise.
        /// </summary>
        [PreserveSig] int DeleteItem(IShellItem item, IFileOperationProgressSink? sink);
        void DeleteItems();
        void NewItem();
        [PreserveSig] int PerformOperations();
        /// <summary>
        /// MarshalAs Bool maps the native four-byte BOOL to a .NET bool.
        /// </summary>
        [PreserveSig] int GetAnyOperationsAborted([MarshalAs(UnmanagedType.Bool)] out bool aborted);
    }

    /// <summary>
    /// Methods are listed in the interface's slot order, and each one returns its HRESULT to the
    /// shell rather than throwing. RecycleOnlySink implements it.
    /// </summary>
    [ComImport, Guid("04b0f1a7-9490-44bc-96e1-4296a31252e2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOperationProgressSink
    {
        [PreserveSig] int StartOperations();
        [PreserveSig] int FinishOperations(int result);
        [PreserveSig] int PreRenameItem(uint flags, IntPtr item, IntPtr newName);
        [PreserveSig] int PostRenameItem(uint flags, IntPtr item, IntPtr newName, int result, IntPtr newItem);
        [PreserveSig] int PreMoveItem(uint flags, IntPtr item, IntPtr destination, IntPtr newName);
        [PreserveSig] int PostMoveItem(uint flags, IntPtr item, IntPtr destination, IntPtr newName, int result, IntPtr newItem);
        [PreserveSig] int PreCopyItem(uint flags, IntPtr item, IntPtr destination, IntPtr newName);
        [PreserveSig] int PostCopyItem(uint flags, IntPtr item, IntPtr destination, IntPtr newName, int result, IntPtr newItem);
        [PreserveSig] int PreDeleteItem(uint flags, IntPtr item);
        [PreserveSig] int PostDeleteItem(uint flags, IntPtr item, int result, IntPtr newItem);
        [PreserveSig] int PreNewItem(uint flags, IntPtr destination, IntPtr newName);
        [PreserveSig] int PostNewItem(uint flags, IntPtr destination, IntPtr newName, IntPtr templateName, uint attributes, int result, IntPtr newItem);
        [PreserveSig] int UpdateProgress(uint workTotal, uint workSoFar);
        [PreserveSig] int ResetTimer();
        [PreserveSig] int PauseTimer();
        [PreserveSig] int ResumeTimer();
    }

    /// <summary>
    /// The shell announces each delete with whether it will go to the recycle bin; one that would
    /// not (too large, bin off, no bin on that drive) is cancelled with the rest of the operation.
    /// </summary>
    private sealed class RecycleOnlySink : IFileOperationProgressSink
    {
        /// <summary>
        /// Set when PreDeleteItem cancels a delete that would not recycle. MoveToRecycleBin reads
        /// it to report Aborted.
        /// </summary>
        internal bool RefusedPermanentDelete { get; private set; }

        /// <summary>
        /// Sticky flag. Once any PostDeleteItem reports a negative result it stays true.
        /// </summary>
        internal bool Failed { get; private set; }

        /// <summary>
        /// Returning 0 lets the delete proceed, and returning EAbort cancels it. For example, flags
        /// with 0x0080 set return 0, while flags without that bit set RefusedPermanentDelete and
        /// return EAbort.
        /// </summary>
        public int PreDeleteItem(uint flags, IntPtr item)
        {
            if ((flags & TsfDeleteRecycleIfPossible) != 0)
            {
                return 0;
            }

            RefusedPermanentDelete = true;
            return EAbort;
        }

        public int PostDeleteItem(uint flags, IntPtr item, int result, IntPtr newItem)
        {
            // The |= keeps an earlier failure. A failed delete followed by a successful one still
            // leaves Failed true.
            Failed |= result < 0;
            return 0;
        }

        /// <summary>
        /// Every other callback returns 0, so none of them cancels or changes the operation.
        /// </summary>
        public int StartOperations() => 0;
        public int FinishOperations(int result) => 0;
        public int PreRenameItem(uint flags, IntPtr item, IntPtr newName) => 0;
        public int PostRenameItem(uint flags, IntPtr item, IntPtr newName, int result, IntPtr newItem) => 0;
        public int PreMoveItem(uint flags, IntPtr item, IntPtr destination, IntPtr newName) => 0;
        public int PostMoveItem(uint flags, IntPtr item, IntPtr destination, IntPtr newName, int result, IntPtr newItem) => 0;
        public int PreCopyItem(uint flags, IntPtr item, IntPtr destination, IntPtr newName) => 0;
        public int PostCopyItem(uint flags, IntPtr item, IntPtr destination, IntPtr newName, int result, IntPtr newItem) => 0;
        public int PreNewItem(uint flags, IntPtr destination, IntPtr newName) => 0;
        public int PostNewItem(uint flags, IntPtr destination, IntPtr newName, IntPtr templateName, uint attributes, int result, IntPtr newItem) => 0;
        public int UpdateProgress(uint workTotal, uint workSoFar) => 0;
        public int ResetTimer() => 0;
        public int PauseTimer() => 0;
        public int ResumeTimer() => 0;
    }
}
