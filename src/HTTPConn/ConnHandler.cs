using HtmlAgilityPack;
using System;
using System.Web;
using System.Net;


namespace NessusReport.HTTPConn
{
    public class ConnHandler
    {
        private static string LogPath;
        /// <summary>
        /// Loads the page at url, going through the system proxy with the current user's default
        /// credentials when one applies.
        /// </summary>
        public static HtmlDocument CreateConnection(string url)
        {
            // Read on every call, so a changed LogsPath setting is picked up without a restart.
            LogPath = Properties.Settings.Default["LogsPath"].ToString();

            var hw = new HtmlWeb();
            HtmlDocument doc;
            IWebProxy defaultProxy = WebRequest.GetSystemWebProxy();
            // Throws UriFormatException for a relative or empty URL, including an empty security
            // tracker link passed in from NistParser.
            Uri uri = new Uri(url);
            Uri proxyUri = defaultProxy.GetProxy(uri);
            // GetProxy returns the target URI itself when the address bypasses the proxy or none
            // is set, so equality means a direct load.
            if (proxyUri != uri)
            {
                WebProxy proxy = new WebProxy(proxyUri.AbsoluteUri);
                doc = hw.Load(url, "GET", proxy, CredentialCache.DefaultNetworkCredentials);
            }
            else
            {
                doc = hw.Load(url);
            }
            return doc;
        }
        
    }
}
