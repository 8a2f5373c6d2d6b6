/*
 * Names four connection protocols, each labelled through DescriptionAttribute; the default ports
 * appear only in the label text, and FTP, as implicit value 0, is the enum's default.
 */
using System.ComponentModel;

namespace SQLBackupMaster.Plugin.FTPDestination
{
    public enum FTPConnectionType
    {
        [Description( "FTP - Standard File Transfer Protocol (default port 21)" )]
        FTP,
        [Description( "FTPES - FTP Over Explicit TLS/SSL (default port 21)" )]
        FTPSExplicit,
        [Description( "FTPS - FTP Over Implicit TLS/SSL (default port 990)" )]
        FTPSImplicit,
        [Description( "SFTP - SSH File Transfer Protocol (default port 22)" )]
        SFTP
    }
}
