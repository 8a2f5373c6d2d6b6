using System;
using System.Diagnostics;
using System.Windows;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.OneDriveBase;
using SQLBackupMaster.Plugin.UI;

namespace SQLBackupMaster.Plugin.OneDriveBusinessDestination
{
    /// <summary>
    /// Sign-in and tokens of work and school (Microsoft 365) accounts; the tokens of each
    /// destination are kept in the machine registry under DestSettingsLoc.
    /// </summary>
    public class AuthHelper : AuthHelperBase
    {
        protected override string Tenant => "common";

        protected override string DestSettingsLoc => @"SOFTWARE\" + GlobalStrings.CompanyAppPath + @"\OneDriveBusiness";

        /// <summary>
        /// Opens the sign-in page in the browser, then asks for the code it returns; null when the
        /// code window is closed without OK.
        /// </summary>
        public AuthInfo RequestUserAuthorization(Window parentWindow, GlobalSettings globalSettings)
        {
            Process.Start(AuthUrl + "?client_id=" + ClientID + "&scope=" + Uri.EscapeDataString(string.Join(" ", Scopes)) + "&response_type=code&redirect_uri=" + Uri.EscapeDataString(RedirectUri));

            var authCodeWindow = new AuthCodeWindow { Owner = parentWindow };
            return authCodeWindow.ShowDialog() == true ? RequestAuthInfo(authCodeWindow.AuthCode, globalSettings) : null;
        }
    }
}
