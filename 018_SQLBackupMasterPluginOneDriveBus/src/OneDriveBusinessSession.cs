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
            // Backslashes become the path delimiter. Delimiters are then trimmed from both ends, so
            // the path carries no leading or trailing separator.
            RemoteDir = RemoteDir.Replace("\\", PathDelimiter.ToString());
            RemoteDir = RemoteDir.TrimStart(PathDelimiter).TrimEnd(PathDelimiter);
        }

        public override string GetAccessToken()
        {
            return _authHelper.GetAccessToken(BackupDestination, ExecContext.GlobalSettings);
        }
    }
}
