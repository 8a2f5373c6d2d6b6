/*
 * Groups RecoveryModel entries under an instance name; the list exists from construction and is
 * filled through the getter, never replaced.
 */
using System.Collections.Generic;

namespace SQLBackupMaster.Data.Reporting
{
    public class RecoveryModelData
    {
        private string _instanceName = string.Empty;

        private readonly List<RecoveryModel> _recoveryModels = new List<RecoveryModel>();

        public string InstanceName
        {
            get => _instanceName;

            set => _instanceName = value;
        }

        public List<RecoveryModel> RecoveryModels => _recoveryModels;
    }
}
