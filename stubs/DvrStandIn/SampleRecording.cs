/*
 * Writes a small .tivo file. Its 4-byte header field is the offset where the video bytes begin:
 * with 100 bytes of XML it is 16 + 12 + 4 + 12 + 100 = 144. Seeding Random with the video length
 * gives equal sizes the same bytes.
 */
using System;
using System.IO;
using System.Text;

// Part of the DVR stand-in: writes sample .tivo recordings for a run or a test.
namespace DvrStandIn
{
    /// <summary>
    /// Writes small .tivo files: the 16-byte header, then the chunks (an encrypted one, then the
    /// public XML unless it is null), then pseudo-random video bytes.
    /// </summary>
    public static class SampleRecording
    {
        public static string PublicXml(string title, string episode, int number, string seriesId, string time)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><TvBusMarshalledStruct:TvBusEnvelope xmlns:TvBusMarshalledStruct=\"http://tivo.com/developer/xml/idl/TvBusMarshalledStruct\">" +
                "<showing><program><title>" + title + "</title><episodeTitle>" + episode + "</episodeTitle>" +
                "<description>About " + episode + "</description>" + (number >= 0 ? "<episodeNumber>" + number + "</episodeNumber>" : "") + "<isEpisode>true</isEpisode>" +
                "<series><uniqueId>" + seriesId + "</uniqueId><seriesTitle>" + title + "</seriesTitle></series></program>" +
                "<channel><displayMajorNumber>702</displayMajorNumber><callsign>KQED</callsign></channel>" +
                "<time>" + time + "</time><duration>PT30M</duration><tvRating value=\"4\">x4</tvRating></showing>" +
                "</TvBusMarshalledStruct:TvBusEnvelope>";
        }

        public static void Write(string path, string publicXml, int videoBytes)
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                byte[] xml = Encoding.UTF8.GetBytes(publicXml ?? "");
                byte[] secret = new byte[] { 1, 2, 3, 4 };
                w.Write(Encoding.ASCII.GetBytes("TiVo"));
                Big(w, 4, 2); Big(w, 0x0D, 2); Big(w, 0, 2);
                Big(w, 16 + 12 + secret.Length + (publicXml == null ? 0 : 12 + xml.Length), 4);
                Big(w, publicXml == null ? 1 : 2, 2);
                Chunk(w, secret, 1);
                if (publicXml != null)
                {
                    Chunk(w, xml, 0);
                }
                Random random = new Random(videoBytes);
                byte[] video = new byte[videoBytes];
                random.NextBytes(video);
                w.Write(video);
            }
        }

        private static void Chunk(BinaryWriter w, byte[] data, int type)
        {
            Big(w, 12 + data.Length, 4);
            Big(w, data.Length, 4);
            Big(w, 3, 2);
            Big(w, type, 2);
            w.Write(data);
        }

        private static void Big(BinaryWriter w, int value, int count)
        {
            for (int shift = (count - 1) * 8; shift >= 0; shift -= 8)
            {
                w.Write((byte)(value >> shift));
            }
        }
    }
}
