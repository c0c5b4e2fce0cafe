/*
 * Serializable record of one DVR's id, name and address. The address is stored as text and set
 * only through SetIP.
 */
using System;
using System.Net;

namespace TivoCommon
{
    /// <summary>
    /// One DVR found on the network.
    /// </summary>
    [Serializable]
    public class TivoDvr
    {
        private string m_ip;

        public string Id { get; set; }
        public string Name { get; set; }

        public string IP
        {
            get { return m_ip; }
        }

        public void SetIP(IPAddress ip)
        {
            // A null address clears IP back to null.
            m_ip = ip == null ? null : ip.ToString();
        }

        public override string ToString()
        {
            return "TiVo:   " + Name + " :  " + Id + "  :  " + IP;
        }
    }
}
