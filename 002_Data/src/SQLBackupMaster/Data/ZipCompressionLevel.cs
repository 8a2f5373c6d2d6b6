/*
 * Zip compression levels from None to Highest, each with display text; None still zips, just
 * without compression.
 */
using System.ComponentModel;

namespace SQLBackupMaster.Data
{
    public enum ZipCompressionLevel
    {
        [Description("Uncompressed (zipped without compression)")]
        None,
        [Description("Lowest (fastest, worse compression ratio)")]
        Lowest,
        [Description("Normal (balanced speed and compression ratio)")]
        Normal,
        [Description("Highest (best compression ratio, but slower)")]
        Highest
    }
}
