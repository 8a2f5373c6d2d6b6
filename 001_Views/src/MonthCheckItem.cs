/*
 * Presents one month of a schedule as a checkbox item, keeping no checked state of its own:
 * IsChecked reads and edits the schedule's MonthsOfYear collection, so all items over one schedule
 * share that set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Globalization;

public sealed class MonthCheckItem : ObservableObject
{
    readonly ScheduleInfo schedule;
    int monthOfYear;

    public MonthCheckItem(ScheduleInfo schedule)
    {
        this.schedule = schedule;
    }

    public bool IsChecked
    {
        get
        {
            return this.schedule.MonthsOfYear.Contains(this.MonthOfYear);
        }
        set
        {
            if (value)
            {
                this.schedule.MonthsOfYear.Add(this.MonthOfYear);
            }
            else
            {
                this.schedule.MonthsOfYear.Remove(this.MonthOfYear);
            }

            OnPropertyChanged(nameof(IsChecked));
        }
    }

    public int MonthOfYear
    {
        get { return this.monthOfYear; }
        set { this.monthOfYear = value; }
    }

    public string MonthOfYearString
    {
        // GetMonthName accepts only 1 to 13, so MonthOfYear must be set before this is read; the
        // default 0 throws.
        get { return CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(this.MonthOfYear); }
    }
}
