using System;

namespace SQLBackupMaster.Common.Licensing
{
    /// <summary>
    /// A licence key that cannot be validated, or a feature that the current licence does not
    /// cover.
    /// </summary>
    public class LicenseException : Exception
    {
        public LicenseException(string message) : base(message)
        {
        }
    }
}
