/*
 * Edits one BackupSchedule through a BackupScheduleViewModel that wraps the model passed in. OK
 * checks that a start time is picked, then asks the user to confirm if the differential or
 * transaction log interval fails its check, and only then closes with a true result. The preset
 * and defaults buttons change the same view model in place.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using SQLBackupMaster;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.ViewModels;

namespace Dialogs
{
    [Guid("E8383DAE-1B28-47DC-AB3F-92B9709C6E98")]
    public sealed partial class BackupScheduleWindow2
    {
	    public BackupScheduleWindow2(BackupSchedule model)
		{
			InitializeComponent();

			DataContext = new BackupScheduleViewModel(model);
		}
		private BackupScheduleViewModel ViewModel => (BackupScheduleViewModel)DataContext;

        private void ButtonOk_OnClick(object sender, RoutedEventArgs e)
        {
			// With no start time picked, the dialog stays open.
			if (!StartTimePicker.SelectedValue.HasValue)
			{
				MessageBoxHelper.ShowGenericError(Strings.MustSyncBackupSchedules);
				return;
			}


			// A No answer keeps the dialog open for editing; Yes moves on to the transaction log
			// check, so both warnings can appear in turn.
			if (!ViewModel.IsDifferentialIntervalValid() &&
				MessageBox.Show(this, Strings.NoDifferentialWarning, GlobalStrings.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
			{
				return;
			}

			if (!ViewModel.IsTransLogIntervalValid() &&
				MessageBox.Show(this, Strings.NoTransactionLogWarning, GlobalStrings.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
			{
				return;
			}

			// WPF throws when DialogResult is set on a window not shown with ShowDialog, so the
			// assignment runs inside LanguageUtils.IgnoreErrors.
			LanguageUtils.IgnoreErrors(() =>
				{
					DialogResult = true;
                    return DialogResult;
				});
        }

        private void CommandBindingScheduleView_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
			HelpHelper.ShowTopic(Constants.HelpTopicBackupScheduleEditView);
        }


        private void ButtonHelp_OnClick(object sender, RoutedEventArgs e)
        {
	        HelpHelper.ShowTopic(Constants.HelpTopicBackupScheduleEditView);
        }


		
		private void DropDown_Click(object sender, RoutedEventArgs e)
		{
			var presetWindow = new BackupScheduleWindow() { Owner = this };
			// The schedule from the preset window is applied only when that window returns true; a
			// cancelled preset leaves the current values alone.
			if (presetWindow.ShowDialog() == true)
			{
				var vm = DataContext as BackupScheduleViewModel;
				vm?.SyncToPreset(presetWindow.schedule);
			}
		}

		private void SetDefaults_Click(object sender, RoutedEventArgs e)
		{
			if (MessageBox.Show(this, Strings.ScheduleDefaultsAgree, Strings.ScheduleDefaultsTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				var vm = DataContext as BackupScheduleViewModel;
				vm?.LoadDefaults();
			}
		}
    }
}
