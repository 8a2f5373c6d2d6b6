/*
 * Stores backup files in a local or network folder and reads, lists and deletes them there for one
 * backup destination. The constructor normalizes RemoteDir, and every file operation joins it with
 * a file name through CombinePath. Login may authenticate to a UNC or mapped-drive path with
 * stored credentials and sets a flag that Disconnect reads later. UploadFile ensures the folder
 * exists, clears any old target, moves the source when this is the job's last enabled destination,
 * copies it otherwise or when the move fails, then enables ACL inheritance on the result.
 * Transfers report progress and stop on the execution context's cancellation token.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using SQLBackupMaster.Common;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Logging;
using SQLBackupMaster.Common.Native;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Plugin.FolderDestination.Utility;

namespace SQLBackupMaster.Plugin.FolderDestination
{
    public sealed class FolderSession : RemoteSessionBase
    {
        /// <summary>
        /// Set by Login once a username is configured and RemoteDir is UNC or a mapped drive, even
        /// when no password was found or the 1219 conflict was only logged; Disconnect drops the
        /// connection only when it is true.
        /// </summary>
        private bool CreatedNetworkConnection;

        public FolderSession(BackupDestination dest, BackupJobExecutionContext execContext, bool loggingEnabled)
            : base(dest, execContext, loggingEnabled)
        {
            // RemoteDir is kept with the system's delimiter only (a backslash on Windows) and no
            // trailing delimiter. For example "x/y/" becomes "x\y" on Windows.
            RemoteDir = RemoteDir.Replace("/", PathDelimiter.ToString());
            RemoteDir = RemoteDir.TrimEnd(PathDelimiter);
        }

        public override char PathDelimiter
        {
            get { return Path.DirectorySeparatorChar; }
        }

        #region Implementation of RemoteSessionBase

        public override void Connect(out bool allowRetry)
        {
            allowRetry = false;
        }

        /// <summary>
        /// allowRetry is set to true before any step that can throw, so every failure below is
        /// reported as retryable.
        /// </summary>
        public override void Login(out bool allowRetry)
        {
            allowRetry = true;

            dynamic username = BackupDestination.GetSettingOrDefault(BackupDestination.VSETTING_USERNAME, string.Empty);

            if (!string.IsNullOrEmpty(username))
            {
                // Credentials apply only to UNC or mapped-drive paths; for any other path this
                // logs and returns without setting the flag, so Disconnect does nothing.
                if (!FileUtils.IsPathUnc(RemoteDir) && !FileUtils.IsPathMappedDrive(RemoteDir))
                {
                    if (LoggingEnabled)
                    {
                        Log.Instance.Warn(GetType(), ExecContext.BackupJob.Name, ExecContext.BackupJob.ID, @"The folder """ + RemoteDir + @""" was not created due to invalid path.", ExecContext.ContextID);
                    }

                    return;
                }

                // An empty decrypted password falls back to the plain-text setting, which is then
                // encrypted into VSETTING_PASSWORD and removed, so later logins take the encrypted
                // path.
                string password = CryptoHelper.DecryptString(BackupDestination.GetSettingOrDefault(BackupDestination.VSETTING_PASSWORD, string.Empty));

                if (string.IsNullOrEmpty(password))
                {
                    password = BackupDestination.GetSettingOrDefault(BackupDestination.VSETTING_PASSWORD_PLAIN, string.Empty);

                    if (!string.IsNullOrEmpty(password))
                    {
                        BackupDestination.Settings[BackupDestination.VSETTING_PASSWORD] = CryptoHelper.EncryptString(password);
                        BackupDestination.Settings.Remove(BackupDestination.VSETTING_PASSWORD_PLAIN);
                    }
                }


                // With no password at all the connection call is skipped, but the flag is still
                // set below.
                if (!string.IsNullOrEmpty(password))
                {
                    int result;

                    // A non-empty returned string means failure, and result holds the numeric
                    // code.
                    dynamic connectionError = SQLBackupMaster.Common.Native.WindowsNetworking.GetConnectionInfo(RemoteDir, username, password, out result);

                    if (!string.IsNullOrEmpty(connectionError))
                    {
                        // Per the warning text, 1219 means the path is already connected with
                        // other credentials, so it is only logged; any other code aborts the
                        // login.
                        if (result == 1219)
                        {
                            if (LoggingEnabled)
                            {
                                Log.Instance.Warn(GetType(), ExecContext.BackupJob.Name, ExecContext.BackupJob.ID, @"The network path """ + RemoteDir + @""" is already logged in but with different credentials. If the destination folder is inaccessible then the credentials used by the operating system might be different.", ExecContext.ContextID);
                            }
                        }
                        else
                        {
                            throw new Exception(string.Format("An error occurred when getting connection info for folder \"{0}\". {1}", RemoteDir, connectionError));
                        }
                    }
                }

                CreatedNetworkConnection = true;
            }
        }

        public override void UploadFile(string sourcePath, string fileName, out bool wasMoved, out bool allowRetry)
        {
            wasMoved = false;
            allowRetry = true;

            EnsureFolderExists(RemoteDir);

            string remoteFullPath = CombinePath(RemoteDir, fileName);

            // Deleting any old file first means the existence check before the copy only sees a
            // file this upload wrote.
            if (PathHelper.GetFileExistsLong(remoteFullPath))
            {
                FileUtils.DeleteFileLong(remoteFullPath);
            }

            // A move removes the source, so only the last enabled destination moves and the
            // earlier ones leave the file for later copies. With enabled A and B and disabled C,
            // only B moves. With no enabled destinations, LastOrDefault gives null and no move
            // happens.
            if (!ExecContext.BackupJob.Destinations.Any() || BackupDestination.UniqueID == ExecContext.BackupJob.Destinations.LastOrDefault(x => x.IsEnabled)?.UniqueID)
            {
                try
                {
                    FileMover fileMover = new FileMover();

                    // Forwards byte counts to the context and asks the mover to stop once
                    // cancellation is requested.
                    fileMover.OnProgressChanged += (sender, args) =>
                    {
                        ExecContext.FireTransferEvent(args.TotalBytes, args.TransferredBytes, fileName);

                        if (ExecContext.CancellationToken.IsCancellationRequested)
                        {
                            fileMover.Cancel = true;
                        }
                    };

                    fileMover.Move(sourcePath, remoteFullPath);

                    // Counts as moved only if the source is gone and the target exists, so a
                    // partial move still falls through to the copy.
                    wasMoved = !PathHelper.GetFileExistsLong(sourcePath) && PathHelper.GetFileExistsLong(remoteFullPath);
                }
                catch (Win32Exception e)
                {
                    // Win32 failures are swallowed so the copy below can run; code 17 is never
                    // logged, and no warning is written after cancellation.
                    if (e.NativeErrorCode != 17 && LoggingEnabled)
                    {
                        if (!ExecContext.CancellationToken.IsCancellationRequested)
                        {
                            Log.Instance.Warn(GetType(), ExecContext.BackupJob.Name, ExecContext.BackupJob.ID, @"The file was not transferred using move. Source file: """ + sourcePath + @""". Destination file: """ + remoteFullPath + @""". Reason - " + e.GetFullMessage() + @" Operation will continue using copy.", ExecContext.ContextID);
                        }
                    }
                }
            }

            // Checked here so a cancelled move does not go on to start a copy.
            ExecContext.CancellationToken.ThrowIfCancellationRequested();

            // The copy runs only when the move was skipped or failed and nothing reached the
            // target.
            if (!wasMoved && !PathHelper.GetFileExistsLong(remoteFullPath))
            {
                FileCopier fileCopier = new FileCopier(sourcePath, remoteFullPath);

                fileCopier.OnProgressChanged += (sender, args) =>
                {
                    ExecContext.FireTransferEvent(args.TotalBytes, args.TransferredBytes, fileName);

                    if (ExecContext.CancellationToken.IsCancellationRequested)
                    {
                        fileCopier.Cancel = true;
                    }
                };

                fileCopier.Copy();
            }

            // SetAccessRuleProtection(false, false) removes protection so the file inherits its
            // permissions from the destination folder.
            LanguageUtils.IgnoreErrors(() =>
            {
                FileSecurity fSecurity = File.GetAccessControl(remoteFullPath);

                fSecurity.SetAccessRuleProtection(false, false);

                File.SetAccessControl(remoteFullPath, fSecurity);
            });


            // A second check catches cancellation that arrived during the copy or ACL step.
            ExecContext.CancellationToken.ThrowIfCancellationRequested();
        }

        public override void DeletePath(string fileName)
        {
            string remoteFilePath = CombinePath(RemoteDir, fileName);

            FileUtils.DeleteWithDelayedRepeat(remoteFilePath, 8);
        }

        /// <summary>
        /// Without includeUnowned, only files whose names contain this destination's UniqueID are
        /// listed; subfolders are never included, and results are appended to the caller's list.
        /// </summary>
        public override void ListRemoteFiles(List<RemoteFileMetadata> remoteFiles, bool includeUnowned)
        {
            if (PathHelper.GetFileExistsLong(RemoteDir))
            {
                remoteFiles.AddRange(new DirectoryInfo(RemoteDir).EnumerateFiles().Where(x => includeUnowned || x.Name.Contains(BackupDestination.UniqueID)).Select(file => new RemoteFileMetadata(file.Name, file.LastWriteTime, file.Length, false, false)));
            }
        }

        /// <summary>
        /// Unlike ListRemoteFiles, this enumerates without an existence check and records size 0
        /// with the fourth argument true, where files pass false.
        /// </summary>
        public override void ListRemoteFolders(List<RemoteFileMetadata> remoteFolders)
        {
            remoteFolders.AddRange(new DirectoryInfo(RemoteDir).EnumerateDirectories().Select(dir => new RemoteFileMetadata(dir.Name, dir.LastWriteTime, 0, true, false)));
        }

        public override void DownloadFile(string fileName, string targetPath)
        {
            string file = fileName;
            string remoteFilePath = CombinePath(RemoteDir, file);

            // The same copier and cancellation handling as the upload fallback, with source and
            // target reversed.
            FileCopier fileCopier = new FileCopier(remoteFilePath, targetPath);

            fileCopier.OnProgressChanged += (sender, args) =>
            {
                ExecContext.FireTransferEvent(args.TotalBytes, args.TransferredBytes, file);

                if (ExecContext.CancellationToken.IsCancellationRequested)
                {
                    fileCopier.Cancel = true;
                }
            };

            fileCopier.Copy();

            ExecContext.CancellationToken.ThrowIfCancellationRequested();
        }

        public override bool CheckFileExistsGetMetadata(string fileName, RemoteFileMetadata remoteFileMetadata, bool existsOnly = false)
        {
            string remoteFilePath = CombinePath(RemoteDir, fileName);

            // LastMod is filled only when existsOnly is false; a missing file leaves
            // remoteFileMetadata untouched.
            if (PathHelper.GetFileExistsTimedRetry(remoteFilePath, 5))
            {
                if (!existsOnly)
                {
                    remoteFileMetadata.LastMod = PathHelper.GetLastWriteTime(remoteFilePath);
                }

                return true;
            }

            return false;
        }

        public override void Disconnect()
        {
            if (CreatedNetworkConnection)
            {
                SQLBackupMaster.Common.Native.WindowsNetworking.DisconnectRemote(RemoteDir);
            }
        }

        /// <summary>
        /// CreateDirectory also makes missing parent folders; a failure is rethrown with the
        /// destination ID and the original full message, but not as an inner exception.
        /// </summary>
        public void EnsureFolderExists(string folderPath)
        {
            if (!Directory.Exists(folderPath))
            {
                try
                {
                    Directory.CreateDirectory(folderPath);
                }
                catch (Exception e)
                {
                    throw new Exception("Destination #" + BackupDestination.ID + @" could not create folder """ + folderPath + @""". " + e.GetFullMessage());
                }
            }
        }

        #endregion
    }
}
