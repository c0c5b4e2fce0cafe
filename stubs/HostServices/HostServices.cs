// Stand-in for two host services that the libraries are clients of: the server's command queue
// (HPMSSCommandQ on tcp 9429, a first-in first-out queue of ServerCommand per client name) and
// the admin console's proxy (WHSConsoleServicesProxy on tcp 9249), which prints each call it
// receives. Both listen on 127.0.0.1 only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using HPCommon.Messaging;
using WHSConsoleService;

namespace HostServices
{
    public class CommandQueueServer : MarshalByRefObject, ICommandQProxy
    {
        private readonly Dictionary<string, Queue<ServerCommand>> queues = new Dictionary<string, Queue<ServerCommand>>();

        public void CreateCommand(string clientName, ServerCommand cmd)
        {
            lock (queues)
            {
                if (!queues.ContainsKey(clientName))
                {
                    queues[clientName] = new Queue<ServerCommand>();
                }
                queues[clientName].Enqueue(cmd);
            }
            Console.WriteLine("[command queue] " + clientName + " <- " + cmd.Command);
        }

        /// <summary>
        /// Returns null when the client has no command waiting.
        /// </summary>
        public ServerCommand GetNextCommand(string clientName)
        {
            lock (queues)
            {
                Queue<ServerCommand> queue;
                return queues.TryGetValue(clientName, out queue) && queue.Count > 0 ? queue.Dequeue() : null;
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    /// <summary>
    /// Only prints each call. Unlike the real console proxy, it opens no help, URL, tab or settings
    /// page and never exits the console.
    /// </summary>
    public class ConsoleProxy : MarshalByRefObject, IWHSConsoleProxy
    {
        public void EnableSettingsApply() { Print("EnableSettingsApply"); }
        public void OpenHelp(string fileName, string guidTopic) { Print("OpenHelp " + fileName + " " + guidTopic); }
        public void OpenSettings(Guid settingsPageGuid) { Print("OpenSettings " + settingsPageGuid); }
        public void OpenTab(Guid tabGuid) { Print("OpenTab " + tabGuid); }
        public void OpenUrl(string url) { Print("OpenUrl " + url); }
        public void ExitConsole() { Print("ExitConsole"); }

        private static void Print(string call)
        {
            Console.WriteLine("[console] " + call);
        }
    }

    public static class Program
    {
        public static void Start()
        {
            Listen(HPCommon.Messaging.Info.PORT, "commandqueue");
            Listen(WHSConsoleService.Info.PORT, "consoleproxy");
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(CommandQueueServer), HPCommon.Messaging.Info.SERVICE_NAME, WellKnownObjectMode.Singleton);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(ConsoleProxy), WHSConsoleService.Info.SERVICE_NAME, WellKnownObjectMode.Singleton);
        }

        public static void Main()
        {
            Start();
            Console.WriteLine("Command queue on tcp 9429, console proxy on tcp 9249");
            Thread.Sleep(Timeout.Infinite);
        }

        private static void Listen(int port, string name)
        {
            IDictionary props = new Hashtable();
            props["port"] = port;
            props["name"] = name;
            props["bindTo"] = "127.0.0.1";
            ChannelServices.RegisterChannel(new TcpChannel(props, null, null), false);
        }
    }
}
