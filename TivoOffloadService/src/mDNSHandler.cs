/*
 * Advertises this machine over multicast DNS service discovery as a "_tivo-videos._tcp" service on
 * port 8090, so that DVRs can find it. Publish picks the display name from a platform value in the
 * registry, builds the TXT records and publishes the service; failures are logged, not thrown. The
 * service object is kept in a static field so that StopPublish can stop it later.
 */
using System;
using System.Text;
using ZeroconfService;
using System.Collections;
using HPCommon;
using Microsoft.Win32;
using Microsoft.HomeServer.SDK;
using System.Management;
using System.Net.NetworkInformation;

namespace TivoOffloadService
{
    public class mDNSHandler
    {
        public static readonly string REG_PATH = @"Software\MellaDor\HP MediaSmart Server";
        private static NetService publishService = null;

#region public Static Methods
        public static bool isDataVault(HpAppLog log)
        {
            try
            {
                string curPlatform = RegistryHelper.GetStringValue(REG_PATH, "Platform", "");
                // A missing value defaults to "", which gives false. The match is case-sensitive,
                // and any exception is logged and also gives false.
                return curPlatform.Contains("DATAVAULT");
            }
            catch (Exception e)
            {
                log.Error("Could not determine platform: " + e.Message, e);
                return false;
            }
        }


        public static void Publish(HpAppLog log)
        {
            string name = "HP MediaSmart Server";
            if (isDataVault(log))
            {
                name = "HP Data Vault";
            }
            try
            {
                log.Debug("Starting the mdns publishing for tivo");

                // An empty domain string is passed for the domain. The instance name is the
                // display name followed by the machine name in parentheses, for example "Name
                // (SERVER1)".
                publishService = new NetService("",
                    "_tivo-videos._tcp", String.Format("{0} ({1})", name, System.Environment.MachineName), 8090);

                Hashtable txtRecords = new Hashtable();
                // TXT values are sent as UTF-8 bytes. The platform value is the same as
                // DiscoveryPacket.PLATFORM_DEFAULT, tsn comes from the service instance's
                // MachineIdent, and swversion is the running assembly's version.
                txtRecords.Add("platform", System.Text.Encoding.UTF8.GetBytes("pc/whs"));
                txtRecords.Add("tsn", System.Text.Encoding.UTF8.GetBytes(TivoOffloadService.GetInstance().MachineIdent));
                txtRecords.Add("protocol", System.Text.Encoding.UTF8.GetBytes("http"));
                txtRecords.Add("path", System.Text.Encoding.UTF8.GetBytes("/TivoConnect?Command=QueryContainer&Container=%2FNowPlaying"));
                txtRecords.Add("swversion", System.Text.Encoding.UTF8.GetBytes(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString()));
                publishService.TXTRecordData = ZeroconfService.NetService.DataFromTXTRecordDictionary(txtRecords);
                publishService.Publish();
            }
            catch (System.Exception e)
            {
                log.Error("Exception when publishing mdns info: " + e.Message);
            }
        }

        public static void StopPublish(HpAppLog log)
        {
            // Does nothing unless Publish has created a service object. The field is not cleared
            // afterwards, so a second call stops the same object again.
            if (publishService != null)
            {
                publishService.Stop();
                log.Debug("Stopping the mdns publishing for tivo");
            }
        }
#endregion
    }
}
