/*
 * Drives the web handlers directly, without a web server: QueryContainer paging over LocalFile
 * lists, QueryFormats and command dispatch with their status codes, the URL and parameter helpers,
 * LastChangeDate read from a second AppDomain, and ranged downloads. HttpContext objects are built
 * either from a plain HttpRequest with a StringWriter response or from the Request worker class,
 * which records the status, headers and body the handler writes. Recordings are sample files in
 * fresh folders from HPCommonTests.NewFolder, and each test that needs the static outputDir resets
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;
using DvrStandIn;
using TivoCommon;
using TivoPublisher;
using Xunit;

namespace Tests
{
    public class WebTests
    {
        /// <summary>
        /// One request as the web server hands it to a handler, with what the handler answers.
        /// </summary>
        private class Request : HttpWorkerRequest
        {
            private readonly string path, query, range;
            public int Status = 200;
            /// <summary>
            /// Header names are case-insensitive, so a lookup like Content-Range matches whatever
            /// case the runtime sends.
            /// </summary>
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly MemoryStream Body = new MemoryStream();

            public Request(string path, string query, string range = null)
            {
                this.path = path; this.query = query; this.range = range;
            }

            public override string GetUriPath() { return path; }
            public override string GetQueryString() { return query; }
            public override string GetRawUrl() { return path + "?" + query; }
            public override string GetHttpVerbName() { return "GET"; }
            public override string GetHttpVersion() { return "HTTP/1.1"; }
            public override string GetRemoteAddress() { return "127.0.0.1"; }
            public override int GetRemotePort() { return 40000; }
            public override string GetLocalAddress() { return "127.0.0.1"; }
            public override int GetLocalPort() { return 8090; }
            public override string GetServerName() { return "127.0.0.1"; }
            /// <summary>
            /// Only the Range header gets a value, taken from the constructor; every other known
            /// header is reported as absent.
            /// </summary>
            public override string GetKnownRequestHeader(int index) { return index == HeaderRange ? range : null; }
            public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }
            public override void SendKnownResponseHeader(int index, string value) { Headers[GetKnownResponseHeaderName(index)] = value; }
            public override void SendUnknownResponseHeader(string name, string value) { Headers[name] = value; }
            public override void SendResponseFromMemory(byte[] data, int length) { Body.Write(data, 0, length); }
            /// <summary>
            /// Copies up to length bytes starting at offset; the read count is used so that a short
            /// read doesn't add zero bytes to the body.
            /// </summary>
            public override void SendResponseFromFile(string filename, long offset, long length)
            {
                using (FileStream f = File.OpenRead(filename))
                {
                    f.Seek(offset, SeekOrigin.Begin);
                    byte[] bytes = new byte[length];
                    Body.Write(bytes, 0, f.Read(bytes, 0, (int)length));
                }
            }
            public override void SendResponseFromFile(IntPtr handle, long offset, long length) { throw new NotSupportedException(); }
            public override void FlushResponse(bool finalFlush) { }
            public override void EndOfRequest() { }

            public HttpContext Context()
            {
                return new HttpContext(this);
            }

            /// <summary>
            /// Flush pushes the buffered response through the Send methods above; reading Body
            /// before it may miss output the handler wrote.
            /// </summary>
            public byte[] Answer(HttpContext context)
            {
                context.Response.Flush();
                return Body.ToArray();
            }
        }

        /// <summary>
        /// Writes count sample recordings named 'show 0.tivo', 'show 1.tivo' and so on, with the
        /// loop index as episode number, and returns them as LocalFile objects in that order; the
        /// out error is not checked.
        /// </summary>
        private static ArrayList Shows(string dir, int count)
        {
            ArrayList shows = new ArrayList();
            for (int i = 0; i < count; i++)
            {
                string path = Path.Combine(dir, "show " + i + ".tivo");
                SampleRecording.Write(path, SampleRecording.PublicXml("Show " + i, "Part " + i, i, "SH" + i, "2009-08-05T01:00:00Z"), 300);
                TivoError error;
                shows.Add(new LocalFile(path, out error));
            }
            return shows;
        }

        /// <summary>
        /// Builds a context for a fixed host and port with the given query string; the response
        /// text goes to output and is not read back.
        /// </summary>
        private static HttpContext Context(string query, StringWriter output)
        {
            return new HttpContext(new HttpRequest("", "http://127.0.0.1:8090/TivoConnect", query), new HttpResponse(output));
        }

        private static XmlDocument Container(ArrayList shows, string query)
        {
            return new TivoConnect().QueryContainer(Context(query, new StringWriter()), shows);
        }

        /// <summary>
        /// Summarises a page as ItemStart, a colon, and the listed file names joined by commas,
        /// e.g. '1:show 1.tivo,show 2.tivo'.
        /// </summary>
        private static string Names(XmlDocument doc)
        {
            List<string> names = new List<string>();
            foreach (XmlNode n in doc.SelectNodes("/TiVoContainer/Item/Details/FileName"))
            {
                names.Add(n.InnerText);
            }
            return doc.SelectSingleNode("/TiVoContainer/ItemStart").InnerText + ":" + string.Join(",", names.ToArray());
        }

        [Fact]
        public void NowPlayingIsPagedByAnchorOffsetAndCount()
        {
            ArrayList shows = Shows(HPCommonTests.NewFolder(), 4);
            // Without ItemCount or an anchor, all four shows come back from index 0; the space in
            // a name is written as %20 in the download link.
            XmlDocument all = Container(shows, "Command=QueryContainer&Container=%2FNowPlaying");
            Assert.Equal("4", all.SelectSingleNode("/TiVoContainer/Details/TotalItems").InnerText);
            Assert.Equal("0:show 0.tivo,show 1.tivo,show 2.tivo,show 3.tivo", Names(all));
            Assert.Equal("http://127.0.0.1:8090/Download/show%201.tivo", all.SelectSingleNode("/TiVoContainer/Item[2]/Links/Content/Url").InnerText);
            Assert.Equal(new FileInfo(((LocalFile)shows[0]).LocalPath).Length.ToString(), all.SelectSingleNode("/TiVoContainer/Item[1]/Details/SourceSize").InnerText);

            // The anchor is show 1's own link, URL-encoded for the query.
            string anchor = HttpUtility.UrlEncode("http://127.0.0.1:8090/Download/show%201.tivo");
            // Paging starts after the anchor: show 1 is at index 1, so ItemCount=1 gives index 2,
            // and AnchorOffset=-1 moves that start back to 1.
            Assert.Equal("2:show 2.tivo", Names(Container(shows, "Container=%2FNowPlaying&ItemCount=1&AnchorItem=" + anchor)));
            Assert.Equal("1:show 1.tivo,show 2.tivo", Names(Container(shows, "Container=%2FNowPlaying&ItemCount=2&AnchorItem=" + anchor + "&AnchorOffset=-1")));
            // An anchor that matches no show is ignored and paging starts at 0; with no anchor,
            // AnchorOffset alone sets the start.
            Assert.Equal("0:show 0.tivo", Names(Container(shows, "Container=%2FNowPlaying&ItemCount=1&AnchorItem=nothing.tivo")));
            Assert.Equal("3:show 3.tivo", Names(Container(shows, "Container=%2FNowPlaying&ItemCount=5&AnchorOffset=3")));
            // An offset past the end is echoed as ItemStart with no items, and without ItemCount
            // the page reports zero items.
            Assert.Equal("9:", Names(Container(shows, "Container=%2FNowPlaying&ItemCount=5&AnchorOffset=9")));
            Assert.Equal("0", Container(shows, "Container=%2FNowPlaying&AnchorOffset=9").SelectSingleNode("/TiVoContainer/ItemCount").InnerText);

            // The root container holds a single item that links to the NowPlaying container.
            XmlDocument root = Container(shows, "Container=%2F");
            Assert.Equal("1", root.SelectSingleNode("/TiVoContainer/ItemCount").InnerText);
            Assert.EndsWith("Container=%2FNowPlaying", root.SelectSingleNode("/TiVoContainer/Item/Links/Content/Url").InnerText);
        }

        [Fact]
        public void LastChangeDateIsTheServiceOutputFolderTime()
        {
            TivoCommon.TivoCommon.outputDir = HPCommonTests.NewFolder();
            // The folder's write time is set to a known value so the expected epoch string can be
            // computed below.
            DateTime written = new DateTime(2009, 8, 5, 1, 0, 0, DateTimeKind.Utc);
            Directory.SetLastWriteTimeUtc(TivoCommon.TivoCommon.outputDir, written);
            TivoCommonTests.ServeRemoteInterface();

            // The web app runs apart from the service: only the service knows the output folder.
            AppDomain web = AppDomain.CreateDomain("web", null, AppDomain.CurrentDomain.SetupInformation);
            // Statics such as outputDir are per AppDomain, so inside web it is unset and the dates
            // must come through the served remote interface; they are passed back with SetData as
            // one space-separated string.
            web.DoCallBack(() => AppDomain.CurrentDomain.SetData("dates",
                Container(new ArrayList(), "Container=%2F").SelectSingleNode("/TiVoContainer/Item/Details/LastChangeDate").InnerText + " "
                + Container(new ArrayList(), "Container=%2FNowPlaying").SelectSingleNode("/TiVoContainer/Details/LastChangeDate").InnerText));
            // Both the root item and the NowPlaying details are expected to carry the folder time.
            string date = TivoPublishHelper.DateTimeToEpochTime(written);
            Assert.Equal(date + " " + date, web.GetData("dates"));
            AppDomain.Unload(web);
        }

        [Fact]
        public void CommandsAnswerFormatsServerAndErrors()
        {
            // Runs the full dispatcher and reports the status it set on the response.
            Func<string, int> status = query =>
            {
                HttpContext context = Context(query, new StringWriter());
                new TivoConnect().ProcessRequest(context);
                return context.Response.StatusCode;
            };
            // Returns the first offered content type, or null when QueryFormats returns no
            // document.
            Func<string, string> formats = format =>
            {
                XmlDocument doc = new TivoConnect().QueryFormats(HttpUtility.ParseQueryString("SourceFormat=" + format));
                return doc == null ? null : doc.SelectSingleNode("/TiVoFormats/Format/ContentType").InnerText;
            };

            // Wildcard subtypes for video and image each map to one fixed type; image/png and
            // text/plain are not offered.
            Assert.Equal("video/x-tivo-mpeg", formats("video%2F*"));
            Assert.Equal("audio/mpeg", formats("audio%2Fmpeg"));
            Assert.Equal("image/jpeg", formats("image%2F*"));
            Assert.Null(formats("image%2Fpng"));
            Assert.Null(formats("text%2Fplain"));
            Assert.Equal(200, status("Command=QueryFormats&SourceFormat=video%2F*"));
            // Through the dispatcher, a format with no match ends in status 500.
            Assert.Equal(500, status("Command=QueryFormats&SourceFormat=text%2Fplain"));

            Assert.Equal(TivoCommon.TivoCommon.GetAddInName(), new TivoConnect().QueryServer().SelectSingleNode("/TiVoServer/Comment").InnerText);
            Assert.Equal(200, status("Command=QueryServer"));
            Assert.Equal(200, status("Command=ResetServer"));
            Assert.Equal(200, status("Command=FlushServer"));
            // An unknown command, or no Command at all, gives 500, while QueryItem gives 404.
            Assert.Equal(500, status("Command=Nothing"));
            Assert.Equal(500, status("Container=%2F"));
            Assert.Equal(404, status("Command=QueryItem"));
        }

        [Fact]
        public void UrlsAndParametersFollowTheRules()
        {
            ArrayList shows = Shows(HPCommonTests.NewFolder(), 2);
            // The file name is the URL-decoded last path segment with the query dropped; when an
            // id parameter holds a URL, the name is taken from it, and a bare path with no host
            // comes back unchanged.
            Assert.Equal("my show.tivo", TivoPublishHelper.FileNameFromUrl("http://h:8090/Download/my%20show.tivo?Format=video/x-tivo-mpeg"));
            Assert.Equal("x.tivo", TivoPublishHelper.FileNameFromUrl("http://a/b?Container=/NowPlaying&id=http://h/TivoVideoDetails/x.tivo"));
            Assert.Equal("/Download/x.tivo", TivoPublishHelper.FileNameFromUrl("/Download/x.tivo"));
            int index;
            // Matching ignores case, so SHOW%201 finds 'show 1.tivo', and the list position comes
            // back in index; no match gives null and -1.
            Assert.Same(shows[1], TivoPublishHelper.GetShowFromUrlParam("http://h/Download/SHOW%201.tivo", shows, out index));
            Assert.Equal(1, index);
            Assert.Null(TivoPublishHelper.GetShowFromUrlParam("http://h/Download/none.tivo", shows, out index));
            Assert.Equal(-1, index);
            Assert.Null(TivoPublishHelper.GetShowFromUrlParam("http://h/Download/show%201.tivo", new ArrayList(), out index));

            // A missing or non-numeric ItemCount gives -1, while a non-numeric AnchorOffset gives
            // 0; only the word yes sets recurse (true does not), and the details keyword ignores
            // case.
            Assert.Equal(-1, TivoPublishHelper.GetItemCount(null));
            Assert.Equal(-1, TivoPublishHelper.GetItemCount("many"));
            Assert.Equal(8, TivoPublishHelper.GetItemCount("8"));
            Assert.Equal(0, TivoPublishHelper.GetAnchorOffset("x"));
            Assert.Equal(-3, TivoPublishHelper.GetAnchorOffset("-3"));
            Assert.True(TivoPublishHelper.GetRecurseFlag("yes"));
            Assert.False(TivoPublishHelper.GetRecurseFlag("true"));
            Assert.Equal(TivoPublishHelper.Details.All, TivoPublishHelper.GetDetails("ALL"));
            // Epoch times are written as 0x followed by uppercase hex seconds, so 1000000000
            // becomes 3B9ACA00; DateTime.MinValue gives an empty string.
            Assert.Equal("0x3B9ACA00", TivoPublishHelper.DateTimeToEpochTime(new DateTime(1970, 1, 1).AddSeconds(1000000000)));
            Assert.Equal("", TivoPublishHelper.DateTimeToEpochTime(DateTime.MinValue));

            string name = "Nova & Co + 100% (2009).tivo";
            // Names with &, +, % and parentheses survive an encode and decode round trip, and no
            // space is left in the encoded form.
            Assert.Equal(name, EncodingHelper.DecodeUrl(EncodingHelper.EncodeUrl(name)));
            Assert.DoesNotContain(" ", EncodingHelper.EncodeUrl(name));
        }

        [Fact]
        public void DownloadServesTheAskedRange()
        {
            // The download handler finds files through the service, so the output folder is set
            // and the remote interface is served first.
            TivoCommon.TivoCommon.outputDir = HPCommonTests.NewFolder();
            string path = Path.Combine(TivoCommon.TivoCommon.outputDir, "my show.tivo");
            SampleRecording.Write(path, SampleRecording.PublicXml("Show", "Part", 1, "SH1", "2009-08-05T01:00:00Z"), 5000);
            byte[] file = File.ReadAllBytes(path);
            TivoCommonTests.ServeRemoteInterface();
            // Asks the service's file manager to rescan, so the newly written file is in the list
            // the next request sees.
            TivoOffloadService.TivoFileManager.GetInstance().ForceScanOnNextRequest();

            // The range 100-199 is inclusive at both ends, so 100 bytes come back with status 206
            // and a Content-Range that gives the total file length.
            Request ranged = new Request("/Download/my%20show.tivo", "", "bytes=100-199");
            HttpContext context = ranged.Context();
            new Download().ProcessRequest(context);
            byte[] part = ranged.Answer(context);
            Assert.Equal(206, ranged.Status);
            Assert.Equal("bytes 100-199/" + file.Length, ranged.Headers["Content-Range"]);
            Assert.Equal(100, part.Length);
            Assert.Equal(file[100], part[0]);
            Assert.Equal(file[199], part[99]);

            // Without a Range header the whole file is sent.
            Request whole = new Request("/Download/my%20show.tivo", "");
            context = whole.Context();
            new Download().ProcessRequest(context);
            Assert.Equal(file, whole.Answer(context));

            // A name not in the output folder gives 404.
            Request missing = new Request("/Download/other.tivo", "");
            context = missing.Context();
            new Download().ProcessRequest(context);
            missing.Answer(context);
            Assert.Equal(404, missing.Status);
        }
    }
}
