/*
 * Holds the state of one backup job run: the job, backup type, settings and license taken at
 * construction, a cancellation source, and lists that collect temporary backup files, destination
 * errors and execution errors. It does no backup work itself. Callers create one context per run,
 * add to its lists and set its flags as the steps proceed, then read the error helpers at the end.
 * Progress and cleanup notices go out through two events, which callers raise with the Fire
 * methods, so subscribers should attach before the run starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SQLBackupMaster.Data
{
    public class BackupJobExecutionContext
    {
        /// <summary>
        /// Generated once per instance, so each run's context has its own identifier that never
        /// changes for the life of the object.
        /// </summary>
        private readonly String contextID = Guid.NewGuid().ToString();
        /// <summary>
        /// The readonly lists keep one list object for the whole run, so references handed out by
        /// the properties stay current; only their contents change.
        /// </summary>
        private readonly List<FileInfo> tempBackupFiles = new List<FileInfo>();
        private readonly List<Exception> destinationErrors = new List<Exception>();
        private readonly List<Exception> executionErrors = new List<Exception>();

        private readonly BackupJob backupJobRefSafe;
        private readonly CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Unlike the readonly lists, this list and the next can be replaced through their setters,
        /// and a caller still holding the old list will not see entries added to the new one.
        /// </summary>
        private List<string> databasesEligibleForCleanup = new List<string>();
        private List<string> finalDatabaseBackupNames = new List<string>();
        private DatabaseBackupType typeOfBackup;
        private readonly License license;
        private readonly bool initiatedByScheduler;
        private bool criticalFailureFlag = false;
        private bool allDatabaseBackupsFailed = false;
        /// <summary>
        /// Starts at zero; the run's code raises it each time files are sent to destinations.
        /// </summary>
        private int destinationTransfers;
        private bool isTest;
        private readonly GlobalSettings globalSettings;

        public delegate void TransferProgressEventHandler(object sender, TransferProgressEventArgs e);
        public delegate void CleanupExecutingEventHandler();

        #region Constructor

        public BackupJobExecutionContext(BackupJob job, DatabaseBackupType backupType, GlobalSettings globalSettings, bool initiatedByScheduler = false, CancellationTokenSource cts = null)
        {
            // create new cancellation token source if it was not passed in from the outer code
            BackupType = backupType;
            // Passing in an existing source lets outer code cancel this run, and the
            // CancellationToken property then reflects that cancellation.
            cancellationTokenSource = cts ?? new CancellationTokenSource();
            backupJobRefSafe = job;
            this.globalSettings = globalSettings;
            // The license is read once here, so a null globalSettings throws
            // NullReferenceException at construction rather than later.
            this.license = globalSettings.License;
            this.initiatedByScheduler = initiatedByScheduler;
        }

        #endregion

        #region Public properties

        public string ContextID
        {
            get { return contextID; }
        }

        public BackupJob BackupJob
        {
            get { return backupJobRefSafe; }
        }

        public CancellationTokenSource CancellationTokenSource
        {
            get { return cancellationTokenSource; }
        }

        public CancellationToken CancellationToken
        {
            // All tokens taken from the same source see one cancellation, so code handed this
            // token stops when the source is cancelled, whether it was passed in or created here.
            get { return CancellationTokenSource.Token; }
        }

        public List<FileInfo> TempBackupFiles
        {
            get { return tempBackupFiles; }
        }

        public List<Exception> DestinationErrors
        {
            get { return destinationErrors; }
        }

        public List<Exception> ExecutionErrors
        {
            get { return executionErrors; }
        }

        public DatabaseBackupType BackupType
        {
            get { return typeOfBackup; }
            set { typeOfBackup = value; }
        }

        public License License
        {
            get { return license; }
        }

        public bool InitiatedByScheduler
        {
            get { return initiatedByScheduler; }
        }

        public event CleanupExecutingEventHandler CleanupExecuting;

        public bool CriticalFailureFlag
        {
            get { return criticalFailureFlag; }
            set { criticalFailureFlag = value; }
        }

        public bool AllDatabaseBackupsFailed
        {
            get { return allDatabaseBackupsFailed; }
            set { allDatabaseBackupsFailed = value; }
        }

        /// <summary>
        /// How many times the backup files were sent to the destinations: once a job, or once a
        /// database when uploading inline.
        /// </summary>
        public int DestinationTransfers
        {
            get { return destinationTransfers; }
            set { destinationTransfers = value; }
        }

        /// <summary>
        /// This is the list of databases eligible for cleanup.
        /// </summary>
        public List<String> DatabasesEligibleForCleanup
        {
            get { return databasesEligibleForCleanup; }
            set { databasesEligibleForCleanup = value; }
        }

        public List<string> FinalDatabaseBackupNames
        {
            get { return finalDatabaseBackupNames; }
            set { finalDatabaseBackupNames = value; }
        }

        public bool IsTest
        {
            get { return isTest; }
            set { isTest = value; }
        }

        public GlobalSettings GlobalSettings
        {
            get { return globalSettings; }
        }

        #endregion

        #region Event Firing Functions

        /// <summary>
        /// Notifies the Main GUI process that cleanup tasks are now being executed (so that the UI can update itself).
        /// </summary>
        public void FireCleanupExecuting()
        {
            // The null check is needed because invoking an event that has no subscribers throws
            // NullReferenceException.
            if (CleanupExecuting != null)
                CleanupExecuting();
        }

        public event TransferProgressEventHandler TransferProgress;

        /// <summary>
        /// Notifies the Main GUI process of bytes transferred during backup or copy operations
        /// </summary>
        /// <param name="bytesTotal">total bytes count of the file being transferred</param>
        /// <param name="bytesTransferred">number of bytes transferred so far</param>
        /// <param name="fileName">file name currently being transferred</param>
        public void FireTransferEvent(long bytesTotal, long bytesTransferred, string fileName)
        {
            // A new args object is built for each call. For example, FireTransferEvent(1000, 250,
            // name) lets a subscriber compute 250 / 1000 = 25% progress for that file.
            if (TransferProgress != null)
                TransferProgress(this, new TransferProgressEventArgs(bytesTotal, bytesTransferred, fileName));
        }

        #endregion

        #region Event Argument Objects

        /// <summary>
        /// Carries one progress snapshot: the file's total size, the bytes sent so far and the file
        /// name.
        /// </summary>
        public class TransferProgressEventArgs : EventArgs
        {
            long bytesTotal;
            long bytesTransferred;
            string fileName;

            public TransferProgressEventArgs(long bytesTotal, long bytesTransferred, string fileName)
            {
                BytesTotal = bytesTotal;
                BytesTransferred = bytesTransferred;
                FileName = fileName;
            }

            /// <summary>
            /// Leaves both byte counts at zero and the file name null, so a subscriber dividing
            /// BytesTransferred by BytesTotal has to handle a zero total.
            /// </summary>
            public TransferProgressEventArgs()
            {
                BytesTotal = 0;
                BytesTransferred = 0;
                FileName = null;
            }

            public long BytesTotal
            {
                get { return bytesTotal; }
                set { bytesTotal = value; }
            }

            public long BytesTransferred
            {
                get { return bytesTransferred; }
                set { bytesTransferred = value; }
            }

            public string FileName
            {
                get { return fileName; }
                set { fileName = value; }
            }
        }

        #endregion

        #region Public Helper Properties

        /// <summary>
        /// Lets you know if any destination error occurred
        /// </summary>
        public bool HasDestinationErrors
        {
            // Becomes true as soon as any exception is added to DestinationErrors; it checks only
            // the count, not what kind of errors were recorded.
            get { return DestinationErrors.Count > 0; }
        }

        /// <summary>
        /// Lets you know if any execution error occurred
        /// </summary>
        public bool HasExecutionErrors
        {
            // Tracked separately from destination errors, so a run can report transfer failures
            // without execution failures, and the reverse.
            get { return ExecutionErrors.Count > 0; }
        }
        #endregion

    }
}
