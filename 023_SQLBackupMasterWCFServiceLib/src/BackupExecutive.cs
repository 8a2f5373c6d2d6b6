using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Rebex.IO;
using Rebex.IO.Compression;
using SQLBackupMaster.Common.Backup;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.Logging;
using SQLBackupMaster.Common.Native;
using SQLBackupMaster.Common.Sql;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Manager;
using Enums = SQLBackupMaster.Data.Enums;
using FileUtils = SQLBackupMaster.Common.Utility.FileUtils;

namespace SQLBackupMaster.WCFServiceLib
{
	public class BackupExecutive
	{
		private readonly ConcurrentDictionary<BackupJob, BackupJobExecutionContext> runningJobs = new ConcurrentDictionary<BackupJob, BackupJobExecutionContext>();

		private static readonly BackupExecutive instance = new BackupExecutive();

		public static BackupExecutive Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// Start a background thread which executes a backup job asynchronously
		/// </summary>
		public Task AddExecuteJob(BackupJobExecutionContext execContext)
		{
			Telemetry.TrackEvent("Backup " + Enums.GetEnumDescription(execContext.BackupType));

			// update the execution time/last-run
			var backupJob = execContext.BackupJob;
			// Set before the task is scheduled, so it is updated even if the task never runs.
			backupJob.LastRun = DateTime.Now;
			backupJob.LastBackupType = execContext.BackupType;

			var licenseType = GetLicenseType(execContext);

			var version = Assembly.GetExecutingAssembly().GetName().Version;

			LogInfo(execContext, "Backup job name: '" + backupJob.Name + "' server: '" + Environment.MachineName + "' as a/n " + (execContext.InitiatedByScheduler ? "scheduled" : (CmdLineParser.Instance.IsCmdLineMode() ? "manual command line" : "manual GUI")) + " job" + string.Format(", version = '{0}', license = '{1}'", version, licenseType.ToString().ToLower()));

			ClientComm.UpdateJobStatusNotifyClients(execContext, JobStatus.Queued, string.Empty);

			// clean the list here by removing any job that matches this job ID, whether the job is running or not
			runningJobs.TryRemove(backupJob, out _);
			// The stale entry is removed first, so a context left over from an earlier run of the
			// same job is replaced, not kept.
			runningJobs.TryAdd(backupJob, execContext);

			// create a task to perform the execution. set the long-running hint to avoid thread-pool starvation
			return Task.Factory.StartNew(() =>
			{
				try
				{
					// update the job status in case someone cancels the job before the thread kicks in
					ClientComm.UpdateJobStatusNotifyClients(execContext, JobStatus.Running, "Sending request to listening clients - executing backup job");

					// create an impersonation context, execute within that, and dispose it when finished
					using(var impersonationContext = WindowsImpersonationContextFacade.GetImpersonationContext(backupJob))
					{
						var sqlConnectionString = BuildMasterAdminConnString(backupJob);

						LogExecutionRuntimeConfig(execContext, backupJob);

						LogServerVersion(execContext, backupJob, sqlConnectionString);

						LogTempDriveInfo(execContext, backupJob);

						// backup, and any corresponding destination transfers
						BackupAndTransfer(execContext, sqlConnectionString, licenseType, backupJob.Settings.UploadBackupFilesInline);

						execContext.CancellationToken.ThrowIfCancellationRequested();

						// this is true iff there are no database names supplied at all for the backup
						if(!execContext.FinalDatabaseBackupNames.AnyAndNotNull())
						{
							LogWarning(execContext, "No database names were specified for export, list of databases was empty");

							// only reset AllDatabaseBackupsFailed if we're not considering empty DB specification as an error
							if(!backupJob.Settings.SkippingAllBackupsConsideredError)
								execContext.AllDatabaseBackupsFailed = false; // this prevents the final log from showing as ERROR, even when none specified
						}

						if(execContext.AllDatabaseBackupsFailed)
							throw new Exception("All database backups failed - cancelling destination transfers");

						// invoke cleanups once for each backup job if we are not uploading each file inline, and we have some successful backups to cleanup
						if(!backupJob.Settings.UploadBackupFilesInline && execContext.FinalDatabaseBackupNames.AnyAndNotNull())
							InvokeDestinationCleanup(execContext);

						// Computed before the post-backup scripts so they see the job outcome;
						// LogCustomScriptBlock restores this value after its own status update.
						DetermineFatalAndNonFatalJobStatuses(execContext);

						// execute custom post backup script block, if present
						LogCustomScriptBlock(execContext, sqlConnectionString, false);
					}
				}
				catch(OperationCanceledException)
				{
					// eat the exception if the user cancels, but perform any finalisation (as per finally block)
				}
				catch(Exception ex)
				{
					// This flag wins over cancellation and destination results when the status is
					// determined.
					execContext.CriticalFailureFlag = true; // fatal, force failed status

					LogCriticalFailure(execContext, ex);
				}
				finally
				{
					LanguageUtils.IgnoreErrors(() =>
					{
						// Skipped when cancelled so the Cancelling status set by CancelJob is not
						// overwritten with Executing.
						if(!execContext.CancellationToken.IsCancellationRequested)
							ClientComm.UpdateJobStatusNotifyClients(execContext, JobStatus.Running, "Sending request to listening clients - finalising backup job");
					});

					try
					{
						// remove the job from the queue
						runningJobs.TryRemove(backupJob, out _);

						// Must run before DetermineWhetherBackupJobIsInRetryState, which reads
						// JobStatus == Fatal to decide whether to retry.
						DetermineFatalAndNonFatalJobStatuses(execContext);

						// In inline mode the temp files were already deleted per database in
						// BackupAndTransfer.
						if(!backupJob.Settings.UploadBackupFilesInline)
							DeleteAllTempFiles(execContext);

						DetermineWhetherBackupJobIsInRetryState(execContext, backupJob);

						SerializeResultsAndAuxiliaryProperties(execContext);

						SendNotifications(execContext, licenseType);

						// Recomputed last because serialization and notification failures are
						// added to ExecutionErrors and can turn Success into Warning; the
						// serialized copy was written with the status from the earlier call.
						DetermineFatalAndNonFatalJobStatuses(execContext);
					}
					catch(Exception ex)
					{
						execContext.ExecutionErrors.Add(ex);
						LogDebug(execContext, Log.GetExceptionString(ex));
						LogError(execContext, "Critical failure: " + ex.GetFullMessage());
					}
					finally
					{
						LogFinalJobStatus(execContext);

						LanguageUtils.IgnoreErrors(() => ClientComm.NotifyConnectedClients(execContext, string.Empty));
					}
				}
			}, execContext.CancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}

		/// <summary>
		/// Provides general information about the runtime config.
		/// </summary>
		private void LogExecutionRuntimeConfig(BackupJobExecutionContext execContext, BackupJob backupJob)
		{
			if(backupJob.CriticalChangeOverrideTriggered)
				LogWarning(execContext, $"A critical change to the backup job was overridden.  The config last altered on '{backupJob.LastCriticalJobChange}'.");

			if(backupJob.Settings.UseImpersonation)
				LogInfo(execContext, "Impersonating login: " + backupJob.Settings.RunJobDomain + "\\" + backupJob.Settings.RunJobUser);

			if(backupJob.IsRetryState)
				LogWarning(execContext, $"Retry attempt '{backupJob.RetryCounter - 1}' of '{backupJob.BackupSchedule.RetryFailedMaxAttempts}'");

			LogInfo(execContext, "Staging temp folder: " + backupJob.Settings.TempFolder);

			if(!string.IsNullOrWhiteSpace(backupJob.Settings.TempFolderAlt))
				LogInfo(execContext, "Alt staging temp folder: " + backupJob.Settings.TempFolderAlt);
		}

		/// <summary>
		/// Log the free space on the backup staging drive
		/// </summary>
		private void LogTempDriveInfo(BackupJobExecutionContext execContext, BackupJob backupJob)
		{
			try
			{
				var tempDriveFreeBytes = FileUtils.GetDriveFreeBytes(backupJob.Settings.TempFolder);
				LogInfo(execContext, "Backup staging drive free space: " + DataFormatHelper.GetFileSizeString((long) tempDriveFreeBytes));
			}
			catch(Exception ex)
			{
				LogWarning(execContext, "Unable to determine temp drive free space: " + ex.Message + Environment.NewLine);
			}
		}

		private void LogServerVersion(BackupJobExecutionContext execContext, BackupJob backupJob, string sqlConnectionString)
		{
			try
			{
				// local/remote server logging
				var isLocal = SQLServerHelper.IsSQLServerInstanceLocal(backupJob.Source.ServerInstance);

				// A null result means locality could not be determined.
				var instanceTypeDescription = isLocal == null ? GlobalStrings.Unknown : (isLocal.Value ? "LOCAL" : "REMOTE");

				// edition logging
				var edition = SQLServerHelper.GetSqlServerEdition(sqlConnectionString, execContext.CancellationToken);
				var version = SQLServerHelper.GetSqlServerVersion(sqlConnectionString, execContext.CancellationToken);

				// When edition or version cannot be read, nothing is logged and no warning is
				// raised.
				if(!string.IsNullOrEmpty(edition) && version != null)
				{
					// service account login logging
					var account = SQLServerHelper.GetSQLServerServiceAccountNoFail(sqlConnectionString, string.Empty, execContext.CancellationToken);

					LogInfo(execContext,
						string.IsNullOrEmpty(account)
							? $"SQL Server {instanceTypeDescription} '{backupJob.Source.ServerInstance}' - Version: {edition} {version}"
							: $"SQL Server {instanceTypeDescription} '{backupJob.Source.ServerInstance}' - Version: {edition} {version} - Service Acct: {account}");
				}
			}
			catch(Exception ex)
			{
				LogWarning(execContext, "Unable to determine server version: " + ex.GetFullMessage());
			}
		}

		/// <summary>
		/// Log a critical failure - aggregated exceptions are logged separately
		/// </summary>
		private void LogCriticalFailure(BackupJobExecutionContext execContext, Exception ex)
		{
			if(ex is AggregateException ax)
			{
				// Flatten lists the leaves of nested aggregates, so each failure is logged on its
				// own.
				foreach(var innerException in ax.Flatten().InnerExceptions)
				{
					LogError(execContext, "Critical failure: " + innerException.GetFullMessage());
					LogDebug(execContext, Log.GetExceptionString(innerException));
				}
			}
			else
			{
				LogError(execContext, "Critical failure: " + ex.GetFullMessage());
				LogDebug(execContext, Log.GetExceptionString(ex));
			}
		}

		private void LogFinalJobStatus(BackupJobExecutionContext execContext)
		{
			switch(execContext.BackupJob.JobStatus)
			{
				case JobStatus.Cancelling:
				case JobStatus.Cancelled:
				case JobStatus.Running:
					LogWarning(execContext, "Job was cancelled");
					break;

				case JobStatus.NeverRun:
				case JobStatus.Queued:
				case JobStatus.Failed:
					LogError(execContext, "Job FAILED");
					break;

				case JobStatus.FinishedWithErrors:
					LogWarning(execContext, "Job finished with WARNINGS");
					break;

				default:
					LogInfo(execContext, "Job completed successfully");
					break;
			}

			// this ensures that all custom script log messages are delivered
			LanguageUtils.IgnoreErrors(() => Log.Instance.Flush());
		}

		private static void DetermineFatalAndNonFatalJobStatuses(BackupJobExecutionContext execContext)
		{
			// if the context is marked for termination due to a critical failure, but the job status was not set somewhere
			if(execContext.CriticalFailureFlag)
				execContext.BackupJob.JobStatus = JobStatus.Failed;
			else
			{
				if(execContext.CancellationToken.IsCancellationRequested)
					execContext.BackupJob.JobStatus = JobStatus.Cancelled;
				else if(execContext.DestinationErrors.Count == execContext.BackupJob.EnabledDestinationCount * Math.Max(execContext.DestinationTransfers, 1))
					execContext.BackupJob.JobStatus = JobStatus.Failed;
				else // set the relevant non-fatal statuses
					execContext.BackupJob.JobStatus = (execContext.HasExecutionErrors || execContext.HasDestinationErrors) ? JobStatus.FinishedWithErrors : JobStatus.Finished;
			}

			// only update this for successful full backups
			if(execContext != null && execContext.BackupType == DatabaseBackupType.Full && execContext.BackupJob?.JobStatus is JobStatus.Finished or JobStatus.FinishedWithErrors)
				execContext.BackupJob.LastFullBackupSuccess = DateTime.Now;
		}

		/// <summary>
		/// Helper method to determine whether the backup is a retry, based on config and dynamic conditions
		/// </summary>
		private static void DetermineWhetherBackupJobIsInRetryState(BackupJobExecutionContext execContext, BackupJob job)
		{
			// With a maximum of 3 attempts, counters 1 to 3 keep the retry state and counter 4
			// ends it. Only scheduled Full backups that ended Fatal are retried.
			job.IsRetryState = execContext.InitiatedByScheduler && execContext.BackupType == DatabaseBackupType.Full && job.JobStatus == JobStatus.Failed &&
												 job.BackupSchedule.RetryFailedJobs && !(job.RetryCounter > job.BackupSchedule.RetryFailedMaxAttempts);

			// reset the counter if we're not retrying
			if(!job.IsRetryState)
				job.RetryCounter = 1;
		}

		private static LicenseType GetLicenseType(BackupJobExecutionContext execContext)
		{
			// A license that fails to load does not stop the job; the enum's default value is
			// returned instead.
			var licenseType = default(LicenseType);

			try
			{
				var licenseInfo = new LicenseInfo(execContext.License, true, true);
				licenseType = licenseInfo.LicenseType;
			}
			catch(LicenseException)
			{
			}

			return licenseType;
		}

		/// <summary>
		/// Send email and webhook notifications
		/// </summary>
		private void SendNotifications(BackupJobExecutionContext execContext, LicenseType licenseType)
		{
			var job = execContext.BackupJob;

			// send notifications
			if(NotifyHelper.IsNotificationWarranted(execContext.BackupType, job))
			{
				// specifying raw email strings will throw an exception here
				try
				{
					if(job.Settings.NotifyViaEmail)
						NotifyHelper.SendJobStatusEmailNotification(execContext, licenseType);
				}
				catch(Exception ex)
				{
					execContext.ExecutionErrors.Add(ex);
					LogDebug(execContext, Log.GetExceptionString(ex));
					LogError(execContext, "Critical failure: " + ex.GetFullMessage());
				}
				finally
				{
					// Buffered log entries for this context are cleared even when the email fails.
					Log.Instance.ClearMemoryBufferEntries(execContext.ContextID);
				}

				// specifying invalid webhook ID GUIDs will throw an exception here
				try
				{
					if(job.Settings.NotifyWebhookIds.Count > 0)
						NotifyHelper.SendWebhookNotifications(execContext, licenseType);
				}
				catch(AggregateException ax)
				{
					// store the exceptions as errors in the execution context, as they are predominantly config issues which need to be understood
					execContext.ExecutionErrors.Add(ax);

					foreach(var innerException in ax.InnerExceptions)
					{
						LogDebug(execContext, Log.GetExceptionString(innerException));
						LogError(execContext, innerException.Message ?? string.Empty);
					}
				}
				catch(Exception ex)
				{
					execContext.ExecutionErrors.Add(ex);
					LogDebug(execContext, Log.GetExceptionString(ex));
					LogError(execContext, "Critical failure: " + ex.GetFullMessage());
				}
			}
		}

		/// <summary>
		/// Serialize the backup job config/results to disk
		/// </summary>
		private void SerializeResultsAndAuxiliaryProperties(BackupJobExecutionContext execContext)
		{
			try
			{
				BackupJobManager.Instance.SerializeBackupJobs(); // serialize job results
			}
			catch(Exception ex)
			{
				execContext.ExecutionErrors.Add(ex);
				LogDebug(execContext, Log.GetExceptionString(ex));
				LogError(execContext, "Critical failure: " + ex.GetFullMessage());
			}
		}

		/// <summary>
		/// Cleanup all temp files in the context which have not yet been removed.
		/// </summary>
		private void DeleteAllTempFiles(BackupJobExecutionContext execContext)
		{
			try
			{
				var job = execContext.BackupJob;

				// if impersonation is configured, first try to delete the temp files within an impersonation context
				if(job.Settings.UseImpersonation)
				{
					try
					{
						using(var impersonationContext = WindowsImpersonationContextFacade.GetImpersonationContext(job))
						{
							// Iterates a snapshot because successful deletes remove entries from
							// the same collection.
							foreach(var tempfile in execContext.TempBackupFiles.ToList())
							{
								LogDebug(execContext, "Cleanup network temp file: " + tempfile.FullName);

								if(FileUtils.TryDeleteWithDelayedRepeat(tempfile.FullName, out _, 8))
									execContext.TempBackupFiles.Remove(tempfile);
							}
						}
					}
					catch(Exception ex)
					{
						// cleanup is best effort only
						LogInfo(execContext, "Cleanup of network temp file(s) aborted: " + ex.GetFullMessage());
					}
				}

				// Only files the impersonated pass could not delete are tried again here, without
				// impersonation.
				foreach (var tempfile in execContext.TempBackupFiles.ToList())
				{
					LogDebug(execContext, "Cleanup local temp file: " + tempfile.FullName);

					if(FileUtils.TryDeleteWithDelayedRepeat(tempfile.FullName, out var deleteErrorMessage, 8))
						execContext.TempBackupFiles.Remove(tempfile);
					else
						LogWarning(execContext, "Unable to delete file '" + tempfile.FullName + "': " + deleteErrorMessage + ".");
				}
			}
			catch(Exception ex)
			{
				// do not log this as a critical failure, just as a warning - cleanup is best effort only
				LogWarning(execContext, "Cleanup of local temp file(s) aborted: " + ex.GetFullMessage());
			}
		}

		/// <summary>
		/// Returns true if the DB pattern is found within the exclusions
		/// </summary>
		private static bool IsDatabaseNameMatched(BackupJob job, string dbName)
		{
			// Blank patterns are skipped so they can never match a database name.
			return job.Source.ExcludedDbPatterns.Where(s => !string.IsNullOrWhiteSpace(s)).Any(pattern => Wildcard.Matches(pattern, dbName, true));
		}

		private static string BuildMasterAdminConnString(BackupJob job)
		{
			var sqlConnectionStringBuilder = SQLServerHelper.BuildMasterAdminConnString(
				job.Source.ServerInstance,
				job.Source.UseWindowsAuth, job.Source.UserName,
				job.Source.Password,
				job.Settings.DatabaseTimeoutSecs,
				job.Source.TrustServerCertificate,
				job.Source.EncryptionConnection);

			return sqlConnectionStringBuilder;
		}

		private static string MaskConnectionStringSecrets(string connectionString)
		{
			if(string.IsNullOrEmpty(connectionString))
				return connectionString;

			// Keeps the key as written and masks a quoted or unquoted value up to ';'.
			// "Server=x;Pwd = abc;User ID=u" becomes "Server=x;Pwd=*****;User ID=u". \b stops keys
			// such as "OldPwd" from matching.
			return Regex.Replace(connectionString, @"(?i)\b(password|pwd)\s*=\s*(""[^""]*""|'[^']*'|[^;]*)", "$1=*****");
		}

		private void LogCustomScriptBlock(BackupJobExecutionContext execContext, string sqlConnectionString, bool beforeBackup)
		{
			var scriptExecutive = new ScriptExecutive(new ScriptExecutionContext()
			{
				BeforeBackup = beforeBackup,
				SqlConnectionString = sqlConnectionString
			}, execContext);

			if(scriptExecutive.ScriptsRequireExecution())
			{
				// UpdateJobStatusNotifyClients changes the job status, so it is saved here and
				// restored before the scripts run.
				var saveStatus = execContext.BackupJob.JobStatus;

				var requestMsg = "Sending request to listening clients - executing custom " + (beforeBackup ? "pre" : "post") + " backup script(s).";

				ClientComm.UpdateJobStatusNotifyClients(execContext, JobStatus.Running, requestMsg);
				LogInfo(execContext, requestMsg);

				// restore the saved status ready for the script execution
				execContext.BackupJob.JobStatus = saveStatus;

				scriptExecutive.ExecuteCustomScripts();
			}
		}

		private static string BackupFilenameBuilder(BackupJobExecutionContext execContext, string dbName, DatabaseBackupType dbType)
		{
			// Gives names like "Sales_<yyyyMMddHHmmss>_J7_Full" for job 7. The stamp has
			// one-second resolution. The name is parsed back by BackupFilenameParser for upload
			// progress messages.
			var initialFileName = $"{dbName.Trim()}_{DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}_J{execContext.BackupJob.ID}_{dbType}";

			// Each invalid file name character becomes '_', so a database named "a/b" yields
			// "a_b_...".
			return Path.GetInvalidFileNameChars().Aggregate(initialFileName, (current, invalidFilenameChar) => current.Replace(invalidFilenameChar, '_'));
		}

		private void LogDatabaseConfiguration(string sqlConnectionString, string dbName, DatabaseBackupType actualDbType, BackupJobExecutionContext execContext)
		{
			// if we're performing a diff or tlog backup, check that the backup chain is valid for the selected database so we can log and respond appropriately if the history is broken
			if(execContext.BackupJob.Settings.BackupChainValidationType != BackupChainValidationType.None && actualDbType != DatabaseBackupType.Full)
			{
				try
				{
					string message = null;

					switch(actualDbType)
					{
						case DatabaseBackupType.Diff:
							var differentialCheck = SQLServerHelper.IsLatestBackupSbm(sqlConnectionString, dbName, true, execContext.CancellationToken);

							// The check result is compared with false, so an undetermined result
							// produces no message.
							if((differentialCheck == false) && SQLServerHelper.IsAnyFullBackupSbm(sqlConnectionString, dbName, execContext.CancellationToken))
								message = "Database '" + dbName + "' cannot be differentially backed up - you must first select Full or TLog backup with '" + GlobalStrings.ApplicationName + "'.";

							break;

						case DatabaseBackupType.Log:
							var tLogBackupCheck = SQLServerHelper.IsLatestBackupSbm(sqlConnectionString, dbName, false, execContext.CancellationToken);

							if((tLogBackupCheck == false) && SQLServerHelper.IsAnyFullBackupSbm(sqlConnectionString, dbName, execContext.CancellationToken))
								message = "Database '" + dbName + "' cannot be log backed up - you must first select Full or Differential backup with '" + GlobalStrings.ApplicationName + "'.";

							break;

						default:
							throw new ArgumentOutOfRangeException(nameof(actualDbType), actualDbType, null);
					}

					if(message != null)
					{
						// Strict adds an execution error, which later makes the job status
						// Warning, but the backup of this database still proceeds.
						if(execContext.BackupJob.Settings.BackupChainValidationType == BackupChainValidationType.Error)
						{
							execContext.ExecutionErrors.Add(new Exception(message));
							LogError(execContext, message);
						}
						else
							LogWarning(execContext, message);
					}
				}
				catch(Exception ex)
				{
					LogWarning(execContext, "Could not determine backup history for selected database '" + dbName + "' message: " + ex.Message);
				}
			}
		}

		private void BackupAndTransfer(BackupJobExecutionContext execContext, string sqlConnectionString, LicenseType licenseType, bool uploadAndRemote)
		{
			var backupJob = execContext.BackupJob;

			// Starts true and flips on the first success; an empty database list leaves it true,
			// which the caller handles separately.
			execContext.AllDatabaseBackupsFailed = true;

			var batchMessage = "Initialising backup batch: " + backupJob.Source.GetSummary(backupJob.BackupAllNonSystemDBs, true);

			ClientComm.UpdateJobStatusNotifyClients(execContext, JobStatus.Running, batchMessage);

			LogInfo(execContext, batchMessage);

			LogDebug(execContext, "SQL connection string: " + MaskConnectionStringSecrets(sqlConnectionString));

			// obtain the database names we wish to backup - every time we perform the backups as the structure of the dbs may have changed
			execContext.FinalDatabaseBackupNames = GenerateFinalBackupDatabases(execContext, sqlConnectionString).ToList();

			// custom pre backup script block - executed within the impersonation context
			LogCustomScriptBlock(execContext, sqlConnectionString, true);

			foreach(var backupObject in execContext.FinalDatabaseBackupNames)
			{
				execContext.CancellationToken.ThrowIfCancellationRequested();

				try
				{
					var actualDbType = GetActualDatabaseBackupType(execContext, sqlConnectionString, backupObject);

					LogDatabaseConfiguration(sqlConnectionString, backupObject, actualDbType, execContext);

					var bakFilename = BackupFilenameBuilder(execContext, backupObject, actualDbType) + SbmFileUtil.BackupFileExtension;

					var tempFile = Path.Combine(backupJob.Settings.TempFolderResolved, bakFilename);
					// The existence check at 642 looks for the file under TempFolderResolved while
					// SQL Server writes to TempFolderAlt when that is set, so both paths must
					// reach the same storage or every backup fails with FileNotFoundException.
					var backupFileName = string.IsNullOrWhiteSpace(backupJob.Settings.TempFolderAlt) ? tempFile : Path.Combine(backupJob.Settings.TempFolderAlt, bakFilename);

					var message = "Initialising backup of database '" + backupObject + "' (type: " + Enums.GetEnumDescription(actualDbType) + ")";

					ClientComm.UpdateJobStatusNotifyClients(execContext, JobStatus.Running, message);

					LogInfo(execContext, message);

					LanguageUtils.IgnoreErrors(() =>
					{
						var recoveryModel = SQLServerHelper.GetDatabaseRecoveryModel(sqlConnectionString, backupObject);

						if(!string.IsNullOrEmpty(recoveryModel))
							LogInfo(execContext, "Recovery model of database '" + backupObject + "': " + recoveryModel.ToUpper());
					});

					LanguageUtils.IgnoreErrors(() =>
					{
						if(backupJob.Settings.UseSQLServerBackupCompression)
						{
							var sqlCompressionSupported = SQLServerHelper.GetSqlServerBackupCompressionSupported(sqlConnectionString);

							LogInfo(execContext, sqlCompressionSupported ? "SQL Server supports backup compression" : "SQL Server does not support backup compression");
						}
					});

					LogBackupOptions(execContext, backupJob);

					void EventHandler(object o, SQLServerHelper.BackupProgressEventArgs args)
					{
						ClientComm.JobProgressNotifyClient(execContext, new BackupJobExecutionContext.TransferProgressEventArgs(100, (long) args.Percent, args.FilePath), $"Backup of database '{args.DatabaseName}' ({args.DatabaseBackupType})");
					}

					var progress = new Progress<SQLServerHelper.BackupProgressEventArgs>();

					progress.ProgressChanged += EventHandler;

					// timeout is in minutes, so we are multiplying up by 60 (to get seconds)
					SQLServerHelper.BackupDatabase(sqlConnectionString,
						backupObject,
						backupFileName,
						actualDbType,
						backupJob.Settings.DatabaseEnableChecksum,
						backupJob.Settings.UseSQLServerBackupCompression,
						backupJob.Settings.DatabaseCopyOnly,
						backupJob.Settings.DatabaseVerifyBackup && (!backupJob.Settings.DatabaseVerifyFullBackupsOnly || actualDbType == DatabaseBackupType.Full),
						(backupJob.Settings.ApplyBackupCommandParams && licenseType >= LicenseType.Professional) ? backupJob.Settings.BackupCommandParams : string.Empty,
						execContext.GlobalSettings.DbCommandTimeoutMins * 60,
						execContext.CancellationToken,
						progress);

					if(!File.Exists(tempFile))
						throw new FileNotFoundException("Backup of database '" + backupObject + "' failed - file not found: " + tempFile + ".", tempFile);

					var fi = new FileInfo(tempFile);

					LogInfo(execContext, "Completed SQL backup - local file size: " + DataFormatHelper.GetFileSizeString(fi.Length) + " - local file '" + tempFile + "'");

					execContext.CancellationToken.ThrowIfCancellationRequested();

					// Without compression the raw file is tracked; with compression
					// ZipOrEncryptBackupFile deletes the raw file and only the archive is tracked.
					if(execContext.BackupJob.Settings.CompressionType == CompressionMethod.Disabled)
					{
						execContext.TempBackupFiles.Add(fi);

						// we cache the database name which needs to be cleaned up later (but only if we created a backup file for it)
						execContext.DatabasesEligibleForCleanup.Add(backupObject);
					}
					else
					{
						try
						{
							ZipOrEncryptBackupFile(execContext, tempFile, out var compressedFileInfo);

							// will be null if the archive was not created
							if(compressedFileInfo != null)
							{
								LogInfo(execContext, "Completed Zip compression - compressed file size: " + DataFormatHelper.GetFileSizeString(compressedFileInfo.Length) + " - local file '" + compressedFileInfo.FullName + "'");

								execContext.TempBackupFiles.Add(compressedFileInfo);

								// we cache the database name which needs to be cleaned up later (but only if we created a backup file for it)
								execContext.DatabasesEligibleForCleanup.Add(backupObject);
							}
						}
						catch(Exception ex)
						{
							LogError(execContext, "Unable to compress/encrypt the backup file: " + ex.GetFullMessage());
							throw;
						}
					}

					// at least one database backup succeeded
					execContext.AllDatabaseBackupsFailed = false;

					// Inline mode transfers and deletes per database, then clears both lists so
					// the next database's transfer sees only its own files.
					if(uploadAndRemote)
					{
						InvokeDestinationCleanup(execContext);

						DeleteAllTempFiles(execContext);

						execContext.TempBackupFiles.Clear();

						execContext.DatabasesEligibleForCleanup.Clear();
					}
				}
				catch(OperationCanceledException)
				{
					// Cancellation aborts the whole loop; any other exception is recorded against
					// this database and the loop moves on to the next one.
					throw;
				}
				catch(Exception ex)
				{
					LogDebug(execContext, Log.GetExceptionString(ex));

					execContext.ExecutionErrors.Add(ex);
					LogError(execContext, "Backup of database '" + backupObject + "' failed: " + ex.GetFullMessage());
				}
			}
		}

		private void LogBackupOptions(BackupJobExecutionContext execContext, BackupJob backupJob)
		{
			if(backupJob.Settings.DatabaseEnableChecksum || backupJob.Settings.DatabaseCopyOnly || backupJob.Settings.DatabaseVerifyBackup || backupJob.Settings.ApplyBackupCommandParams)
			{
				// append all the logical positive option flags
				var optionsSummary = string.Empty;

				if(backupJob.Settings.DatabaseEnableChecksum)
					optionsSummary += "CHECKSUM,";

				if(backupJob.Settings.DatabaseCopyOnly)
				{
					if(!string.IsNullOrEmpty(optionsSummary))
						optionsSummary += " and ";

					optionsSummary += "COPYONLY";
				}

				if(backupJob.Settings.DatabaseVerifyBackup)
				{
					if(!string.IsNullOrEmpty(optionsSummary))
						optionsSummary += " and ";

					optionsSummary += "VERIFY";
				}

				if(backupJob.Settings.ApplyBackupCommandParams)
				{
					optionsSummary += SQLServerHelper.GetDatabaseCommandOptions(backupJob.Settings.BackupCommandParams).ToLower();
					optionsSummary = optionsSummary.TrimStart(',');
				}

				LogInfo(execContext, "Using additional SQL Server BACKUP options: " + optionsSummary.Trim());
			}
		}

		private DatabaseBackupType GetActualDatabaseBackupType(BackupJobExecutionContext execContext, string sqlConnectionString, string dbName)
		{
			var liveJobBackupType = execContext.BackupType;

			// in a scheduled job, verify whether the scheduled type is possible, and upgrade to a full backup if needed
			if(execContext.InitiatedByScheduler && liveJobBackupType != DatabaseBackupType.Full)
			{
				try
				{
					if(!SQLServerHelper.GetDatabaseFullBackupExists(sqlConnectionString, dbName))
					{
						LogWarning(execContext, "Database '" + dbName + "' not found or no full backup available - upgrading database backup type to FULL");

						liveJobBackupType = DatabaseBackupType.Full;
					}
				}
				catch(Exception ex)
				{
					LogWarning(execContext, "Unable to check the full backup state of database '" + dbName + "': " + ex.GetFullMessage());
				}
			}

			return liveJobBackupType;
		}

		/// <summary>
		/// Determine at runtime the database names to backup - this is for all non SYSTEM DBs if that option is selected at the job level, plus the job specific list of DBs.
		/// </summary>
		private IEnumerable<string> GenerateFinalBackupDatabases(BackupJobExecutionContext execContext, string sqlConnectionString)
		{
			var finalDatabaseList = new List<string>();
			var job = execContext.BackupJob;

			// enumerate database names from the server instance (if that option is selected)
			if(job.BackupAllNonSystemDBs)
			{
				finalDatabaseList.AddRange(SQLServerHelper.EnumerateDatabases(sqlConnectionString, false, execContext.CancellationToken).Select(x => x.Item1));

				// Remove All READ ONLY database from database list.
				if(job.Settings.SkipReadOnlyDatabases)
					RemoveReadOnlyDatabases(execContext, sqlConnectionString, finalDatabaseList);

				// Remove All OFFLINE database from database list.
				if(job.Settings.SkipOfflineDiscoveredDatabases)
					RemoveOfflineDatabases(execContext, sqlConnectionString, finalDatabaseList);

				// if we are just performing log backups, skip any discovered databases in simple recovery mode
				if(execContext.BackupType == DatabaseBackupType.Log && job.Settings.SkipLogBackupsForSimpleRecoveryDatabases)
					RemoveSimpleRecoveryDatabases(execContext, sqlConnectionString, finalDatabaseList);

				if(job.ApplyExclusions && job.ExclusionCount > 0)
					RemoveExcludedDatabases(execContext, finalDatabaseList, job);
			}

			// append any selectively defined dbs not already in the list
			finalDatabaseList.AddRange(job.Source.BackupDatabaseNames.Where(s => !finalDatabaseList.Contains(s)));

			if(execContext.BackupType != DatabaseBackupType.Full)
			{
				// Matched case-insensitively; tempdb is kept only for full backups.
				if(finalDatabaseList.RemoveAll(s => s.Equals("tempdb", StringComparison.OrdinalIgnoreCase)) > 0)
					LogWarning(execContext, "Removed database tempdb from a " + execContext.BackupType.ToString().ToLower() + " backup job.");
			}

			return finalDatabaseList;
		}

		private void RemoveExcludedDatabases(BackupJobExecutionContext execContext, List<string> finalDatabaseList, BackupJob backupJob)
		{
			var excluded = finalDatabaseList.AsParallel().Where(dbName => backupJob.ApplyExclusions && IsDatabaseNameMatched(backupJob, dbName)).ToList();

			if(excluded.AnyAndNotNull())
			{
				// remove the excluded DB objects from the original list (excluded should always be a subset here)
				finalDatabaseList.RemoveAll(excluded.Contains);

				foreach(var dbName in excluded)
				{
					LogWarning(execContext, "Removed excluded database '" + dbName + "'");
				}
			}
		}

		private void RemoveSimpleRecoveryDatabases(BackupJobExecutionContext execContext, string sqlConnectionString, List<string> finalDatabaseList)
		{
			var localConnectionString = sqlConnectionString;

			try
			{
				// Lookups run in parallel against the server; if any one throws (wrapped in an
				// AggregateException), the catch below keeps every database in the list.
				var simpleMode = finalDatabaseList.AsParallel().Where(databaseName => SQLServerHelper.GetDatabaseRecoveryModel(localConnectionString, databaseName).Equals("SIMPLE", StringComparison.OrdinalIgnoreCase)).ToList();

				if(simpleMode.AnyAndNotNull())
				{
					// remove the simple DB objects from the original list (simple should always be a subset here)
					finalDatabaseList.RemoveAll(simpleMode.Contains);

					if(execContext.BackupJob.Settings.SkippedDatabaseMinimalLogging)
					{
						LogWarning(execContext, $"Removed {simpleMode.Count} databases in SIMPLE recovery mode");
					}
					else
					{
						foreach(var dbName in simpleMode)
						{
							LogWarning(execContext, "Removed database '" + dbName + "' from " + execContext.BackupType.ToString().ToLower() + " backup job.");
						}
					}
				}
			}
			catch(Exception ex)
			{
				LogWarning(execContext, "Unable to check whether a database is in simple recovery mode: " + ex.GetFullMessage());
			}
		}

		/// <summary>
		/// Filter out any databases not ONLINE from the final database list.
		/// </summary>
		private void RemoveOfflineDatabases(BackupJobExecutionContext execContext, string sqlConnectionString, List<string> finalDatabaseList)
		{
			var localConnectionString = sqlConnectionString;

			try
			{
				// As with the recovery-model filter, one failed lookup leaves all databases in the
				// list.
				var offlineMode = finalDatabaseList.AsParallel().Where(databaseName => !SQLServerHelper.IsDatabaseOnline(localConnectionString, databaseName)).ToList();

				if(offlineMode.AnyAndNotNull())
				{
					// remove the non online DB objects from the original list (offline should always be a subset here)
					finalDatabaseList.RemoveAll(offlineMode.Contains);

					if(execContext.BackupJob.Settings.SkippedDatabaseMinimalLogging)
					{
						LogWarning(execContext, $"Removed {offlineMode.Count} databases in OFFLINE state");
					}
					else
					{
						foreach(var dbName in offlineMode)
						{
							LogWarning(execContext, "Removed database '" + dbName + "' - database not Online");
						}
					}
				}
			}
			catch(Exception ex)
			{
				LogWarning(execContext, "Unable to check whether a database is Online: " + ex.GetFullMessage());
			}
		}

		/// <summary>
		/// Filter out any databases NOT set to READ_WRITE from the final database list.
		/// </summary>
		private void RemoveReadOnlyDatabases(BackupJobExecutionContext execContext, string sqlConnectionString, List<string> finalDatabaseList)
		{
			var localConnectionString = sqlConnectionString;

			try
			{
				// As with the other filters, one failed lookup leaves all databases in the list.
				var readOnlyMode = finalDatabaseList.AsParallel().Where(databaseName => SQLServerHelper.GetDatabaseUpdateability(localConnectionString, databaseName, execContext.CancellationToken).Equals("READ_ONLY", StringComparison.OrdinalIgnoreCase)).ToList();

				if(readOnlyMode.AnyAndNotNull())
				{
					// remove the READ_ONLY DB objects from the original list (readOnly should always be a subset here)
					finalDatabaseList.RemoveAll(readOnlyMode.Contains);

					if(execContext.BackupJob.Settings.SkippedDatabaseMinimalLogging)
					{
						LogWarning(execContext, $"Removed {readOnlyMode.Count} databases in READ ONLY state");
					}
					else
					{
						foreach(var dbName in readOnlyMode)
						{
							LogWarning(execContext, "Removed database '" + dbName + "' - database not in READ_WRITE mode");
						}
					}
				}
			}
			catch(Exception ex)
			{
				LogWarning(execContext, "Unable to check database accessibility: " + ex.GetFullMessage());
			}
		}

		private void ZipOrEncryptBackupFile(BackupJobExecutionContext execContext, string backupFileName, out FileInfo compressedFileInfo)
		{
			compressedFileInfo = null;

			if(string.IsNullOrEmpty(backupFileName))
				throw new ArgumentException("Unable to zip/encrypt - 'sourceFilename' was null or empty");

			var uncompressedFileLength = new FileInfo(backupFileName).Length;

			// determine if we are using SevenZip (*.7z)
			var isSevenZip = execContext.BackupJob.Settings.CompressionType == CompressionMethod.SevenZip;

			var sevenZipOrZipBackupFileName = isSevenZip ? Path.ChangeExtension(backupFileName, ".7z") : Path.ChangeExtension(backupFileName, ".zip");

			var progressMessage = "Zipping file '" + Path.GetFileName(backupFileName) + "'";

			try
			{
				ClientComm.JobProgressNotifyClient(execContext, new BackupJobExecutionContext.TransferProgressEventArgs(uncompressedFileLength, 0, string.Empty), progressMessage);

				if(isSevenZip)
				{
					using var archive = new nsoftware.IPWorksZip.Sevenzip();

					archive.RuntimeLicense = GlobalStrings.SevenZipRuntimeLicense;

					archive.Config("UseVSS=true");
					archive.Config("RetryCountMax=10");

					archive.Config("TempPath=" + Path.GetTempPath());

					switch(execContext.BackupJob.Settings.ZipEncryptionType)
					{
						case ZipEncryptionType.None:
							break;
						case ZipEncryptionType.AES256:
						{
							// A license below Professional does not fail the job: the archive is
							// written unencrypted and a warning is logged.
							try
							{
								LicenseManager.DemandMinimumLicenseType("Backup encryption", execContext.License, LicenseType.Professional);

								// the stored password is encrypted
								archive.Password = CryptoHelper.DecryptString(execContext.BackupJob.Settings.ZipPassword);

								archive.Config("EncryptionMethod=AES256");
							}
							catch(LicenseException ex)
							{
								LogWarning(execContext, ex.GetFullMessage() + " encryption disabled.");
							}

							break;
						}

						default:
							throw new ArgumentOutOfRangeException();
					}

					// IPWorks levels used here are 4, 2 and 1; None switches to store-only, and an
					// unlisted value keeps the library default.
					switch(execContext.BackupJob.Settings.ZipCompressionLevel)
					{
						case ZipCompressionLevel.Highest:
							archive.CompressionLevel = 4;
							break;

						case ZipCompressionLevel.Normal:
							archive.CompressionLevel = 2;
							break;

						case ZipCompressionLevel.Lowest:
							archive.CompressionLevel = 1;
							break;

						case ZipCompressionLevel.None:
							archive.CompressionMethod = nsoftware.IPWorksZip.SevenzipCompressionMethods.cmStoreOnly;
							break;
					}

					var silent = false;

					// with encryption, compress without progress events on a watched background thread
					if(!string.IsNullOrEmpty(archive.Password))
					{
						silent = true; // skip progress events

						ClientComm.UpdateJobStatusNotifyClients(execContext, JobStatus.Running, progressMessage);
					}

					try
					{
						var fileInfo = new nsoftware.IPWorksZip.SevenZipFile(Path.GetFileName(backupFileName), backupFileName);

						archive.Files.Add(fileInfo);
						archive.ArchiveFile = sevenZipOrZipBackupFileName;

						if(!silent)
						{
							long timerMarker = 0;

							void Func(object o, nsoftware.IPWorksZip.SevenzipProgressEventArgs args)
							{
								// Progress is reported at most once per 262144 bytes (256 KiB)
								// processed.
								if(args.BytesProcessed - timerMarker > 262144)
								{
									timerMarker = args.BytesProcessed;

									ClientComm.JobProgressNotifyClient(execContext, new BackupJobExecutionContext.TransferProgressEventArgs(uncompressedFileLength, args.BytesProcessed, string.Empty), progressMessage);
								}

								if(execContext.CancellationToken.IsCancellationRequested)
									((nsoftware.IPWorksZip.Sevenzip) o).Abort();
							}

							archive.OnProgress += Func;

							// synchronous
							archive.Compress();
						}
						else
						{
							// on a background thread, which we watch for completion and cancellation
							Exception compressError = null;
							var compressTask = new Thread(() =>
							{
								try
								{
									archive.Compress();
								}
								catch(Exception e)
								{
									compressError = e;
								}
							});

							compressTask.Start();

							while(compressTask.IsAlive)
							{
								// Joined in 5-second slices so a cancellation is noticed within
								// about 5 seconds of being requested.
								compressTask.Join(TimeSpan.FromSeconds(5));

								if(compressTask.IsAlive)
								{
									if(execContext.CancellationToken.IsCancellationRequested)
									{
										compressTask.Abort();

										break;
									}
								}
							}

							if(compressError != null && !execContext.CancellationToken.IsCancellationRequested)
								throw compressError;
						}
					}
					catch(nsoftware.IPWorksZip.IPWorksZipException ex)
					{
						LogError(execContext, $"Zip exception code {ex.Code} - {ex.Message}");

						throw;
					}
				}
				else
				{
					using var zip = new ZipArchive(sevenZipOrZipBackupFileName, ArchiveOpenMode.Create);

					zip.Options.CompressorChunkSize = 1048576; // 1 MB
					// With 8 processors this uses 7 compressors; with 1 processor it still uses 1.
					zip.Options.CompressorCount = execContext.BackupJob.Settings.ZipCompressionSingleCore ? 1 : Math.Max(Environment.ProcessorCount - 1, 1);

					if(execContext.BackupJob.Settings.ZipVerifyAfterAdd)
						zip.Options.ChecksumVerificationMode = ChecksumVerificationMode.ExtractAndCheckChecksums;

					switch(execContext.BackupJob.Settings.ZipEncryptionType)
					{
						case ZipEncryptionType.None:
							break;
						case ZipEncryptionType.AES256:
						{
							// A license below Professional does not fail the job: the archive is
							// written unencrypted and a warning is logged.
							try
							{
								LicenseManager.DemandMinimumLicenseType("Backup encryption", execContext.License, LicenseType.Professional);

								zip.EncryptionAlgorithm = EncryptionAlgorithm.Aes256;

								// the stored password is encrypted
								zip.Password = CryptoHelper.DecryptString(execContext.BackupJob.Settings.ZipPassword);
							}
							catch(LicenseException ex)
							{
								LogWarning(execContext, ex.GetFullMessage() + " encryption disabled.");
							}

							break;
						}

						default:
							throw new ArgumentOutOfRangeException();
					}

					// Rebex levels run 0 to 9; an unlisted value keeps the library's current
					// level.
					zip.CompressionLevel = execContext.BackupJob.Settings.ZipCompressionLevel switch
					{
						ZipCompressionLevel.Highest => 9,
						ZipCompressionLevel.Normal => 5,
						ZipCompressionLevel.Lowest => 1,
						ZipCompressionLevel.None => 0,
						_ => zip.CompressionLevel
					};

					var timerMarker = 0L;

					// hook up the zip progress event back to the client for user info
					void ZipOnProgressChanged(object o, ZipProgressChangedEventArgs args)
					{
						if(args.OperationStep == ArchiveOperationStep.Data && (args.BytesProcessed - timerMarker) > 262144)
						{
							timerMarker = args.BytesProcessed;

							ClientComm.JobProgressNotifyClient(execContext, new BackupJobExecutionContext.TransferProgressEventArgs(uncompressedFileLength, args.BytesProcessed, string.Empty), progressMessage);
						}

						if(execContext.CancellationToken.IsCancellationRequested)
							((ZipArchive) o).Cancel();
					}

					zip.ProgressChanged += ZipOnProgressChanged;

					try
					{
						zip.Options.RaiseEventsFromCurrentThread = true;

						zip.AddFile(backupFileName, Path.GetFileName(backupFileName), ActionOnExistingFiles.OverwriteAll);
					}
					finally
					{
						zip.Close(ArchiveSaveAction.Auto);
					}
				}

				// compressedFileInfo is set before the cancellation check, but if that check
				// throws, the catch deletes the archive and the caller never sees the value.
				if(PathHelper.GetFileExistsLong(sevenZipOrZipBackupFileName))
				{
					compressedFileInfo = new FileInfo(sevenZipOrZipBackupFileName);
				}

				execContext.CancellationToken.ThrowIfCancellationRequested();
			}
			catch(Exception)
			{
				// get rid of the archive file if it was created
				if(File.Exists(sevenZipOrZipBackupFileName) && !FileUtils.TryDeleteWithDelayedRepeat(sevenZipOrZipBackupFileName, out var fileDeleteErrorMessage, 8))
				{
					LogError(execContext, $"Unable to delete zip file '{sevenZipOrZipBackupFileName}' because {fileDeleteErrorMessage}");
				}

				throw;
			}
			finally
			{
				// the raw SQL backup file is no longer needed once archived (or on failure)
				if(File.Exists(backupFileName) && !FileUtils.TryDeleteWithDelayedRepeat(backupFileName, out var fileDeleteErrorMessage, 8))
				{
					LogError(execContext, $"Unable to cleanup raw SQL backup file '{backupFileName}' because {fileDeleteErrorMessage}");
				}
			}
		}

		public void CancelAllRunningJobs()
		{
			// Only jobs reporting IsRunning are cancelled; the rest stay in the dictionary.
			foreach(var job in runningJobs.Keys.Where(j => j.IsRunning))
			{
				CancelJob(job);
			}
		}

		public void CancelJob(BackupJob job)
		{
			// A job not in the dictionary is ignored; the status is updated before the token is
			// cancelled.
			if(runningJobs.TryGetValue(job, out var execContext))
			{
				try
				{
					ClientComm.UpdateJobStatusNotifyClients(execContext, JobStatus.Cancelling, "Cancelling job...");
					execContext.CancellationTokenSource.Cancel();
				}
				catch(Exception ex)
				{
					LogError(execContext, "Unable to cancel job '" + job.Name + "': " + ex.Message);
				}
			}
		}

		#region HELPERS

		/// <summary>
		/// Transfer the backup files to each enabled destination; emergency destinations are used only when no primary destination succeeded
		/// </summary>
		private void InvokeDestinationCleanup(BackupJobExecutionContext execContext)
		{
			// OrderBy on a bool puts false first, so primary destinations come before emergency
			// ones; the sort is stable, so configured order is kept within each group.
			var sortedDestinations = execContext.BackupJob.Destinations.Where(bd => bd.IsEnabled).OrderBy(bd => bd.IsEmergencyDestination).ToList();

			// When uploading inline this throws inside the per-database try and is recorded as
			// that database's error; otherwise it reaches the job-level catch and forces Fatal.
			if(!sortedDestinations.Any(bd => bd.IsEnabled && bd.BackupTypes.Contains(execContext.BackupType)))
				throw new Exception($"No enabled destinations for backup type {execContext.BackupType}");

			execContext.DestinationTransfers++;

			// primary destinations first, emergency destinations last
			var total = 0;

			foreach(var backupDestination in sortedDestinations)
			{
				execContext.CancellationToken.ThrowIfCancellationRequested();

				if(!backupDestination.BackupTypes.Contains(execContext.BackupType))
				{
					LogInfo(execContext, $"Destination '{backupDestination.ConfigPreview}' will not be used for a '{Enums.GetEnumDescription(execContext.BackupType, true)}' backup.");

					continue;
				}

				// Emergency destinations are sorted last, so returning here skips all of them;
				// they are used only when no primary destination succeeded, including when every
				// primary failed.
				if(backupDestination.IsEmergencyDestination && total > 0)
				{
					LogInfo(execContext, "At least one primary destination was used, discarding emergency destination...");

					return;
				}

				ClientComm.UpdateJobStatusNotifyClients(execContext, JobStatus.Running, "Sending request to listening clients - starting destination processing work on: '" + backupDestination.ConfigPreview + "'");

				try
				{
					// Handlers are attached per destination and removed in the finally block, so
					// closures over backupDestination never stack across destinations.
					execContext.CleanupExecuting += NotifyCleanupExecuting;

					execContext.TransferProgress += TransferProgressDeclaration;

					Telemetry.TrackEvent("Destination " + backupDestination.ID);

					DestinationPluginController.Instance.ExecuteDestinationBackup(backupDestination, execContext);

					if(!backupDestination.IsEmergencyDestination)
						total++;
				}
				catch(OperationCanceledException)
				{
					// user cancel operation
					throw;
				}
				catch(AggregateException ax)
				{
					ax = ax.Flatten();
					// Only the first inner exception is counted so that one failed destination
					// adds exactly one DestinationErrors entry, which the Fatal check compares
					// with EnabledDestinationCount times the number of transfers.
					execContext.DestinationErrors.Add(ax.InnerExceptions.First());

					// now log each inner exception for more information
					foreach(var innerException in ax.InnerExceptions)
					{
						LogError(execContext, "Failed to use destination '" + backupDestination.ConfigPreview + "' because: " + innerException.GetFullMessage());
						LogDebug(execContext, Log.GetExceptionString(innerException));
					}
				}
				catch(Exception ex)
				{
					execContext.DestinationErrors.Add(ex);
					LogError(execContext, "Failed to use destination '" + backupDestination.ConfigPreview + "' because: " + ex.GetFullMessage());
					LogDebug(execContext, Log.GetExceptionString(ex));
				}
				finally
				{
					execContext.TransferProgress -= TransferProgressDeclaration;

					// always remove the event hooks for job logging before you hit the next destination
					execContext.CleanupExecuting -= NotifyCleanupExecuting;
				}

				void NotifyCleanupExecuting()
				{
					var logMessage = $"Deleting local files for destination '{backupDestination.ConfigPreview}'...";

					ClientComm.NotifyConnectedClients(execContext, logMessage);
				}

				void TransferProgressDeclaration(object sender, BackupJobExecutionContext.TransferProgressEventArgs e)
				{
					var dbBackupInfo = new BackupFilenameParser(Path.GetFileName(e.FileName));
					// Falls back to the full file name when the parser cannot extract a database
					// name.
					var dbName = !string.IsNullOrEmpty(dbBackupInfo.DatabaseName) ? dbBackupInfo.DatabaseName : e.FileName;

					var logMessage = $"Uploading file '{dbName}' to destination '{backupDestination.ConfigPreview}' - {DataFormatHelper.GetFileSizeString(e.BytesTransferred)} of {DataFormatHelper.GetFileSizeString(e.BytesTotal)}...";

					ClientComm.JobProgressNotifyClient(execContext, e, logMessage);
				}
			}
		}

		private void LogInfo(BackupJobExecutionContext execContext, string message)
		{
			Log.Instance.Info(GetType(), execContext.BackupJob.Name, execContext.BackupJob.ID, message, execContext.ContextID, execContext.BackupType.ToString());
		}

		private void LogWarning(BackupJobExecutionContext execContext, string message)
		{
			Log.Instance.Warn(GetType(), execContext.BackupJob.Name, execContext.BackupJob.ID, message, execContext.ContextID, execContext.BackupType.ToString());
		}

		private void LogError(BackupJobExecutionContext execContext, string message)
		{
			Log.Instance.Error(GetType(), execContext.BackupJob.Name, execContext.BackupJob.ID, message, execContext.ContextID, execContext.BackupType.ToString());
		}

		private void LogDebug(BackupJobExecutionContext execContext, string message)
		{
			Log.Instance.Debug(GetType(), execContext.BackupJob.Name, execContext.BackupJob.ID, message, execContext.ContextID, null);
		}
		#endregion
	}
}
