using System;
using System.Collections.Generic;

/// <summary>
/// The named date ranges the log window offers, and the days each stands for.
/// </summary>
internal static class NamedDateRange
{
    private const string Today = "Today";
    private const string Yesterday = "Yesterday";
    private const string Last7Days = "Last 7 Days";
    private const string Last30Days = "Last 30 Days";
    private const string ThisMonth = "This Month";
    private const string LastMonth = "Last Month";
    private const string All = "All";

    public static List<string> GetDateRangeList() => new List<string> { Today, Yesterday, Last7Days, Last30Days, ThisMonth, LastMonth, All };

    /// <summary>
    /// The first and last day of the named range (All: from MinValue to MaxValue); false for a
    /// name that is none of them.
    /// </summary>
    public static bool ComputeNamedRange(string name, out DateTime start, out DateTime end)
    {
        DateTime today = DateTime.Today;
        DateTime firstOfMonth = new DateTime(today.Year, today.Month, 1);
        end = today;
        switch (name)
        {
            case Today: start = today; break;
            case Yesterday: start = end = today.AddDays(-1); break;
            case Last7Days: start = today.AddDays(-6); break;
            case Last30Days: start = today.AddDays(-29); break;
            case ThisMonth: start = firstOfMonth; break;
            case LastMonth: start = firstOfMonth.AddMonths(-1); end = firstOfMonth.AddDays(-1); break;
            case All: start = DateTime.MinValue; end = DateTime.MaxValue; break;
            default: start = end = DateTime.MinValue; return false;
        }
        return true;
    }
}
