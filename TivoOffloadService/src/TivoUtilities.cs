using System;
using System.Text;
using System.ServiceProcess;
using System.Net;
using System.Net.Sockets;
using System.Management;
using System.Security.Cryptography;
using HPCommon;
using Interop.TivoPublicUtils;

using TivoCommon;
using RalsaVan;

namespace TivoOffloadService
{
    /* This class provides utility functions for
     * handling XML parsing, scheduling, and controlling
     * the Tivo service
     */
    public static class TivoUtilities
    {
        #region firewall functions

        //Punch a hole in the firewall for UPnP traffic 
        public static void OpenFirewall()
        {
            // The port numbers must match those in CloseFirewall, or closing leaves ports open.
            FirewallCfg.openPort(TivoCommon.TivoCommon.GetServiceName(), 2190,
                            FirewallCfg.FW_IP_PROTOCOL.UDP);
            FirewallCfg.openPort(TivoCommon.TivoCommon.GetServiceName(), 8090,
                            FirewallCfg.FW_IP_PROTOCOL.TCP);
        }
        //close the firewall
        public static void CloseFirewall()
        {
            //close ports that were opened by service
            FirewallCfg.removePort(2190,
                FirewallCfg.FW_IP_PROTOCOL.UDP);
            FirewallCfg.removePort(8090,
                FirewallCfg.FW_IP_PROTOCOL.TCP);
        }
        #endregion
        // Update the Shared MAK stored in the registry
        public static void UpdateSharedMak(string mak)
        {
            // This stores the plain key, unlike SetMAKInRegistry, which stores it encrypted.
            TivoPublicUtils tpu = new TivoPublicUtils();
            tpu.SetSharedMAK(mak);
        }
        // Server identity taken from the UUID of the computer system product
        public static string SetTivoIdentity()
        {
            string serverID = null;
            ManagementObjectSearcher mbs = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystemProduct");
            // With several products listed, the last UUID wins.
            foreach (ManagementObject mo in mbs.Get())
            {
                serverID = mo["UUID"].ToString();
            }
            if (serverID == null)
            {
                // The fallback id is random, so it changes on every run that reaches this branch.
                serverID = Guid.NewGuid().ToString("B"); // get a unique id if we can't get the server id.
            }

            RegistryHelper.SetStringValue(
                "Software\\MellaDor\\IXVEVO MediaSmart Server\\TivoOffload",
                "TivoIdentString", serverID);
            return serverID;
        }

        // The BeaconAddress setting, or null when unset: the service then listens for beacons
        // on that address and sends its own beacon to it.
        public static IPAddress GetBeaconAddress()
        {
            string beacon = RegistryHelper.GetStringValue(
                "Software\\MellaDor\\IXVEVO MediaSmart Server\\TivoOffload", "BeaconAddress", null);
            return string.IsNullOrEmpty(beacon) ? null : IPAddress.Parse(beacon);
        }

        //returns the IPAddress of this host machine, or the BeaconAddress setting when it is set
        public static System.Net.IPAddress GetMyIPAddress()
        {
            IPAddress beacon = GetBeaconAddress();
            if (beacon != null)
            {
                return beacon;
            }
            string hostName = Dns.GetHostName();
            IPHostEntry ips = Dns.GetHostEntry(hostName);
            foreach (IPAddress ip in ips.AddressList)
            {
                if (ip.AddressFamily.Equals(AddressFamily.InterNetwork))
                {
                    if (!ip.Equals(IPAddress.Parse("127.0.0.1")) &&
                        !ip.Equals(IPAddress.Parse("0.0.0.0")) &&
                        !IPAddress.IsLoopback(ip))//note: a modification to this logic might need to exist if we
                    //determine that we are the not first IP in the address list retrieved above
                    {
                        return ip;
                    }
                }
            }
            // Throws if the host has no addresses at all.
            return ips.AddressList[0];// fallback to the first address, in case no other qualifies
        }
        public static string ReadMAKFromRegistry()
        {
            string cryptedMAK = RegistryHelper.GetStringValue(
            "Software\\MellaDor\\IXVEVO MediaSmart Server\\TivoOffload",
            "MediaAccessKey", string.Empty);
            return DecryptMAK(cryptedMAK);
        }

        public static void SetMAKInRegistry(string unencryptedMAK)
        {
            string strCryptedMAK = EncryptMAK(unencryptedMAK);
            RegistryHelper.SetStringValue(
                "Software\\MellaDor\\IXVEVO MediaSmart Server\\TivoOffload",
                "MediaAccessKey", strCryptedMAK);
        }

        private static string EncryptMAK(string inStr)
        {
            // Null or empty is stored as it is, without encryption.
            if (string.IsNullOrEmpty(inStr)) { return inStr; }
            try
            {
                string strKey = TivoCommon.TivoCommon.folderGuid.ToString();
                //Perform the Encryption using tripleDES
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                // The 16-byte MD5 hash becomes a two-key TripleDES key, tied to the folder GUID,
                // so changing that GUID makes stored keys unreadable.
                byte[] byteHashPw = md5.ComputeHash(System.Text.Encoding.Unicode.GetBytes(strKey));

                // Using TripleDES()
                TripleDESCryptoServiceProvider tDES = new TripleDESCryptoServiceProvider();
                tDES.Key = byteHashPw;
                // ECB with no IV, so the same key always encrypts to the same text.
                tDES.Mode = CipherMode.ECB;

                // Convert the plaintext string to a byte array. 
                byte[] plainTextBytes = System.Text.Encoding.Unicode.GetBytes(inStr);
                // Perform the encryption, store the result in a byte array.
                string returnStr = Convert.ToBase64String(
                    tDES.CreateEncryptor().TransformFinalBlock(plainTextBytes, 0, plainTextBytes.Length));
                // Return the encrypted string.
                return returnStr;
            }
            catch 
            {
                // On failure the plain text is returned and would be stored unencrypted.
                return inStr;
            }
        }

        private static string DecryptMAK(string inStr)
        {
            if (string.IsNullOrEmpty(inStr)) { return inStr; }
            try
            {
                string strKey = TivoCommon.TivoCommon.folderGuid.ToString();
                //Perform the Decryption using tripleDES
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                byte[] byteHashPw = md5.ComputeHash(System.Text.Encoding.Unicode.GetBytes(strKey));

                // Using TripleDES()
                TripleDESCryptoServiceProvider tDES = new TripleDESCryptoServiceProvider();
                tDES.Key = byteHashPw;
                tDES.Mode = CipherMode.ECB;

                // Convert the base64 string to a byte array. 
                byte[] plainTextBytes = Convert.FromBase64String(inStr);
                // Perform the decryption, store the result in a string.
                string returnStr = System.Text.Encoding.Unicode.GetString(
                    tDES.CreateDecryptor().TransformFinalBlock(plainTextBytes, 0, plainTextBytes.Length));
                // Return the decrypted string.
                return returnStr;
            }
            catch 
            {
                // Values that fail to decode, such as plain text from an earlier failed encrypt,
                // come back unchanged.
                return inStr;
            }
        }
    }//end class
}//end namespace
