/*
 * Keeps Box OAuth sessions for each backup destination and runs the interactive sign-in.
 * StoreOAuthSession writes the access and refresh tokens, encrypted, under a registry subkey named
 * by the destination's unique ID. GetOAuthSession reads them back and falls back to the shared
 * base key when that subkey does not exist. RequestUserAuthorization opens the authorization page
 * in the browser, takes the code in a modal dialog and exchanges it for a new session.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using Box.V2;
using Box.V2.Auth;
using Box.V2.Config;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.UI;
using SQLBackupMaster.Common.Extensions;

namespace SQLBackupMaster.Plugin.BoxDestination.Utility
{
    public static class AuthHelper
    {
        private const string SessionRegPath = @"SOFTWARE\VelsaNix\BackupytoyBaseData\Box-Destination";
        public static string BoxClientID { get { return "w5l3rcrp3q5yame2b3qlsyg77rq1aesl"; } }
        public static string BoxClientSecret { get { return "OmMhFbItYfksqraIlsS6SSXi8uzMv3vP"; } }
        public static string BoxRedirectUri { get { return "https://sqlbackupmaster.com/oauth/oAuthSuccess.php"; } }

        public static void StoreOAuthSession(OAuthSession oAuthSession, BackupDestination dest)
        {
            var path = SessionRegPath + @"\" + dest.UniqueID;
            WinRegistryMachine.SetString(path, "Base", CryptoHelper.EncryptString(oAuthSession.AccessToken));
            WinRegistryMachine.SetString(path, "Refresh", CryptoHelper.EncryptString(oAuthSession.RefreshToken));
        }

        private static string GetAccessToken(BackupDestination dest)
        {
            var path = SessionRegPath + @"\" + dest.UniqueID;
            if (!WinRegistryMachine.KeyExists(path))
                path = SessionRegPath;

            var token = CryptoHelper.DecryptString(WinRegistryMachine.GetString(path, "Base", string.Empty));
            if (!string.IsNullOrEmpty(token))
                return token;

            // An empty access token is an error, but an empty refresh token is returned as it is
            // by GetRefreshToken.
            throw new Exception(Strings.AUTH_AccessTokenNotFound);
        }

        private static string GetRefreshToken(string destUniqueID)
        {
            var path = SessionRegPath + @"\" + destUniqueID;
            if (!WinRegistryMachine.KeyExists(path))
                path = SessionRegPath;

            return CryptoHelper.DecryptString(WinRegistryMachine.GetString(path, "Refresh", string.Empty));
        }

        public static OAuthSession GetOAuthSession(BackupDestination dest)
        {
            // The expiry is not stored, so every restored session reports 43200 seconds (12 hours)
            // with a bearer token type, whatever the real remaining lifetime is.
            return new OAuthSession(GetAccessToken(dest), GetRefreshToken(dest.UniqueID), 43200, "bearer");
        }

        /// <summary>
        /// Starts the OAuth flow using the authorization code grant.
        /// Opens a browser window to the authorization url.
        /// Then shows AuthCodeWindow so the user can enter the authorization code.
        /// Returns an OAuthSession after successful authorization
        /// </summary>
        public static async Task<OAuthSession> RequestUserAuthorization(Window parentWindow)
        {
            var config = new BoxConfig(BoxClientID, BoxClientSecret, new Uri(BoxRedirectUri));
            Process.Start(Uri.EscapeUriString(config.AuthCodeUri?.ToString() + "&state=security_token%3KnhjTfry374ghS%21"));
            //get the user to type in the _authorizationCode
            var authCodeWindow = new AuthCodeWindow() { Owner = parentWindow };
            // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or null)
            // skips the exchange and falls through to return null.
            if (authCodeWindow.ShowDialog() == true)
            {
                // The client is built with no existing session, because its only job here is to
                // trade the pasted code for one.
                var client = new BoxClient(config, null, false);
                // The code exchange is wrapped in TimeoutAfter with a five-minute span.
                return await client.Auth.AuthenticateAsync(authCodeWindow.AuthCode).TimeoutAfter(TimeSpan.FromMinutes(5));

            }

            return null;

        }
    }
}
