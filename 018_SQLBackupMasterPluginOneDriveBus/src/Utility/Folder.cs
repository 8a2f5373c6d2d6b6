/*
 * Data shapes whose lowercase properties map an item's name and its folder's child count.
 */
namespace SQLBackupMaster.Plugin.OneDriveBusinessDestination.Utility
{
    public class FolderFacet
    {
        public long childCount { get; set; }
    }


    public class Folder
    {
        public string name { get; set; }
        public FolderFacet folder { get; set; }
    }
}
