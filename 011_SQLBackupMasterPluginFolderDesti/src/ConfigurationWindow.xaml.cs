/*
 * Edits one folder backup destination through a ViewModelFolderSettings built from that
 * destination and set as the window's DataContext. The password is copied by hand between the
 * PasswordBox and the view model: into the box on load, and back out before a test or an OK close.
 * A test pushes the current settings into a temporary copy of the destination, so unsaved edits
 * never reach the real one. An OK close validates the input, offers to swap a mapped-drive path
 * for its UNC path, and only then commits; the test button runs the same UNC check first.
 */
namespace SQLBackupMaster.Plugin.FolderDestination
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows;
    using SQLBackupMaster.Common.Extensions;
    using SQLBackupMaster.Common.Utility;
    using SQLBackupMaster.Data;
    using SQLBackupMaster.Data.Utility;
    using SQLBackupMaster.Plugin.Core;

    /// <summary>
    /// UI window for Folder destination
    /// </summary>
    public partial class ConfigurationWindow : Window
    {
        private readonly BackupDestination dest;
        private readonly BackupJob job;
        private readonly GlobalSettings globalSettings;
        private readonly IDestinationTestProvider testProvider;

        /// <summary>
        /// Main window constructor
        /// </summary>
        public ConfigurationWindow(BackupJob job, BackupDestination dest, GlobalSettings globalSettings, IDestinationTestProvider testProvider)
        {
            this.job = job;
            this.dest = dest;
            this.globalSettings = globalSettings;
            this.testProvider = testProvider;

            this.InitializeComponent();
            this.DataContext = new ViewModelFolderSettings(dest);
        }

        /// <summary>
        /// Casts the DataContext set in the constructor; replacing the DataContext with another
        /// type would make this throw.
        /// </summary>
        public ViewModelFolderSettings ViewModelFolderSettings => (ViewModelFolderSettings)this.DataContext;

        /// <summary>
        /// Runs as the window closes; only a close with DialogResult true is checked, so Cancel and
        /// the title-bar close skip validation and commit nothing.
        /// </summary>
        private void OkClick(object sender, CancelEventArgs e)
        {
            if (this.DialogResult == true)
            {
                if (!this.ValidateInputData())
                {
                    // Cancelling the close keeps the window open so the user can correct the
                    // errors just shown.
                    e.Cancel = true;
                    return;
                }

                // The UNC prompt runs before CommitChanges, so a UNC path the user accepts is the
                // one that gets committed.
                LanguageUtils.IgnoreErrors(this.TryConvertLocalPathToUnc);
                this.ViewModelFolderSettings.CommitChanges();
            }
        }

        private bool ValidateInputData()
        {
            var errorList = new List<string>();
            // Errors are gathered into the list and all shown at once rather than stopping at the
            // first.
            if (!this.ViewModelFolderSettings.ValidateInput(errorList))
            {
                MessageBoxHelper.ShowValidationErrors(this, errorList);
                return false;
            }

            return true;
        }

        private void BtnTestDestination_Click(object sender, RoutedEventArgs e)
        {
            // Copies the typed password first, so the test uses it and not the value loaded when
            // the window opened.
            this.ViewModelFolderSettings.Password = this.PasswordBox.Password;
            LanguageUtils.IgnoreErrors(this.TryConvertLocalPathToUnc);
            try
            {
                // The copy takes the current settings; the real destination changes only when OK
                // commits.
                var temporaryDestination = this.dest.DeepCopy();
                this.ViewModelFolderSettings.SyncSettingsToDestination(temporaryDestination);
                using (new WaitCursor())
                {
                    // Any exception from the test, including one from the copy or sync above,
                    // lands in the catch and is reported as a failed test.
                    this.testProvider.TestDestination(temporaryDestination, this.job);
                }

                this.ViewModelFolderSettings.ShowTestSucceededMessageBox(this);
            }
            catch (Exception ex)
            {
                this.ViewModelFolderSettings.ShowTestFailedMessageBox(this, ex);
            }
        }

        private void BtnOkClick(object sender, RoutedEventArgs e)
        {
            this.ViewModelFolderSettings.Password = this.PasswordBox.Password;
            // Setting DialogResult closes a window shown with ShowDialog, which starts the closing
            // checks.
            LanguageUtils.IgnoreErrors(() => { this.DialogResult = true; });
        }

        private void BtnCancelClick(object sender, RoutedEventArgs e)
        {
            LanguageUtils.IgnoreErrors(() => { this.DialogResult = false; });
        }

        private void BtnBrowseFolderClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var folderDialog = new System.Windows.Forms.FolderBrowserDialog { Description = Strings.CHOOSE_FOLDER };
                using (folderDialog)
                {
                    if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // RemoteDir changes only when the user confirms the dialog; cancelling
                        // leaves the old path.
                        this.ViewModelFolderSettings.RemoteDir = folderDialog.SelectedPath;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError(ex.GetFullMessage(), false);
            }
        }

        /// <summary>
        /// Stops without asking when the path is blank, already UNC, not on a mapped drive, or has
        /// no resolvable share path; otherwise it asks whether to use the share path.
        /// </summary>
        private void TryConvertLocalPathToUnc()
        {
            // Do not use GetUncPathFromMappedDrive for UNC paths
            // https://stackoverflow.com/questions/28094068/how-to-test-for-unc-path-in-vb-net/28094123#28094123
            if (string.IsNullOrWhiteSpace(this.ViewModelFolderSettings.RemoteDir))
            {
                return;
            }

            if (FileUtils.IsPathUnc(this.ViewModelFolderSettings.RemoteDir))
            {
                return;
            }

            // Check if local path is mapped
            if (!FileUtils.IsPathMappedDrive(this.ViewModelFolderSettings.RemoteDir))
            {
                return;
            }

            // Try to convert path to UNC
            var uncPath = this.GetNetworkUncForLocalPath();
            if (uncPath == null || string.IsNullOrEmpty(uncPath))
            {
                return;
            }

            // Ask user if he wants to convert local path to UNC
            if (MessageBox.Show(
                    Strings.YOU_SPECIFIED_LOCAL_PATH + Environment.NewLine + Environment.NewLine +
                    Strings.CONVERT_LOCAL_TO_NETWORK_PATH + uncPath + Strings.NETWORK_INSTEAD_OR_NOT + Environment.NewLine + Environment.NewLine +
                    Strings.TELL_ME_HOW_TO_CONFIGURE,
                    Strings.MSGBOX_TITLE_WARNING,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // Trimmed so stray whitespace around the resolved path is not stored.
                this.ViewModelFolderSettings.RemoteDir = uncPath.Trim();
            }
        }

        /// <summary>
        /// Treats the first character as the drive letter and joins its share path with the rest of
        /// the path. For example, "G:\Backups\Daily" has the root "G:\", leaves "Backups\Daily",
        /// and gives the share path for G joined with "Backups\Daily". Any exception, or an empty
        /// path or share, gives null.
        /// </summary>
        private string GetNetworkUncForLocalPath()
        {
            try
            {
                var dirPath = this.ViewModelFolderSettings.RemoteDir;
                if (!string.IsNullOrEmpty(dirPath))
                {
                    var networkUncPath = FileUtils.GetUncPathFromMappedDrive(dirPath[0]);

                    // For Path.Combine below to work, we have to strip the root directory from the path
                    var dirRoot = System.IO.Path.GetPathRoot(dirPath);
                    if (dirRoot == null)
                    {
                        return null;
                    }

                    // The root must be removed because Path.Combine discards its first argument
                    // when the second is rooted.
                    var pathWithoutRootDirectory = dirPath.Substring(dirRoot.Length);
                    if (string.IsNullOrEmpty(pathWithoutRootDirectory))
                    {
                        // A path that is only the drive root maps to the share path itself, which
                        // may be empty; the caller checks for that.
                        return networkUncPath;
                    }

                    if (!string.IsNullOrEmpty(networkUncPath))
                    {
                        return System.IO.Path.Combine(networkUncPath, pathWithoutRootDirectory);
                    }
                }
            }
            catch (Exception)
            {
            }

            // Failed to get network path
            return null;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Fills the password box from the view model, since it is not filled any other way
            // here.
            this.PasswordBox.Password = this.ViewModelFolderSettings.Password;
        }

        private void OpenHelp(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic("HowTo.ConfigureRemoteFolder");
        }
    }
}
