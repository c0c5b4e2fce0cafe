/*
 * Fills a TivoFile from a .tivo file's public XML by finding the showing element at any depth and
 * reading its program, series and channel children by local name, so namespace prefixes do not
 * matter. Find and Text pass null down a chain, so a missing element leaves its properties null
 * rather than throwing. The rating and quality setters are shared with the now playing parser.
 */
using System;
using System.Xml;

namespace TivoCommon
{
    /// <summary>
    /// Reads recording details: the public XML that a .tivo file carries, and the rating and
    /// quality values of a now playing list.
    /// </summary>
    public static class TivoPublicXmlParser
    {
        public static void ParseTvRating(string value, TivoFile file)
        {
            file.TvRating = value;
        }

        public static void ParseRecordingQuality(string value, TivoFile file)
        {
            file.RecordingQuality = value;
        }

        /// <summary>
        /// Fills file from the showing of a .tivo file's public XML: title, episode, series,
        /// description, channel, capture time, duration, rating and quality. Throws on XML that
        /// does not parse or holds no showing.
        /// </summary>
        public static void ParsePublicXml(string xml, TivoFile file)
        {
            XmlDocument doc = new XmlDocument();
            // A null resolver keeps LoadXml from fetching external DTDs or entities.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            XmlNode showing = doc.SelectSingleNode("//*[local-name()='showing']");
            if (showing == null)
            {
                throw new XmlException("The public XML holds no showing.");
            }
            XmlNode program = Find(showing, "program");
            file.Title = Text(program, "title");
            file.EpisodeTitle = Text(program, "episodeTitle");
            file.Description = Text(program, "description");
            file.SeriesId = Text(Find(program, "series"), "uniqueId");
            string episode = Text(program, "episodeNumber");
            long number;
            // Example: "12" sets EpisodeNumber 12 and marks an episode; a missing or unparsable
            // number keeps TivoFile's default of -1, though isEpisode "true" still marks an
            // episode.
            if (!String.IsNullOrEmpty(episode) && long.TryParse(episode, out number))
            {
                file.EpisodeNumber = number;
                file.IsEpisodeInSeries = true;
            }
            else if (Text(program, "isEpisode") == "true")
            {
                file.IsEpisodeInSeries = true;
            }
            XmlNode channel = Find(showing, "channel");
            file.SourceChannel = Text(channel, "displayMajorNumber");
            file.SourceStation = Text(channel, "callsign");
            string time = Text(showing, "time");
            if (!String.IsNullOrEmpty(time))
            {
                // XmlConvert reads an xsd dateTime such as "2009-07-26T04:00:00Z" and converts it
                // to local time; a malformed value throws out of the whole parse.
                file.CaptureDate = XmlConvert.ToDateTime(time, XmlDateTimeSerializationMode.Local);
            }
            string duration = Text(showing, "duration");
            if (!String.IsNullOrEmpty(duration))
            {
                file.Duration = XmlConvert.ToTimeSpan(duration);
            }
            string rating = Text(showing, "tvRating");
            // Only null skips this, so an empty element still sets an empty rating.
            if (rating != null)
            {
                ParseTvRating(rating, file);
            }
            // Quality is read from the root element's children, not from the showing.
            string quality = Text(doc.DocumentElement, "recordedVideoQuality");
            if (quality != null)
            {
                ParseRecordingQuality(quality, file);
            }
        }

        private static XmlNode Find(XmlNode parent, string name)
        {
            // The name is pasted into the XPath, so it must be a literal element name with no
            // quotes.
            return parent == null ? null : parent.SelectSingleNode("*[local-name()='" + name + "']");
        }

        private static string Text(XmlNode parent, string name)
        {
            XmlNode node = Find(parent, name);
            return node == null ? null : node.InnerText;
        }
    }
}
