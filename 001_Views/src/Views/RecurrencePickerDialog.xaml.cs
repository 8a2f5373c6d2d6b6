/*
 * Offers a list of preset backup schedules. Clicking an item copies that preset's full,
 * differential and transaction log settings into the public Schedule field and closes the dialog
 * with a true result. The caller reads Schedule after ShowDialog returns.
 */
using System.Windows.Input;
using Telerik.Windows.Controls;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;

namespace Views
{
    /// <summary>
    /// Interaction logic for RecurrencePickerDialog.xaml
    /// </summary>
    public sealed partial class RecurrencePickerDialog
    {
        // the Schedule is the output we are going to use
        public BackupSchedule Schedule = new BackupSchedule();

        public RecurrencePickerDialog()
        {
            this.InitializeComponent();
        }

        private void CommandBinding_Executed_Help(object sender, ExecutedRoutedEventArgs e)
        {
            HelpHelper.ShowTopic("Manage_Schedules.htm");
        }

        private void recomendedSchedule_Click(object sender, MouseButtonEventArgs e)
        {
            // A click on an item without a Tag is ignored and leaves the dialog open.
            if ((sender as RadListBoxItem)?.Tag == null)
                return;

            // The Tag text must match a case label exactly. An unknown tag changes nothing in
            // Schedule but still closes the dialog with a true result.
            switch (((RadListBoxItem)sender).Tag.ToString())
            {
                case "Weekly Full":
                    this.Schedule.FullBackupsEnabled = true;
                    // Intervals are in hours, so 7 * 24 = 168 hours gives one full backup per
                    // week.
                    this.Schedule.FullBackupIntervalHours = 7 * 24;
                    this.Schedule.DifferentialBackupsEnabled = true;
                    this.Schedule.DifferentialBackupIntervalHours = 1 * 24;
                    // Fields that a preset does not assign, such as the transaction log interval
                    // here, keep whatever values Schedule already had.
                    this.Schedule.TransLogBackupsEnabled = false;
                    break;
                case "Daily Full":
                    this.Schedule.FullBackupsEnabled = true;
                    this.Schedule.FullBackupIntervalHours = 1 * 24;
                    this.Schedule.DifferentialBackupsEnabled = false;
                    this.Schedule.TransLogBackupsEnabled = false;
                    break;
                case "Daily Full, 4 Hourly Differential":
                    this.Schedule.FullBackupsEnabled = true;
                    this.Schedule.FullBackupIntervalHours = 1 * 24;
                    this.Schedule.DifferentialBackupsEnabled = true;
                    this.Schedule.DifferentialBackupIntervalHours = 4;
                    this.Schedule.TransLogBackupsEnabled = false;
                    break;
                case "Hourly Translog":
                    this.Schedule.FullBackupsEnabled = true;
                    this.Schedule.FullBackupIntervalHours = 1 * 24;
                    this.Schedule.DifferentialBackupsEnabled = true;
                    this.Schedule.DifferentialBackupIntervalHours = 4;
                    this.Schedule.TransLogBackupsEnabled = true;
                    this.Schedule.TransLogBackupIntervalHours = 1;
                    break;
                case "Every 15 Minutes Translog":
                    this.Schedule.FullBackupsEnabled = true;
                    this.Schedule.FullBackupIntervalHours = 1 * 24;
                    this.Schedule.DifferentialBackupsEnabled = true;
                    this.Schedule.DifferentialBackupIntervalHours = 2;
                    this.Schedule.TransLogBackupsEnabled = true;
                    // Zero hours plus 15 minutes gives a 15-minute transaction log interval. The
                    // hourly preset above sets only the hours, to 1, and leaves the minutes
                    // unchanged.
                    this.Schedule.TransLogBackupIntervalHours = 0;
                    this.Schedule.TransLogBackupIntervalMins = 15;
                    break;
            }

            // WPF throws when DialogResult is set on a window that was not opened with ShowDialog,
            // so the assignment is passed to IgnoreErrors instead of being made directly.
            LanguageUtils.IgnoreErrors(() =>
            {
                this.DialogResult = true;
            });
        }
    }
}
