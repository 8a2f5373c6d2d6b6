// Stand-in for the report renderer (Telerik Reporting, which is not served): a scheduled report's data
// is written as a plain table, a CSV file with one row per entry (an instance's entries repeat its own
// columns), instead of a laid-out document.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SQLBackupMaster.WCFServiceLib
{
    public static class ReportRenderer
    {
        /// <summary>
        /// Writes the rows of data to path.
        /// </summary>
        public static void Render(IEnumerable data, string path)
        {
            var rows = data.Cast<object>().SelectMany(GetRows).ToList();
            var columns = rows.SelectMany(r => r.Keys).Distinct().ToList();
            var lines = new[] { columns }.Concat(rows.Select(r => columns.Select(c => r.TryGetValue(c, out var value) ? value : string.Empty).ToList()))
                .Select(cells => string.Join(",", cells.Select(cell => "\"" + cell.Replace("\"", "\"\"") + "\"")));
            File.WriteAllLines(path, lines, Encoding.UTF8);
        }

        /// <summary>
        /// An entry with a list gives one row per list item, with the entry's own columns first.
        /// </summary>
        private static IEnumerable<Dictionary<string, string>> GetRows(object entry)
        {
            var columns = GetColumns(entry);
            var list = entry.GetType().GetProperties().Select(p => p.GetValue(entry)).OfType<IEnumerable>().FirstOrDefault(v => !(v is string));
            var items = list?.Cast<object>().ToList();
            if (items == null || items.Count == 0)
                return new[] { columns };
            return items.Select(item => columns.Concat(GetColumns(item)).GroupBy(c => c.Key).ToDictionary(g => g.Key, g => g.Last().Value));
        }

        private static Dictionary<string, string> GetColumns(object entry)
        {
            return entry.GetType().GetProperties()
                .Where(p => p.GetIndexParameters().Length == 0 && (p.PropertyType == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(p.PropertyType)))
                .ToDictionary(p => p.Name, p => (p.GetValue(entry) ?? string.Empty).ToString());
        }
    }
}
