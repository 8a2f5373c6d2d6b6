/*
 * Groups MostRecentFull rows under one instance name.
 */
using System.Collections.Generic;

namespace SQLBackupMaster.Data.Reporting
{
    public class MostRecentFullData
    {
        private string _instanceName = string.Empty;

        private readonly List<MostRecentFull> _mostRecentFulls = new List<MostRecentFull>();

        public string InstanceName
        {
            get => _instanceName;

            set => _instanceName = value;
        }

        /// <summary>
        /// The same list, created at construction, is returned every time, so adding to it changes
        /// this object.
        /// </summary>
        public List<MostRecentFull> MostRecentFulls => _mostRecentFulls;
    }
}
