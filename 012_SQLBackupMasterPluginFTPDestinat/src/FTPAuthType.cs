/*
 * Names the two ways to authenticate, each labelled through DescriptionAttribute.
 */
using System.ComponentModel;

namespace SQLBackupMaster.Plugin.FTPDestination
{
    public enum FTPAuthType
    {
        [Description( "Password (default)" )]
        Password,

        [Description( "Private Key File" )]
        PrivateKeyFile
    }
}
