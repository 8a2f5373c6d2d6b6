/*
 * Copies one file through the Win32 CopyFileEx call, reporting progress and honouring
 * cancellation. Copy passes the long-path forms of SourceFilePath and DestFilePath to CopyFileEx,
 * which calls CopyProgressHandler back as data moves. The handler raises OnProgressChanged at most
 * once per whole percent and reads the Cancel flag to abort. Cancel is read on every callback, and
 * when it is true after the copy ends the destination file is deleted.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using SQLBackupMaster.Common.Native;
using SQLBackupMaster.Common.Utility;

namespace SQLBackupMaster.Plugin.FolderDestination.Utility
{
    public partial class FileCopier
    {
        public enum CopyFileCallbackAction : uint
        {
            Continue = 0,
            Cancel = 1,
            Stop = 2,
            Quiet = 3,
        }

        [Flags]
        public enum CopyFileFlags : uint
        {
            None = 0x00000000,
            FailIfDestinationExists = 0x00000001,
            Restartable = 0x00000002,
            OpenSourceForWrite = 0x00000004,
            AllowDecryptedDestination = 0x00000008,
            CopyFileSymLink = 0x00000800,
            CopyFileNoBuffering = 0x00001000
        }

        /// <summary>
        /// Last whole percent reported. Copy resets it to 0 so a reused instance reports from the
        /// start again, which also means 0% itself is never sent.
        /// </summary>
        private uint _lastSentProgress = 0;

        private string _sourceFilePath;
        private string _destFilePath;
        private bool _cancel;
        private ProgressChangeDelegate _onProgressChanged;

        private delegate CopyFileCallbackAction CopyProgressRoutine(long totalFileSize,
            long totalBytesTransferred, long streamSize,
            long streamBytesTransferred, int streamNumber,
            CopyCallbackReason callbackReason, nint sourceFile,
            nint destinationFile, nint data);

        /// <summary>
        /// SetLastError lets Copy read the failure code with Marshal.GetLastWin32Error right after
        /// the call returns false.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern bool CopyFileEx(string lpExistingFileName, string lpNewFileName,
            CopyProgressRoutine lpProgressRoutine, nint lpData, ref bool pbCancel,
            CopyFileFlags dwCopyFlags);

        public FileCopier(string source, string dest)
        {
            SourceFilePath = source;
            DestFilePath = dest;
        }

        public string SourceFilePath
        {
            get => _sourceFilePath;
            set => _sourceFilePath = value;
        }

        public string DestFilePath
        {
            get => _destFilePath;
            set => _destFilePath = value;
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

        public void Copy()
        {
            try
            {
                // Local flag handed to CopyFileEx. Cancellation is driven by the callback's return
                // value, taken from the Cancel property.
                var pbCancel = false;

                _lastSentProgress = 0;
                
                // Constructor for a CopyProgressRoutine delegate that points to CopyProgressHandler method.
                if (!CopyFileEx(PathHelper.GetLongPath(SourceFilePath), PathHelper.GetLongPath(DestFilePath),
                        CopyProgressHandler, IntPtr.Zero, ref pbCancel, CopyFileFlags.CopyFileNoBuffering))
                {
                    // A false result covers real failures and also a copy the callback cancelled,
                    // so a cancelled Copy throws too, after the finally block runs.
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                // Runs whether the copy succeeded or threw. If Cancel is true, the destination
                // file is removed even if CopyFileEx had already finished it.
                if (Cancel)
                {
                    if (PathHelper.GetFileExistsLong(DestFilePath))
                    {
                        FileUtils.DeleteFileLong(DestFilePath);
                    }
                }
            }
        }

        private CopyFileCallbackAction CopyProgressHandler(long totalFileSize, long totalBytesTransferred,
            long streamSize, long streamBytesTransferred, int streamNumber, CopyCallbackReason callbackReason,
            nint sourceFile, nint destinationFile, nint data)
        {
            if (callbackReason == CopyCallbackReason.ChunkFinished)
            {
                // Math.Max keeps an empty file from dividing by zero. Example: 250 of 1000 bytes
                // gives 25.0, while 5 of 1000 gives 0.5, which truncates to 0 below.
                var pct = ((double) totalBytesTransferred / Math.Max(totalFileSize, 1)) * 100;
                
                // Truncating to a whole percent throttles events. 0.5% matches the initial 0 and
                // is skipped, 1.0% fires, and later chunks stay silent until 2%.
                if ((uint)pct != _lastSentProgress)
                {
                    _onProgressChanged?.Invoke(this, new ProgressChangeDelegateArgs(pct, totalFileSize, totalBytesTransferred));

                    _lastSentProgress = (uint)pct;
                }
            }

            // Checked on every callback reason, not only on chunk completion, so cancellation
            // takes effect at the next callback of any kind.
            if (Cancel)
            {
                return CopyFileCallbackAction.Cancel;
            }

            return CopyFileCallbackAction.Continue;
        }
    }
}
