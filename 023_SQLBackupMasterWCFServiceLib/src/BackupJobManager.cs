/*
 * Keeps the process-wide list of backup jobs, stores it as DataContract XML in
 * GlobalStrings.BackupJobFile, and passes run, cancel, test and import requests for those jobs on
 * to BackupExecutive, DestinationPluginController and ClientComm. The lazily created singleton
 * loads the file once. SaveBackupJob, DeleteBackupJob and Import persist their changes through
 * SerializeBackupJobs, which writes a temp file and then swaps it in. oThreadSync guards the
 * in-memory list and oSerializeToFileLock guards the temp-file swap. Monitor locks are reentrant,
 * so a method already holding oThreadSync can still call GetBackupJobByID, BackupJobList or
 * SerializeBackupJobs. Loading clears transient run state and patches jobs saved by older program
 * versions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Xml;
using SQLBackupMaster.Common;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Logging;
using SQLBackupMaster.Common.Native;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Manager;

namespace SQLBackupMaster.WCFServiceLib
{
    public class BackupJobManager
    {
        /// <summary>
        /// Guards creation of the singleton; it is static because no instance exists yet when
        /// Instance runs.
        /// </summary>
        private static readonly object SyncBackupManger = new object();

        private static BackupJobManager instance;
        /// <summary>
        /// Guards backupJobList and its replacement on load; SerializeBackupJobs takes it nested
        /// inside oSerializeToFileLock.
        /// </summary>
        private readonly object oThreadSync = new object();
        /// <summary>
        /// Lets only one save at a time write the shared .temp file and swap it in.
        /// </summary>
        private readonly object oSerializeToFileLock = new object();
        private List<BackupJob> backupJobList = new List<BackupJob>();

        /// <summary>
        /// Major version of the first job in the last loaded file, or -1 when nothing was loaded or
        /// TryMajorVersionUpgradeBackup has already used it.
        /// </summary>
        private int previousMajorVersion = -1;

        /// <summary>
        /// Errors reading the job file propagate, so Instance fails and a later access loads again.
        /// Other load errors are swallowed. A file that cannot be parsed
        /// leaves the initial empty list, because the field is only reassigned after ReadObject
        /// succeeds.
        /// </summary>
        private BackupJobManager()
        {
            // loads xml and parses
            // Xml deserialization will throw exception on failure
            try
            {
                DeserializeBackupJobsImpl();
            }
            catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException) { /* Ignore */ }
        }

        public List<BackupJob> BackupJobList
        {
            get
            {
                // The lock covers only handing out the reference. Callers that enumerate or change
                // the list take oThreadSync around the whole operation. Loading assigns a new list
                // object, so a reference kept across a load is no longer the live list.
                lock (oThreadSync)
                    return backupJobList;
            }
        }

        public static BackupJobManager Instance
        {
            get
            {
                // Creation runs under the static lock, so concurrent first callers share one
                // instance and one load of the file.
                lock (SyncBackupManger)
                    return instance ?? (instance = new BackupJobManager());
            }
        }

        public void SaveBackupJob(BackupJob backupJob)
        {
            lock (oThreadSync)
            {
                // IndexOf uses BackupJob's equality: a match replaces the stored entry at its
                // position, and anything else is appended. The save below runs after this lock is
                // released, because SerializeBackupJobs takes its own locks.
                var foundIndex = BackupJobList.IndexOf(backupJob);
                if (foundIndex != -1)
                {
                    BackupJobList[foundIndex] = backupJob;
                }
                else
                {
                    BackupJobList.Add(backupJob);
                }
            }

            // save to file
            SerializeBackupJobs();
        }

        public void ExecuteDestinationTest(BackupDestination dest, BackupJob job)
        {
            // Disposing the context ends the impersonation set up for this job, even when the test
            // throws.
            using (WindowsImpersonationContextFacade.GetImpersonationContext(job))
            {
                try
                {
                    var executionContext = new BackupJobExecutionContext(job, DatabaseBackupType.Full, GlobalSettingsManager.Instance.GlobalSettings)
                    {
                        IsTest = true
                    };
                    DestinationPluginController.Instance.ExecuteDestinationTest(dest, executionContext);
                }
                catch (AggregateException ae)
                {
                    // Only the first exception of the flattened tree reaches the caller; any other
                    // failures are dropped.
                    throw ae.Flatten().InnerExceptions.First(); // Throw so that client knows
                }
            }
        }

        public Task ExecuteBackupJobByNameAsync(string name, DatabaseBackupType backupType, bool initiatedByScheduler = false)
        {
            // Names match case-insensitively and the first match wins, so two names that differ
            // only by case resolve to the earlier job. This lookup runs without oThreadSync.
            var job = BackupJobList.FirstOrDefault(j => j.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // Returns null rather than a Task when no job matches, so callers must check before
            // awaiting.
            if (job == null)
                return null;

            return ExecuteBackupJobAsync(job.ID, backupType, initiatedByScheduler);
        }

        /// <summary>
        ///     Asynchronously executes a backup job if it is enabled and idle
        /// </summary>
        /// <param name="id">Job ID</param>
        /// <param name="backupType">Backup type</param>
        /// <param name="initiatedByScheduler">Flag for scheduled jobs</param>
        public Task ExecuteBackupJobAsync(string id, DatabaseBackupType backupType, bool initiatedByScheduler = false)
        {
            BackupJob job = GetBackupJobByID(id);
            // A missing, disabled or non-idle job yields null, and so does a start failure below.
            // A second request for a job that is already running is therefore dropped, not queued.
            if (job != null && job.Enabled && job.IsIdle)
            {
                // cancel retry if this wasn't triggered by the scheduler
                if (!initiatedByScheduler)
                    CancelJobRetry(id);

                // The context is built before the try so that the failure path can report and log
                // against its job and ContextID.
                var executionContext = new BackupJobExecutionContext(job, backupType, GlobalSettingsManager.Instance.GlobalSettings, initiatedByScheduler);

                try
                {
                    return BackupExecutive.Instance.AddExecuteJob(executionContext);
                }
                catch (Exception ex)
                {
                    //--------------------------------
                    // startup problem
                    // update and try to save
                    //--------------------------------
                    // make sure status indicates error
                    ClientComm.UpdateJobStatusNotifyClients(executionContext, JobStatus.Failed, ex.Message);

                    // log debug
                    Log.Instance.Debug(GetType(), executionContext.BackupJob.Name, executionContext.BackupJob.ID,
                        Log.GetExceptionString(ex), backupContextID: executionContext.ContextID);

                    // log
                    Log.Instance.Error(GetType(), executionContext.BackupJob.Name, executionContext.BackupJob.ID,
                        "An unhandled exception occured trying to start a backup job.\r\n\r\nSome jobs did not start.\r\n\r\n" +
                        ex.GetFullMessage(),
                        backupContextID: executionContext.ContextID);

                    // try to save xml - will fail probably
                    try
                    {
                        // The list is saved to keep whatever the status update changed. A failed
                        // save is only logged, so the method still falls through to its null
                        // return.
                        Instance.SerializeBackupJobs();
                    }
                    catch (Exception saveEx)
                    {
                        // debug
                        Log.Instance.Debug(GetType(), executionContext.BackupJob.Name, executionContext.BackupJob.ID,
                            Log.GetExceptionString(saveEx), backupContextID: executionContext.ContextID);

                        Log.Instance.Warn(GetType(), executionContext.BackupJob.Name, executionContext.BackupJob.ID,
                            "Tried to save job but failed:" + saveEx.Message, backupContextID: executionContext.ContextID);
                    }
                }
            }

            return null;
        }

        public void ExecuteBackupJobsInStatusAsync(JobStatus status)
        {
            lock (oThreadSync)
            {
                // IDs are collected first. ExecuteMultipleBackupJobs filters on Enabled again and
                // requests a full backup for each, discarding the returned tasks. Holding
                // oThreadSync across both calls keeps the list from changing in between.
                string[] ids = BackupJobList.Where(j => j.Enabled && j.JobStatus == status).Select(j => j.ID).ToArray();
                ExecuteMultipleBackupJobs(ids);
            }
        }

        public void ExecuteUnscheduledBackupJobs()
        {
            lock (oThreadSync)
            {
                // Selects enabled jobs whose schedule has full backups switched off, whatever
                // their other schedule settings are.
                var notStartedJobIds = BackupJobList.Where(j => j.Enabled && j.BackupSchedule.FullBackupsEnabled == false).Select(j => j.ID).ToArray();
                ExecuteMultipleBackupJobs(notStartedJobIds);
            }
        }

        public void ExecuteMultipleBackupJobs(string[] jobIdList)
        {
            lock (oThreadSync)
            {
                // The loop walks the job list rather than jobIdList. Unknown IDs are skipped, and
                // an ID listed twice is visited once. Each start still passes through
                // ExecuteBackupJobAsync's enabled and idle checks.
                foreach (var bj in BackupJobList.Where(j => j.Enabled && jobIdList.Contains(j.ID)))
                {
                    ExecuteBackupJobAsync(bj.ID, DatabaseBackupType.Full);
                }
            }
        }

        public void ExecuteAllBackupJobsAsync()
        {
            lock (oThreadSync)
            {
                // Every enabled job gets a full-backup request; ExecuteBackupJobAsync ignores jobs
                // that are not idle.
                foreach (var bj in BackupJobList.Where(j => j.Enabled))
                {
                    ExecuteBackupJobAsync(bj.ID, DatabaseBackupType.Full);
                }
            }
        }

        public void CancelAllRunningBackupJobs()
        {
            // Cancel all current running backup jobs
            BackupExecutive.Instance.CancelAllRunningJobs();
        }

        /// <summary>
        /// Cancels the currenly retrying backup job
        /// </summary>
        public void CancelJobRetry(string id)
        {
            // get job
            BackupJob job = GetBackupJobByID(id);
            // cancel if job found
            if (job != null)
            {
                job.IsRetryState = false;
                // The counter goes back to 1, the same starting value that ResetJobState uses.
                job.RetryCounter = 1;
            }
        }

        public void DeleteBackupJob(string id)
        {
            BackupJob job = GetBackupJobByID(id);
            if (job != null)
            {
                // A running job makes the call throw and leaves the list and the file unchanged.
                if (job.IsRunning)
                    throw new Exception("Cannot delete a currently running job: " + job.Name + ". Try cancelling the job first.");

                // remove
                lock (oThreadSync)
                {
                    // The file is written only when Remove found this instance in the list.
                    if (BackupJobList.Remove(job))
                    {
                        SerializeBackupJobs();
                    }
                }
            }
        }

        public void CancelBackupJobExecution(string id)
        {
            BackupJob job = GetBackupJobByID(id);
            if (job != null)
            {
                BackupExecutive.Instance.CancelJob(job);
            }
        }

        /// <summary>
        /// Sets the pause state of a scheduled job
        /// </summary>
        /// <param name="id">ID of Job</param>
        /// <param name="isPaused">Pause state schedule</param>
        /// <returns>Returns true if pause state was set, otherwise false</returns>
        public bool SetJobSchedulePaused(string id, bool isPaused)
        {
            // get job
            BackupJob job = GetBackupJobByID(id);
            // set pause state
            if (job != null && job.IsIdle)
            {
                // Only idle jobs can be paused or resumed. The flag is not saved here, and
                // ResetJobState clears it on the next load.
                job.IsSchedulePaused = isPaused;
                return true;
            }

            return false;
        }

        public BackupJob GetBackupJobByID(string id)
        {
            BackupJob job;
            lock (oThreadSync)
            {
                // Exact, case-sensitive ID comparison; the result is null when no job has the ID.
                job = BackupJobList.FirstOrDefault(j => j.ID == id);
            }
            return job;
        }

        public void Import(string jobFilePath, bool moved)
        {
            if (string.IsNullOrWhiteSpace(jobFilePath) || !File.Exists(jobFilePath))
            {
                throw new Exception("Unable to import job file");
            }
            lock (oThreadSync)
            {
                string backupFile = string.Empty;
                // make backup
                try
                {
                    // A non-empty job file is moved aside under a name that ends in the current
                    // tick count, so repeated imports get distinct names. An empty or missing file
                    // is left in place, and errors are ignored. If a file is still at the job path
                    // afterwards, the following File.Move throws IOException, because File.Move
                    // does not overwrite. The import file itself is moved, not copied.
                    if (File.Exists(GlobalStrings.BackupJobFile) && new FileInfo(GlobalStrings.BackupJobFile).Length > 0)
                    {
                        backupFile = string.Format("{0}-ImportBackup-{1}.dat", GlobalStrings.BackupJobFile, DateTime.Now.Ticks);
                        File.Move(GlobalStrings.BackupJobFile, backupFile);
                    }
                }
                catch (Exception) { /* Ignore */ }

                // move job file to program data dir
                File.Move(jobFilePath, GlobalStrings.BackupJobFile);

                // try to open job file
                try
                {
                    // Loading also resets job state and applies version fixes, saving if any fix
                    // applied. Only a SerializationException restores the moved-aside file; other
                    // exceptions propagate and leave the imported file in place.
                    DeserializeBackupJobsImpl();
                }
                catch (SerializationException)
                {
                    // restore backup
                    if (!string.IsNullOrEmpty(backupFile) && File.Exists(backupFile))
                    {
                        // The rejected import is deleted first so the move back can succeed.
                        // Errors are suppressed so that the original SerializationException is the
                        // one rethrown.
                        LanguageUtils.IgnoreErrors(() =>
                        {
                            File.Delete(GlobalStrings.BackupJobFile);
                            File.Move(backupFile, GlobalStrings.BackupJobFile);
                        });
                    }

                    throw;
                }
                // if not moved, then reset status and dates for all jobs
                if (!moved)
                {
                    // A file that was not moved gets cleared history and new backup IDs, and
                    // Created becomes the import time, so each job starts as never run. State is
                    // then reset and version fixes run without their own save, because the single
                    // save at the end writes the result.
                    foreach (var job in BackupJobList)
                    {
                        job.LastRun = null;
                        job.LastFullBackupSuccess = null;
                        job.LastScheduledBackupAttempt = null;
                        job.LastCriticalJobChange = null;
                        job.LastBackupType = null;
                        job.JobStatus = JobStatus.NeverRun;
                        job.Created = DateTime.Now;
                        job.CriticalChangeOverrideTriggered = false;
                        job.RegenerateBackupIds();
                    }
                }

                // reset job state
                ResetJobState();

                // fix v3 deserialization issues (e.g. destinations deleteafter)
                CheckSpecificVersionFixes(false);

                // encrypt just imported job file
                SerializeBackupJobs();
            }
        }

        public void SerializeBackupJobs()
        {
            // Runs before the lock and before any new file is written, so the upgrade copy
            // captures the file as the older version left it.
            TryMajorVersionUpgradeBackup();

            lock (oSerializeToFileLock)
            {
                // Writing to a side file first leaves the existing job file intact if the write
                // fails. When a job file exists, File.Replace below swaps the temp in and keeps
                // the old file as GlobalStrings.BackupJobFileBackup; when none exists, a plain
                // move is used.
                string tempFile = GlobalStrings.BackupJobFile + ".temp";
                // WriteThrough asks the OS to write through to disk, and FileShare.None keeps
                // other handles off the partly written temp file.
                using (FileStream outstream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    // CheckCharacters is off so that characters not valid in XML are written
                    // instead of throwing; the reader turns off the same check, so such files load
                    // back.
                    XmlWriterSettings settings = new XmlWriterSettings
                    {
                        Indent = true,
                        CheckCharacters = false,
                        CloseOutput = true
                    };
                    using (XmlWriter writer = XmlWriter.Create(outstream, settings))
                    {
                        // oThreadSync is taken inside oSerializeToFileLock, so the list cannot
                        // change while it is stamped and written.
                        lock (oThreadSync)
                        {
                            // Ensure new version is set
                            BackupJobList.ForEach((job) => job.Version = GetProgramVersion());

                            // The serializer is created for List<BackupJob>, the same type the
                            // reader uses.
                            var serializer = new DataContractSerializer(BackupJobList.GetType());
                            serializer.WriteObject(writer, BackupJobList);
                            writer.Flush();
                            writer.Close();
                        }

                        outstream.Close();
                    }
                }

                // move new file to BackupJobList file
                // tries 4 times with delay if locked
                LanguageUtils.InvokeWithRetry(() =>
                {
                    // Replacing requires an existing file
                    if (File.Exists(GlobalStrings.BackupJobFile))
                    {
                        // replace and keep a backup of the old file
                        File.Replace(tempFile, GlobalStrings.BackupJobFile, GlobalStrings.BackupJobFileBackup);
                    }
                    else
                    {
                        // Try a move in instead
                        File.Move(tempFile, GlobalStrings.BackupJobFile);
                    }
                }, 4, 125);
            }
        }

        /// <summary>
        /// A missing or zero-length file is skipped and the current list is kept. Otherwise the
        /// list is replaced, transient state is reset, and version fixes run with saving enabled.
        /// </summary>
        private void DeserializeBackupJobsImpl()
        {
            // load from file
            if (File.Exists(GlobalStrings.BackupJobFile) && new FileInfo(GlobalStrings.BackupJobFile).Length > 0)
            {
                XmlReaderSettings settings = new XmlReaderSettings()
                {
                    CheckCharacters = false,
                    CloseInput = true
                };
                // XmlReader opens the file by path, and CloseInput releases it when the using
                // block ends.
                using (XmlReader reader = XmlReader.Create(GlobalStrings.BackupJobFile, settings))
                {
                    lock (oThreadSync)
                    {
                        // deserialize
                        DataContractSerializer deSerializer = new DataContractSerializer(BackupJobList.GetType());
                        // cast object to BackupJob objects
                        backupJobList = (List<BackupJob>)deSerializer.ReadObject(reader);

                        // Example: a file saved by a 3.x build and loaded by a 4.x assembly sets
                        // previousMajorVersion to 3. An empty list leaves the value unchanged.
                        if (backupJobList.Count > 0)
                        {
                            // Get previous version from first job
                            previousMajorVersion = backupJobList.First().Version.Major;
                        }
                    }
                }

                // reset job state
                ResetJobState();

                // Check for fixes
                CheckSpecificVersionFixes(true);
            }
        }

        /// <summary>
        /// Copies the job file once when it was loaded from an older major version; for example,
        /// previousMajorVersion 3 under a 4.x assembly copies it to "&lt;job
        /// file&gt;-Backup-v3.dat". An existing copy is never overwritten and all errors are
        /// swallowed. The finally block resets the marker, so only the first save after a load
        /// tries the copy.
        /// </summary>
        public void TryMajorVersionUpgradeBackup()
        {
            try
            {
                // Check if major version is different from job file version
                // Make a copy of the job file
                var majorVer = GetProgramVersion().Major;
                if (previousMajorVersion != -1 && previousMajorVersion < majorVer && File.Exists(GlobalStrings.BackupJobFile))
                {
                    // Create path using previous version
                    string backupFilePath = string.Format("{0}-Backup-v{1}.dat", GlobalStrings.BackupJobFile, previousMajorVersion);
                    if (!File.Exists(backupFilePath))
                    {
                        // Backup with previous version
                        File.Copy(GlobalStrings.BackupJobFile, backupFilePath);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                previousMajorVersion = -1;
            }
        }

        /// <summary>
        /// Patches jobs whose stored Version is older than the assembly. Every save stamps the
        /// current version, so a job that was patched and saved is not patched again.
        /// </summary>
        private void CheckSpecificVersionFixes(bool shouldSerializeChanges = false)
        {
            // Check destinations for issues with specific versions
            bool didChanges = false;
            foreach (var job in BackupJobList.Where(on => on.Version < GetProgramVersion()))
            {
                // v3 bug with deserializing TimeSpan
                // Remove the setting, and enable the flag.
                foreach (var destination in job.Destinations)
                {
                    // dynamic lets the stored value of any numeric type compare with -1 and
                    // convert to double, where -1 means the setting is absent. Example: a stored 7
                    // becomes a DeleteAfter of seven days, and the setting is removed.
                    dynamic deleteAfterSetting = destination.GetSettingOrDefault("DeleteAfter", -1);
                    if (deleteAfterSetting != -1)
                    {
                        // Fields are not updated anymore
                        destination.DeleteAfter = TimeSpan.FromDays((double)deleteAfterSetting);
                        destination.RemoveSetting("DeleteAfter");
                        didChanges = true;
                    }
                }

                // v3 to v4 setting for scripts
                // If job has scripts, enable new scripting flag
                if (job.Version.Major < 4 && (!string.IsNullOrWhiteSpace(job.Settings.ScriptBeforeBackup) || !string.IsNullOrWhiteSpace(job.Settings.ScriptAfterBackup)))
                {
                    // Jobs from before major version 4 that have text in either script setting get
                    // the scripting flag turned on; jobs without scripts are left alone.
                    job.Settings.ScriptsEnabled = true;
                    didChanges = true;
                }
            }

            if (didChanges && shouldSerializeChanges)
            {
                SerializeBackupJobs();
            }
        }

        private static Version GetProgramVersion()
        {
            // Returns the version of the assembly that contains this code, which is used both to
            // stamp saved jobs and to detect older files.
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        private void ResetJobState()
        {
            lock (oThreadSync)
            {
                foreach (var job in BackupJobList)
                {
                    job.IsSchedulePaused = false;
                    job.IsRetryState = false;
                    job.RetryCounter = 1;
                    // Jobs recorded as running or cancelling are marked Queued, and other statuses
                    // are kept. ExecuteBackupJobsInStatusAsync(JobStatus.Queued) can then start
                    // them.
                    job.JobStatus = job.IsRunningOrCancelling ? JobStatus.Queued : job.JobStatus;
                }
            }
        }
    }
}
