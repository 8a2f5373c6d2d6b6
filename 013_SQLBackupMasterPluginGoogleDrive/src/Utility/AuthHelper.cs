/*
 * Produces Google Drive OAuth credentials in two ways: rebuilding a credential from a backup
 * destination's stored, encrypted refresh token, or running interactive sign-in to get a new one.
 * Both paths use the same client ID and secret lookups.
 */
using SQLBackupMaster.Data.Utility;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using Google.Apis.Auth.OAuth2.Responses;
using SQLBackupMaster.Data;
using Google.Apis.Drive.v3;

namespace SQLBackupMaster.Plugin.GoogleDriveDestination.Utility
{
    public static class AuthHelper
    {
        /// <summary>
        /// The client ID and secret are looked up again on every call.
        /// </summary>
        static string GetClientID() { return StringLookup.bi(-2016270505); }
        static string GetClientSecret() { return StringLookup.bi(-2016270491); }
        /// <summary>
        /// Requests full Drive access; only the interactive sign-in passes this scope.
        /// </summary>
        static IEnumerable<string> Scopes() { return new[] { DriveService.Scope.Drive }; }
        

        public static UserCredential GetUserCredential(BackupDestination dest)
        {
            // Only the refresh token is restored, decrypted from the destination's saved setting.
            TokenResponse token = new TokenResponse
            {
                RefreshToken = CryptoHelper.DecryptString(dest.TryGetRequiredSetting(StringLookup.bi(-2016271288)))
            };
            var secrets = new ClientSecrets
            {
                ClientId = GetClientID(),
                ClientSecret = GetClientSecret()
            };

            // The flow is given only the client secrets, with no scopes or data store.
            return new UserCredential(new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer { ClientSecrets = secrets }),
                "user", token);
        }

        public static Task<UserCredential> RequestUserAuthorizationAsync(CancellationToken cancellationToken)
        {
            var secrets = new ClientSecrets
            {
                ClientId = GetClientID(),
                ClientSecret = GetClientSecret()
            };

            // Prompts the user to sign in and consent; cancellationToken stops the wait.
            return GoogleWebAuthorizationBroker.AuthorizeAsync(secrets, Scopes(), "user", cancellationToken);
        }
    }
}
