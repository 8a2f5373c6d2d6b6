/*
 * Archive method choices, each with display text in a Description attribute; the text for Disabled
 * says that without an archive there is no encryption.
 */
using System.ComponentModel;

namespace SQLBackupMaster.Data
{
    public enum CompressionMethod
    {
        [Description("Zip (good compression, faster)")]
        Zip,
        [Description("7-Zip (better compression, slower)")]
        SevenZip,
        [Description("Disabled (no archive file is created, encryption not available)")]
        Disabled
    }
}
