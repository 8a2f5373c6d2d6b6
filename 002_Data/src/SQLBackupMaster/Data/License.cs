/*
 * A license key with its install time. A new instance has an empty key and the local time at
 * construction, taken from DateTime.Now.
 */
#region Using Directives

using System;

#endregion

namespace SQLBackupMaster.Data
{
    public class License
    {
        #region Constructor

        public License()
        {
            LicenseKey = string.Empty;
            InstallDate = DateTime.Now;
        }

        #endregion

        #region Properties

        public string LicenseKey { get; set; }
        public DateTime InstallDate { get; set; }

        #endregion
    }
}
