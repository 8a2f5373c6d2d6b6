namespace SQLBackupMaster.Data
{
    /// <summary>
    /// MEF's view of the export metadata that QueryMetadataAttribute sets on a destination plugin;
    /// the property names match the attribute's, so a plugin is listed without being created.
    /// </summary>
    public interface IQueryMetadata
    {
        string ID { get; }
        string Description { get; }
        string ImagePath { get; }
        LicenseType MinLicenseType { get; }
        int SortIndex { get; }
        bool RequiresAuth { get; }
        string Category { get; }
    }
}
