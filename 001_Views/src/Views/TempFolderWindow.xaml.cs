/*
 * Edits a job's alternate temp folder on a shared BackupJobViewModel2, remembering the value it
 * had on opening so that reset can restore it.
 */
using System.Windows;
using SQLBackupMaster.Common.Utility;

namespace Views;

public sealed partial class TempFolderWindow
{
    private readonly string TempFolderAlt;
    public TempFolderWindow(BackupJobViewModel2 viewModel)
    {
        // Captured before binding, so edits made in the dialog don't change the remembered value.
        TempFolderAlt = viewModel.TempFolderAlt;
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        LanguageUtils.IgnoreErrors(() =>
        {
            this.DialogResult = true;
        });
    }

    private void HelpLink_Click(object sender, RoutedEventArgs e)
    {
        HelpHelper.ShowTopic(TextTable.Lookup(-1222807657));
    }

    /// <summary>
    /// Reset writes the value captured at construction back to the bound view model; it is not a
    /// default value.
    /// </summary>
    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        ((BackupJobViewModel2)DataContext).TempFolderAlt = TempFolderAlt;
    }
}
