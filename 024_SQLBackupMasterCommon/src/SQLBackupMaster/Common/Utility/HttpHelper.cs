using System;
using System.Net;
using System.Net.Http;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;

namespace SQLBackupMaster.Common.Utility
{
    public static class HttpHelper
    {
        /// <summary>
        /// Timeout of one HTTP request of a destination; large uploads send their parts one request
        /// at a time.
        /// </summary>
        public static readonly TimeSpan HttpClientTimeout = TimeSpan.FromMinutes(30);

        /// <summary>
        /// The proxy the global settings name, with its login if one is set; null when no proxy is
        /// used.
        /// </summary>
        public static WebProxy GetWebProxy(GlobalSettings globalSettings)
        {
            if (globalSettings == null || !globalSettings.UseHttpProxy || string.IsNullOrWhiteSpace(globalSettings.HttpProxyAddress))
                return null;

            var proxy = new WebProxy(globalSettings.HttpProxyAddress, globalSettings.HttpProxyPort);
            if (!string.IsNullOrEmpty(globalSettings.HttpProxyLogin))
                proxy.Credentials = new NetworkCredential(globalSettings.HttpProxyLogin, CryptoHelper.DecryptString(globalSettings.HttpProxyPassword));

            return proxy;
        }

        /// <summary>
        /// An HttpClient that goes through the proxy of the global settings, with HttpClientTimeout.
        /// </summary>
        public static HttpClient GetHttpClient(GlobalSettings globalSettings)
        {
            var proxy = GetWebProxy(globalSettings);
            var handler = new HttpClientHandler { Proxy = proxy, UseProxy = proxy != null };
            return new HttpClient(handler) { Timeout = HttpClientTimeout };
        }
    }
}
