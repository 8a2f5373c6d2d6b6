/*
 * Keeps OAuth tokens for a Microsoft account in the machine registry, one set per backup
 * destination, and hands out a usable access token on demand. StoreAuthInfo encrypts the access
 * and refresh tokens and records an expiry time under a key built from DestSettingsLoc and the
 * destination's UniqueID. GetAccessToken reads that key back and returns the cached token while it
 * is unexpired; otherwise it calls RefreshToken and stores the new pair before returning it.
 * RequestAuthInfo exchanges an authorization code for the first pair, which must go through
 * StoreAuthInfo before GetAccessToken can succeed. Subclasses supply the tenant segment of the
 * endpoints and the registry location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using RestSharp;
using SQLBackupMaster.Plugin.Core;

namespace SQLBackupMaster.Plugin.OneDriveBase
{
    public abstract class AuthHelperBase
    {
        protected const string ClientID = "YOUR_CLIENT_ID";
        protected const string ClientSecret = "YOUR_CLIENT_SECRET";
        protected const string RedirectUri = "https://www.vendor.example/support/OAuth";
        protected const string GraphApiUri = "https://graph.microsoft.com/v1.0/me";
        /// <summary>
        /// The tenant is placed between the login host and the /oauth2/v2.0 path, so it changes
        /// both OAuthUri and AuthUrl.
        /// </summary>
        protected abstract string Tenant { get; }
        protected string OAuthUri => "https://login.microsoftonline.com/" + Tenant + "/oauth2/v2.0/token";
        protected string AuthUrl => "https://login.microsoftonline.com/" + Tenant + "/oauth2/v2.0/authorize";
        /// <summary>
        /// Joined with single spaces into the scope parameter, giving "offline_access user.read
        /// files.readwrite"; offline_access is what makes the token response carry a refresh token.
        /// </summary>
        protected IEnumerable<string> Scopes => ["offline_access", "user.read", "files.readwrite"];

        protected abstract string DestSettingsLoc { get; }
        public void StoreAuthInfo(AuthInfo authInfo, BackupDestination dest)
        {
            // Each destination gets its own subkey, so several destinations can hold tokens for
            // different accounts.
            var settingsLoc = DestSettingsLoc + @"\" + dest.UniqueID;

            // KeyExists guards the delete so that storing tokens for a new destination does not
            // act on a key that is not there yet.
            if (WinRegistryMachine.KeyExists(settingsLoc))
                WinRegistryMachine.TryDeleteValue(settingsLoc, "access_token"); // remove legacy

            WinRegistryMachine.SetString(settingsLoc, "access_token_v2", CryptoHelper.EncryptString(authInfo.access_token));

            WinRegistryMachine.SetString(settingsLoc, "refresh_token_v2", CryptoHelper.EncryptString(authInfo.refresh_token));

            // expires_in counts seconds from issue, so it is turned into a local time when stored;
            // for example, 3600 stores now plus one hour. GetAccessToken compares this against
            // DateTime.Now, so both sides use local time.
            WinRegistryMachine.SetEncodedDate(settingsLoc, "expires", DateTime.Now.AddSeconds(authInfo.expires_in));
        }

        public HttpClient GetAuthorizedHttpClient(BackupDestination dest, GlobalSettings globalSettings)
        {
            var httpClient = RemoteSessionBase.GetHttpClient(globalSettings);
            // Getting the token here may refresh it and write to the registry, and it throws when
            // no refresh token is stored.
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GetAccessToken(dest, globalSettings));
            return httpClient;

        }
        public string GetAccessToken(BackupDestination dest, GlobalSettings globalSettings)
        {
            var settingsLoc = DestSettingsLoc + @"\" + dest.UniqueID;
            var existingAccessToken = CryptoHelper.DecryptString(WinRegistryMachine.GetString(settingsLoc, "access_token_v2"));

            // if last token not yet expired, return it, Microsoft will extend them arbitrarily but that's fine
            if (!string.IsNullOrEmpty(existingAccessToken))
            {
                var expires = WinRegistryMachine.GetEncodedDate(settingsLoc, "expires");
                if (expires > DateTime.Now)
                    return existingAccessToken;
            }

            var refreshToken = CryptoHelper.DecryptString(WinRegistryMachine.GetString(settingsLoc, "refresh_token_v2"));

            if (!string.IsNullOrEmpty(refreshToken))
            {
                // A destination setting named TokenUrl overrides the token endpoint for refreshes
                // only; RequestAuthInfo always posts to OAuthUri.
                var authInfo = RefreshToken(refreshToken, globalSettings, dest.GetSettingOrDefault("TokenUrl", OAuthUri));
                // Stored before returning so the next call can reuse the new access token and the
                // refresh token returned with it.
                StoreAuthInfo(authInfo, dest);

                return authInfo.access_token;
            }

            throw new Exception(@"No refresh token stored.  Go to the destination properties and click 'Authenticate' to connect to your Office account.");
        }

        protected AuthInfo RefreshToken(string refreshToken, GlobalSettings globalSettings, string tokenUri)
        {
            var options = new RestClientOptions(tokenUri);

            if (globalSettings.UseHttpProxy)
                options.Proxy = RemoteSessionBase.GetWebProxy(globalSettings);

            var client = new RestClient(options);

            var request = new RestRequest { Method = Method.Post };

            request.AddParameter("redirect_uri", RedirectUri);
            request.AddParameter("client_id", ClientID);
            request.AddParameter("client_secret", ClientSecret);
            request.AddParameter("refresh_token", refreshToken);
            request.AddParameter("scope", Scopes.Aggregate((p, n) => p + " " + n));
            request.AddParameter(@"grant_type", "refresh_token");

            var response = client.Execute<AuthInfo>(request);
            // A transport failure surfaces through ErrorException; an HTTP error status without
            // one falls back to the status text.
            if (!response.IsSuccessful)
            {
                if (response.ErrorException != null) throw response.ErrorException;
                throw new Exception(response.StatusDescription);
            }

            // Data is null when the body could not be deserialized into AuthInfo.
            return response.Data ?? throw new InvalidOperationException();
        }

        /// <summary>
        /// Performs the authorization_code grant with the same client credentials, redirect URI and
        /// scopes as RefreshToken; only the code parameter and grant type differ.
        /// </summary>
        public AuthInfo RequestAuthInfo(string authCode, GlobalSettings globalSettings)
        {
            var options = new RestClientOptions(OAuthUri);

            if (globalSettings.UseHttpProxy)
                options.Proxy = RemoteSessionBase.GetWebProxy(globalSettings);

            var client = new RestClient(options);

            var request = new RestRequest { Method = Method.Post };

            request.AddParameter("redirect_uri", RedirectUri);
            request.AddParameter("client_id", ClientID);
            request.AddParameter("client_secret", ClientSecret);
            request.AddParameter("code", authCode);
            request.AddParameter("scope", Scopes.Aggregate((p, n) => p + " " + n));
            request.AddParameter(@"grant_type", "authorization_code");

            var response = client.Execute<AuthInfo>(request);
            if (!response.IsSuccessful)
            {
                if (response.ErrorException != null) throw response.ErrorException;
                throw new Exception(response.StatusDescription);
            }

            return response.Data ?? throw new InvalidOperationException();
        }

        /// <summary>
        /// Calls the Graph /me endpoint and reads userPrincipalName. A non-OK status yields an
        /// empty string, while a missing field yields GlobalStrings.Unknown. .Result blocks the
        /// calling thread on both the request and the body read.
        /// </summary>
        private string GetUser(BackupDestination dest, GlobalSettings globalSettings)
        {
            using var httpClient = GetAuthorizedHttpClient(dest, globalSettings);
            using var response = httpClient.GetAsync(GraphApiUri).Result;

            if (response.StatusCode != System.Net.HttpStatusCode.OK) return string.Empty;
            
            return JsonSerializer.Deserialize<JsonNode>(response.Content.ReadAsStringAsync().Result)?["userPrincipalName"]?.GetValue<string>() ?? GlobalStrings.Unknown;
        }

        public string GetUserAccountName(BackupDestination dest, GlobalSettings globalSettings)
        {
            return GetUser(dest, globalSettings);
        }
    }

    /// <summary>
    /// The property names match the lowercase, underscored JSON fields of the token response, so
    /// RestSharp can fill them by name.
    /// </summary>
    public class AuthInfo
    {
        public string token_type { get; set; } = string.Empty;
        public int expires_in { get; set; }
        public string scope { get; set; } = string.Empty;
        public string access_token { get; set; } = string.Empty;
        public string refresh_token { get; set; } = string.Empty;

        /// <summary>
        /// Computed from the current time on each read, so it counts from when it is read, not from
        /// when the token was issued.
        /// </summary>
        public DateTime expires => DateTime.Now.AddSeconds(expires_in);
    }
}
