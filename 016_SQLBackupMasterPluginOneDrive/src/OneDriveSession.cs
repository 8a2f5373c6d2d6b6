/*
 * Adapts OneDriveSessionBase for this plugin. The constructor normalizes the remote folder path
 * after the base constructor has set it, and access tokens come from an AuthHelper that reads the
 * destination and the global settings.
 */
using System;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.OneDriveBase;

namespace SQLBackupMaster.Plugin.OneDrive
{
    public sealed class OneDriveSession : OneDriveSessionBase
    {
        private readonly AuthHelper _authHelper;

        public OneDriveSession(BackupDestination dest, BackupJobExecutionContext execContext, bool loggingEnabled)
            : base(dest, execContext, loggingEnabled)
        {
            _authHelper = new AuthHelper();
            // For example, with PathDelimiter as '/', "\Backups\Daily\" becomes "/Backups/Daily/"
            // and then "Backups/Daily".
            RemoteDir = RemoteDir.Replace("\\", PathDelimiter.ToString());
            RemoteDir = RemoteDir.TrimStart(PathDelimiter).TrimEnd(PathDelimiter);
        }

        public override string GetAccessToken()
        {
            return _authHelper.GetAccessToken(BackupDestination, ExecContext.GlobalSettings);
        }
    }
}
