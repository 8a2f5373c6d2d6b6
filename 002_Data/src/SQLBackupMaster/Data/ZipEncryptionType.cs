/*
 * Zip encryption choices: None, the 0 default, or AES256.
 */
namespace SQLBackupMaster.Data
{    
    public enum ZipEncryptionType
    {
        None,
        AES256
    }

}
