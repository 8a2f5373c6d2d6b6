/*
 * Describes one entry in a remote listing: its name, an optional last-modified time, its size as a
 * long and two folder flags. The parameterless constructor gives an empty-named, zero-size,
 * non-folder entry with no time. The other constructor sets every property, with isNavFolder false
 * unless given.
 */
using System;

namespace SQLBackupMaster.Data
{
    public class RemoteFileMetadata
    {
        public RemoteFileMetadata()
        {
            Name = string.Empty;
            LastMod = null;
            Size = 0;
            IsFolder = false;
            IsNavFolder = false;
        }

        public RemoteFileMetadata(string name, DateTime? lastMod, long size, bool isFolder, bool isNavFolder = false)
        {
            Name = name;
            LastMod = lastMod;
            Size = size;
            IsFolder = isFolder;
            IsNavFolder = isNavFolder;
        }

        public string Name { get; set; }

        public DateTime? LastMod { get; set; }

        public long Size { get; set; }

        public bool IsFolder { get; set; }

        public bool IsNavFolder { get; set; }
    }
}
