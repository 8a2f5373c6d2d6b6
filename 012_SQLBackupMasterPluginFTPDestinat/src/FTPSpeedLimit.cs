/*
 * Names thirteen transfer rate caps, each labelled through DescriptionAttribute; the rates exist
 * only in the label text.
 */
using System.ComponentModel;

namespace SQLBackupMaster.Plugin.FTPDestination
{
    public enum FTPSpeedLimit
    {
        [Description( "No Limit" )]
        LimitNone,
        /// <summary>
        /// Implicit values run from 0 for LimitNone to 12 for Limit25MBs and rise with the rate, so
        /// inserting a member mid-list renumbers all later ones.
        /// </summary>
        [Description( "128 KB/s" )]
        Limit128KBs,
        [Description( "256 KB/s" )]
        Limit256KBs,
        [Description( "512 KB/s" )]
        Limit512KBs,
        [Description( "1 MB/s" )]
        Limit1MBs,
        [Description( "2 MB/s" )]
        Limit2MBs,
        [Description( "3 MB/s" )]
        Limit3MBs,
        [Description( "5 MB/s" )]
        Limit5MBs,
        [Description( "7 MB/s" )]
        Limit7MBs,
        [Description( "10 MB/s" )]
        Limit10MBs,
        [Description( "15 MB/s" )]
        Limit15MBs,
        [Description( "20 MB/s" )]
        Limit20MBs,
        [Description( "25 MB/s" )]
        Limit25MBs
    }
}
