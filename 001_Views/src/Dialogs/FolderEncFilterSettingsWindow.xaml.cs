/*
 * Edits backup job settings through a BackupJobSettingsViewModel that is bound as DataContext.
 * Before binding, the constructor records the view model's TempFolderAlt so that the reset button
 * can restore it later. OK closes the dialog with a true result.
 */
using System.Windows;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.ViewModels;
using SQLBackupMaster.ServiceClient;
using SQLBackupMaster.Common.Data;
using System.Windows.Controls;

namespace Dialogs
{
    /// <summary>
    ///     Interaction logic for BackupJobSettingsWindow.xaml
    /// </summary>
    public sealed partial class BackupJobSettingsWindow
    {
        private readonly string originalTempFolder;

        /// <summary>
        ///     Initializes the window
        /// </summary>
        public BackupJobSettingsWindow(BackupJobSettingsViewModel vm)
        {
            InitializeComponent();
            // Read before any edits, so it holds the value the caller passed in rather than
            // anything typed in the dialog.
            originalTempFolder = vm.TempFolderAlt;
            DataContext = vm;

        }

        #region Event handlers

        private void OkButtonOnClick(object sender, RoutedEventArgs e)
        {
            LanguageUtils.IgnoreErrors(delegate
            {
                DialogResult = true;
                return true;
            }, false);
        }

        private void ShowHelp(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic(GlobalStrings.HelpTopicBackupTempFolder);
        }
        #endregion


        /// <summary>
        /// Restores the temp folder captured at construction, not a default; edits made to other
        /// settings are kept.
        /// </summary>
        private void btnTempFolderAltReset_OnClick(object sender, RoutedEventArgs e)
        {
            ((BackupJobSettingsViewModel)DataContext).TempFolderAlt = originalTempFolder;
        }
    }
}
