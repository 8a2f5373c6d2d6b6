/*
 * Moves a file with the Win32 MoveFileWithProgress call, replacing any existing target and asking
 * Windows not to return until the move is written through to disk. Progress callbacks raise
 * OnProgressChanged on every finished chunk without throttling, and the Cancel flag is read on
 * each callback to abort the move. Unlike the copier, Cancel is never reset here and Move does not
 * clean up any leftover file.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using SQLBackupMaster.Common.Native;
using SQLBackupMaster.Common.Utility;

namespace SQLBackupMaster.Plugin.FolderDestination.Utility
{
    public partial class FileMover
    {
        private bool _cancel = false;
        private ProgressChangeDelegate _onProgressChanged;

        private delegate MoveCallbackAction MoveProgressRoutine(long totalFileSize,
            long totalBytesTransferred, long streamSize,
            long streamBytesTransferred, uint streamNumber,
            MoveCallbackReason callbackReason, nint sourceFile,
            nint destinationFile, nint data);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern bool MoveFileWithProgress(
            string lpExistingFileName,
            string lpNewFileName,
            MoveProgressRoutine lpProgressRoutine,
            nint lpData,
            MoveFileFlags dwFlags);

        public FileMover()
        {
        }

        public bool Cancel
        {
            get => _cancel;
            set => _cancel = value;
        }

        public event ProgressChangeDelegate OnProgressChanged
        {
            add => _onProgressChanged += value;
            remove => _onProgressChanged -= value;
        }

        public void Move(string oldFile, string newFile)
        {
            // Constructor for a MoveProgressRoutine delegate that points to CopyProgressHandler method.
            if (!MoveFileWithProgress(PathHelper.GetLongPath(oldFile), PathHelper.GetLongPath(newFile),
                    CopyProgressHandler, IntPtr.Zero, MoveFileFlags.MOVEFILE_REPLACE_EXISTING | MoveFileFlags.MOVEFILE_WRITE_THROUGH))
            {
                // Failure, including a move cancelled by the callback, surfaces as a
                // Win32Exception carrying the code saved by SetLastError.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        private MoveCallbackAction CopyProgressHandler(long totalFileSize, long totalBytesTransferred,
            long streamSize, long streamBytesTransferred, uint streamNumber,
            MoveCallbackReason callbackReason,
            nint sourceFile, nint destinationFile, nint data)
        {
            if (callbackReason == MoveCallbackReason.CHUNK_FINISHED)
            {
                // Same formula as the copier: 300 of 1200 bytes gives 25.0, and a zero total is
                // divided by 1 to give 0.
                var pct = ((double)totalBytesTransferred / Math.Max(totalFileSize, 1)) * 100;

                _onProgressChanged?.Invoke(this,
                    new ProgressChangeDelegateArgs(pct, totalFileSize, totalBytesTransferred));
            }

            // Returning the cancel action makes MoveFileWithProgress return false, which Move
            // turns into an exception.
            if (Cancel)
            {
                return MoveCallbackAction.PROGRESS_CANCEL;
            }

            return MoveCallbackAction.PROGRESS_CONTINUE;
        }
    }
}
