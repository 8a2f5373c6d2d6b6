/*
 * Lets the user pick a preset backup schedule by clicking a list item, and writes that preset into
 * the public schedule field, which the caller reads after the dialog returns. The clicked item's
 * Tag text is compared with strings from StringTable, and the matching branch sets the enable
 * flags and intervals. Any item with a Tag closes the dialog with a true result. A Tag that
 * matches no preset leaves schedule unchanged.
 */
using System.Windows.Input;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using Telerik.Windows.Controls;

namespace Dialogs
{
    /// <summary>
    ///     Dialog which allows user to pick one of the predefined backup schedules
    /// </summary>
    public sealed partial class BackupScheduleWindow
    {
        /// <summary>
        ///     Stores schedule which is selected by user
        /// </summary>
        public BackupSchedule schedule = new BackupSchedule();

        /// <summary>
        ///     Initializes the window
        /// </summary>
        public BackupScheduleWindow()
        {
            InitializeComponent();
        }

        #region Event handlers

        private void OnHelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            HelpHelper.ShowTopic(StringTable.Get(1409325725));
        }

        /// <summary>
        /// A sender that is not a RadListBoxItem, or an item without a Tag, is ignored and the
        /// dialog stays open.
        /// </summary>
        private void OnPresetItemMouseUp(object sender, MouseButtonEventArgs e)
        {
            var item = sender as RadListBoxItem;
            if (item?.Tag == null)
            {
                return;
            }

            // Presets are matched on the Tag's string form; string == is ordinal, so the match is
            // exact and case-sensitive.
            var preset = item.Tag.ToString();
            if (preset == StringTable.Get(1409329617))
            {
                schedule.FullBackupsEnabled = true;
                schedule.FullBackupIntervalHours = 168;
                schedule.DifferentialBackupsEnabled = true;
                schedule.DifferentialBackupIntervalHours = 24;
                schedule.TransLogBackupsEnabled = false;
            }
            else if (preset == StringTable.Get(1409329628))
            {
                // Each branch sets only the fields it needs, so a branch that disables
                // differential backups leaves DifferentialBackupIntervalHours at its earlier
                // value.
                schedule.FullBackupsEnabled = true;
                schedule.FullBackupIntervalHours = 24;
                schedule.DifferentialBackupsEnabled = false;
                schedule.TransLogBackupsEnabled = false;
            }
            else if (preset == StringTable.Get(1409329646))
            {
                schedule.FullBackupsEnabled = true;
                schedule.FullBackupIntervalHours = 24;
                schedule.DifferentialBackupsEnabled = true;
                schedule.DifferentialBackupIntervalHours = 4;
                schedule.TransLogBackupsEnabled = false;
            }
            else if (preset == StringTable.Get(1409329538))
            {
                schedule.FullBackupsEnabled = true;
                schedule.FullBackupIntervalHours = 24;
                schedule.DifferentialBackupsEnabled = true;
                schedule.DifferentialBackupIntervalHours = 4;
                schedule.TransLogBackupsEnabled = true;
                schedule.TransLogBackupIntervalHours = 1;
            }
            else if (preset == StringTable.Get(1409329555))
            {
                schedule.FullBackupsEnabled = true;
                schedule.FullBackupIntervalHours = 24;
                schedule.DifferentialBackupsEnabled = true;
                schedule.DifferentialBackupIntervalHours = 2;
                schedule.TransLogBackupsEnabled = true;
                // Hours is set to 0 so that the 15-minute value alone gives the interval; the
                // other branches never touch TransLogBackupIntervalMins.
                schedule.TransLogBackupIntervalHours = 0;
                schedule.TransLogBackupIntervalMins = 15;
            }

            // Setting DialogResult closes a window opened with ShowDialog, and WPF throws if the
            // window was shown modelessly; the assignment runs inside IgnoreErrors.
            LanguageUtils.IgnoreErrors(() => DialogResult = true);
        }

        #endregion
    }
}
