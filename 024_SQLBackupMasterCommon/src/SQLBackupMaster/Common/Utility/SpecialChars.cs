/*
 * Exposes the platform's line break as a shared field.
 */
using System;

namespace SQLBackupMaster.Common.Utility
{
    public static class SpecialChars
    {
        public static readonly string NewLine = Environment.NewLine;
    }
}
