/*
 * Handles OAuth for a OneDrive destination. RequestUserAuthorization sends the user to the sign-in
 * page and trades the pasted code for tokens. StoreAuthInfo encrypts those tokens into the machine
 * registry under a key per destination. GetAccessToken reads them back and refreshes through
 * RefreshToken once the stored expiry has passed. The account helpers call GetAccessToken on every
 * request, so each call may trigger a refresh and a registry write.
 */
using RestSharp;
using RestSharp.Deserializers;
using System;
using System.Diagnostics;
using System.Windows;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.UI;

namespace SQLBackupMaster.Plugin.OneDrive.Utility
{
    public static class AuthHelper
    {

        /// <summary>
        /// Token response from the token endpoint. The property names match the JSON field names,
        /// so the response deserializes straight into this type. expires_in is a lifetime in
        /// seconds, not a point in time.
        /// </summary>
        public class AuthInfo
        {
            public string token_type { get; set; }
            public int expires_in { get; set; }
            public string scope { get; set; }
            public string access_token { get; set; }
            public string refresh_token { get; set; }
        }

        private static string RegistryKeySubFolder()
        {
            return "OneDrive";
        }

        public static string ClientID
        {
            get { return "YOUR_CLIENT_ID"; }
        }

        private static string ClientSecret()
        {
            return "************";
        }

        private static string RedirectURI()
        {
            return "https://login.live.com/oauth20_desktop.srf";
        }

        private static string GetUserAuthorizationURI()
        {
            // Uses the same RedirectURI that the token requests send, so both steps present one
            // redirect value.
            return "https://login.live.com/oauth20_authorize.srf?client_id=" + ClientID + "&scope=wl.signin,onedrive.readwrite,onedrive.appfolder&response_type=code&redirect_uri=" + RedirectURI();
        }

        public static void StoreAuthInfo(AuthInfo authInfo, string destUniqueId)
        {
            string registryKeyPath = RegistryKeySubFolder() + "\\" + destUniqueId;

            WinRegistryMachine.SetString(registryKeyPath, "access_token", CryptoHelper.EncryptString(authInfo.access_token));
            WinRegistryMachine.SetString(registryKeyPath, "refresh_token", CryptoHelper.EncryptString(authInfo.refresh_token));
            // Stored as an absolute expiry: a token with expires_in 3600 saved now counts as valid
            // until one hour from now. Writes always go to the per-destination key, never to the
            // fallback key.
            WinRegistryMachine.SetEncodedDate(registryKeyPath, "expires_in", DateTime.Now.AddSeconds(authInfo.expires_in));
        }

        public static string GetAccessToken(string destUniqueId)
        {
            string registryKeyPath = RegistryKeySubFolder() + "\\" + destUniqueId;

            //check existing or fetch from legacy path
            if (!WinRegistryMachine.KeyExists(registryKeyPath))
            {
                // If the per-destination key is absent, reads fall back to the shared OneDrive
                // key. A successful refresh then stores under the per-destination key, so later
                // reads use that key.
                registryKeyPath = RegistryKeySubFolder();
            }


            //load from registry
            var accToken = CryptoHelper.DecryptString(WinRegistryMachine.GetString(registryKeyPath, "access_token", string.Empty));

            // When no access token is stored, nothing is refreshed, even if a refresh token
            // exists.
            if (string.IsNullOrEmpty(accToken))
                return string.Empty;

            //if token saved in register still valid return
            DateTime expiresOn = WinRegistryMachine.GetEncodedDate(registryKeyPath, "expires_in", DateTime.MinValue);
            // A missing expiry reads as DateTime.MinValue, which counts as expired and leads to
            // the refresh path.
            if (expiresOn > DateTime.Now && !string.IsNullOrEmpty(accToken))
            {
                return accToken;
            }

            //token expired load refresh token and request new access
            string registryRefreshToken = CryptoHelper.DecryptString(WinRegistryMachine.GetString(registryKeyPath, "refresh_token", string.Empty));
            if (!string.IsNullOrEmpty(registryRefreshToken))
            {
                try
                {
                    // Any exception from the refresh or the store step is caught, and the method
                    // returns an empty string instead.
                    AuthInfo authInfo = RefreshToken(registryRefreshToken);
                    StoreAuthInfo(authInfo, destUniqueId);

                    return authInfo.access_token ?? string.Empty;
                }
                catch (Exception)
                {
                }
            }

            return string.Empty;
        }

        public static AuthInfo RefreshToken(string refreshToken)
        {
            var client = new RestClient(GetOAuthTokenResource());
            var request = new RestRequest(Method.POST);
            request.AddParameter("client_id", ClientID);
            request.AddParameter("redirect_uri", RedirectURI());
            request.AddParameter("client_secret", ClientSecret());
            request.AddParameter("refresh_token", refreshToken);
            request.AddParameter("grant_type", "refresh_token");
            IRestResponse<AuthInfo> response = client.Execute<AuthInfo>(request);
            // A transport error is rethrown as is. An error status without one becomes a plain
            // Exception that carries the status description.
            if (!response.IsSuccessful)
            {
                if (response.ErrorException != null)
                    throw response.ErrorException;
                else
                    throw new Exception(response.StatusDescription);
            }
            return response.Data;
        }

        /// <summary>
        /// Same form POST as RefreshToken, but it exchanges a one-time authorization code. Nothing
        /// is stored here, so the caller must pass the result to StoreAuthInfo before
        /// GetAccessToken can use it.
        /// </summary>
        public static AuthInfo RequestAuthInfo(string authCode)
        {

            var client = new RestClient(GetOAuthTokenResource());
            var request = new RestRequest(Method.POST);
            request.AddParameter("client_id", ClientID);
            request.AddParameter("redirect_uri", RedirectURI());
            request.AddParameter("client_secret", ClientSecret());
            request.AddParameter("code", authCode);
            request.AddParameter("grant_type", "authorization_code");
            IRestResponse<AuthInfo> response = client.Execute<AuthInfo>(request);
            if (!response.IsSuccessful)
            {
                if (response.ErrorException != null)
                    throw response.ErrorException;
                else
                    throw new Exception(response.StatusDescription);
            }
            return response.Data;
        }

        public static AuthInfo RequestUserAuthorization(Window parentWindow)
        {
            // Navigate to the auth URL in the system browser
            bool? res = false;
            // The browser opens first, and the dialog is then modal to parentWindow, so the
            // application waits while the user signs in.
            System.Diagnostics.Process.Start(GetUserAuthorizationURI());

            AuthCodeWindow authCodeWin = new AuthCodeWindow();
            authCodeWin.Owner = parentWindow;
            res = authCodeWin.ShowDialog();
            // Only a true result exchanges the code. A false or null result returns null.
            if (res == true)
                return RequestAuthInfo(authCodeWin.AuthCode);

            return null;
        }

        private static string GetOAuthTokenResource()
        {
            return "https://login.live.com/oauth20_token.srf";
        }

        #region User
        public static dynamic GetUserAccountInfo(string destUniqueId)
        {
            var client = new RestClient("https://apis.live.net");
            // This handler makes response.Data a dynamic Json.NET object, so callers can read
            // fields such as name and id without a typed model.
            client.AddHandler("application/json", () =>
            {
                return new DynamicJsonDeserializer();
            });
            var request = new RestRequest("/v5.0/me", Method.GET);
            request.AddParameter("access_token", GetAccessToken(destUniqueId));
            dynamic response = client.Execute<dynamic>(request);

            return response.Data;
        }

        public static string GetUserAccountName(string destUniqueId)
        {
            return GetUserAccountInfo(destUniqueId).name;
        }

        public static string GetUserAccountId(string destUniqueId)
        {
            return GetUserAccountInfo(destUniqueId).id;
        }
        #endregion
    }
}
