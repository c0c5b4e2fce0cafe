/*
 * Opens and closes ports in the Windows Firewall through its COM automation objects. Both public
 * methods get the firewall manager from getFwMgr and work on the current profile's globally open
 * ports. They return quietly when the manager can't be created or when the port is already in the
 * wanted state. Any COM failure is logged rather than thrown to the caller.
 */
using System;
using HPCommon;
using NetFwTypeLib;

namespace RalsaVan
{
    public class FirewallCfg
    {
        public enum FW_IP_PROTOCOL : int
        {
            TCP = 6,    // IPPROTO_TCP from winsock.h
            UDP = 17,   // IPPROTO_UDP from winsock.h
        }


        [STAThread]
        public static void openPort(string name, int port, FW_IP_PROTOCOL protocol)
        {
            INetFwMgr mgr = getFwMgr();
            if (mgr == null)
                return;

            try
            {
                INetFwProfile profile = mgr.LocalPolicy.CurrentProfile;
                // The check matches on port number alone, so a port already open for either
                // protocol ends the method without adding a rule.
                foreach( INetFwOpenPort p in profile.GloballyOpenPorts )
                {
                    if ( p.Port == port )
                    {
                        // Already open
                        return;
                    }
                }

                // If the ProgID is not registered this returns null, and the CreateInstance call
                // below then throws into the catch, which logs it.
                System.Type typeFWOpenPort = System.Type.GetTypeFromProgID("HNetCfg.FWOpenPort");

                INetFwOpenPort whsPort = ((INetFwOpenPort)Activator.CreateInstance(typeFWOpenPort));
                // The rule admits traffic from the local subnet only.
                whsPort.Scope = NET_FW_SCOPE_.NET_FW_SCOPE_LOCAL_SUBNET;
                whsPort.Enabled = true;
                whsPort.Name = name;
                whsPort.Port = port;
                // Any protocol value other than TCP, including an integer cast to this enum, is
                // mapped to UDP.
                whsPort.Protocol = protocol == FW_IP_PROTOCOL.TCP ? NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP : NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP;
                
                profile.GloballyOpenPorts.Add( whsPort );
            }
            catch(Exception ex)
            {
                HpAppLog log = new HpAppLog();
                log.Error("Failed to create WHS Console Exit firewall exception", ex);
            }

        }


        [STAThread]
        public static void removePort(int port, FW_IP_PROTOCOL protocol)
        {
            INetFwMgr mgr;

            try
            {
                mgr = getFwMgr();
                if (mgr == null)
                    return;

                INetFwProfile profile = mgr.LocalPolicy.CurrentProfile;
                bool fOpen = false;
                // As in openPort, only the port number is compared; the protocol argument is used
                // only in the Remove call.
                foreach( INetFwOpenPort p in profile.GloballyOpenPorts )
                {
                    if ( p.Port == port )
                    {
                        // Already open
                        fOpen = true;
                    }
                }

                if(!fOpen)
                    return;

                profile.GloballyOpenPorts.Remove( port, protocol == FW_IP_PROTOCOL.TCP ? NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP : NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP);
            }
            catch(Exception ex)
            {
                HpAppLog log = new HpAppLog();
                log.Error("Failed to remove the WHS Console Exit firewall exception", ex);
            }

        }


        private static INetFwMgr getFwMgr()
        {
            INetFwMgr mgr = null;

            try
            {
                // With throwOnError false, an unknown ProgID gives null and CreateInstance(null)
                // then throws, so the method logs and returns null instead of throwing.
                Type typeMgr = Type.GetTypeFromProgID("HNetCfg.FwMgr", false);
                mgr = ((INetFwMgr)Activator.CreateInstance(typeMgr));
            }
            catch (System.Exception ex)
            {
                HpAppLog log = new HpAppLog();
                log.Error("Failed to load firewall manager", ex);
            }

            return mgr;
        }

    }
}
