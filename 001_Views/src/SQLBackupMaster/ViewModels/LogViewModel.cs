using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using log4net.Core;
using SQLBackupMaster.Common.Logging;
using SQLBackupMaster.Common.UI;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.ServiceClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Xml;
using Telerik.Windows.Controls;

namespace SQLBackupMaster.ViewModels
{
	public class LogViewModel : SQLBackupMaster.Common.UI.ViewModel.ViewModelBase
	{
		#region Private Fields

		/// <summary>
		/// The read log entries cache
		/// </summary>
		private readonly RangeObservableCollection<LogEntryGroup> mGroupedLogEntriesCache = new RangeObservableCollection<LogEntryGroup>();

		private RelayCommand mCopyErrorDetailsCommand;

		private readonly ListCollectionView mGroupedLogEntriesSource;

		private long mUsedSpace;

		private LogEventSource mSelectedEventSource;

		private List<LogEventSource> mEventSources;

		private bool mShowErrors;

		private bool mShowSuccesses;

		private bool mShowWarnings;

		private DateTime mStartDate;

		private DateTime mEndDate;

		private readonly List<string> mDateRangeList;

		private readonly LogReader mLogReader = new LogReader();

		private string mSelectedLogEventText = string.Empty;
		private string mSelectedDateRange = string.Empty;
		#endregion Private Fields

		#region Public Constructors

		public LogViewModel(string defaultEventSourceId, DateTime? defaultDate)
		{
			// The list must exist, and so must the view built below, before CreateBackupJobList
			// runs. Setting SelectedEventSource there calls _UpdateView.
			EventSources = new List<LogEventSource>();

			// Create view to hide/show items based on if Informational/Warning/Error filter is applied
			mGroupedLogEntriesSource = new ListCollectionView(mGroupedLogEntriesCache);
			// The filter must be attached before the Show* flags are set, since their setters
			// refresh the view.
			mGroupedLogEntriesSource.Filter += FilterGroupedLogEvents;

			// Default filter to show all entries
			ShowErrors = true;
			ShowSuccesses = true;
			ShowWarnings = true;

			// By default since the log entries are not read these values are zero
			UsedSpace = 0;

			CopyErrorDetailsCommand = new RelayCommand(CopyErrorDetailsToClipboard, false);

			#region Log4Net EventSource List Setup

			CreateBackupJobList(defaultEventSourceId);

			#endregion Log4Net EventSource List Setup

			#region Date Range Filter Setup

			mDateRangeList = NamedDateRange.GetDateRangeList();
			// The custom entry goes last, and the default-date branch relies on that through
			// Last().
			DateRangeList.Add(GlobalStrings.CustomRange);

			// Use the provided date
			if (defaultDate.HasValue)
			{
				// The fields are set directly so the StartDate/EndDate setters neither write the
				// registry nor query twice. Choosing the custom range then triggers one refresh
				// and leaves these dates untouched.
				mStartDate = defaultDate.Value;
				mEndDate = defaultDate.Value;
				SelectedDateRange = DateRangeList.Last();
			}
			else
			{
				DateTime start = UserSettingsRegistry.LogViewStartDate;
				DateTime end = UserSettingsRegistry.LogViewEndDate;
				// DateTime.MinValue means no date was stored, and today is used instead.
				mStartDate = start == DateTime.MinValue ? DateTime.Now : start;
				mEndDate = end == DateTime.MinValue ? DateTime.Now : end;

				this.SelectedDateRange = UserSettingsRegistry.LogViewSelectedDateRange;
			}

			#endregion Date Range Filter Setup
		}

		#endregion Public Constructors

		#region Public Commands

		public RelayCommand CopyErrorDetailsCommand
		{
			get { return mCopyErrorDetailsCommand; }
			set { mCopyErrorDetailsCommand = value; }
		}

		#endregion Public Commands

		public string WindowTitle
		{
			// The title shows how many groups pass the current filter, not the total read.
			get { return string.Format(GlobalStrings.LogTabTitleFormat, ViewSource.Count); }
		}

		public string UsedSpaceString { get { return FileUtils.GetFileSizeString(UsedSpace); } }

		/// <summary>
		/// Counts run over the filtered view, so a level hidden by its toggle counts as "000".
		/// </summary>
		public string SuccessCount { get { return "(" + _UpdateCountForDisplay(ViewSource.Cast<LogEntryGroup>().Count(group => group.Level == Level.Info)) + ")"; } }

		public string WarnCount { get { return "(" + _UpdateCountForDisplay(ViewSource.Cast<LogEntryGroup>().Count(group => group.Level == Level.Warn)) + ")"; } }

		public string ErrorCount { get { return "(" + _UpdateCountForDisplay(ViewSource.Cast<LogEntryGroup>().Count(group => group.Level == Level.Error)) + ")"; } }

		public ICommand ToggleShowSuccessesCommand { get { return new DelegateCommand(_ToggleSuccesses); } }

		public ICommand ToggleShowWarningsCommand { get { return new DelegateCommand(_ToggleWarnings); } }

		public ICommand ToggleShowErrorsCommand { get { return new DelegateCommand(_ToggleErrors); } }

		public ICommand RefreshLogsCommand { get { return new DelegateCommand(_QueryRefreshLogEntries); } }

		public ICommand CollapseAllCommand { get { return new DelegateCommand(m => Messenger.Default.Send(new ViewCommandMessage("Collapse All", null))); } }

		public ICommand ExpandAllCommand { get { return new DelegateCommand(m => Messenger.Default.Send(new ViewCommandMessage("Expand All", null))); } }

		public long UsedSpace
		{
			get { return mUsedSpace; }
			set
			{
				if (mUsedSpace != value)
				{
					mUsedSpace = value;
					// Only the formatted text is announced, because it is derived from this value.
					RaisePropertyChanged(() => UsedSpaceString);
				}
			}
		}

		public ListCollectionView ViewSource { get { return mGroupedLogEntriesSource; } }

		/// <summary>
		/// Copies the user selected log event's error into the clipboard
		/// </summary>
		private void CopyErrorDetailsToClipboard()
		{
			if (!string.IsNullOrEmpty(SelectedLogEventText))
			{
				// Clipboard.SetText can throw when another process holds the clipboard, so the
				// copy goes through LanguageUtils.IgnoreErrors.
				LanguageUtils.IgnoreErrors(_CopyString);
			}
		}
		private static string _UpdateCountForDisplay(int count)
		{
			// Counts are padded to three digits and capped, so 7 shows as "007" and 1234 shows as
			// "999*".
			return count <= 999 ? string.Format("{0:D3}", count) : string.Format("{0}*", 999);
		}

		/// <summary>
		/// Re-applies the view filter and notifies the dependent text
		/// </summary>
		private void _UpdateView()
		{
			// Refresh re-runs FilterGroupedLogEvents over every cached group.
			mGroupedLogEntriesSource.Refresh();

			RaisePropertyChanged(() => SelectedLogEventText);
			RaisePropertyChanged(() => WindowTitle);
			RaisePropertyChanged(() => SuccessCount);
			RaisePropertyChanged(() => WarnCount);
			RaisePropertyChanged(() => ErrorCount);
		}

		/// <summary>
		/// Refresh the logs from the file system.
		/// </summary>
		/// <remarks>
		/// Reads, aggregates, and orders the log events as specified by the filter dates.
		/// Queries are performed against each user selected log file/event source.
		/// </remarks>
		/// <param name="clearCaches">When true all cache collections are cleared before re-population</param>
		public void RefreshLogs(bool clearCaches = false)
		{
			// Nothing can be queried without a source, so the cache and counts are left as they
			// are.
			if (SelectedEventSource == null)
			{
				return;
			}

			// If we are looking for a subset of current results we can just use the cache
			if (clearCaches)
			{
				mGroupedLogEntriesCache.Clear();
			}

			// Contains the log entries read from file
			List<LogEntry> filteredLogsFromFile = new List<LogEntry>();
			Dictionary<string, LogEntryGroup> readlogEntriesWithMessages;

			using (new WaitCursor())
			{
				#region Query Log Entries

				#region Define Date Filter Criteria

				// The start is truncated to midnight, so the whole first day is included.
				DateTime localStartDate = StartDate.Date;
				// The end is widened to the last second of its day, so an end of 14:30 becomes
				// 23:59:59 on the same day. MaxValue is kept as is because it already covers
				// everything.
				DateTime localEndDate = EndDate == DateTime.MaxValue ? EndDate : new DateTime(EndDate.Year, EndDate.Month, EndDate.Day, 23, 59, 59);

				// Extend date range so paging still works- so we don't cut off a start/end due to times
				DateTime paginationStartDate = localStartDate == DateTime.MinValue ? localStartDate : localStartDate.AddDays(-1);
				// Read one extra day on each side so a run that straddles midnight is read with
				// all its entries. The real range is applied to whole groups further down. The
				// MinValue/MaxValue guards matter because AddDays past either limit throws
				// ArgumentOutOfRangeException.
				DateTime paginationEndDate = localEndDate == DateTime.MaxValue ? localEndDate : localEndDate.AddDays(1);

				#endregion Define Date Filter Criteria

				// Read the information from the logs
				mLogReader.GetLogEntries(filteredLogsFromFile, paginationStartDate, paginationEndDate, SelectedEventSource, out long usedSpace);

				UsedSpace = usedSpace;

				// Convert to linq/parallel query and sort log entries
				filteredLogsFromFile = filteredLogsFromFile.AsParallel().OrderBy(item => item.ContextID).ThenByDescending(item => item.EntryID).ToList();
				readlogEntriesWithMessages = new Dictionary<string, LogEntryGroup>();

				// Create aggregate log events grouped by context id
				foreach (LogEntry entry in filteredLogsFromFile.Where(item => !string.IsNullOrEmpty(item.ContextID)))
				{
					if (!readlogEntriesWithMessages.TryGetValue(entry.ContextID, out LogEntryGroup parentLogEntry))
					{
						// A group's starting message is the SourceName of the first entry met in
						// the sort order above.
						parentLogEntry = new LogEntryGroup { Message = entry.SourceName };

						readlogEntriesWithMessages.Add(entry.ContextID, parentLogEntry);
					}

					if (parentLogEntry != null)
					{
						parentLogEntry.LogEntries.Add(entry);
					}
				}

				#region Compute elapsed time and backuptype

				// Each group gets its suffix exactly once because the dictionary is rebuilt on
				// every refresh. A second call would append the suffix again.
				foreach (LogEntryGroup logEntry in readlogEntriesWithMessages.Values.Where(item => item != null))
				{
					_ComputeLogEventElapsedTime(logEntry);
				}

				#endregion Compute elapsed time and backuptype

				#region Populate View

				// Groups are trimmed against the unwidened range by their own TimeStamp. This
				// keeps runs that only touched the padding days out of the list, newest first.
				mGroupedLogEntriesCache.AddRange(readlogEntriesWithMessages.Values.Where(item => item.TimeStamp >= localStartDate && item.TimeStamp <= localEndDate)
																				  .AsParallel()
																				  .OrderByDescending(mgroup => mgroup.TimeStamp), true);

				#endregion Populate View

				#endregion Query Log Entries
			}

			// Tell the UI we updated selected text
			RaisePropertyChanged(() => SelectedLogEventText);
			RaisePropertyChanged(() => WindowTitle);

			// inform counts have been updated
			RaisePropertyChanged(() => SuccessCount);
			RaisePropertyChanged(() => WarnCount);
			RaisePropertyChanged(() => ErrorCount);
		}

		/// <summary>
		/// Appends the backup type and elapsed time to the group's message
		/// </summary>
		/// <param name="logEntry"> The log entry we are computing elapsed time for </param>
		private static void _ComputeLogEventElapsedTime(LogEntryGroup logEntry)
		{
			// For example, "Job A" with BackupType "Full" becomes "Job A (Full, <Elapsed>)".
			// Without a backup type it becomes "Job A (<Elapsed>)".
			logEntry.Message = !string.IsNullOrEmpty(logEntry.BackupType) ? logEntry.Message + " (" + logEntry.BackupType + ", " + logEntry.Elapsed + ")" : logEntry.Message + " (" + logEntry.Elapsed + ")";
		}

		/// <summary>
		/// Exports the view model groups for display in the UI.
		/// </summary>
		/// <remarks> HTML output is custom made/hand generated to leverage CSS and prevent the requirements of a web renderer </remarks>
		public void ExportAsHtml(Stream exportStream)
		{
			XmlWriterSettings settings = new XmlWriterSettings()
			{
				Indent = false,
				OmitXmlDeclaration = true,
				CheckCharacters = false,
				Encoding = System.Text.Encoding.UTF8
			};
			using (XmlWriter output = XmlWriter.Create(exportStream, settings))
			{
				output.WriteStartDocument();
				// Declares the nbsp entity so the document stays well formed when it is read as
				// XML.
				output.WriteRaw("<!DOCTYPE grid [<!ENTITY nbsp \"&#160;\">]>");
				output.WriteStartElement("html");
				output.WriteStartElement("head");
				output.WriteElementString("title", GlobalStrings.ProductNameAndVersion);
				output.WriteStartElement("style");
				output.WriteString("body { margin-left: 4em; font-family: Century Gothic, Segoe UI, Tahoma; }");
				output.WriteString("header { height: 5em; width:100%; background-color:#E4E7EC; }");
				output.WriteString("h1 { color: orange; }");
				output.WriteString("footer { height: 4em; width:100%; background-color:#E4E7EC; }");
				output.WriteString("ol{ list-style-type: none; margin: 1em 2em 2em 2em; padding:0; }");
				output.WriteString("p { padding: 0px 1%; margin:0px; }");
				output.WriteString("p.info { width:100%; background-color: #eee; border-bottom:1px solid #ccc; }");
				output.WriteString("p.error { width:100%; background-color: #faa; border-bottom:1px solid #ccc; }");
				output.WriteString("p.warn{ width:100%; background-color: #ffcc33; border-bottom:1px solid #ccc; }");
				output.WriteString("p.childError { margin-top: .3em; margin-left: 2em; border-left:1px solid #ccc; padding-left:4px; background-color: #faa;}");
				output.WriteString("p.childWarn { margin-top: .3em; margin-left: 2em; border-left:1px solid #ccc; padding-left:4px; background-color: #ffcc33;}");
				output.WriteString("p.childInformational { margin-top: .3em; margin-left: 2em; border-left:1px solid #ccc; padding-left:4px;}");
				output.WriteString("p span.timestamp{ font-size: .7em; margin-left: 2em; padding: 1% 0px; }");
				output.WriteEndElement(); // style
				output.WriteEndElement(); // Head
				output.WriteStartElement("body");
				output.WriteStartElement("h1");
				output.WriteAttributeString("class", "header");
				output.WriteElementString("span", GlobalStrings.ProductNameAndVersion);
				output.WriteElementString("span", string.Format(" - " + GlobalStrings.LogExportGenerationDate, DateTime.Now));
				output.WriteEndElement(); // h1
				output.WriteStartElement("ol");

				// The export walks the full cache rather than the filtered view, so groups hidden
				// by the level toggles are still written.
				foreach (LogEntryGroup logEntry in mGroupedLogEntriesCache)
				{
					// Group paragraphs use the child* classes. Individual entries below use info,
					// warn or error.
					string cssClassValue = logEntry.Level == Level.Error ? "childError" : logEntry.Level == Level.Warn ? "childWarn" : "childInformational";
					output.WriteStartElement("li");
					output.WriteAttributeString("class", "parentLogEntry");
					output.WriteStartElement("p");
					output.WriteAttributeString("class", cssClassValue);
					output.WriteString(logEntry.Message);
					// A full end tag keeps an empty paragraph as <p></p>, since browsers do not
					// treat <p/> as closed.
					output.WriteFullEndElement(); // P
					if (logEntry.LogEntries.Count > 0)
					{
						output.WriteStartElement("ol");
						foreach (LogEntry childEntry in logEntry.LogEntries)
						{
							cssClassValue = childEntry.Level == Level.Error ? "error" : childEntry.Level == Level.Warn ? "warn" : "info";
							output.WriteStartElement("li");
							output.WriteAttributeString("class", "logEntry " + cssClassValue);
							output.WriteString(string.Format("{0} - {1}", childEntry.TimeStamp, childEntry.Message));
							output.WriteEndElement(); // LI
						}
						output.WriteFullEndElement(); // ol
					}
					output.WriteEndElement(); // LI
				}
				// A full end tag keeps an empty list as a closed element when there are no groups.
				output.WriteFullEndElement(); // ol
				output.WriteEndElement(); // body
				output.WriteEndElement(); // html

				output.WriteEndDocument();
				output.Flush();
			}
		}

		private bool FilterGroupedLogEvents(object item)
		{
			if (item is LogEntryGroup logEntry)
			{
				// Hide the levels the user filtered out
				if (!ShowErrors && logEntry.Level == Level.Error)
				{
					return false;
				}

				if (!ShowWarnings && logEntry.Level == Level.Warn)
				{
					return false;
				}

				if (!ShowSuccesses && logEntry.Level == Level.Info)
				{
					return false;
				}

				// An empty SourceID belongs to the "all jobs" entry and lets every group through.
				// Any other source only keeps groups whose SourceID matches exactly.
				if (SelectedEventSource != null && !string.IsNullOrEmpty(SelectedEventSource.SourceID) && !SelectedEventSource.SourceID.Equals(logEntry.SourceID))
				{
					return false;
				}
			}

			return true;
		}

		public string SelectedLogEventText
		{
			get
			{
				// Count here is the filtered count, so this message also appears when every group
				// is hidden by the toggles.
				if (ViewSource.Count == 0)
				{
					return "No logged messages to display in the current filter";
				}

				return !string.IsNullOrEmpty(mSelectedLogEventText) ? mSelectedLogEventText : "No errors were logged for this event";
			}
			set
			{
				if (mSelectedLogEventText != value)
				{
					mSelectedLogEventText = value;
					RaisePropertyChanged(() => SelectedLogEventText);
				}
			}
		}

		public LogEventSource SelectedEventSource
		{
			get { return mSelectedEventSource; }
			set
			{
				if (mSelectedEventSource != value)
				{
					mSelectedEventSource = value;
					_UpdateView();
				}
			}
		}

		public List<LogEventSource> EventSources
		{
			get { return mEventSources; }
			set { mEventSources = value; }
		}

		/// <summary>
		/// Creates the job list along with each job's ID.
		/// </summary>
		/// <param name="defaultEventSourceId">The default event source identifier</param>
		private void CreateBackupJobList(string defaultEventSourceId)
		{
			// Append selections to combobox
			EventSources.Add(new LogEventSource() { SourceID = string.Empty, SourceName = GlobalStrings.AllJobsLabel });

			// Add one event source for each backup job
			foreach (BackupJob job in ServiceManager.Instance.GetBackupJobs())
			{
				LogEventSource currentSource = new LogEventSource() { SourceID = job.ID, SourceName = job.Name };
				EventSources.Add(currentSource);

				// We use default event source in scenarios where log viewer was launched from our global log view button
				if (!string.IsNullOrEmpty(defaultEventSourceId) && currentSource.SourceID == defaultEventSourceId)
				{
					SelectedEventSource = currentSource;
				}
			}

			// The errors entry uses its label as SourceID and is always placed last.
			EventSources.Add(new LogEventSource() { SourceID = GlobalStrings.ErrorsLabel, SourceName = GlobalStrings.ErrorsLabel });

			if (SelectedEventSource == null)
			{
				// Without a matching default job, the "all jobs" entry at index 0 is selected.
				SelectedEventSource = EventSources[0];
			}
		}
		public bool ShowErrors
		{
			get { return mShowErrors; }
			set
			{
				if (mShowErrors != value)
				{
					mShowErrors = value;
					RaisePropertyChanged(() => ShowErrors);
					_UpdateView();
				}
			}
		}

		public bool ShowSuccesses
		{
			get { return mShowSuccesses; }
			set
			{
				if (mShowSuccesses != value)
				{
					mShowSuccesses = value;
					RaisePropertyChanged(() => ShowSuccesses);
					_UpdateView();
				}
			}
		}

		public bool ShowWarnings
		{
			get { return mShowWarnings; }
			set
			{
				if (mShowWarnings != value)
				{
					mShowWarnings = value;
					RaisePropertyChanged(() => ShowWarnings);
					_UpdateView();
				}
			}
		}

		public DateTime StartDate
		{
			get { return mStartDate; }
			set
			{
				if (mStartDate != value)
				{
					mStartDate = value;
					RaisePropertyChanged(() => StartDate);
					UserSettingsRegistry.LogViewStartDate = value;
					RefreshLogs();
				}
			}
		}

		public DateTime EndDate
		{
			get { return mEndDate; }
			set
			{
				if (mEndDate != value)
				{
					mEndDate = value;
					RaisePropertyChanged(() => EndDate);
					UserSettingsRegistry.LogViewEndDate = value;
					RefreshLogs();
				}
			}
		}

		public List<string> DateRangeList { get { return mDateRangeList; } }

		public string SelectedDateRange
		{
			get { return mSelectedDateRange; }
			set
			{
				if (mSelectedDateRange != value)
				{
					mSelectedDateRange = value;
					// The dates must be updated before RefreshLogs below so the query uses the new
					// range. Only named ranges overwrite them.
					UpdateStartEndDates();
					RaisePropertyChanged(() => SelectedDateRange);
					RaisePropertyChanged(() => IsCustomDateRangeVisible);
					RaisePropertyChanged(() => IsCustomDateRange);
					RefreshLogs();
					// The range is saved after the refresh has run with it.
					UserSettingsRegistry.LogViewSelectedDateRange = value;
				}
			}
		}

		private void UpdateStartEndDates()
		{
			// Only configure the start/end dates if we presented with a named range
			if (!IsCustomDateRange && NamedDateRange.ComputeNamedRange(mSelectedDateRange, out DateTime namedDateRangeStart, out DateTime namedDateRangeEnd))
			{
				mStartDate = namedDateRangeStart;
				mEndDate = namedDateRangeEnd;
			}
		}

		public bool IsCustomDateRange { get { return SelectedDateRange.Equals(GlobalStrings.CustomRange, StringComparison.OrdinalIgnoreCase); } }

		/// <summary>
		/// Hidden rather than Collapsed keeps the custom-range controls' space in the layout.
		/// </summary>
		public Visibility IsCustomDateRangeVisible { get { return IsCustomDateRange == false ? Visibility.Hidden : Visibility.Visible; } }

		/// <summary>
		/// Command for toggling visibility of backup logs that executed successfully.
		/// </summary>
		/// <param name="sender">The sender of the command.</param>
		void _ToggleSuccesses(object sender) => ShowSuccesses = !ShowSuccesses;

		/// <summary>
		/// Command for toggling visibility of backup logs that possess warnings.
		/// </summary>
		/// <param name="sender">The sender of the command.</param>
		void _ToggleWarnings(object sender) => ShowWarnings = !ShowWarnings;

		/// <summary>
		/// Command for toggling visibility of backup logs that possess errors.
		/// </summary>
		/// <param name="sender">The sender of the command.</param>
		void _ToggleErrors(object sender) => ShowErrors = !ShowErrors;

		/// <summary>
		/// Forcing a query refreshes clears the cache then queries event log from disk.
		/// </summary>
		/// <param name="sender">The sender of the command.</param>
		void _QueryRefreshLogEntries(object sender) => RefreshLogs(true);

		/// <summary>
		/// Copies a string into the clipboard
		/// </summary>
		private void _CopyString()
		{
			Clipboard.SetText(SelectedLogEventText);
		}
	}
}
