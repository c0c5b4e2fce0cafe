// Stand-in for the server's main service (HpmssService), which runs only on the server: the
// shared folders are the folders under the one that the environment variable HOMESERVER_SHARES
// names (the server's D:\shares when unset).
using System;
using System.IO;

namespace HpmssService
{
    public interface IHpmssServiceRemote
    {
        string[] GetShares();
    }

    public static class ServiceRemoteAccess
    {
        public static IHpmssServiceRemote GetRemoteHpmssService()
        {
            return new Shares();
        }

        private class Shares : IHpmssServiceRemote
        {
            public string[] GetShares()
            {
                string root = Environment.GetEnvironmentVariable("HOMESERVER_SHARES") ?? "D:\\shares";
                if (!Directory.Exists(root))
                {
                    return new string[0];
                }
                string[] shares = Directory.GetDirectories(root);
                for (int i = 0; i < shares.Length; i++)
                {
                    shares[i] = Path.GetFileName(shares[i]);
                }
                Array.Sort(shares, StringComparer.OrdinalIgnoreCase);
                return shares;
            }
        }
    }
}
