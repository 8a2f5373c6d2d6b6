/*
 * Attribute placed on fields to give a report type a short description, a long description and a
 * minimum LicenseType value.
 */
using System;

namespace SQLBackupMaster.Data
{
    [AttributeUsage(AttributeTargets.Field)]
    public class ReportTypeAttribute : Attribute
    {
        public string Description { get; set; } = string.Empty;
        public string LongDescription { get; set; } = string.Empty;
        public LicenseType MinLicenseType { get; set; }
    }
}
