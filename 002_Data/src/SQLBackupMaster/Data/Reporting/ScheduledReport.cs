/*
 * Defines a scheduled report: which ReportType to run, when to start, a recurrence pattern string,
 * recipients, subject, compression, an export path, and the last run time and status. Identity
 * rests on ID alone. A GUID string made per instance and replaceable only at initialization drives
 * both Equals and GetHashCode, so two objects with the same ID compare equal whatever their other
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SQLBackupMaster.Data.Utility;

namespace SQLBackupMaster.Data.Reporting
{
    public class ScheduledReport
    {
        /// <summary>
        /// Each new instance gets a fresh GUID; the init accessor lets an object initializer supply
        /// a saved ID instead.
        /// </summary>
        private readonly string _id = System.Guid.NewGuid().ToString();

        private bool _enabled = true;

        /// <summary>
        /// The parameterless constructor leaves the start 15 minutes after creation; the
        /// two-argument constructor overwrites it with the current time.
        /// </summary>
        private System.DateTime _startDateTime = System.DateTime.Now.AddMinutes(15);

        private System.DateTime? _lastRun;

        private string _recurrencePattern = string.Empty;

        private ReportType _reportType;

        private readonly ReportParameters _reportParameters = new ReportParameters();

        private readonly List<string> _recipientEmailAddresses = new List<string>();

        private string _emailSubject = GlobalStrings.ApplicationName + " scheduled report";

        /// <summary>
        /// An unset status is ScheduledReportStatus.Ready, the enum's 0 value.
        /// </summary>
        private ScheduledReportStatus _reportStatus;

        private bool _compress = true;

        private string _saveExportFilePath = string.Empty;

        public ScheduledReport()
        {
        }

        public ScheduledReport(ReportType reportType, ReportParameters reportParameters)
        {
            // A readonly field may be assigned in a constructor; this replaces the object from the
            // field initializer with the caller's, storing null if null is passed.
            this._reportParameters = reportParameters;
            ReportType = reportType;
            StartDateTime = System.DateTime.Now;
        }

        public string ID
        {
            get => _id;

            init => _id = value;
        }

        public bool Enabled
        {
            get => _enabled;

            set => _enabled = value;
        }

        public System.DateTime StartDateTime
        {
            get => _startDateTime;

            set => _startDateTime = value;
        }

        public System.DateTime? LastRun
        {
            get => _lastRun;

            set => _lastRun = value;
        }

        public string RecurrencePattern
        {
            get => _recurrencePattern;

            set => _recurrencePattern = value;
        }

        public ReportType ReportType
        {
            get => _reportType;

            set => _reportType = value;
        }

        /// <summary>
        /// Computed on each read from the current ReportType, so it follows later changes.
        /// </summary>
        public string ReportTypeString => Enums.GetEnumDescription(this.ReportType, false);

        public ReportParameters ReportParameters => _reportParameters;

        public List<string> RecipientEmailAddresses => _recipientEmailAddresses;

        /// <summary>
        /// An empty list gives an empty string; entries a and b give a;b.
        /// </summary>
        public string RecipientsString => string.Join(";", RecipientEmailAddresses);

        public string EmailSubject
        {
            get => _emailSubject;

            set => _emailSubject = value;
        }

        public ScheduledReportStatus ReportStatus
        {
            get => _reportStatus;

            set => _reportStatus = value;
        }

        public bool Compress
        {
            get => _compress;

            set => _compress = value;
        }

        public string SaveExportFilePath
        {
            get => _saveExportFilePath;

            set => _saveExportFilePath = value;
        }


        #region Object overrides

        /// <summary>
        /// Compares IDs only; the argument must be non-null, which the public override ensures
        /// before calling.
        /// </summary>
        protected bool Equals(ScheduledReport other)
        {
            return string.Equals(ID, other.ID);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The exact runtime type must match, so a derived instance never equals a base
            // instance with the same ID.
            return obj.GetType() == this.GetType() && Equals((ScheduledReport) obj);
        }

        public override int GetHashCode()
        {
            // Uses the same ID as Equals so equal reports hash alike; ID cannot change after
            // initialization, so the hash stays stable while a report sits in a set or dictionary.
            return ID.GetHashCode();
        }
        #endregion

    }
}
