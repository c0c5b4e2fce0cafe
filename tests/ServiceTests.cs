using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml;
using DvrStandIn;
using HPCommon;
using TivoCommon;
using TivoOffloadService;
using Xunit;

namespace Tests
{
    public class ServiceTests
    {
        private static readonly HpAppLog log = new HpAppLog("test");

        [Fact]
        public void BeaconIsBuiltAndADecodedDvrIsListed()
        {
            // The node's copy worker is a BackgroundWorker: outside the test runner's context, as
            // in the service.
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            // A broadcast packet built without a services argument has no services line; the
            // header fields come first in a fixed order, and each line ends with a newline.
            string packet = new DiscoveryPacket(DiscoveryPacket.METHOD_BROADCAST, "{SERVER}", null, "1.0", log).BuildPacket();
            Assert.StartsWith("tivoconnect=1\nmethod=broadcast\nplatform=pc/whs\nmachine=", packet);
            Assert.Contains("identity={SERVER}\n", packet);
            Assert.DoesNotContain("services=", packet);
            // Building fails with ArgumentException for a method name other than the known
            // constants, and for a connected packet whose identity and version are both null.
            Assert.Throws<ArgumentException>(() => new DiscoveryPacket("shout", "{SERVER}", null, null, log).BuildPacket());
            Assert.Throws<ArgumentException>(() => new DiscoveryPacket(DiscoveryPacket.METHOD_CONNECTED, null, null, null, log).BuildPacket());

            // A packet with a PC platform and no machine line is still decoded; the expected name
            // is 'DVR-' plus the last four characters of the identity, so ABCDEF123 gives
            // DVR-F123.
            TivoNode unnamed = DiscoveryPacket.DecodePacket("tivoconnect=1\nplatform=pc/whs\nidentity=ABCDEF123\n", IPAddress.Loopback);
            Assert.Equal(TivoNode.TivoPlatformType.PC, unnamed.platform);
            Assert.Equal("DVR-F123", unnamed.name);

            TivoNode node = DiscoveryPacket.DecodePacket(
                "tivoconnect=1\nmethod=broadcast\nplatform=tcd/Series3\nmachine=Den\nidentity=6490009\nservices=TiVoMediaServer:80/http\n",
                IPAddress.Parse("127.0.0.251"));
            Assert.Equal(TivoNode.TivoPlatformType.TIVO, node.platform);
            Assert.Equal(new[] { "TiVoMediaServer:80/http" }, node.services);
            // The first sighting of an identity adds it to the shared list and returns true. A
            // second packet for the same identity, here with no tivoconnect or method line,
            // returns false and, as the count below checks, adds no second entry.
            Assert.True(TivoNodeListManager.GetInstance().ManageDiscoveredNode(node));
            Assert.False(TivoNodeListManager.GetInstance().ManageDiscoveredNode(
                DiscoveryPacket.DecodePacket("platform=tcd/Series3\nmachine=Den\nidentity=6490009\n", IPAddress.Parse("127.0.0.251"))));

            // The remote interface lists nodes from the same singleton, with the machine name and
            // the address the packet came from.
            TivoDvr dvr = new TivoOffloadRemote().GetTivos().Find(d => d.Id == "6490009");
            Assert.Equal("Den", dvr.Name);
            Assert.Equal("127.0.0.251", dvr.IP);
            Assert.Single(TivoNodeListManager.GetInstance().GetNodes().FindAll(n => n.identity == "6490009"));
        }

        [Fact]
        public void MakIsCheckedAgainstTheDvr()
        {
            // A unique folder per run keeps this server's folder apart from other runs.
            string folder = Path.Combine(Path.GetTempPath(), "dvr-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            new DvrServer(IPAddress.Parse("127.0.0.201"), "Test", "1234567890", folder, 0).Start();
            TivoNode node = new TivoNode(IPAddress.Parse("127.0.0.201"), DateTime.Now);

            // CheckMAK reads the key from the static TivoCommon.mak, so each case sets it first; a
            // valid key also leaves a sid cookie on the node whose expiry is still in the future.
            TivoCommon.TivoCommon.mak = "1234567890";
            Assert.Equal(MAKState.Valid, node.CheckMAK());
            Assert.Equal("sid", node.sidCookie.Name);
            Assert.True(node.sidCookie.Expires > DateTime.UtcNow);

            TivoCommon.TivoCommon.mak = "0000000000";
            Assert.Equal(MAKState.Invalid, node.CheckMAK());
            // An empty key yields Unknown rather than Invalid.
            TivoCommon.TivoCommon.mak = "";
            Assert.Equal(MAKState.Unknown, node.CheckMAK());
            TivoCommon.TivoCommon.mak = "1234567890";
            Assert.Equal(MAKState.Error, new TivoNode(IPAddress.Parse("127.0.0.202"), DateTime.Now).CheckMAK());
        }

        [Fact]
        public void NowPlayingListIsParsed()
        {
            string ns = "http://www.tivo.com/developer/calypso-protocol-1.6/";
            XmlDocument doc = new XmlDocument();
            // Three items: a recorded episode, a copy-protected recording with a non-numeric
            // episode number, and a folder whose link is a container query with no id parameter.
            doc.LoadXml("<TiVoContainer xmlns='" + ns + "'><Details><TotalItems>2</TotalItems></Details>" +
                "<Item><Details><Title>Nova &amp; Co</Title><SourceSize>1024</SourceSize><Duration>1800000</Duration>" +
                "<CaptureDate>0x4a78d990</CaptureDate><EpisodeTitle>Deep Sea</EpisodeTitle><EpisodeNumber>12</EpisodeNumber>" +
                "<SeriesId>SH0001</SeriesId><HighDefinition>Yes</HighDefinition></Details>" +
                "<Links><Content><Url>http://127.0.0.2:80/download/Nova.TiVo?Container=%2FNowPlaying&amp;id=4711</Url></Content>" +
                "<CustomIcon><Url>urn:tivo:image:expires-soon-recording</Url></CustomIcon></Links></Item>" +
                "<Item><Details><Title>Film</Title><EpisodeNumber>x</EpisodeNumber><CopyProtected>Yes</CopyProtected></Details>" +
                "<Links><Content><Url>http://127.0.0.2:80/download/Film.TiVo?Container=%2FNowPlaying&amp;id=99</Url></Content>" +
                "<CustomIcon><Url>urn:tivo:image:in-progress-recording</Url></CustomIcon></Links></Item>" +
                "<Item><Details><Title>Folder</Title></Details>" +
                "<Links><Content><Url>https://127.0.0.2/TiVoConnect?Command=QueryContainer&amp;Container=%2FNowPlaying%2F7</Url></Content></Links></Item></TiVoContainer>");
            TivoNode node = new TivoNode(IPAddress.Loopback, DateTime.Now) { identity = "6490001", name = "Den" };

            List<RemoteFile> files = NowPlayingParser.ParseTivoXML(doc, node);

            // The folder is returned too, but with no UniqueId, since its link has no id
            // parameter.
            Assert.Equal(3, files.Count);
            Assert.Null(files[2].UniqueId);
            RemoteFile nova = files[0];
            Assert.Equal("Nova & Co", nova.Title);
            // UniqueId is the id query value of the content URL, while TivoUid comes from the node
            // passed in, not from the XML.
            Assert.Equal("4711", nova.UniqueId);
            Assert.Equal("6490001", nova.TivoUid);
            Assert.Equal(12, nova.EpisodeNumber);
            Assert.True(nova.IsEpisodeInSeries);
            Assert.Equal((ulong)1024, nova.Size);
            // Duration is given in milliseconds, so 1800000 ms is 30 minutes; the hex CaptureDate
            // is expected to read back as 2009-08-05 01:00 UTC.
            Assert.Equal(TimeSpan.FromMinutes(30), nova.Duration);
            Assert.Equal(new DateTime(2009, 8, 5, 1, 0, 0, DateTimeKind.Utc), nova.CaptureDate.ToUniversalTime());
            Assert.True(nova.HighDefinition);
            // The expires-soon icon maps to CAUTION.
            Assert.Equal(CustomIcon.CAUTION, nova.CustomIcon);
            Assert.False(nova.CopyProtected);
            RemoteFile film = files[1];
            // A non-numeric episode number gives -1, and copy protection is expected to win over
            // the item's in-progress icon.
            Assert.Equal(-1, film.EpisodeNumber);
            Assert.True(film.CopyProtected);
            Assert.Equal(CustomIcon.COPY_PROTECTED, film.CustomIcon);
        }

        [Fact]
        public void MakIsStoredEncryptedAndReadBack()
        {
            // The value stored in the registry must differ from the plain key, while
            // ReadMAKFromRegistry turns it back into the plain key.
            TivoUtilities.SetMAKInRegistry("9876543210");
            string stored = RegistryHelper.GetStringValue("Software\\MellaDor\\IXVEVO MediaSmart Server\\TivoOffload", "MediaAccessKey", null);
            Assert.NotEqual("9876543210", stored);
            Assert.Equal("9876543210", TivoUtilities.ReadMAKFromRegistry());
            // GetMAK on the remote interface hands back the stored form, not the plain key.
            Assert.Equal(stored, new TivoOffloadRemote().GetMAK());
            Assert.True(new TivoOffloadRemote().IsMAKSet());
        }
    }
}
