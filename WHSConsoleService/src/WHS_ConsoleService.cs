using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

namespace WHSConsoleService {
    #region WHSConsole

    /// <summary>
    /// Infomation about the server.
    /// </summary>
    public static class Info {
        /// <summary>
        /// Port number for the service.
        /// </summary>
        public const int PORT = 9249;
        /// <summary>
        /// Name of the service.
        /// </summary>
        public const string SERVICE_NAME = "WHSConsoleServicesProxy";
        /// <summary>
        /// URL to the service.
        /// </summary>
        public static string REMOTE_URL = "tcp://localhost:" + PORT + "/" + SERVICE_NAME;
    }

    /// <summary>
    /// WHS Console class that allow us to interact with the WHS Console
    /// client side service.
    /// </summary>
    public class WHSConsole : IWHSConsoleProxy {

        /// <summary>
        /// Shared by every WHSConsole instance so the process creates and registers only one client
        /// channel; a second registration of the same default channel name would fail.
        /// </summary>
        static TcpChannel m_tcpClientChannel;

        IWHSConsoleProxy m_proxy;
        
        /// <summary>
        /// Create a new service.
        /// </summary>
        public WHSConsole() {

            // Create a custom channel for this object.
            InitClientTcpChannel();
            // Activator.GetObject only builds a transparent proxy and does not contact the
            // console; a missing or unreachable console is reported by the first method call.
            m_proxy = (IWHSConsoleProxy) Activator.GetObject(typeof (IWHSConsoleProxy), Info.REMOTE_URL);
        }

        /// <summary>
        /// Create a custom channel to communicate with the Console service.
        /// </summary>
        void InitClientTcpChannel() {
            // Any failure here is swallowed, so construction continues and errors only surface
            // when a proxy call reaches the remote object.
            try {
                // The null check is not locked, so two instances built at once on different
                // threads can both pass it.
                if (m_tcpClientChannel == null) {
                    m_tcpClientChannel = new TcpChannel();
                    // The true argument asks the channel to use security (authentication and
                    // encryption), so the console side must register its channel with matching
                    // settings.
                    ChannelServices.RegisterChannel(m_tcpClientChannel, true);
                }
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Tell the Console that it can enable the apply button in the settings tab.
        /// </summary>
        public void EnableSettingsApply() {
            // Each call is a synchronous remote call and can throw remoting or socket exceptions,
            // which pass straight through to the caller.
            m_proxy.EnableSettingsApply();
        }

        /// <summary>
        /// Opens a specified help file to the specified topic.
        /// </summary>
        /// <param name="fileName">
        /// Name of the file.
        /// </param>
        /// <param name="guidTopic">
        /// The guid of the help topic.
        /// </param>
        public void OpenHelp(string fileName, string guidTopic) {
            m_proxy.OpenHelp(fileName, guidTopic);
        }

        /// <summary>
        /// Opens the Console settings window at the page specified.
        /// </summary>
        /// <param name="settingsPageGuid">
        /// The guid of the page to show.
        /// </param>
        public void OpenSettings(Guid settingsPageGuid) {
            m_proxy.OpenSettings(settingsPageGuid);
        }

        /// <summary>
        /// Open a tab to the guid specified.
        /// </summary>
        /// <param name="tabGuid">
        /// The tab guid to open.
        /// </param>
        public void OpenTab(Guid tabGuid) {
            m_proxy.OpenTab(tabGuid);

        }

        /// <summary>
        /// Opens a url in the console.
        /// </summary>
        /// <param name="url">
        /// The url to open.
        /// </param>
        public void OpenUrl(string url) {
            m_proxy.OpenUrl(url);
        }

        /// <summary>
        /// Exit the console.
        /// </summary>
        public void ExitConsole() {
            m_proxy.ExitConsole();
        }
    }
    #endregion
}
