namespace SQLBackupMaster.Common.UI.Messages
{
    /// <summary>
    /// Tells whoever listens that a licence was installed; it carries no data, so receivers read
    /// the licence again.
    /// </summary>
    public class LicenseChangeMessage
    {
    }
}
