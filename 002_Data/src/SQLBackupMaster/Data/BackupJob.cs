using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;
using SQLBackupMaster.Data.Utility;

namespace SQLBackupMaster.Data
{
	/// <summary>
	/// A backup job is an instance of a backup you want to maintain.
	/// </summary>
	public class BackupJob
	{
		/// <summary>
		/// Identity is the ID string; equality and hashing use it alone, and a null ID hashes to 0.
		/// </summary>
		private JobStatus _jobStatus;
		private bool _backupAllDbs;
		private bool _showAllDbs;
		private bool _applyExclusions;
		private System.DateTime? _lastRun;
		private System.DateTime? _lastFullBackupSuccess;
		private DateTime? _lastScheduledBackupAttempt;
		private DatabaseBackupType? _lastBackupType;
		private DateTime? _lastCriticalJobChange;
		private bool _criticalChangeOverrideTriggered;
		private bool _isSchedulePaused;
		private bool _isRetryState;
		private string _id = System.Guid.NewGuid().ToString();
		private string _name = "New Backup Job";
		private string _description = string.Empty;
		/// <summary>
		/// Stamped with the running assembly's version when created; cloning restamps it.
		/// </summary>
		private System.Version _version = Assembly.GetExecutingAssembly().GetName().Version;
		private BackupJobSettings _settings = new BackupJobSettings();
		private BackupSource _source = new BackupSource();
		private List<BackupDestination> _destinations = new List<BackupDestination>();
		private BackupSchedule _backupSchedule = new BackupSchedule();
		private System.DateTime _created = System.DateTime.Now;
		private bool _enabled = true;
		private int _customSortIndex = 100;
		/// <summary>
		/// Starts at 1, matching the rule that retry iterations count from 1.
		/// </summary>
		private int _retryCounter = 1;

		public BackupJob()
		{
		}

		#region Properties

		/// <summary>
		/// Unique ID of this job instance
		/// </summary>
		public string ID
		{
			get { return _id; }
			set { _id = value; }
		}

		/// <summary>
		/// Name of the backup job
		/// </summary>
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		/// <summary>
		/// Description of this job
		/// </summary>
		public string Description
		{
			get { return _description; }
			set { _description = value; }
		}

		/// <summary>
		/// Version of Backup Job instance 
		/// </summary>
		public System.Version Version
		{
			get { return _version; }
			set { _version = value; }
		}

		/// <summary>
		/// Global settings. Unlike the other properties in this class, which are settings specific
		/// to a certain backup job, these settings are global and apply to all backup jobs in this
		/// session of the app.
		/// </summary>
		/// <remarks>
		/// This is a bit gross, but seems like a good place to put these settings.
		/// </remarks>
		public BackupJobSettings Settings
		{
			get { return _settings; }
			set { _settings = value; }
		}

		/// <summary>
		/// The last known status of the backup job
		/// </summary>
		public JobStatus JobStatus
		{
			get { return _jobStatus; }
			set { _jobStatus = value; }
		}

		/// <summary>
		/// Where to get the backup files from.
		/// </summary>
		public BackupSource Source
		{
			get { return _source; }
			set { _source = value; }
		}

		/// <summary>
		/// Where to send the backup files to.
		/// </summary>
		public List<BackupDestination> Destinations
		{
			get { return _destinations; }
			set { _destinations = value; }
		}

		/// <summary>
		/// Time the backup job should be run at.
		/// </summary>
		public BackupSchedule BackupSchedule
		{
			get { return _backupSchedule; }
			set { _backupSchedule = value; }
		}

		/// <summary>
		/// If true, backup all non-system databases on the specified server.
		/// If false, backup only databases that are checkmarked in the table in the
		/// backup source panel.
		/// </summary>
		public bool BackupAllNonSystemDBs
		{
			get { return _backupAllDbs; }
			set { _backupAllDbs = value; }
		}

		/// <summary>
		/// If true, show all databases including system databases in the table
		/// in the backup source panel.
		/// </summary>
		public bool ShowSystemDBs
		{
			get { return _showAllDbs; }
			set { _showAllDbs = value; }
		}

		/// <summary>
		/// indicator if the Exclusions should be applied when determining which DBs are backed up
		/// </summary>
		public bool ApplyExclusions
		{
			get { return _applyExclusions; }
			set { _applyExclusions = value; }
		}

		/// <summary>
		/// how many exclusion patterns are defined
		/// </summary>
		public int ExclusionCount
		{
			get
			{
				return Source.ExcludedDbPatterns.Count;
			}
		}

		/// <summary>
		/// Last time the job was run
		/// </summary>
		public System.DateTime? LastRun
		{
			get { return _lastRun; }
			set { _lastRun = value; }
		}

		/// <summary>
		/// Date the job was created
		/// </summary>
		public System.DateTime Created
		{
			get { return _created; }
			set { _created = value; }
		}

		/// <summary>
		/// true if this backup job is enabled and should be run
		/// </summary>
		public bool Enabled
		{
			get { return _enabled; }
			set { _enabled = value; }
		}

		/// <summary>
		/// The last time at which a full backup process kicked off successfully
		/// for this job.
		/// </summary>
		public System.DateTime? LastFullBackupSuccess
		{
			get { return _lastFullBackupSuccess; }
			set { _lastFullBackupSuccess = value; }
		}

		/// <summary>
		/// Last time at which the system attempted to start a scheduled backup for this job.
		/// </summary>
		public DateTime? LastScheduledBackupAttempt
		{
			get { return _lastScheduledBackupAttempt; }
			set { _lastScheduledBackupAttempt = value; }
		}

		/// <summary>
		/// Last type of backup (Full, diff, or log) that was run. If null, last type
		/// not known (never ran, or ran without this feature enabled).
		/// </summary>
		public DatabaseBackupType? LastBackupType
		{
			get { return _lastBackupType; }
			set { _lastBackupType = value; }
		}

		/// <summary>
		/// Timestamp of a critical change to the job config, if one occurred.
		/// Null if never occurred.
		/// </summary>
		public DateTime? LastCriticalJobChange
		{
			get { return _lastCriticalJobChange; }
			set { _lastCriticalJobChange = value; }
		}

		/// <summary>
		/// Column to use when manually sorting Backup Jobs.
		/// Zero-based index from top of (sorted) list.
		/// </summary>
		public int CustomSortIndex
		{
			get { return _customSortIndex; }
			set { _customSortIndex = value; }
		}
		#endregion

		#region Non-Persisted Status Properties

		/// <summary>
		/// True if override of requested schedule was triggered by critical configuration
		/// change.
		/// </summary>
		[IgnoreDataMember]
		public bool CriticalChangeOverrideTriggered
		{
			get { return _criticalChangeOverrideTriggered; }
			set { _criticalChangeOverrideTriggered = value; }
		}

		/// <summary>
		/// True if to avoid erroneous upload risk, upload schedule is paused and job
		/// will not run as scheduled.
		/// </summary>
		[IgnoreDataMember]
		public bool IsSchedulePaused
		{
			get { return _isSchedulePaused; }
			set { _isSchedulePaused = value; }
		}

		/// <summary>
		/// True if we are retrying the job ASAP due to a failed run.
		/// </summary>
		[IgnoreDataMember]
		public bool IsRetryState
		{
			get { return _isRetryState; }
			set { _isRetryState = value; }
		}

		/// <summary>
		/// If we are in retry state, the retry iteration we are on, starting from 1.
		/// </summary>
		[IgnoreDataMember]
		public int RetryCounter
		{
			get { return _retryCounter; }
			set { _retryCounter = value; }
		}

		#endregion

		public bool IsRunning
		{
			get { return JobStatus == Data.JobStatus.Running; }
		}

		public bool IsCancelling
		{
			get { return JobStatus == Data.JobStatus.Cancelling; }
		}

		public bool IsRunningOrCancelling
		{
			get { return IsRunning || IsCancelling; }
		}

		public bool IsIdle
		{
			get { return !IsRunningOrCancelling; }
		}

		public bool IsFailed
		{
			get { return JobStatus == Data.JobStatus.Failed; }
		}

		public bool IsFinished
		{
			get { return JobStatus == Data.JobStatus.Finished; }
		}

		public bool IsFinishedWithErrors
		{
			get { return JobStatus == Data.JobStatus.FinishedWithErrors; }
		}

		public bool IsFailedOrFinishedWithErrors
		{
			get { return IsFailed || IsFinishedWithErrors; }
		}

		public bool IsBackupSourceDefined
		{
			get { return !string.IsNullOrEmpty(Source.ServerInstance); }
		}

		public int EnabledDestinationCount
		{
			get
			{
				return Destinations.Count(c => c.IsEnabled);
			}
		}

		public string JobStatusString
		{
			get
			{
				return Enums.GetEnumDescription(JobStatus);
			}
		}

		/// <summary>
		/// Needs everything IsQualifiedForExec needs, plus an idle status, full backups enabled
		/// with a positive interval, and no schedule pause; a null schedule yields false.
		/// </summary>
		public bool IsQualifiedForScheduledExec
		{
			get
			{
				if (IsQualifiedForExec && IsIdle)
				{
					var sched = BackupSchedule;
					if (sched != null)
					{
						if (sched.FullBackupsEnabled && sched.FullBackupIntervalHours > 0)
						{
							return !IsSchedulePaused;
						}
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Job meets base criteria to run
		/// </summary>
		public bool IsQualifiedForExec
		{
			get
			{
				// A job with no checked databases still qualifies when all non-system databases
				// are to be backed up.
				return
					Enabled &&
					IsBackupSourceDefined &&
					EnabledDestinationCount > 0 &&
					(Source.BackupDatabaseNames.Count > 0 || BackupAllNonSystemDBs);
			}
		}

		/// <summary>
		/// Get date/time of next scheduled run.
		/// </summary>
		[IgnoreDataMember]
		public System.DateTime NextRun
		{
			get
			{
				//only valid for enabled jobs
				if (!Enabled)
				{
					// MaxValue stands for "never", so disabled or unscheduled jobs sort last by
					// next run.
					return System.DateTime.MaxValue;
				}

				//if we're in retry mode due to recoverable error, next run is
				//after the retry wait
				if (this.IsRetryState)
				{
					// Without a recorded attempt the retry wait can't be measured, so the normal
					// schedule is used instead. Example: attempt at 10:00 with a 15 minute wait
					// gives 10:15.
					if (this.LastScheduledBackupAttempt.HasValue)
					{
						return
							this.LastScheduledBackupAttempt.Value.AddMinutes(
								this.BackupSchedule.RetryFailedWaitMins);
					}
				}

				//find next schedule entry; don't bother if schedule not defined though
				if (this.BackupSchedule.FullBackupsEnabled)
				{
					var schedulePreviewEntries =
						this.BackupSchedule.GetSchedulePreview(DateTime.Now).ToList();
					if (schedulePreviewEntries.Count > 0)
					{
						return schedulePreviewEntries.First().ExecutionDateTime;
					}
				}

				//not scheduled
				return System.DateTime.MaxValue;
			}
		}

		/// <summary>
		/// String version of last run attempt of job
		/// </summary>
		public string LastRunString
		{
			get
			{
				if (LastRun == null)
				{
					return "-";
				}

				//if backup type present, show it
				if (this.LastBackupType.HasValue)
				{
					return LastRun.Value.ToString("g") + string.Format(" ({0})", this.LastBackupType);
				}
				else
				{
					return LastRun.Value.ToString("g");
				}
			}
		}

		/// <summary>
		/// Get string version of next Scheduled run.
		/// </summary>
		[IgnoreDataMember]
		public string NextRunString
		{
			get
			{
				if (!Enabled)
				{
					return "Disabled";
				}

				// Retry time is shown only when full backups are enabled, unlike NextRun, which
				// reports it whatever the schedule.
				if (this.BackupSchedule.FullBackupsEnabled)
				{
					//for retry state, can't trust preview generator (it will use the current
					//Now value so it will SKIP the desired retry), so we do it manually
					if (this.IsRetryState)
					{
						if (this.LastScheduledBackupAttempt.HasValue)
						{
							var date =
								this.LastScheduledBackupAttempt.Value.AddMinutes((double)
									this.BackupSchedule.RetryFailedWaitMins);
							// The retry time may already be in the past; the label still shows it.
							return string.Format("{0:g} (Retry now)", date);
						}
					}

					//find next schedule entry
					var schedulePreviewEntries = this.BackupSchedule.GetSchedulePreview(DateTime.Now).ToList();
					if (schedulePreviewEntries.Count > 0)
					{
						var nextEntry = schedulePreviewEntries.First();

						return string.Format("{0:g} ({1})", nextEntry.ExecutionDateTime, nextEntry.BackupType);
					}
				}

				return "-";
			}
		}

		/// <summary>
		/// Get string version of the schedule, e.g. for display in the grid.
		/// </summary>
		[IgnoreDataMember]
		public string ScheduleSummary
		{
			get
			{
				if (!this.BackupSchedule.FullBackupsEnabled)
				{
					return "No schedule";
				}

				var sb = new StringBuilder();
				// Example: 24-hour full and 0h 30m diff give "Full: every 24 hours; Diff: every
				// 30m"; intervals of zero are left out.
				sb.Append(string.Format("Full: every {0} hours", this.BackupSchedule.FullBackupIntervalHours));

				if (this.BackupSchedule.DifferentialBackupsEnabled)
				{
					sb.Append("; Diff: every ");
					if (this.BackupSchedule.DifferentialBackupIntervalHours > 0)
					{
						sb.Append(string.Format("{0}h", this.BackupSchedule.DifferentialBackupIntervalHours));
					}
					
					if (this.BackupSchedule.DifferentialBackupIntervalMins > 0)
					{
						sb.Append(string.Format(" {0}m", this.BackupSchedule.DifferentialBackupIntervalMins));
					}
				}

				if (this.BackupSchedule.TransLogBackupsEnabled)
				{
					sb.Append("; Log: every ");
					if (this.BackupSchedule.TransLogBackupIntervalHours > 0)
					{
						sb.Append(string.Format("{0}h", this.BackupSchedule.TransLogBackupIntervalHours));
					}

					if (this.BackupSchedule.TransLogBackupIntervalMins > 0)
					{
						sb.Append(string.Format(" {0}m", this.BackupSchedule.TransLogBackupIntervalMins));
					}
				}

				if (this.BackupSchedule.RunBetweenHours)
				{
					// Times use the current culture's short time format.
					sb.Append("; " + this.BackupSchedule.RunBetweenStartTime.ToShortTimeString() + " to " + this.BackupSchedule.RunBetweenEndTime.ToShortTimeString() + " daily");
				}
				
				return sb.ToString();
			}
		}

		#region Overrides
		public override string ToString()
		{
			return Name;
		}
		#endregion

		#region Equivalence
		protected bool Equals(BackupJob other)
		{
			return string.Equals(ID, other.ID);
		}

		public override int GetHashCode()
		{
			return (ID != null ? ID.GetHashCode() : 0);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != this.GetType()) return false;
			return Equals((BackupJob)obj);
		}
		#endregion

		/// <summary>
		/// Regenerate unique IDs for this backup job and all child objects.
		/// </summary>
		public void RegenerateBackupIds()
		{
			// Destination UniqueIDs are renewed too, so a copy shares no identity with the job it
			// came from.
			this.ID = System.Guid.NewGuid().ToString();
			foreach (var dest in this.Destinations)
			{
				dest.RegenerateUniqueID();
			}
		}

		/// <summary>
		/// Clone the given job entirely, applying reset state to clone to allow it to
		/// be independently saved.
		/// </summary>
		static public BackupJob CloneBackupJob(BackupJob job)
		{
			// DeepCopy keeps the ID, so callers needing a separate saved job also call
			// RegenerateBackupIds.
			var cloned = job.DeepCopy();
			cloned.Version = Assembly.GetExecutingAssembly().GetName().Version;
			// Clones start disabled so they can't run on the copied schedule before being
			// reviewed.
			cloned.Enabled = false;
			cloned.Name = "Clone of " + job.Name;
			cloned.LastRun = null;
			cloned.LastFullBackupSuccess = null;
			cloned.LastScheduledBackupAttempt = null;
			cloned.LastCriticalJobChange = null;
			cloned.LastBackupType = null;
			cloned.JobStatus = JobStatus.NeverRun;
			cloned.Created = DateTime.Now;
			cloned.IsRetryState = false;
			// Run history and non-persisted status are reset so the clone looks like a never-run
			// job.
			cloned.RetryCounter = 1;
			cloned.CriticalChangeOverrideTriggered = false;
			cloned.IsSchedulePaused = false;
			
			return cloned;
		}

	}
}
