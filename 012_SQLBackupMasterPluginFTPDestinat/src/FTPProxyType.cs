/*
 * Names nine proxy kinds, each given a readable label through DescriptionAttribute.
 */
using System.ComponentModel;

namespace SQLBackupMaster.Plugin.FTPDestination
{
    public enum FTPProxyType
    {
        /// <summary>
        /// NONE takes implicit value 0, so an unset FTPProxyType field holds NONE.
        /// </summary>
        [Description( "None" )]
        NONE,
        [Description( "SOCKS4" )]
        SOCKS4,
        [Description( "SOCKS4a" )]
        SOCKS4a,
        [Description( "SOCKS5" )]
        SOCKS5,
        [Description( "HTTP CONNECT" )]
        HTTPCONNECT,
        [Description( "FTP SITE" )]
        FTPSITE,
        [Description( "FTP USER" )]
        FTPUSER,
        [Description( "FTP OPEN" )]
        FTPOPEN,
        [Description( "FTP DOUBLE LOGIN" )]
        FTPDOUBLELOGIN
    }
}
