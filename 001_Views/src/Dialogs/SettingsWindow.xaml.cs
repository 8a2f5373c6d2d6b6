/*
 * Backs a settings dialog whose view model is built from the application config and used as the
 * DataContext. Password boxes are copied in by hand when the window loads and read back on Apply,
 * where a mismatched protection password keeps the dialog open. Default backup job settings are
 * edited in a nested dialog on a copy. Turning on application protection demands a license level,
 * but only once loading has finished.
 */
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.ViewModels;
using System;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace Dialogs
{
    /// <summary>
    /// Interaction logic for GlobalSettingsWindow.xaml
    /// </summary>
    public sealed partial class GlobalSettingsWindow
    {
        /// <summary>
        /// Stays false until Window_Loaded ends, so any Checked event raised while the window is
        /// still being set up skips the license demand.
        /// </summary>
        bool _checkLicense;

        public GlobalSettingsWindow()
        {
            InitializeComponent();

            DataContext = new GlobalSettingsViewModel(AppContext.GetInstance().GetConfig());
        }

        /// <summary>
        /// Casts DataContext, so DataContext must keep holding a GlobalSettingsViewModel.
        /// </summary>
        GlobalSettingsViewModel VM => (GlobalSettingsViewModel)DataContext;

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //Set these explicitly to make sure the current property value is not null
            LanguageUtils.IgnoreErrors(() => ProxyPasswordBox.Password = VM.AutoUpdateProxyPassword);
            // The confirm box gets the same stored password, so an unchanged password passes the
            // match check on Apply.
            LanguageUtils.IgnoreErrors(() => ProtectionPasswordBox.Password = VM.ApplicationProtectionPassword);
            LanguageUtils.IgnoreErrors(() => ConfirmPasswordBox.Password = VM.ApplicationProtectionPassword);

            _checkLicense = true;
        }

        void BtnDefaultStep3_Click(object sender, RoutedEventArgs e)
        {
            bool dialogResult = true;

            // The nested dialog edits a deep copy, so Cancel leaves the view model untouched.
            var settings = VM.DefaultBackupJobSettings.DeepCopy();

            var dlg = new BackupJobSettingsDialog(settings, BackupJobSettingsDialog.SettingsTab.General, false)
            {
                Owner = this
            };

            var dialogCore = dlg.ShowDialog();

            if (dialogCore == dialogResult)
            {
                // Copied again so the view model does not keep the instance the dialog edited.
                VM.DefaultBackupJobSettings = settings.DeepCopy();
            }
        }

        void ButtonApply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checked only while protection is enabled; with protection off, boxes holding
                // "abc" and "abd" pass, and "abc" from the first box is saved.
                if (VM.EnableApplicationProtection && ProtectionPasswordBox.Password != ConfirmPasswordBox.Password)
                {
                    MessageBoxHelper.ShowGenericError("Application protection password mismatch");

                    // Shows the General tab and focuses the first box; the return keeps the dialog
                    // open.
                    RadTabItem tabGeneral = SettingsTabs.FindName("TabGeneral") as RadTabItem;
                    if (tabGeneral != null)
                    {
                        tabGeneral.IsSelected = true;
                        ProtectionPasswordBox.Focus();
                    }

                    e.Handled = true;
                    return;
                }

                VM.AutoUpdateProxyPassword = ProxyPasswordBox.Password;
                VM.ApplicationProtectionPassword = ProtectionPasswordBox.Password;

                // Setting DialogResult closes the dialog; an InvalidOperationException here or
                // above is absorbed by the catch below.
                LanguageUtils.IgnoreErrors(() => DialogResult = true);
            }
            catch (InvalidOperationException)
            { }
        }

        void BtnOpenLogsFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PathHelper.OpenFolder(GlobalStrings.BackupLogsFolder);
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowGenericError("An error occurred while trying to open the logs folder: " + ex.GetFullMessage());
            }
        }

        void HelpWindow_CommandFinished(object sender, ExecutedRoutedEventArgs e)
        {
            HelpHelper.ShowTopic("h.a1939wllv3kj");
        }

        void HyperlinkResetTips_Click(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowTopic("h.dxmgwkl8y5fw");
        }

        void ChkEnableApplicationProtection_Checked(object sender, RoutedEventArgs e)
        {
            if (!_checkLicense)
            {
                return;
            }

            try
            {
                // Requires at least a Standard license; on LicenseException the message is shown
                // and the view model flag is reset to undo the check.
                LicenseManager.DemandMinimumLicenseType("Application protection", AppContext.GetInstance().GetConfig().License, LicenseType.Standard);
            }
            catch (LicenseException ex)
            {
                MessageBoxHelper.ShowLicenseLimit(this, ex.Message);

                //Rollback
                VM.EnableApplicationProtection = false;
                e.Handled = true;
            }
        }
    }
}
