/*
 * Shapes for a JSON item whose folder facet carries its child count.
 */
namespace SQLBackupMaster.Plugin.OneDrive.Utility
{
    public class Folder
    {
        public string name { get; set; }
        public FolderFacet folder { get; set; }
    }

    public class FolderFacet
    {
        public long childCount { get; set; }
    }
}
