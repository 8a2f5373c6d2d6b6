using System;
using System.Collections.Generic;
using System.Linq;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Data.Reporting;

/// <summary>
/// What the scheduled report window edits: how the report is delivered, by e-mail to a list of
/// addresses and/or as an export file in a folder. Edits go straight into the report, which the
/// caller hands in as a copy.
/// </summary>
public sealed class ScheduleInfo : ViewModelBase
{
    public ScheduleInfo(ScheduledReport scheduledReport)
    {
        ScheduledReport = scheduledReport;
    }

    public ScheduledReport ScheduledReport { get; }

    /// <summary>
    /// The recipients as one text; setting it replaces the report's list with the addresses
    /// separated by ',' or ';', trimmed.
    /// </summary>
    public string EmailAddresses
    {
        get => ScheduledReport.RecipientsString;
        set
        {
            ScheduledReport.RecipientEmailAddresses.Clear();
            ScheduledReport.RecipientEmailAddresses.AddRange((value ?? string.Empty)
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(address => address.Trim())
                .Where(address => address.Length != 0));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The months (1 to 12) that the month check rows tick.
    /// </summary>
    public List<int> MonthsOfYear { get; } = new List<int>();

    public string SaveExportFilePath
    {
        get => ScheduledReport.SaveExportFilePath;
        set
        {
            ScheduledReport.SaveExportFilePath = value;
            OnPropertyChanged();
        }
    }
}
