/*
 * Checks shared helpers: reading a recording's metadata into a LocalFile, pulling the sid cookie
 * out of a Set-Cookie string, and reaching the service's remote interface through the client
 * proxy. ServeRemoteInterface is also called from WebTests, and the static served flag makes the
 * registration happen once per process.
 */
using System;
using System.IO;
using System.Net;
using HPCommon;
using TivoCommon;
using Xunit;

namespace Tests
{
    public class TivoCommonTests
    {
        [Fact]
        public void LocalFileReadsItsDetailsFromThePublicXml()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tivotest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "show.tivo");
            // The sample is written with its metadata XML, using &amp; so the title reads back as
            // Nova & Co.
            DvrStandIn.SampleRecording.Write(path, DvrStandIn.SampleRecording.PublicXml("Nova &amp; Co", "Deep Sea", 12, "SH0001", "2009-08-05T01:00:00Z"), 1000);

            TivoError error;
            // LocalFile reports failure through the out parameter rather than by throwing; each
            // case below checks it after construction.
            LocalFile file = new LocalFile(path, out error);

            Assert.Equal(TivoError.NoError, error);
            Assert.Equal("Nova & Co", file.Title);
            Assert.Equal("Nova & Co", file.SeriesTitle);
            Assert.Equal("Deep Sea", file.EpisodeTitle);
            Assert.Equal(12, file.EpisodeNumber);
            Assert.True(file.IsEpisodeInSeries);
            Assert.Equal("SH0001", file.SeriesId);
            Assert.Equal("KQED", file.SourceStation);
            Assert.Equal(TimeSpan.FromMinutes(30), file.Duration);
            Assert.Equal(new DateTime(2009, 8, 5, 1, 0, 0, DateTimeKind.Utc), file.CaptureDate.ToUniversalTime());
            // Size is the length of the file on disk, not a value from the metadata.
            Assert.Equal((ulong)new FileInfo(path).Length, file.Size);
            Assert.Equal("show.tivo", file.FileName);
            Assert.Contains(path, file.ToString());

            string secretOnly = Path.Combine(dir, "secret.tivo");
            // Without the metadata block the file still opens but gives TIVO_NO_INFO, while a path
            // that doesn't exist gives InvalidArgumentError.
            DvrStandIn.SampleRecording.Write(secretOnly, null, 100);
            new LocalFile(secretOnly, out error);
            Assert.Equal(TivoError.TIVO_NO_INFO, error);
            new LocalFile(Path.Combine(dir, "missing.tivo"), out error);
            Assert.Equal(TivoError.InvalidArgumentError, error);
        }

        [Fact]
        public void SidCookieAndItsExpiryAreReadFromSetCookie()
        {
            HpAppLog log = new HpAppLog("test");
            // The expected Expires has no DateTimeKind, and DateTime equality compares only ticks,
            // so the clock values from the header must come through unchanged.
            Cookie sid = TivoCommon.TivoCommon.DecodeSIDInfo(log, "sid=1A2B3C4D; path=/; expires=Wed, 01-Jan-2031 00:00:00 GMT");

            Assert.Equal("sid", sid.Name);
            Assert.Equal("1A2B3C4D", sid.Value);
            Assert.Equal(new DateTime(2031, 1, 1, 0, 0, 0), sid.Expires);
            Assert.False(sid.Expired);
            // The sid pair is found even when it is not the first one; a string without sid, or
            // null, gives null.
            Assert.Equal("EE", TivoCommon.TivoCommon.DecodeSIDInfo(log, "other=1; sid=EE").Value);
            Assert.Null(TivoCommon.TivoCommon.DecodeSIDInfo(log, "other=1; path=/"));
            Assert.Null(TivoCommon.TivoCommon.DecodeSIDInfo(log, null));
        }

        /// <summary>
        /// Set once the type is registered; it is static so it spans every test class in the run.
        /// </summary>
        private static bool served;

        /// <summary>
        /// Serves the service's remote interface once for the whole test run: a type is served
        /// under its name once per process.
        /// </summary>
        internal static void ServeRemoteInterface()
        {
            if (!served)
            {
                TivoCommon.TivoCommon.EnableRemoteServiceAccess(typeof(TivoOffloadService.TivoOffloadRemote));
                served = true;
            }
        }

        [Fact]
        public void ClientProxyReachesTheServedRemoteInterface()
        {
            // outputDir is static, and the proxy's answer matches it, so the call reaches a
            // service object that reads the same process state.
            TivoCommon.TivoCommon.outputDir = "/srv/recorded";
            ServeRemoteInterface();
            RemoteInterface ri = TivoCommon.TivoCommon.GetTivoRemoteControl();
            Assert.Equal("/srv/recorded", ri.GetOutputDir());
            TivoError error;
            // An unknown DVR id gives an empty list with GeneralError rather than an exception.
            Assert.Empty(ri.GetNowPlaying("no-such-dvr", out error));
            Assert.Equal(TivoError.GeneralError, error);
        }
    }
}
