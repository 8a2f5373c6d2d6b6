using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using log4net.Core;
using SQLBackupMaster.Data;

namespace SQLBackupMaster.Common.Logging
{
    /// <summary>
    /// Reads back the job log files that Log writes.
    /// </summary>
    public class LogReader
    {
        private static readonly Level[] Levels = { Level.Debug, Level.Info, Level.Warn, Level.Error, Level.Fatal };

        /// <summary>
        /// Adds to entries every entry logged from start to end, of all sources (the viewer filters
        /// on source itself, so that it can switch source without reading again); Debug entries only
        /// with includeDebug. usedSpace is the size of all log files.
        /// </summary>
        public void GetLogEntries(List<LogEntry> entries, DateTime start, DateTime end, LogEventSource source, out long usedSpace, bool includeDebug = false)
        {
            usedSpace = 0;
            var folder = new DirectoryInfo(GlobalStrings.BackupLogsFolder);
            if (!folder.Exists)
                return;

            long entryId = 0;
            foreach (var file in folder.GetFiles(Log.FileNamePattern).OrderBy(f => f.Name))
            {
                usedSpace += file.Length;
                if (file.LastWriteTime < start)
                    continue;

                foreach (var entry in ReadFile(file.FullName))
                {
                    entry.EntryID = ++entryId;
                    if (entry.TimeStamp >= start && entry.TimeStamp <= end && (includeDebug || entry.Level > Level.Debug))
                        entries.Add(entry);
                }
            }
        }

        /// <summary>
        /// The events of one file; an event that cannot be read (one still being written, or one
        /// that a process crashing, or another writing at the same time, left torn) is skipped.
        /// </summary>
        private static IEnumerable<LogEntry> ReadFile(string path)
        {
            string text;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
                text = reader.ReadToEnd();

            var result = new List<LogEntry>();
            var settings = new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment, CheckCharacters = false };
            foreach (var chunk in Regex.Split(text, "(?=<event )").Where(chunk => chunk.StartsWith("<event ")))
            {
                try
                {
                    using (var reader = XmlReader.Create(new StringReader(chunk), settings))
                    {
                        reader.MoveToContent();
                        result.Add(ToEntry((XElement) XNode.ReadFrom(reader)));
                    }
                }
                catch (XmlException)
                {
                }
            }

            return result;
        }

        private static LogEntry ToEntry(XElement element)
        {
            var data = element.Descendants("data").ToDictionary(d => (string) d.Attribute("name"), d => (string) d.Attribute("value"));
            string Get(string key) => data.TryGetValue(key, out string value) && value != null ? value : string.Empty;
            string levelName = (string) element.Attribute("level");
            return new LogEntry
            {
                ContextID = Get(Log.ContextIdKey),
                SourceID = Get(Log.JobIdKey),
                SourceName = Get(Log.JobNameKey),
                BackupType = Get(Log.BackupTypeKey),
                Level = Levels.FirstOrDefault(l => l.Name == levelName) ?? Level.Info,
                TimeStamp = XmlConvert.ToDateTime((string) element.Attribute("timestamp"), XmlDateTimeSerializationMode.Local),
                Message = (string) element.Element("message") ?? string.Empty
            };
        }
    }
}
