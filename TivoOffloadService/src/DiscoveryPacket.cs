/*
 * Builds and parses the newline-separated key=value discovery messages exchanged with DVRs on the
 * network. An outgoing packet fixes its connect value to "1", its platform to "pc/whs" and its
 * machine line to the local computer name, and takes method, identity, services and version from
 * the caller. BuildPacket checks the method and then joins the lines in a fixed order, each ending
 * in '\n', throwing ArgumentException when a required value is missing. DecodePacket goes the
 * other way: it turns a received packet into a TivoNode stamped with the sender address and the
 * current time, and makes up a name when none arrives.
 */
using System;
using System.Net;
using HPCommon;
using System.Net.NetworkInformation;
using TivoCommon;
namespace TivoOffloadService
{
    public class DiscoveryPacket
    {
        #region Public Const declarations

        /// <summary>
        /// DecodePacket matches incoming lines against these same prefixes with StartsWith, so
        /// building and decoding stay in step only while these strings are shared.
        /// </summary>
        public const string LINE1_TIVOCONNECT = "tivoconnect=";
        public const string LINE2_METHOD = "method=";
        public const string LINE3_PLATFORM = "platform=";
        public const string LINE4_MACHINE = "machine=";
        public const string LINE5_IDENTITY = "identity=";

        public const string LINE6_SERVICES = "services=";
        public const string LINE7_SWVERSION = "swversion=";

        public const string TIVOCONNECT_DEFAULT = "1";
        public const string PLATFORM_SEPARATOR = "/";
        public const string PLATFORM_TIVO = "tcd/";
        public const string PLATFORM_PC_BEACON = "pc/";
        public const string PLATFORM_DEFAULT = "pc/whs";

        /// <summary>
        /// CheckMethod accepts only these two exact, case-sensitive values.
        /// </summary>
        public const string METHOD_BROADCAST = "broadcast";
        public const string METHOD_CONNECTED = "connected";


        #endregion

        #region private vars

        private string m_tivoconnect;
        /// <summary>
        /// The public fields can be set after construction; BuildPacket reads whatever values they
        /// hold at the moment it is called.
        /// </summary>
        public string m_method;
        private string m_platform;
        private string m_machine;
        public string m_identity;
        public string m_services;
        public string m_swversion;
        private HpAppLog log;

        #endregion

        #region constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="l"></param>
        public DiscoveryPacket(HpAppLog l)
        {
            log = l;
            // Method and identity stay null here, so BuildPacket throws until the caller sets
            // both.
            SetInvariantFields();
        }

        /// <summary>
        /// Constructor with vars
        /// </summary>
        /// <param name="method"></param>
        /// <param name="identity"></param>
        /// <param name="services"></param>
        /// <param name="swversion"></param>
        public DiscoveryPacket(string method, string identity, string services, string swversion, HpAppLog l)
        {
            log = l;
            SetInvariantFields();
            m_method = method;
            m_identity = identity;
            m_services = services;
            m_swversion = swversion;
        }

        #endregion

        #region private methods
        /// <summary>
        /// Sets variables that never change
        /// </summary>
        private void SetInvariantFields()
        {
            m_tivoconnect = TIVOCONNECT_DEFAULT;
            m_platform = PLATFORM_DEFAULT;
            // Read once when the packet is constructed, so a later rename of the computer is not
            // picked up by an existing packet.
            m_machine = System.Environment.MachineName;
        }

        /// <summary>
        /// Method to build a line in the packet
        /// </summary>
        /// <param name="line"></param>
        /// <param name="data"></param>
        /// <param name="required"></param>
        /// <returns></returns>
        private string BuildPacketLine(string line, string data, bool required)
        {
            // Null and empty are treated the same, so an optional line is left out entirely rather
            // than sent as "services=" with no value.
            if (data == null || data == String.Empty)
            {
                if (required)
                {
                    throw new ArgumentException("The TivoNode Discovery packet requires a valid value for the entry " + line);
                }
                return String.Empty;
            }
            // For example, ("method=", "broadcast", true) gives "method=broadcast\n"; every line,
            // including the last one, ends with '\n'.
            return line + data + '\n';
        }

        /// <summary>
        /// Check whether method is valid or not
        /// </summary>
        private void CheckMethod()
        {
            // Runs before any line is built, so a non-empty but unrecognised method such as
            // "Broadcast" is rejected even though BuildPacketLine alone would accept it.
            if (m_method == null || (m_method != METHOD_BROADCAST && m_method != METHOD_CONNECTED))
            {
                throw new ArgumentException("method must be either connected or broadcast.  Just use the consts!");
            }
        }


        #endregion 
        /// <summary>
        /// Method to Build a compliant packet
        /// </summary>
        /// <returns></returns>
        /// <exception cref="ArgumentException">Throws an Argument exception if some of the packet information is incorrect</exception>
        public string BuildPacket()
        {
            CheckMethod();
            // Required lines come first and optional ones last. A typical result is
            // "tivoconnect=1\nmethod=broadcast\nplatform=pc/whs\nmachine=NAME\nidentity=ID\n",
            // followed by services and swversion lines only when those values are set.
            return
                BuildPacketLine(LINE1_TIVOCONNECT, m_tivoconnect, true) + 
                BuildPacketLine(LINE2_METHOD, m_method, true) + 
                BuildPacketLine(LINE3_PLATFORM, m_platform, true) + 
                BuildPacketLine(LINE4_MACHINE, m_machine, true) + 
                BuildPacketLine(LINE5_IDENTITY, m_identity, true) + 
                BuildPacketLine(LINE6_SERVICES, m_services, false) + 
                BuildPacketLine(LINE7_SWVERSION, m_swversion, false);
        }

        /// <summary>
        /// Method to parse a packet line and return the data
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string ParsePacketLine(string s)
        {
            // Splits on every '=' and returns the segment after the first one. A line with no '='
            // has a single part, so indexing parts[1] throws IndexOutOfRangeException.
            string[] parts = s.Split(new char[] { '=' });
            return parts[1];
        }

        /// <summary>
        /// Method to decode a packet to a tivonode
        /// </summary>
        /// <param name="packet"></param>
        /// <param name="ip"></param>
        /// <returns></returns>
        public static TivoNode DecodePacket(string packet, IPAddress ip)
        {
            // The current local time becomes the node's last-contact time.
            TivoNode retVal = new TivoNode(ip, DateTime.Now);

            // Because the packet ends in '\n', the split leaves a trailing empty element, which
            // the check below skips.
            string[] lines = packet.Split(new char[] { '\n' });

            foreach (string s in lines)
            {
                if (!s.Equals(String.Empty))
                {
                    // Parsed before any prefix is checked, so every non-empty line must contain
                    // '=', including the connect and method lines whose values are then thrown
                    // away.
                    string data = ParsePacketLine(s);
                    if (!s.StartsWith(LINE1_TIVOCONNECT))
                    {
                        if (!s.StartsWith(LINE2_METHOD))
                        {
                            if (s.StartsWith(LINE3_PLATFORM))
                            {
                                retVal.str_platform = data;
                                // An unrecognised platform is logged as a warning through a new
                                // logger, but the node is still filled in and returned.
                                retVal.platform = TivoNode.DecodePlatform(data);
                                if (retVal.platform == TivoNode.TivoPlatformType.UNKNOWN)
                                {
                                    HpAppLog log = new HpAppLog(TivoCommon.TivoCommon.GetServiceName());
                                    log.Warn("Tivo node has an unknown platform type!  Platform string was " + retVal.str_platform);
                                }
                            }
                            else if (s.StartsWith(LINE4_MACHINE))
                            {
                                retVal.name = data;
                            }
                            else if (s.StartsWith(LINE5_IDENTITY))
                            {
                                retVal.identity = data;
                            }
                            else if (s.StartsWith(LINE6_SERVICES))
                            {
                                // A value of "a,b" becomes the two entries "a" and "b"; empty
                                // entries between commas are kept.
                                retVal.services = data.Split(new char[] { ',' });
                            }
                            else if (s.StartsWith(LINE7_SWVERSION))
                            {
                                retVal.swversion = data;
                            }
                        }
                    }
                }
            }
            /*
             *
             * Tivo can be inconsistant.  They sometimes don't give us a name.
             * So we'll just make one up for them if they don't have one.
             */
            if (String.IsNullOrEmpty(retVal.name))
            {
                // With identity "ABC12345678" the made-up name is "DVR-5678". If no identity line
                // arrived, identity is null and this line throws; an identity shorter than four
                // characters makes Substring throw ArgumentOutOfRangeException.
                retVal.name = "DVR-" + retVal.identity.Substring(retVal.identity.Length - 4);
            }
            return retVal;
        }
    }
}
