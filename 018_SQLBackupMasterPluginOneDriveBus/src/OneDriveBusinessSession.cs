using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.OneDriveBase;

namespace SQLBackupMaster.Plugin.OneDriveBusinessDestination
{
    public sealed class OneDriveBusinessSession : OneDriveSessionBase
    {
        private readonly AuthHelper _authHelper;

        public OneDriveBusinessSession(BackupDestination dest, BackupJobExecutionContext execContext, bool loggingEnabled)
            : base(dest, execContext, loggingEnabled)
        {
            _authHelper = new AuthHelper();
            // Every occurrence of the destination's RemoteDir inside RemoteDir is replaced by a
            // single delimiter. Delimiters are then trimmed from both ends, so the path carries no
            // leading or trailing separator.
            RemoteDir = RemoteDir.Replace(Dest.RemoteDir, PathDelimiter.ToString());
            RemoteDir = RemoteDir.TrimStart(PathDelimiter).TrimEnd(PathDelimiter);
        }

        public override string GetAccessToken()
        {
            return _authHelper.GetAccessToken(BackupDestination, ExecContext.GlobalSettings);
        }
    }
}
