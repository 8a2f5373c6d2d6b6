/*
 * Backs a log viewer: it lists event sources (an all-events entry, one per backup job from the
 * service, then two fixed sources), reads entries for a date window through LogReader, groups them
 * by context ID into LogEntryGroup rows and shows them through a filtered ListCollectionView.
 * Level toggles and the selected source only refilter the loaded rows via RefreshView. Start date,
 * end date and named date range changes re-read the log through LoadLogs and are saved to the user
 * settings registry. The view must exist before the source and date range are set, since their
 * setters refresh or reload it.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SQLBackupMaster.Common.Logging;
using SQLBackupMaster.Common.UI.Messages;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.ServiceClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Xml;

public sealed class LogViewModel : ViewModelBase
{
    private LogEventSource selectedEventSource;
    private readonly LogReader logReader = new LogReader();
    private readonly RelayCommand copyErrorDetailsCommand;
    /// <summary>
    /// Backing list of grouped rows; viewSource wraps it, and every count and the window title are
    /// read through that filtered view, not from this list.
    /// </summary>
    private readonly RangeObservableCollection<LogEntryGroup> logEntryGroups = new RangeObservableCollection<LogEntryGroup>();
    private ListCollectionView viewSource;
    /// <summary>
    /// Raw selection text; the public getter substitutes placeholder constants when the view is
    /// empty or this is empty.
    /// </summary>
    private string selectedLogEventText = string.Empty;
    private List<LogEventSource> eventSources;
    private bool showErrors;
    private bool showSuccesses;
    private bool showWarnings;
    private DateTime startDate;
    private DateTime endDate;
    private readonly List<string> dateRangeList;
    private string selectedDateRange = string.Empty;
    private long usedSpace;

    public LogViewModel(string initialEventSourceId, DateTime? availableStartDate)
    {
        this.EventSources = new List<LogEventSource>();

        this.viewSource = new ListCollectionView(this.logEntryGroups);
        // Items that are not a LogEntryGroup always pass. Groups at levels other than Error, Warn
        // or Info are never hidden by the toggles. A selected source with an empty SourceID, such
        // as the all-events entry, disables the source test.
        this.ViewSource.Filter += (by) =>
        {
            var entryGroup = by as LogEntryGroup;
            if (entryGroup != null)
            {
                if (!this.ShowErrors && entryGroup.Level == log4net.Core.Level.Error)
                    return false;
                if (!this.ShowWarnings && entryGroup.Level == log4net.Core.Level.Warn)
                    return false;
                if (!this.ShowSuccesses && entryGroup.Level == log4net.Core.Level.Info)
                    return false;

                if (this.SelectedEventSource != null
                    && !string.IsNullOrEmpty(this.SelectedEventSource.SourceID)
                    && !this.SelectedEventSource.SourceID.Equals(entryGroup.SourceID))
                {
                    return false;
                }
            }
            return true;
        };

        // The backing fields start false, so each of these sets passes its change check and calls
        // RefreshView on the still-empty view.
        this.ShowErrors = true;
        this.ShowSuccesses = true;
        this.ShowWarnings = true;

        this.UsedSpace = 0;

        this.copyErrorDetailsCommand = new RelayCommand(CopyErrorDetailsCommand_Executed);

        // Selects the source whose ID matches initialEventSourceId, or falls back to the
        // all-events entry, which triggers RefreshView; the view must already exist here.
        this.LoadEventSources(initialEventSourceId);


        // Setup date range
        this.dateRangeList = NamedDateRange.GetDateRangeList();
        // The custom entry is appended last, which the explicit start date branch relies on when
        // it picks DateRangeList.Last().
        this.DateRangeList.Add(Constants.CustomDateRange);

        if (availableStartDate.HasValue)
        {
            // Fields are written directly, so no reload and no registry save happen yet; the later
            // SelectedDateRange set performs the single load. With start and end on the same day,
            // LoadLogs keeps groups from 00:00 to 23:59:59 of that day.
            this.startDate = availableStartDate.Value;
            this.endDate = availableStartDate.Value;

            // always Custom Date Range!
            this.SelectedDateRange = this.DateRangeList.Last();
        }
        else
        {
            DateTime dtStartDate = UserSettingsRegistry.LogViewStartDate;
            DateTime dtEndDate = UserSettingsRegistry.LogViewEndDate;
            // A DateTime.MinValue from the registry is treated as unset and replaced by the
            // current time.
            this.startDate = (dtStartDate == DateTime.MinValue) ? DateTime.Now : dtStartDate;
            this.endDate = (dtEndDate == DateTime.MinValue) ? DateTime.Now : dtEndDate;

            // A named range makes VerifyDateRange overwrite the dates just read. If the stored
            // value equals the field's initial empty string, the change check skips and no logs
            // are loaded here.
            this.SelectedDateRange = UserSettingsRegistry.LogViewSelectedDateRange;
        }
    }

    public RelayCommand CopyErrorDetailsCommand => this.copyErrorDetailsCommand;

    /// <summary>
    /// Reads through the property getter, so with no rows or no selection the placeholder constant
    /// is what gets checked and copied.
    /// </summary>
    private void CopyErrorDetailsCommand_Executed()
    {
        if (!string.IsNullOrEmpty(this.SelectedLogEventText))
            LanguageUtils.IgnoreErrors(() => { Clipboard.SetText(SelectedLogEventText); });
    }

    /// <summary>
    /// ViewSource.Count counts only rows that pass the current filter.
    /// </summary>
    public string WindowTitle => string.Format(ResourceStrings.MsgTitleLogView(), this.ViewSource.Count);

    public string UsedSpaceString => SQLBackupMaster.Data.Utility.DataFormatHelper.GetFileSizeString(this.UsedSpace);

    public string SuccessCount
    {
        get
        {
            // Counts only visible rows, so with ShowSuccesses off this reads "(0)"; FormatLogCount
            // caps the number shown.
            return "(" + FormatLogCount(this.ViewSource.Cast<LogEntryGroup>().Count(by => by.Level == log4net.Core.Level.Info)) + ")";
        }
    }

    public string WarnCount
    {
        get
        {
            return "(" + FormatLogCount(this.ViewSource.Cast<LogEntryGroup>().Count(by => by.Level == log4net.Core.Level.Warn)) + ")";
        }
    }

    public string ErrorCount
    {
        get
        {
            return "(" + FormatLogCount(this.ViewSource.Cast<LogEntryGroup>().Count(by => by.Level == log4net.Core.Level.Error)) + ")";
        }
    }

    /// <summary>
    /// Each get builds a new command instance; every toggle goes through its property setter, which
    /// refilters.
    /// </summary>
    public ICommand ToggleShowSuccessesCommand => new Telerik.Windows.Controls.DelegateCommand(a => { this.ShowSuccesses = !this.ShowSuccesses; });
    public ICommand ToggleShowWarningsCommand => new Telerik.Windows.Controls.DelegateCommand(a => { this.ShowWarnings = !this.ShowWarnings; });
    public ICommand ToggleShowErrorsCommand => new Telerik.Windows.Controls.DelegateCommand(a => { this.ShowErrors = !this.ShowErrors; });
    /// <summary>
    /// Passing true makes LoadLogs clear the current rows before reloading.
    /// </summary>
    public ICommand RefreshLogsCommand => new Telerik.Windows.Controls.DelegateCommand(a => { this.LoadLogs(true); });
    /// <summary>
    /// The view handles collapsing through the messenger; this view model holds no expansion state.
    /// </summary>
    public ICommand CollapseAllCommand => new Telerik.Windows.Controls.DelegateCommand(a => { CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new ViewCommandMessage("CollapseAll", null)); });
    public ICommand ExpandAllCommand => new Telerik.Windows.Controls.DelegateCommand(a => { CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new ViewCommandMessage("ExpandAll", null)); });

    public long UsedSpace
    {
        get
        {
            return this.usedSpace;
        }
        set
        {
            if (this.usedSpace != value)
            {
                this.usedSpace = value;
                this.OnPropertyChanged("UsedSpace");
            }
        }
    }

    public ListCollectionView ViewSource => this.viewSource;

    /// <summary>
    /// 999 gives "999" and 1000 gives "999+".
    /// </summary>
    private static string FormatLogCount(int count)
    {
        if (count <= 999)
            return string.Format("{0}", count);

        return string.Format("{0}+", 999);
    }

    /// <summary>
    /// WindowTitle, SuccessCount, WarnCount and ErrorCount are re-announced here on a filter
    /// change.
    /// </summary>
    private void RefreshView()
    {
        this.ViewSource.Refresh();
        this.OnPropertyChanged("WindowTitle");
        this.OnPropertyChanged("SuccessCount");
        this.OnPropertyChanged("WarnCount");
        this.OnPropertyChanged("ErrorCount");
    }

    /// <summary>
    /// Returns without doing anything if no source is selected. Despite its name, the flag only
    /// decides whether the list is cleared up front; a WaitCursor is created on every call.
    /// </summary>
    public void LoadLogs(bool showWaitCursor)
    {
        if (this.SelectedEventSource == null)
            return;

        if (showWaitCursor)
            this.logEntryGroups.Clear();

        List<LogEntry> allEntries = new List<LogEntry>();

        using (WaitCursor cursor = new WaitCursor())
        {
            DateTime dtStart = this.StartDate.Date;
            // The end is widened to 23:59:59 of its day, so an end date at noon still includes
            // that whole afternoon. MaxValue is left as is.
            DateTime dtEnd = (this.EndDate == DateTime.MaxValue) ? this.EndDate : new DateTime(this.EndDate.Year, this.EndDate.Month, this.EndDate.Day, 23, 59, 59);

            // The read covers one extra day on each side; the final TimeStamp filter trims groups
            // back to the exact range. The MinValue and MaxValue guards avoid the out-of-range
            // exception AddDays would throw.
            DateTime dtAdjustedStartDateTime = (dtStart == DateTime.MinValue) ? dtStart : dtStart.AddDays(-1);
            DateTime dtAdjustedEndDateTime = (dtEnd == DateTime.MaxValue) ? dtEnd : dtEnd.AddDays(1);
            
            long usedSpace;
            this.logReader.GetLogEntries(allEntries, dtAdjustedStartDateTime, dtAdjustedEndDateTime, this.SelectedEventSource, out usedSpace, false);
            // Goes through the property so the change is announced; UsedSpaceString is announced
            // separately at the end.
            this.UsedSpace = usedSpace;

            // Sorting by ContextID, then EntryID descending, makes each group's LogEntries list
            // fill in descending EntryID order.
            allEntries =
                allEntries.AsParallel().OrderBy(la => la.ContextID).ThenByDescending(la => la.EntryID).ToList();

            Dictionary<string, LogEntryGroup> items = new Dictionary<string, LogEntryGroup>();
            // Entries with a null or empty ContextID are dropped and appear in no group.
            foreach (LogEntry le in allEntries.Where(la => !string.IsNullOrEmpty(la.ContextID)))
            {
                LogEntryGroup entry;
                if (!items.TryGetValue(le.ContextID, out entry))
                {
                    // The group title starts as the SourceName of the first entry seen for the
                    // context, which is the one with the highest EntryID.
                    entry = new LogEntryGroup {Message = le.SourceName};
                    items.Add(le.ContextID, entry);
                }
                entry?.LogEntries.Add(le);
            }

            foreach (LogEntryGroup entry in items.Values.Where(lg => lg != null))
            {
                // FormatMessage appends to Message, so it must run once per group; each call of
                // LoadLogs builds fresh groups.
                FormatMessage(entry);
            }

            // Only groups whose TimeStamp falls in the exact range are kept, newest first.
            this.logEntryGroups.AddRange(
                items.Values.Where(a => dtStart <= a.TimeStamp && a.TimeStamp <= dtEnd).AsParallel().OrderByDescending(le => le.TimeStamp), true);
        }

        // The UsedSpace setter announces only UsedSpace, so the derived string is announced here
        // along with the counts.
        this.OnPropertyChanged("WindowTitle");
        this.OnPropertyChanged("SuccessCount");
        this.OnPropertyChanged("WarnCount");
        this.OnPropertyChanged("ErrorCount");
        this.OnPropertyChanged("UsedSpaceString");
    }

    private static void FormatMessage(LogEntryGroup p)
    {
        // With BackupType set, the type and elapsed value are appended in parentheses after
        // Constants.Space; for example, Full and 00:05 end the message with "(Full - 00:05)".
        p.Message = !string.IsNullOrEmpty(p.BackupType)
            ? p.Message + Constants.Space + "(" + p.BackupType + " - " + p.Elapsed + ")"
            : p.Message + " - " + p.Elapsed + ")";
    }

    /// <summary>
    /// Writes every loaded group that matches the selected source; the level toggles are ignored,
    /// so hidden levels are still exported. XmlWriterSettings leaves CloseOutput false, so the
    /// caller's stream stays open after the writer is disposed.
    /// </summary>
    public void ExportXml(Stream stream)
    {
        XmlWriterSettings settings = new XmlWriterSettings
        {
            Indent = false,
            OmitXmlDeclaration = true,
            CheckCharacters = false,
            Encoding = Encoding.UTF8
        };

        using (XmlWriter w = XmlWriter.Create(stream, settings))
        {
            w.WriteStartDocument();
            
            // OmitXmlDeclaration stops WriteStartDocument from writing a declaration, so this
            // stylesheet instruction is the first thing in the output.
            w.WriteRaw("<?xml-stylesheet type=\"text/xsl\" href=\"LogStyle4.xslt\"?>");

            w.WriteStartElement("root");

            w.WriteStartElement("HEADER");
            w.WriteElementString("MAIN", GlobalStrings.ProductNameAndVersion);

            w.WriteStartElement("COMMENT");

            // write as one single line
            w.WriteString("This file contains the events shown in the Log View window. "); 
            w.WriteString("It is a table-like structure, with each row an 'event' from our ");
            w.WriteString("'SQLServerBackup.log'.  The '<DETAILS>' element can contain ");
            w.WriteString("embedded customer identifying information (like file names) ");
            w.WriteString("so you should view this information to determine whether you ");
            w.WriteString("feel comfortable sending it.");

            w.WriteEndElement(); // COMMENT
            w.WriteEndElement(); // HEADER

            w.WriteStartElement("PROPERTIES");

            w.WriteStartElement("MACHINE");
            w.WriteAttributeString("name", "COMPUTER");
            w.WriteElementString("MAIN", GlobalStrings.ProductNameAndVersion);
            w.WriteElementString("DETAILS", string.Format("{0:g}", DateTime.Now));
            w.WriteEndElement(); // MACHINE

            w.WriteStartElement("MESSAGES");

            // Iterates the backing list, not the filtered view; the source test below repeats the
            // view's source filter.
            foreach (LogEntryGroup pLogEntry in this.logEntryGroups)
            {
                if (this.SelectedEventSource != null
                    && !string.IsNullOrEmpty(this.SelectedEventSource.SourceID)
                    && pLogEntry.SourceID != this.SelectedEventSource.SourceID)
                {
                    continue; // skip it
                }

                string level;
                if (pLogEntry.Level == log4net.Core.Level.Error)
                    level = "ERROR";
                else if (pLogEntry.Level == log4net.Core.Level.Warn)
                    level = "WARNING";
                else
                    level = "INFORMATION";

                w.WriteStartElement("DETAILS");
                w.WriteAttributeString("name", "NEW");

                w.WriteStartElement("MAIN");
                w.WriteAttributeString("name", level);
                w.WriteString(pLogEntry.Message);
                // WriteFullEndElement writes an explicit closing tag even when the message is
                // empty.
                w.WriteFullEndElement();

                if (pLogEntry.LogEntries.Count > 0)
                {
                    w.WriteStartElement("MESSAGES");
                    foreach (LogEntry log in pLogEntry.LogEntries)
                    {
                        string logLevel;
                        logLevel = log.Level == log4net.Core.Level.Error ? "ERROR" : log.Level == log4net.Core.Level.Warn ? "WARNING" : "INFORMATION";

                        w.WriteStartElement("DETAILS");
                        w.WriteAttributeString("name", "INFO-" + logLevel);
                        // Each child row is prefixed with its timestamp to the millisecond.
                        w.WriteString(string.Format("{0:dd MMM yyyy HH:mm:ss.fff} - {1}", log.TimeStamp, log.Message));
                        w.WriteEndElement(); 
                    }
                    w.WriteFullEndElement(); 
                }

                w.WriteEndElement(); // DETAILS
            }

            // An explicit closing tag is written even when no group was written.
            w.WriteFullEndElement(); // MESSAGES

            w.WriteEndElement(); // PROPERTIES

            w.WriteEndElement(); // root
            w.WriteEndDocument();
            w.Flush();
        }
    }

    public string SelectedLogEventText
    {
        get
        {
            // The order of checks matters: an empty view reports no rows even if stale selection
            // text is stored.
            if (this.ViewSource.Count == 0)
                return Constants.NoRowsText;

            if (!string.IsNullOrEmpty(this.selectedLogEventText))
                return this.selectedLogEventText;

            return Constants.NoSelectionText;
        }
        set
        {
            if (this.selectedLogEventText != value)
            {
                selectedLogEventText = value;
                this.OnPropertyChanged("SelectedLogEventText");
            }
        }
    }

    public LogEventSource SelectedEventSource
    {
        get
        {
            return this.selectedEventSource;
        }
        set
        {
            // Only refilters the groups already loaded; it does not call LoadLogs.
            if (selectedEventSource != value)
            {
                selectedEventSource = value;
                this.RefreshView();
            }
        }
    }

    public List<LogEventSource> EventSources
    {
        get { return this.eventSources; }
        set { this.eventSources = value; }
    }

    private void LoadEventSources(string initialEventSourceId)
    {
        // The empty SourceID is what the filter and ExportXml treat as "no source restriction". As
        // the first entry, this is the fallback selection.
        this.EventSources.Add(new LogEventSource { SourceID = string.Empty, SourceName = ResourceStrings.MsgAllEvents() });

        IEnumerable<LogEventSource> sources =
            from j in ServiceManager.Instance.GetBackupJobs()
            select new LogEventSource
            {
                SourceID = j.ID,
                SourceName = j.Name
            };

        foreach (var source in sources)
        {
            this.EventSources.Add(source);
            // If several jobs share the ID, the last one wins. IDs equal to the two fixed sources
            // are never matched, because those are added after this loop.
            if (!string.IsNullOrEmpty(initialEventSourceId) && source.SourceID == initialEventSourceId)
                this.SelectedEventSource = source;
        }

        this.EventSources.AddRange(
            new List<LogEventSource>
            {
                new LogEventSource
                    {
                        SourceID = Constants.SystemEventSourceId,
                        SourceName = Constants.SystemEventSourceId
                    },
                new LogEventSource
                    {
                        SourceID = Constants.TestDestinationSourceId,
                        SourceName = Constants.TestDestinationSourceId
                    }
            });

        if (this.SelectedEventSource == null)
            this.SelectedEventSource = this.EventSources[0];
    }

    public bool ShowErrors
    {
        get
        {
            return this.showErrors;
        }
        set
        {
            if (this.showErrors != value)
            {
                showErrors = value;
                this.OnPropertyChanged("ShowErrors");
                this.RefreshView();
            }
        }
    }

    public bool ShowSuccesses
    {
        get
        {
            return this.showSuccesses;
        }
        set
        {
            if (this.showSuccesses != value)
            {
                showSuccesses = value;
                this.OnPropertyChanged("ShowSuccesses");
                this.RefreshView();
            }
        }
    }

    public bool ShowWarnings
    {
        get
        {
            return this.showWarnings;
        }
        set
        {
            if (this.showWarnings != value)
            {
                showWarnings = value;
                this.OnPropertyChanged("ShowWarnings");
                this.RefreshView();
            }
        }
    }

    public DateTime StartDate
    {
        get { return this.startDate; }
        set {
            // Saves to the registry and reloads at once, leaving SelectedDateRange unchanged;
            // setting start and then end reloads twice.
            if (this.startDate != value)
            {
                this.startDate = value;
                this.OnPropertyChanged("StartDate");
                UserSettingsRegistry.LogViewStartDate = value;

                this.LoadLogs(false);
            }
        }
    }

    public DateTime EndDate
    {
        get { return this.endDate; }
        set
        {
            if (this.endDate != value)
            {
                this.endDate = value;
                this.OnPropertyChanged("EndDate");
                UserSettingsRegistry.LogViewEndDate = value;

                this.LoadLogs(false);
            }
        }
    }

    public List<string> DateRangeList => this.dateRangeList;

    public string SelectedDateRange
    {
        get { return this.selectedDateRange; }
        set
        {
            if (this.selectedDateRange != value)
            {
                // VerifyDateRange runs before the reload, so a named range's dates are in place
                // when LoadLogs reads them. It writes the fields directly, so StartDate and
                // EndDate raise no change and are not saved to the registry.
                this.selectedDateRange = value;
                this.VerifyDateRange();
                this.OnPropertyChanged("SelectedDateRange");
                this.OnPropertyChanged("IsCustomDateRange");
                this.OnPropertyChanged("IsCustomDateRangeVisible");

                this.LoadLogs(false);
                UserSettingsRegistry.LogViewSelectedDateRange = value;
            }
        }
    }

    private void VerifyDateRange()
    {
        DateTime dtStart;
        DateTime dtEnd;
        // Custom, or a name ComputeNamedRange rejects, keeps the current dates.
        if (!this.IsCustomDateRange && NamedDateRange.ComputeNamedRange(this.selectedDateRange, out dtStart, out dtEnd))
        {
            this.startDate = dtStart;
            this.endDate = dtEnd;
        }
    }

    public bool IsCustomDateRange
    {
        get
        {
            return SelectedDateRange.Equals(Constants.CustomDateRange, StringComparison.OrdinalIgnoreCase);
        }
    }

    public Visibility IsCustomDateRangeVisible
    {
        get
        {
            // Hidden rather than Collapsed keeps the custom date controls' layout space.
            return this.IsCustomDateRange ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
