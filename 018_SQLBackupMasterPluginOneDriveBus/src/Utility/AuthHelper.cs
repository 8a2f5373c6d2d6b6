/*
 * Runs OAuth 2.0 against the Microsoft identity platform token endpoint for a OneDrive for
 * Business destination and keeps the resulting tokens in the machine registry.
 * RequestUserAuthorization opens the browser for consent, takes the returned code from a dialog
 * and exchanges it through RequestAuthInfo. StoreAuthInfo writes the encrypted access and refresh
 * tokens and an expiry time under a per-destination key. GetAccessToken reads them back, returning
 * the cached access token while it is unexpired and otherwise calling RefreshToken and storing the
 * new pair. GetUserAccountName uses that token to ask the OneDrive API for the account's mail
 * address.
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Plugin.UI;
using SQLBackupMaster.Common.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows;

namespace SQLBackupMaster.Plugin.OneDriveBusinessDestination.Utility
{
	public static class AuthHelper
	{
		#region AuthInfo

		/// <summary>
		/// Property names copy the snake_case fields of the token endpoint's JSON reply so
		/// RestSharp's deserializer fills them by name; expires_in is a lifetime in seconds.
		/// </summary>
		public class AuthInfo
		{
			public string token_type { get; set; }
			public int expires_in { get; set; }
			public string scope { get; set; }
			public string access_token { get; set; }
			public string refresh_token { get; set; }
		}

		#endregion

		#region Variables requestUserAuthorization

		private static string GetCloudStorageRegKey()
		{
			return "CLOUD_STORAGE_REGISTRY_KEY";
		}

		private static string GetClientID()
		{
			return "YOUR_CLIENT_ID";
		}

		private static string GetClientSecret()
		{
			return "YOUR_CLIENT_SECRET";
		}

		private static string GetAuthTokenURL()
		{
			return "https://login.microsoftonline.com/common/oauth2/v2.0/token";
		}

		private static string GetRedirectURL()
		{
			return "http://localhost:9999";
		}

		private static string GetAuthorizationURL()
		{
			// The three scopes are joined with single spaces and then escaped, so the scope
			// parameter reads offline_access%20Files.ReadWrite.All%20User.Read.
			return "https://login.microsoftonline.com/common/oauth2/v2.0/authorize?client_id=" + GetClientID() + "&scope=" + Uri.EscapeDataString(GetScopesList().Aggregate((a, b) => a + " " + b)) + "&response_type=code&redirect_uri=http://localhost:9999";
		}

		private static IEnumerable<string> GetScopesList()
		{
			return new string[] { "offline_access", "Files.ReadWrite.All", "User.Read" };
		}

		#endregion 

		public static void StoreAuthInfo(AuthInfo authInfo, string destUniqueId)
		{
            // Each destination gets its own subkey, so several destinations can hold separate
            // token pairs.
            var keyName = GetCloudStorageRegKey() + @"\" + destUniqueId;
            WinRegistryMachine.SetString(keyName, "access_token", CryptoHelper.EncryptString(authInfo.access_token));
            WinRegistryMachine.SetString(keyName, "refresh_token", CryptoHelper.EncryptString(authInfo.refresh_token));
            // The expiry is stored as an absolute local time: expires_in of 3600 saved at 10:00
            // gives 11:00.
            WinRegistryMachine.SetEncodedDate(keyName, "tokenExpDate", DateTime.Now.AddSeconds(authInfo.expires_in));
		}

		public static string GetAccessToken(string destUniqueId)
		{
			var regKeyName = GetCloudStorageRegKey() + @"\" + destUniqueId;

			// If we have new key reference than use it, else use legacy key
            if (!WinRegistryMachine.KeyExists(regKeyName))
				regKeyName = GetCloudStorageRegKey();

            var token = CryptoHelper.DecryptString(WinRegistryMachine.GetString(regKeyName, "access_token", string.Empty));
			if (string.IsNullOrEmpty(token))
				return string.Empty;

			// Check if token is expired
            if (WinRegistryMachine.GetEncodedDate(regKeyName, "tokenExpDate", DateTime.MinValue) > DateTime.Now && !string.IsNullOrEmpty(token))
			{
				return token;
			}
			else
			{
				// Refresh
                string refreshToken = CryptoHelper.DecryptString(WinRegistryMachine.GetString(regKeyName, "refresh_token", string.Empty));
				if (!string.IsNullOrEmpty(refreshToken))
				{
					try
					{
						var authInfo = RefreshToken(refreshToken);
						// The refreshed pair is written under the per-destination key even when
						// the old one came from the legacy key, so later calls find the new key
						// and stop using the legacy one.
						StoreAuthInfo(authInfo, destUniqueId);
						// Any exception from the refresh request or the registry write is caught,
						// and the method then returns an empty string.
						return authInfo.access_token ?? string.Empty;
					}
					catch (Exception)
					{
                    }
				}
			}

			return string.Empty;
		}

		public static AuthInfo RefreshToken(string refreshToken)
		{
			var client = new RestClient(GetAuthTokenURL());
			var request = new RestRequest(RestSharp.Method.POST);
			request.AddParameter("client_id", GetClientID());
			request.AddParameter("client_secret", GetClientSecret());
			request.AddParameter("redirect_uri", GetRedirectURL());
			request.AddParameter("scope", GetScopesList().Aggregate((a, b) => a + " " + b));
			request.AddParameter("refresh_token", refreshToken);
			request.AddParameter("grant_type", "refresh_token");

			// Execute posts the parameters as a form body and deserializes the reply into
			// AuthInfo; on failure the transport exception is rethrown if there is one, otherwise
			// the HTTP status description becomes the message.
			var response = client.Execute<AuthInfo>(request);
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
		/// Same request as RefreshToken except that it sends the one-time code with grant type
		/// authorization_code.
		/// </summary>
		public static AuthInfo RequestAuthInfo(string authCode)
		{
			var client = new RestClient(GetAuthTokenURL());
			var request = new RestRequest(Method.POST);
			request.AddParameter ("client_id", GetClientID());
			request.AddParameter ("client_secret", GetClientSecret());
			request.AddParameter ("redirect_uri", GetRedirectURL());
			request.AddParameter ("scope", GetScopesList().Aggregate((a, b) => a + " " + b));
			request.AddParameter ("code", authCode);
			request.AddParameter ("grant_type", "authorization_code");

			var response = client.Execute<AuthInfo>(request);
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
			const bool dialogResult = true;

			// Handing a URL to Process.Start opens it in the default browser, where the user signs
			// in and consents.
			Process.Start(GetAuthorizationURL());

			var authCodeWindow = new AuthCodeWindow() { Owner = parentWindow }; 
			// A dialog result of false or null means the user cancelled, and the method returns
			// null without calling the token endpoint.
			if (authCodeWindow.ShowDialog() != dialogResult)
				return null;

			return RequestAuthInfo(authCodeWindow.AuthCode);
		}

		public static string GetUserAccountName(BackupJobExecutionContext execContext, string destUniqueId)
		{
			using (var httpClient = SQLBackupMaster.Plugin.Core.RemoteSessionBase.GetHttpClient(execContext.GlobalSettings))
			{
				// If no token can be obtained the header carries an empty bearer value, and the
				// non-OK reply below makes the method return an empty string.
				httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", GetAccessToken(destUniqueId));

				using (var userAccountResponse = httpClient.GetAsync(OneDriveBusinessSession.OneDriveApiUri).Result)
				{
					if (userAccountResponse.StatusCode != HttpStatusCode.OK)
						return string.Empty;

                    var userAccountData = Newtonsoft.Json.Linq.JObject.Parse(userAccountResponse.Content.ReadAsStringAsync().Result);
					// If the reply has no mail field, the unknown placeholder text is returned.
					return (userAccountData["mail"] ?? GlobalStrings.Unknown).Value<string>();
				}
			}
		}
	}
}
