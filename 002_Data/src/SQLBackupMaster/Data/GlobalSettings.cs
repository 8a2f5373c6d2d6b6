/*
 * Holds the application-wide settings as a data contract, so only members marked DataMember are
 * written and read. The public constructor and the OnDeserializing callback both call
 * InitializeProperties. A new object and one being read back therefore start from the same
 * defaults, and any values present in the stored data then overwrite them.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

#endregion

namespace SQLBackupMaster.Data
{
    [DataContract]
    public class GlobalSettings
    {
        #region Constructor

        public GlobalSettings()
        {
            InitializeProperties();
        }

        /// <summary>
        /// The data contract serializer builds the object without running the constructor or field
        /// initializers. This callback runs before member values are read, so it is what gives
        /// members missing from older stored data a default instead of null or zero.
        /// </summary>
        [OnDeserializing]
        private void DeserializeInit(StreamingContext e)
        {
            InitializeProperties();
        }

        /// <summary>
        /// Sets every property: strings get empty values, and lists and nested settings get new
        /// instances, so fresh settings hold no nulls.
        /// </summary>
        private void InitializeProperties()
        {
            EnableLogFileProcessing = true;
            EnableAutoUpdateChecks = true;
            LogFileProcessingType = LogFileProcessingType.Delete;
            LogFileProcessingIntervalDays = 90;
            TrialLicenses = new List<License>();
            DefaultBackupJobSettings = new BackupJobSettings();
            License = new License();
            UseHttpProxy = false;
            // Assigned through the clamping setter. On the deserialization path this line, not the
            // field initializer, supplies the port default.
            HttpProxyPort = 80;
            EnableApplicationProtection = false;
            ApplicationProtectionPassword = string.Empty;
            EnableHardwareGraphicsRenderingMode = true;
            EnableBackgroundPriority = false;
            MaxBatchScriptExecMins = 60;
            HttpProxyAddress = string.Empty;
            HttpProxyLogin = string.Empty;
            HttpProxyPassword = string.Empty;
            DbCommandTimeoutMins = 600;
            Expect100ContinueServiceBehavior = false;
            SmtpTimeoutMins = 5;
            EnableCrashReporting = true;
            Webhooks = new List<Webhook>();
            EmailSettings = new EmailSettings();
            WebhookTimeoutSecs = 30;
            EnableTelemetry = true;
        }

        #endregion

        #region Properties

        [DataMember]
        public bool EnableTelemetry { get; set; }

        [DataMember]
        public bool Expect100ContinueServiceBehavior { get; set; }

        [DataMember]
        public bool EnableLogFileProcessing { get; set; }

        [DataMember]
        public bool EnableCrashReporting { get; set; }

        [DataMember]
        public LogFileProcessingType LogFileProcessingType { get; set; }

        [DataMember]
        public int LogFileProcessingIntervalDays { get; set; }

        [DataMember]
        public BackupJobSettings DefaultBackupJobSettings { get; set; }

        [DataMember]
        public License License { get; set; }

        [DataMember]
        public List<License> TrialLicenses { get; set; }

        [DataMember]
        public bool EnableBackgroundPriority { get; set; }

        [DataMember]
        public int MaxBatchScriptExecMins { get; set; }

        [DataMember]
        public int DbCommandTimeoutMins { get; set; }

        [DataMember]
        public int SmtpTimeoutMins { get; set; }

        [DataMember]
        public int WebhookTimeoutSecs { get; set; }

        [DataMember]
        public bool EnableAutoUpdateChecks { get; set; }

        /// <summary>
        /// These Name values fix the element names in the stored data. The properties can be
        /// renamed freely, but changing a Name leaves existing stored values unread, and the
        /// default then applies.
        /// </summary>
        [DataMember(Name = "AutoUpdateUseProxy")]
        public bool UseHttpProxy { get; set; }

        [DataMember(Name = "AutoUpdateProxyAddress")]
        public string HttpProxyAddress { get; set; }

        [DataMember(Name = "AutoUpdateProxyLogin")]
        public string HttpProxyLogin { get; set; }

        [DataMember(Name = "AutoUpdateProxyPassword")]
        public string HttpProxyPassword { get; set; }

        private int _httpProxyPort = 80;

        [DataMember(Name = "AutoUpdateProxyPort")]
        public int HttpProxyPort
        {
            get => _httpProxyPort;
            // Clamps the port to 1 through 65535 before storing it: 70000 becomes 65535, 0 or -5
            // becomes 1, and 8080 is kept. Deserialized values pass through this setter too.
            set => _httpProxyPort = value > UInt16.MaxValue ? UInt16.MaxValue : (value < 1 ? (UInt16)1 : (UInt16)value);
        }

        [DataMember]
        public EmailSettings EmailSettings { get; set; }

        [DataMember]
        public bool EnableApplicationProtection { get; set; }

        [DataMember]
        public string ApplicationProtectionPassword { get; set; }

        [DataMember]
        public bool EnableHardwareGraphicsRenderingMode { get; set; }

        [DataMember]
        public List<Webhook> Webhooks { get; set; }

        #endregion
    }
}
