// Stand-in for the Bonjour wrapper (ZeroconfService); the mDNS daemon is a host program. The TXT
// record is really encoded, and Publish and Stop print the record instead of announcing it, so
// nothing is multicast.
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace ZeroconfService
{
    public class NetService
    {
        private readonly string domain;
        private readonly string type;
        private readonly string name;
        private readonly int port;

        public NetService(string domain, string type, string name, int port)
        {
            this.domain = domain;
            this.type = type;
            this.name = name;
            this.port = port;
        }

        public byte[] TXTRecordData { get; set; }

        /// <summary>
        /// Encodes each entry as one length byte followed by key=value, as a DNS TXT record holds
        /// it.
        /// </summary>
        public static byte[] DataFromTXTRecordDictionary(IDictionary record)
        {
            MemoryStream data = new MemoryStream();
            foreach (DictionaryEntry entry in record)
            {
                byte[] key = Encoding.UTF8.GetBytes(entry.Key.ToString());
                byte[] value = entry.Value as byte[] ?? Encoding.UTF8.GetBytes(entry.Value.ToString());
                int length = key.Length + 1 + value.Length;
                if (length > 255)
                {
                    throw new ArgumentException("TXT entry " + entry.Key + " is longer than 255 bytes");
                }
                data.WriteByte((byte)length);
                data.Write(key, 0, key.Length);
                data.WriteByte((byte)'=');
                data.Write(value, 0, value.Length);
            }
            return data.ToArray();
        }

        public void Publish()
        {
            Console.WriteLine("[mDNS] publish \"" + name + "\" " + type + "." + (domain == "" ? "local." : domain) + " port " + port + " TXT " + DescribeTXT());
        }

        public void Stop()
        {
            Console.WriteLine("[mDNS] stop \"" + name + "\" " + type);
        }

        private string DescribeTXT()
        {
            StringBuilder text = new StringBuilder();
            byte[] data = TXTRecordData ?? new byte[0];
            for (int i = 0; i < data.Length; i += data[i] + 1)
            {
                text.Append("[" + Encoding.UTF8.GetString(data, i + 1, data[i]) + "]");
            }
            return text.ToString();
        }
    }
}
