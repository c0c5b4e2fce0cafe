using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ZeroconfService;
using System.Text.RegularExpressions;
using System.Xml;
using TivoOffloadService;
using System.IO.Ports;
using TivoCommon;

namespace TivoOffloadService
{
    /// <summary>
    /// The sole purpose of this file is to parse a Tivo's Now Playing list (either the HTTP response or the XML document) 
    /// into usable objects within this DVR Server (i.e. a List of TivoCommon.RemoteFile objects).
    /// </summary>
    public static class NowPlayingParser
    {
        public const String iconFormatUrl = "http://{0}/images/{1}.png";
        public static HPCommon.HpAppLog log = new HPCommon.HpAppLog(TivoCommon.TivoCommon.GetServiceName());
        

        /// <summary>
        /// Parses the string passed as a duration into an integer TimeSpan
        /// </summary>
        /// <param name="value"></param>
        /// <param name="rf"></param>
        public static void ParseDuration(String value, TivoCommon.RemoteFile rf)
        {
            try
            {
                // The duration value is taken as milliseconds; bad input is logged and leaves
                // Duration unchanged.
                int s = Int32.Parse(value);
                rf.Duration = new TimeSpan(0, 0, 0, 0, s);
            }
            catch (Exception e)
            {
                log.Warn("" + e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Only "yes", in any case, gives true; null or any other value gives false.
        /// </summary>
        public static bool ParseCopyProtected(String value)
        {
            try
            {
                if (value.Equals("yes", StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                log.Warn("" + e.Message + "\n" + e.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Parse hex string to a double value.
        /// </summary>
        /// <param name="hex">A hex string. Be sure it doesn't contain the 0x prefix.</param>
        /// <returns>The equivalent double value for the passed in hex value string.</returns>
        private static double ParseHexStringToDouble(string hex)
        {
            // Parses base 16 into a long, which is then widened to double for the timestamp
            // conversion.
            return Convert.ToInt64(hex, 16);
        }

        /// <summary>
        /// Parses the laughable time fields in a Tivo record's XML
        /// E.g. 4a6bcda2
        /// </summary>
        private static DateTime ConvertFromUnixTimestamp(double timestamp)
        {
            // The hex value counts seconds since the Unix epoch; the sum is converted from UTC to
            // local time.
            DateTime startDate = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            startDate = startDate.AddSeconds(timestamp);

            return startDate.ToLocalTime();
        }


        /// <summary>
        /// Parses the hex string (from the Item/Details xml tag) 
        /// and converts it to a C# DateTime value, storing it in the Capture Date on the TivoFile object passed to it
        /// </summary>
        public static void ParseCaptureDate(String captureDate, TivoCommon.RemoteFile rf)
        {
            try
            {
                rf.CaptureDate = ConvertFromUnixTimestamp(ParseHexStringToDouble(captureDate));
            }
            catch (Exception ex)
            {
                log.Warn("" +ex.Message + "\n" +ex.StackTrace);
            }
        }

        private static String GetStringValueFromNode(XmlNode n, string name, XmlNamespaceManager nsmgr)
        {
            if (n != null && n.SelectSingleNode(name, nsmgr) != null)
            {
                return  n.SelectSingleNode(name, nsmgr).InnerXml;
            }
            return null;
        }

        /// <summary>
        /// Only "Yes" or "No" set the flag; any other value leaves HighDefinition unchanged.
        /// </summary>
        private static void ParseHighDefinition(String value, TivoCommon.RemoteFile rf)
        {
            if (value.Equals("Yes", StringComparison.InvariantCultureIgnoreCase))
            {
                rf.HighDefinition = true;
                return;
            }
            else if (value.Equals("No", StringComparison.InvariantCultureIgnoreCase))
            {
                rf.HighDefinition = false;
            }

        }

        public static String GetCustomIcon(String value)
        {
            // Returns the text after the last colon, or the whole value if there is no colon;
            // Split never returns an empty array, so the null return is not reached.
            String[] parts = value.Split(':');
            if (parts.Length > 0)
            {
                return parts[parts.Length - 1];
            }

            return null;
        }
        const String sSAVED = "save-until-i-delete-recording";
        const String sSUGGESTION = "suggestion-recording";
        const String sCAUTION = "expires-soon-recording";
        const String sCAUTION_URGENT = "expired-recording";
        const String sRECORDING = "in-progress-recording";
        /// <summary>
        /// An unrecognized icon name leaves CustomIcon unchanged.
        /// </summary>
        public static void ParseCustomIcon(String value, TivoCommon.RemoteFile rf)
        {
            if (value == sSAVED)
            {
                rf.CustomIcon = TivoCommon.CustomIcon.SAVED;
            }
            else if (value == sSUGGESTION)
            {
                rf.CustomIcon = TivoCommon.CustomIcon.SUGGESTION;
            }
            else if (value == sRECORDING)
            {
                rf.CustomIcon = TivoCommon.CustomIcon.RECORDING;
            }
            else if (value == sCAUTION)
            {
                rf.CustomIcon = TivoCommon.CustomIcon.CAUTION;
            }
            else if (value == sCAUTION_URGENT)
            {
                rf.CustomIcon = TivoCommon.CustomIcon.CAUTION_URGENT;
            }
        }

        /// <summary>
        /// Parses the values of the passed node into a TivoCommon.RemoteFile 
        /// (placeholder class for a Tivo file, should be converted into the proper class in DVR Server at a later point)
        /// </summary>
        /// <param name="x"></param>
        /// <param name="nsmgr"></param>
        /// <param name="tivo"></param>
        /// <returns></returns>
        private static TivoCommon.RemoteFile NodeToNowPlaying(XmlNode x, XmlNamespaceManager nsmgr, TivoNode tivo)
        {
            ////////////////////////////////////////
            //Start first setup block: Remote File init
            TivoCommon.RemoteFile rf = new TivoCommon.RemoteFile(new TivoCommon.TivoDvr() { Id = tivo.identity, Name = tivo.name });
            ////////////////////////////////////////
            //Start second setup block: Get node Details
            XmlNode Details = x.SelectSingleNode("tivo:Details", nsmgr);
            XmlNode Links = x.SelectSingleNode("tivo:Links", nsmgr);
            // Links is assumed present; an item without it throws here and that exception ends the
            // whole list parse.
            XmlNode Content = Links.SelectSingleNode("tivo:Content", nsmgr);
            XmlNode CustomIcon = Links.SelectSingleNode("tivo:CustomIcon", nsmgr);

            ////////////////////////////////////////
            //Start third setup block: Node values
            rf.Title = TivoCommon.TivoCommon.UnescapeString( GetStringValueFromNode(Details, "tivo:Title", nsmgr));
            rf.SourceChannel = TivoCommon.TivoCommon.UnescapeString(GetStringValueFromNode(Details, "tivo:SourceChannel", nsmgr));
            rf.EpisodeTitle = TivoCommon.TivoCommon.UnescapeString(GetStringValueFromNode(Details, "tivo:EpisodeTitle", nsmgr));
            rf.Description = TivoCommon.TivoCommon.UnescapeString(GetStringValueFromNode(Details, "tivo:Description", nsmgr));
            String urlstring = TivoCommon.TivoCommon.UnescapeString(GetStringValueFromNode(Content, "tivo:Url", nsmgr));
            Uri myUri = new Uri(urlstring); //ESCAPES THEM CORRECTLY
            rf.ContentUrl = myUri.ToString();
            // Everything after the first "id=" in the content URL becomes UniqueId, including any
            // later query parameters; an item whose URL has no id, such as a folder, has none.
            int idIndex = rf.ContentUrl.IndexOf("id=");
            if (idIndex >= 0)
            {
                rf.UniqueId = rf.ContentUrl.Substring(idIndex);
                rf.UniqueId = rf.UniqueId.Remove(0, ("id=").Length);
            }
            rf.SeriesId = GetStringValueFromNode(Details, "tivo:SeriesId", nsmgr);
            rf.SourceStation = GetStringValueFromNode(Details, "tivo:SourceStation", nsmgr);
            if (GetStringValueFromNode(CustomIcon, "tivo:Url", nsmgr) != null)
            {
                ParseCustomIcon(GetCustomIcon(GetStringValueFromNode(CustomIcon, "tivo:Url", nsmgr)), rf);
            }
            // -1 marks an item with no episode number, or one whose number failed to parse.
            rf.EpisodeNumber = -1;
            if (Details.SelectSingleNode("tivo:EpisodeNumber", nsmgr) != null)
            {
                try
                {
                    rf.EpisodeNumber = long.Parse(Details.SelectSingleNode("tivo:EpisodeNumber", nsmgr).InnerXml);
                    rf.IsEpisodeInSeries = true;
                }
                catch (Exception e)
                {
                    rf.EpisodeNumber = -1;
                    log.Warn("" + e.Message + "\n" + e.StackTrace);
                }
            }

            if (Details.SelectSingleNode("tivo:SourceSize", nsmgr) != null)
            {
                try
                {
                    rf.Size = UInt64.Parse(Details.SelectSingleNode("tivo:SourceSize", nsmgr).InnerXml);

                }
                catch (Exception e)
                {
                    log.Warn("" + e.Message + "\n" + e.StackTrace);
                }
            }
            if (Details.SelectSingleNode("tivo:HighDefinition", nsmgr) != null)
            {
                ParseHighDefinition(Details.SelectSingleNode("tivo:HighDefinition", nsmgr).InnerXml, rf);
            }

            if (Details.SelectSingleNode("tivo:CaptureDate", nsmgr) != null)
            {
                ParseCaptureDate(Details.SelectSingleNode("tivo:CaptureDate", nsmgr).InnerXml, rf);
            }

            if (Details.SelectSingleNode("tivo:Duration", nsmgr) != null)
            {
                ParseDuration(Details.SelectSingleNode("tivo:Duration", nsmgr).InnerXml, rf);
            }

            if (Details.SelectSingleNode("tivo:TvRating", nsmgr) != null)
            {
                TivoCommon.TivoPublicXmlParser.ParseTvRating(Details.SelectSingleNode("tivo:TvRating", nsmgr).InnerXml, rf);
            }

            if (Details.SelectSingleNode("tivo:RecordingQuality", nsmgr) != null)
            {
                TivoCommon.TivoPublicXmlParser.ParseRecordingQuality(Details.SelectSingleNode("tivo:RecordingQuality", nsmgr).InnerXml, rf);
            }

            if (Details.SelectSingleNode("tivo:CopyProtected", nsmgr) != null)
            {
                rf.CopyProtected = ParseCopyProtected(Details.SelectSingleNode("tivo:CopyProtected", nsmgr).InnerXml);
                if (rf.CopyProtected == true)
                {
                    // Copy protection overrides whatever icon the item's own icon URL set earlier.
                    rf.CustomIcon = TivoCommon.CustomIcon.COPY_PROTECTED;
                }
            }

            return rf;
        }

        /// <summary>
        /// Returns a list of all shows mentioned in the Now Playing section of a Tivo's XML data.
        /// Broken out for easy testing
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        public static List<TivoCommon.RemoteFile> ParseTivoXML(XmlDocument xmlDoc, TivoNode tivo)
        {
            //Operations are explained inline:
            List<TivoCommon.RemoteFile> ret = new List<TivoCommon.RemoteFile>();
            //set up the namespace manager, e.g. xmlns='http://www.tivo.com/developer/calypso-protocol-1.6/'
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(xmlDoc.NameTable);
            XmlElement xeRoot = xmlDoc.DocumentElement;
            nsMgr.AddNamespace("tivo", xeRoot.NamespaceURI);
            //For each node, parse it into a TivoCommon.RemoteFile
            foreach (XmlNode n in xeRoot.SelectNodes("tivo:Item", nsMgr))
            {
                ret.Add(NodeToNowPlaying(n, nsMgr, tivo));
            }
            return ret;
        }

        public static List<TivoCommon.RemoteFile> ParseTivoXML(HttpWebResponse response, TivoNode tivo)
        {
            if (response == null) { return null; }

            //Convert XML into doc by StreamReader
            StreamReader sr = new StreamReader(response.GetResponseStream());
            XmlDocument remoteXml = new XmlDocument();
            // A null resolver stops the loader from fetching external DTDs or entities named in
            // the response.
            remoteXml.XmlResolver = null;
            remoteXml.Load(sr);
            sr.Close();
            return ParseTivoXML(remoteXml, tivo);
        }
    }
}
