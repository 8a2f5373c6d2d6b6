/*
 * Adapts a caller-supplied function to Kiota's IAccessTokenProvider, so the Graph client gets its
 * token by calling that function.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Kiota.Abstractions.Authentication;

namespace SQLBackupMaster.Plugin.OneDriveBase
{
    /// <summary>
    /// Hands the Graph client the session's access token (AuthHelper's, refreshed when expired) for each request.
    /// </summary>
    public class TokenProvider : IAccessTokenProvider
    {
        private readonly Func<string> _getAccessToken;

        public TokenProvider(Func<string> getAccessToken)
        {
            _getAccessToken = getAccessToken;
        }

        public AllowedHostsValidator AllowedHostsValidator { get; } = new AllowedHostsValidator();

        public Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object> additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
        {
            // The delegate runs on each call, ignoring uri and context; since the method isn't
            // async, an exception it throws surfaces right away rather than as a faulted task.
            return Task.FromResult(_getAccessToken());
        }
    }
}
