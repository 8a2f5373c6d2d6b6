/*
 * Exposes the running assembly's version and the current year as strings for display.
 */
using System;
using SQLBackupMaster.Common.UI.ViewModel;

public sealed class AboutViewModel : ViewModelBase
{
    public string Version => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

    public string CurrentYear => DateTime.Now.Year.ToString();
}
