/*
 * Edits a BackupSchedule through a ScheduleViewModel bound as DataContext. Saving requires a start
 * date. Invalid differential or transaction-log intervals only warn: Yes continues and No keeps
 * the dialog open. A recurrence picker can overwrite the schedule settings, and reset asks for
 * confirmation first.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using SQLBackupMaster.Common;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using Telerik.Windows.Controls;

namespace Views;

[Guid("E8383DAE-1B28-47DC-AB3F-92B9709C6E98")]
public sealed partial class ScheduleEditorWindow
{
    public ScheduleEditorWindow(BackupSchedule schedule)
    {
        InitializeComponent();
        // The view model wraps the passed schedule; GetViewModel casts DataContext back and throws
        // if it has been replaced by another type.
        DataContext = new ScheduleViewModel(schedule);
    }

    private ScheduleViewModel GetViewModel()
    {
        return (ScheduleViewModel)DataContext;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // A missing start date is a hard stop, with no option to continue.
        if (!StartDatePicker.SelectedValue.HasValue)
        {
            var message = TextTable.Lookup(-1222822704);
            MessageBoxHelper.ShowGenericError(message, false);
            return;
        }

        if (!GetViewModel().IsDifferentialIntervalValid())
        {
            var message = TextTable.Lookup(-1222822738);

            if (MessageBox.Show(this, message, GlobalStrings.ApplicationName,
                    MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
            {
                return;
            }
        }

        if (!GetViewModel().IsTransLogIntervalValid())
        {
            var message = TextTable.Lookup(-1222822627);

            if (MessageBox.Show(this, message, GlobalStrings.ApplicationName,
                    MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
            {
                return;
            }
        }

        // Reached only when every check passed or the user chose Yes on each warning shown.
        LanguageUtils.IgnoreErrors(() =>
        {
            this.DialogResult = true;
        });
    }

    private void HelpCommand_Executed(object sender,
        ExecutedRoutedEventArgs e)
    {
        HelpHelper.ShowTopic(TextTable.Lookup(-1222822499));
    }

    private void HelpButton_Click(object sender, RoutedEventArgs e)
    {
        HelpHelper.ShowTopic(TextTable.Lookup(-1222822499));
    }

    private void RecurrenceButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new RecurrencePickerDialog { Owner = this };
        var result = dialog.ShowDialog();

        // Settings are copied only when the picker returns true; cancelling leaves the schedule
        // unchanged.
        if (result == true)
        {
            if (DataContext is ScheduleViewModel viewModel)
            {
                viewModel.CopyScheduleSettings(dialog.Schedule);
            }
        }
    }

    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                TextTable.Lookup(-1222822489), TextTable.Lookup(-1222832805), MessageBoxButton.YesNo, MessageBoxImage.Question) ==
            MessageBoxResult.Yes)
        {
            if (DataContext is ScheduleViewModel viewModel)
            {
                viewModel.ResetSchedule();
            }
        }
    }

    private void TabControl_SelectionChanged(object sender,
        RadSelectionChangedEventArgs e)
    {
        // Focus is deferred to ApplicationIdle so it runs after the tab switch has finished being
        // processed.
        Dispatcher.BeginInvoke(() =>
        {
            (sender as RadTabControl)?.Focus();
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }
}
