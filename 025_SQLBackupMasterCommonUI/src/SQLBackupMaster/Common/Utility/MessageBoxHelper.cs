using System;
using System.Collections.Generic;
using System.Windows;
using SQLBackupMaster.Data;

namespace SQLBackupMaster.Common.Utility
{
    /// <summary>
    /// The program's standard message boxes. A brand message carries the application name as its
    /// title.
    /// </summary>
    public static class MessageBoxHelper
    {
        public static void ShowGenericError(string message, bool isBrandMessage = true)
        {
            MessageBox.Show(message, isBrandMessage ? GlobalStrings.ApplicationName : "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void ShowGenericInfo(string message, bool isBrandMessage = true)
        {
            MessageBox.Show(message, isBrandMessage ? GlobalStrings.ApplicationName : "Information", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Lists every validation error, one a line.
        /// </summary>
        public static void ShowValidationErrors(Window owner, List<string> errors)
        {
            MessageBox.Show(owner, "Please correct the following:" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, errors),
                "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Shows a licence limit; with offerUpgrade the user is asked whether to upgrade, and the
        /// answer is returned (false otherwise).
        /// </summary>
        public static bool ShowLicenseLimit(Window owner, string message, bool offerUpgrade = false)
        {
            if (!offerUpgrade)
            {
                MessageBox.Show(owner, message, "License Limit", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            return MessageBox.Show(owner, message + Environment.NewLine + Environment.NewLine + "Would you like to upgrade your license?",
                "License Limit", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes;
        }
    }
}
