// Stand-in: the program reports usage events and crashes to a telemetry service, which is not
// to be had here. This class sends nothing anywhere; with Enabled set it only writes the events
// to System.Diagnostics.Trace.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SQLBackupMaster.Common.Utility
{
    public static class Telemetry
    {
        /// <summary>
        /// Follows GlobalSettings.EnableTelemetry; nothing is recorded while it is false.
        /// </summary>
        public static bool Enabled { get; set; }

        public static void TrackEvent(string eventName, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null)
        {
            if (Enabled)
                Trace.TraceInformation("Telemetry event: " + eventName + string.Concat((properties ?? new Dictionary<string, string>()).Select(p => "; " + p.Key + "=" + p.Value)));
        }

        public static void TrackException(Exception exception)
        {
            if (Enabled)
                Trace.TraceError("Telemetry exception: " + exception);
        }
    }
}
