/*
 * Checks that ViewModelDestSettingsAuth holds edits apart from the BackupDestination until
 * CommitChanges. Committing an enabled Log backup appends it after Full in BackupTypes. It also
 * checks that a new screen for a destination with no stored sign-in reports IsAuthorized false.
 */
using System.Collections.Generic;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.UI;
using Xunit;

namespace SQLBackupMaster.Tests.Plugins
{
    /// <summary>
    /// The settings view model every destination window edits: a copy that reaches the destination
    /// only on CommitChanges.
    /// </summary>
    public class DestinationSettingsTests
    {
        [Fact]
        public void EditsReachTheDestinationOnlyOnCommitAndAnAccountNeverConnectedStaysUnconnected()
        {
            var dest = new BackupDestination { ID = "DropBoxDestination", BackupTypes = new List<DatabaseBackupType> { DatabaseBackupType.Full } };
            var screen = new ViewModelDestSettingsAuth(dest);

            screen.EnableBackupTypeLog = true;
            // Before the commit, the destination's list is unchanged.
            Assert.Equal(new List<DatabaseBackupType> { DatabaseBackupType.Full }, dest.BackupTypes);

            screen.CommitChanges();
            Assert.Equal(new List<DatabaseBackupType> { DatabaseBackupType.Full, DatabaseBackupType.Log }, dest.BackupTypes);
            Assert.False(new ViewModelDestSettingsAuth(dest).IsAuthorized);
        }
    }
}
