using System.Text.RegularExpressions;

namespace SQLBackupMaster.Common.Utility
{
    public static class Wildcard
    {
        /// <summary>
        /// True if the whole text matches pattern, where * stands for any run of characters and ?
        /// for one; e.g. "tmp*" matches "tmp_2024" but not "mytmp".
        /// </summary>
        public static bool Matches(string pattern, string text, bool ignoreCase)
        {
            string regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(text ?? string.Empty, regex, RegexOptions.Singleline | (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None));
        }
    }
}
