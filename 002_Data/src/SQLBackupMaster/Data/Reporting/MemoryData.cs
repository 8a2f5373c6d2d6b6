/*
 * Holds one instance's memory readings, keyed by InstanceName: operating system totals,
 * availability and flags, a text description, and server usage, locked-page and address-space
 * figures. Every member is a plain get/set pair over a private field, with no computation or
 * validation. Strings start empty rather than null, and numbers and flags start at 0 and false, so
 * a property never set reads as zero memory rather than as absent.
 */
namespace SQLBackupMaster.Data.Reporting
{
    public class MemoryData
    {
        private string _instanceName = string.Empty;
        private string _osMemoryDesc = string.Empty;
        private long _osTotalMemoryMB;

        private long _osAvailableMemoryMB;

        private bool _osMemoryLow;

        private bool _osMemoryHigh;

        private long _sqlserverMemoryUsedMB;

        private long _sqlserverLockedPagesMB;

        private long _sqlserverTotalVASMB;

        private bool _sqlserverPhysicalMemoryLow;

        private bool _sqlserverVirtualMemoryLow;

        public string InstanceName
        {
            get => _instanceName;

            set => _instanceName = value;
        }

        public long OSTotalMemoryMB
        {
            get => _osTotalMemoryMB;

            set => _osTotalMemoryMB = value;
        }

        public long OSAvailableMemoryMB
        {
            get => _osAvailableMemoryMB;

            set => _osAvailableMemoryMB = value;
        }

        /// <summary>
        /// OSMemoryLow and OSMemoryHigh are set independently; nothing here derives them from the
        /// totals or stops both being true.
        /// </summary>
        public bool OSMemoryLow
        {
            get => _osMemoryLow;

            set => _osMemoryLow = value;
        }

        public bool OSMemoryHigh
        {
            get => _osMemoryHigh;

            set => _osMemoryHigh = value;
        }

        public string OSMemoryDesc
        {
            get => _osMemoryDesc;

            set => _osMemoryDesc = value;
        }

        public long SqlserverMemoryUsedMB
        {
            get => _sqlserverMemoryUsedMB;

            set => _sqlserverMemoryUsedMB = value;
        }

        public long SqlserverLockedPagesMB
        {
            get => _sqlserverLockedPagesMB;

            set => _sqlserverLockedPagesMB = value;
        }

        public long SqlserverTotalVASMB
        {
            get => _sqlserverTotalVASMB;

            set => _sqlserverTotalVASMB = value;
        }

        /// <summary>
        /// The two server flags are likewise independent of the MB figures above.
        /// </summary>
        public bool SqlserverPhysicalMemoryLow
        {
            get => _sqlserverPhysicalMemoryLow;

            set => _sqlserverPhysicalMemoryLow = value;
        }

        public bool SqlserverVirtualMemoryLow
        {
            get => _sqlserverVirtualMemoryLow;

            set => _sqlserverVirtualMemoryLow = value;
        }
    }
}
