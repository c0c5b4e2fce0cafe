/*
 * Runs the offload work as a Windows service held as a single instance. OnStart hands all setup to
 * a foreground thread. That thread reads the registry settings, enables remote access, opens the
 * firewall, prepares the application folder, starts a UDP listener, broadcasts this machine's
 * packet, cleans the temp dir, publishes through mDNSHandler and starts the series checks. The
 * listener turns every datagram into a node for TivoNodeListManager. It checks the mak with TIVO
 * nodes while makState is Error, Refresh or Unknown. OnStop sets isStopping and closes the socket
 * to end the listener, then undoes the firewall, series and remote-access setup.
 */
using System;
using System.Reflection.Emit;
using System.Text;
using System.Threading;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Management;
using System.ComponentModel;

using HPCommon;
using Microsoft.HomeServer.SDK.Interop.v1;

namespace TivoOffloadService
{
    public class TivoOffloadService : ServiceBase
    {
        # region service start/shutdown code
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        ///<summary>
        ///Required method for Designer support - do not modify
        ///the contents of this method with the code editor.
        ///</summary>
        private void InitializeComponent()
        {
            ServiceName = "HPTiVoOffloadService";
        }

        private IContainer components;
        #endregion

        /// <summary>
        /// OnStop sets this before the socket is closed. Closing the socket makes Receive throw,
        /// and ListenUDPCompleted uses this flag to keep that expected error out of the log.
        /// </summary>
        private bool isStopping;
        private BackgroundWorker UDPListenerThread;
        /// <summary>
        /// Assigned on the worker thread and read from the service thread by ServiceStopActions,
        /// where it is still null if ListenUDP has not yet created it.
        /// </summary>
        private UdpClient udpListener;

        /// <summary>
        /// Null until ReadRegistrySettings has run on the startup thread.
        /// </summary>
        public string MachineIdent
        {
            get { return machineIdent; }
        }
        # region class boilerplate
        /// <summary>
        /// a static method the hosting application can use to get a properly observer-managed reference
        /// to the singleton object
        /// </summary>
        /// <returns>the singleton object</returns>
        public static TivoOffloadService GetInstance()
        {
            if (instance == null)
            {
                instance = new TivoOffloadService();
            }

            return instance;
        }

        private TivoOffloadService()
        {
            makState = MAKState.Unknown;
            log = new HPCommon.HpAppLog(TivoCommon.TivoCommon.GetServiceName());
            this.InitializeComponent();

            try
            {
                AppDomain currentDomain = AppDomain.CurrentDomain;
                currentDomain.DefineDynamicAssembly(new System.Reflection.AssemblyName("HPCommon"), AssemblyBuilderAccess.Run);
                // The resolver comes from the assembly named HPCommon and gets the extra search
                // paths from AddWHSPaths. It is then hooked to AssemblyResolve, so later loads
                // that the normal probe cannot find are passed to it.
                AssemblyResolver assemblyResolver = currentDomain.CreateInstanceAndUnwrap("HPCommon", typeof(AssemblyResolver).ToString()) as AssemblyResolver;
                assemblyResolver.AddWHSPaths();
                currentDomain.AssemblyResolve += new ResolveEventHandler(assemblyResolver.Resolve);
            }
            catch (Exception e)
            {
                log.Error("Could not setup the Assembly resolver, bailing.\n" + e.Message);
                // Rethrowing makes construction fail. Because instance stays null, GetInstance
                // throws now and tries again on its next call.
                throw;
            }

            ServiceName = TivoCommon.TivoCommon.GetServiceName();
        }

        private static TivoOffloadService instance;
        #endregion

        protected override void OnStart(string[] args)
        {
            // OnStart returns at once. Setting IsBackground to false keeps the process alive until
            // the startup thread has finished.
            Thread bgThread = new System.Threading.Thread(DoSlowStartupWork);
            bgThread.Name = "StartupWorker";
            bgThread.IsBackground = false;
            bgThread.Start();
        }

        /// <summary>
        /// this function runs on its own thread.  If there are any initialization steps
        /// that takes a long time (>= 30 seconds), put them here.
        /// </summary>
        private void DoSlowStartupWork()
        {
            try
            {
                // This must run first: it fills machineIdent, which the broadcast sends, and the
                // outputDir and mak that TivoFileManager and ResetTivos read.
                ReadRegistrySettings();

                /// The following line is very Important. It's how the IXVEVO LinkActivator allows us to
                /// run a remoted singleton inside HomeServer that can access HomeServer SDK
                TivoCommon.TivoCommon.EnableRemoteServiceAccess(typeof(TivoOffloadRemote));

                TivoUtilities.OpenFirewall();

                m_whs = new WHSInfoClass();
                m_whs.Init("HPTiVoOffloadService");

                // SetupTempDir calls into m_whs, so Init must already have run.
                SetupTempDir();

                // ListenForTivos starts its worker and returns, so the broadcast follows without
                // waiting for any reply.
                ListenForTivos();
                SendUDPBroadcast();

                TivoCommon.TivoCommon.CleanupTempDir(log);

                //Publish the hmo service.
                mDNSHandler.Publish(log);
                TivoSeriesManager.GetInstance().CheckForSeriesShows(); // start the series checks
            }
            catch (Exception ex)
            {
                // A step that throws skips every later step. The error is logged, and the service
                // stays started with whatever was already set up.
                log.Error("Exception while doing slow startup work: " + ex.Message );
            }
        }

        private void SendUDPBroadcast()
        {
            ///Build udp:2190 broadcast packet
            DiscoveryPacket reply = new DiscoveryPacket(log);
            // The packet announces this machine: method broadcast, this assembly's version,
            // machineIdent and an empty service list.
            reply.m_method = "broadcast";
            reply.m_swversion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            reply.m_identity = machineIdent;
            reply.m_services = string.Empty;

            String strPacket = reply.BuildPacket();
            // Port 0 binds an ephemeral local port, so this sender does not clash with the
            // listener bound to port 2190.
            UdpClient sendUDP = new UdpClient(0);  // create absolutely anonymous sender
            /// Encode the data we want to know.
            Byte[] sendBytes = Encoding.ASCII.GetBytes(strPacket);
            IPAddress broadcastAddress = TivoUtilities.GetBeaconAddress() ?? IPAddress.Broadcast;//<-- 255.255.255.255 unless BeaconAddress is set
            IPEndPoint endPoint = new IPEndPoint(broadcastAddress, 2190);
            try
            {
                // Connect fixes the destination, so Send needs no endpoint. The finally block
                // closes the client whether or not the send throws, and a send error passes up to
                // DoSlowStartupWork.
                sendUDP.Connect(endPoint);
                sendUDP.EnableBroadcast = true;
                sendUDP.Send(sendBytes, sendBytes.Length);
            }
            finally
            {
                sendUDP.Close();
            }
        }

        /// <summary>
        /// Things to do to cleanly shutdown when OnStop() is called are separated out here
        /// </summary>
        ///

        private void ServiceStopActions()
        {
            mDNSHandler.StopPublish(log);

            TivoNodeListManager.GetInstance().TerminateJobQueue();
            if (UDPListenerThread != null)
            {
                if (udpListener != null)
                {
                    // Closing the socket is what ends the loop: Receive throws and DoWork
                    // finishes. ListenUDP never checks CancellationPending, so CancelAsync alone
                    // would leave it blocked.
                    udpListener.Close();
                }
                UDPListenerThread.CancelAsync();
            }
        }

        protected override void OnStop()
        {
            isStopping= true;
            ServiceStopActions();

            TivoUtilities.CloseFirewall();
            TivoSeriesManager.GetInstance().StopSeriesChecks();
            TivoCommon.TivoCommon.DisableRemoteServiceAccess();
        }

        private void SetupTempDir()
        {
            try
            {
                // A null folder and an exception from the lookup both lead to one attempt to
                // create the folder. If that attempt fails too, only an error is logged and
                // startup carries on.
                IApplicationFolder appFolder = m_whs.GetApplicationFolder(TivoCommon.TivoCommon.folderGuid);
                if (appFolder == null)
                {
                    m_whs.CreateApplicationFolder(TivoCommon.TivoCommon.folderGuid, "TivoOffloadTemp");
                }
            }
            catch
            {
                try
                {
                    m_whs.CreateApplicationFolder(TivoCommon.TivoCommon.folderGuid, "TivoOffloadTemp");
                }
                catch
                {
                    log.Error("unable to create temporary folder.  addin will not work");
                }
            }
        }

        private void ReadRegistrySettings()
        {
            if (!RegistryHelper.KeyExists("Software\\MellaDor\\IXVEVO MediaSmart Server\\TivoOffload"))
            {
                log.Debug("Attempting to initialize the Tivo Offloader Registry settings");
                RegistryHelper.CreateSubKey("Software\\MellaDor\\IXVEVO MediaSmart Server\\TivoOffload");
            }

            machineIdent = RegistryHelper.GetStringValue("Software\\MellaDor\\IXVEVO MediaSmart Server\\TivoOffload", "TivoIdentString", null);
            if (machineIdent == null)
            {
                machineIdent = TivoUtilities.SetTivoIdentity();
            }

            TivoCommon.TivoCommon.outputDir = RegistryHelper.GetStringValue("Software\\MellaDor\\IXVEVO MediaSmart Server\\TivoOffload", "OutputDir", null);
            // A missing OutputDir value is given the default path, and that path is written back
            // so later starts read the same folder.
            if (TivoCommon.TivoCommon.outputDir == null)
            {
                TivoCommon.TivoCommon.outputDir = "D:\\shares\\Recorded TV\\TiVo";
                RegistryHelper.SetStringValue("Software\\MellaDor\\IXVEVO MediaSmart Server\\TivoOffload", "OutputDir", "D:\\shares\\Recorded TV\\TiVo");
            }
            // A failed create is only warned about, and startup goes on even though the folder may
            // not exist.
            if (Directory.Exists(TivoCommon.TivoCommon.outputDir) == false)
            {
                try
                {
                    log.Warn("Default output directory " + TivoCommon.TivoCommon.outputDir + " does not exist, attempting to create it");
                    Directory.CreateDirectory(TivoCommon.TivoCommon.outputDir);
                }
                catch (Exception e)
                {
                    log.Warn("Error while creating output directory. " + e.Message);
                }
            }

            TivoCommon.TivoCommon.mak = TivoUtilities.ReadMAKFromRegistry();
            TivoUtilities.UpdateSharedMak(TivoCommon.TivoCommon.mak);
        }

        private void ListenUDP(object sender, DoWorkEventArgs e)
        {
            // Binds to the address from GetMyIPAddress on port 2190, not to every interface.
            IPEndPoint RecvUDP = new IPEndPoint(TivoUtilities.GetMyIPAddress(), 2190);
            IPEndPoint tivoSender = new IPEndPoint(IPAddress.Any, 0);
            Byte[] receiveBytes;
            // One socket for the whole loop, so beacons that arrive while one is handled wait in
            // it; ServiceStopActions closes it.
            udpListener = new UdpClient(RecvUDP);
            udpListener.EnableBroadcast = true;
            while (true)
            {
                // Blocks until a datagram arrives. Receive also fills tivoSender with the sender,
                // whose address is passed to DecodePacket.
                receiveBytes = udpListener.Receive(ref tivoSender);
                string TivoResponse = Encoding.ASCII.GetString(receiveBytes);

                TivoNode node = DiscoveryPacket.DecodePacket(TivoResponse, tivoSender.Address);

                TivoNodeListManager.GetInstance().ManageDiscoveredNode(node);

                if (node.platform == TivoNode.TivoPlatformType.TIVO)
                {
                    ///We only need to check the MAK when we get a TCD response
                    ///
                    ///TCDs periodically scan for new servers, so they'll send a new response every broadcast anyway
                    if (makState == MAKState.Error || makState == MAKState.Refresh || makState == MAKState.Unknown)
                    {
                        makState = node.CheckMAK();
                        log.Debug("MAK is " + makState + " for Tivo " + node.identity + " (" + node.ip + ")");
                    }
                }
            }
        }

        private void ListenUDPCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // e.Error is the exception that ended DoWork. During a stop it is the expected one
            // from the closed socket, so it is not logged.
            if (e.Error != null && isStopping == false)
            {
                log.Error("ListenUDP had a problem: " + e.Error.Message + "\n" + e.Error.StackTrace);
            }
            if (udpListener != null)
            {
                log.Debug("closing the UDP listener");
                udpListener.Close();
            }
        }

        private void ListenForTivos()
        {
            UDPListenerThread = new BackgroundWorker();
            UDPListenerThread.WorkerReportsProgress = false;
            // Cancellation support must be on because BackgroundWorker.CancelAsync throws
            // InvalidOperationException otherwise, and ServiceStopActions calls it.
            UDPListenerThread.WorkerSupportsCancellation = true;
            UDPListenerThread.DoWork += new DoWorkEventHandler(ListenUDP);
            UDPListenerThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ListenUDPCompleted);

            UDPListenerThread.RunWorkerAsync();
        }

        private WHSInfoClass m_whs;

        /// <summary>
        /// Public, and written by the listener thread. It starts as Unknown, so the first reply
        /// from a TIVO node triggers a mak check.
        /// </summary>
        public MAKState makState;
        private string machineIdent;
        private HPCommon.HpAppLog log;
    }
}
