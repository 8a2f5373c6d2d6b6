using System.Collections.Generic;
using SQLBackupMaster.Common.Extensions;

namespace SQLBackupMaster.Common.Utility
{
    public static class ListHelpers
    {
        /// <summary>
        /// True if the list is not null and has at least one item.
        /// </summary>
        public static bool HasItems<T>(IEnumerable<T> list)
        {
            return list.AnyAndNotNull();
        }
    }
}
