using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

using HPCommon;

namespace TivoCommon
{
    /// <summary>
    /// Settings and helpers shared by the service, the web app, the console add-in and the
    /// command line.
    /// </summary>
    public static class TivoCommon
    {
        /// <summary>
        /// The service serves its remote interface on this local port under REMOTE_NAME.
        /// </summary>
        public const int REMOTE_PORT = 9428;
        public const string REMOTE_NAME = "TivoOffloadRemote";
        public static string REMOTE_URL = "tcp://localhost:" + REMOTE_PORT + "/" + REMOTE_NAME;

        /// <summary>
        /// The user name of a DVR's digest login; the password is the media access key.
        /// </summary>
        public static string tivoUserName = "tivo";
        public static string mak;
        public static string outputDir;

        /// <summary>
        /// The application folder the service copies into before a recording is complete.
        /// </summary>
        public static Guid folderGuid = new Guid("{3C1E5B7A-9D24-4F6B-A8E1-5B0C7D2F9E46}");

        /// <summary>
        /// The server's folder of application folders: D:\folders, or the folder that the
        /// environment variable HOMESERVER_FOLDERS names.
        /// </summary>
        public static string FOLDERS_ROOT = Environment.GetEnvironmentVariable("HOMESERVER_FOLDERS") ?? "D:\\folders";
        public static string APP_FOLDER = Path.Combine(FOLDERS_ROOT, folderGuid.ToString("B").ToUpperInvariant());

        /// <summary>
        /// The followed series; kept outside APP_FOLDER, which is emptied at every start.
        /// </summary>
        public static string SEASON_XML_PATH = Path.Combine(FOLDERS_ROOT, "TivoOffloadSeries.xml");

        private static TcpChannel serverChannel;
        private static TcpChannel clientChannel;

        public static string GetServiceName()
        {
            return "HPTiVoOffloadService";
        }

        public static string GetAddInName()
        {
            return "TiVo Offload";
        }

        /// <summary>
        /// Serves one instance of remoteType to the local machine until DisableRemoteServiceAccess.
        /// </summary>
        public static void EnableRemoteServiceAccess(Type remoteType)
        {
            IDictionary props = new Hashtable();
            props["port"] = REMOTE_PORT;
            props["name"] = REMOTE_NAME;
            props["bindTo"] = "127.0.0.1";
            serverChannel = new TcpChannel(props, null, null);
            ChannelServices.RegisterChannel(serverChannel, false);
            RemotingConfiguration.RegisterWellKnownServiceType(remoteType, REMOTE_NAME, WellKnownObjectMode.Singleton);
        }

        public static void DisableRemoteServiceAccess()
        {
            if (serverChannel != null)
            {
                serverChannel.StopListening(null);
                ChannelServices.UnregisterChannel(serverChannel);
                serverChannel = null;
            }
        }

        /// <summary>
        /// Returns a proxy to the service's remote interface; nothing is sent until the first call,
        /// which throws when the service does not run.
        /// </summary>
        public static RemoteInterface GetTivoRemoteControl()
        {
            try
            {
                if (clientChannel == null && serverChannel == null)
                {
                    clientChannel = new TcpChannel();
                    ChannelServices.RegisterChannel(clientChannel, false);
                }
            }
            catch (Exception)
            {
                // A tcp channel registered by other code serves the proxy as well.
            }
            return (RemoteInterface)Activator.GetObject(typeof(RemoteInterface), REMOTE_URL);
        }

        /// <summary>
        /// Empties APP_FOLDER, leaving the folder itself.
        /// </summary>
        public static void CleanupTempDir(HpAppLog log)
        {
            log.Debug("Cleaning up the temporary folder " + APP_FOLDER);
            TemporaryFolders.DeleteDirContents(APP_FOLDER);
        }

        /// <summary>
        /// Reads the sid session cookie and its expiry from a Set-Cookie header, for example
        /// "sid=1A2B3C; path=/; expires=Wed, 01-Jan-2031 00:00:00 GMT". Returns null when the
        /// header holds no sid.
        /// </summary>
        public static Cookie DecodeSIDInfo(HpAppLog log, string setCookie)
        {
            if (string.IsNullOrEmpty(setCookie))
            {
                return null;
            }
            int start = setCookie.IndexOf("sid=", StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                return null;
            }
            start += "sid=".Length;
            int end = setCookie.IndexOf(';', start);
            string sid = (end < 0 ? setCookie.Substring(start) : setCookie.Substring(start, end - start)).Trim();
            Cookie cookie = new Cookie("sid", sid, "/");

            int expires = setCookie.IndexOf("expires=", start, StringComparison.OrdinalIgnoreCase);
            if (expires >= 0)
            {
                expires += "expires=".Length;
                end = setCookie.IndexOf(';', expires);
                string date = end < 0 ? setCookie.Substring(expires) : setCookie.Substring(expires, end - expires);
                DateTime expiry;
                if (DateTime.TryParse(date.Trim().Replace('-', ' '), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out expiry))
                {
                    cookie.Expires = DateTime.SpecifyKind(expiry, DateTimeKind.Utc);
                }
                else
                {
                    log.Warn("Could not read the sid expiry: " + date);
                }
            }
            return cookie;
        }

        /// <summary>
        /// Turns the XML entities of a DVR's text (&amp;amp;, &amp;#39;…) back into characters.
        /// </summary>
        public static string UnescapeString(string s)
        {
            return s == null ? null : WebUtility.HtmlDecode(s);
        }
    }
}
