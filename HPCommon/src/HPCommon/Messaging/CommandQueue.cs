/*
 * Client side of a command queue served by another process over .NET Remoting TCP on local port
 * 9429. The constructor makes sure one client channel is registered and gets a proxy to
 * Info.REMOTE_URL. Each interface call is forwarded to that remote object.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels;


namespace HPCommon.Messaging {
    public class CommandQueue : ICommandQProxy {
        private ICommandQProxy m_proxy;
        private static TcpChannel m_tcpClientChannel;

        public CommandQueue() {
            InitClientTcpChannel();
            // GetObject only builds a proxy; the server is first contacted on the first call,
            // which is where connection failures show up.
            m_proxy = (ICommandQProxy)Activator.GetObject(typeof(ICommandQProxy), Info.REMOTE_URL);

        }

        private void InitClientTcpChannel() {
            try {
                // Static so the channel is registered once per process; any exception from
                // registration is ignored.
                if (m_tcpClientChannel == null) {
                    m_tcpClientChannel = new TcpChannel();
                    ChannelServices.RegisterChannel(m_tcpClientChannel, true);
                }
            } catch (Exception) {
            } 
        }

        #region ICommandQProxy

        public void CreateCommand(string clientName, ServerCommand cmd) {
                m_proxy.CreateCommand(clientName, cmd);
        }

        public ServerCommand GetNextCommand(string clientName) {
            return m_proxy.GetNextCommand(clientName);

        }
        #endregion
    }

    public static class Info {
        public const string SERVICE_NAME = "HPMSSCommandQ";
        public const int PORT = 9429;
        public static string REMOTE_URL = "tcp://localhost:" + PORT + "/" + SERVICE_NAME;
    } 
}
