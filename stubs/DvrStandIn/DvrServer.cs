// Part of the DVR stand-in: its HTTPS and HTTP servers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using Mono.Security.X509;
using TivoCommon;

namespace DvrStandIn
{
    public class DvrServer
    {
        private const string Realm = "TiVo DVR";
        private const string Calypso = "http://www.tivo.com/developer/calypso-protocol-1.6/";

        private readonly IPAddress address;
        private readonly string name;
        private readonly string mak;
        private readonly string folder;
        private readonly long rate;
        private readonly X509Certificate2 certificate;
        private readonly HashSet<string> nonces = new HashSet<string>();
        private readonly HashSet<string> sessions = new HashSet<string>();

        public DvrServer(IPAddress address, string name, string mak, string folder, long bytesPerSecond)
        {
            this.address = address;
            this.name = name;
            this.mak = mak;
            this.folder = folder;
            rate = bytesPerSecond;
            certificate = SelfSignedCertificate();
        }

        public void Start()
        {
            Listen(443, true);
            Listen(80, false);
        }

        private void Listen(int port, bool tls)
        {
            TcpListener listener = new TcpListener(address, port);
            listener.Start();
            Thread accept = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(state => Serve(client, tls));
                }
            });
            accept.IsBackground = true;
            accept.Start();
        }

        private void Serve(TcpClient client, bool tls)
        {
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    if (tls)
                    {
                        SslStream ssl = new SslStream(stream);
                        ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                        stream = ssl;
                    }
                    Handle(stream);
                    stream.Flush();
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[dvr " + name + "] " + e.Message);
            }
        }

        private void Handle(Stream stream)
        {
            string[] request = ReadLine(stream).Split(' ');
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (string line = ReadLine(stream); line.Length > 0; line = ReadLine(stream))
            {
                int colon = line.IndexOf(':');
                headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            string target = request[1];
            Console.WriteLine("[dvr " + name + "] " + request[0] + " " + target);
            string authorization;
            if (!headers.TryGetValue("Authorization", out authorization) || !Authorized(request[0], authorization))
            {
                string nonce = Guid.NewGuid().ToString("N");
                lock (nonces) { nonces.Add(nonce); }
                Respond(stream, "401 Unauthorized", "text/plain", Encoding.ASCII.GetBytes("Unauthorized"),
                    "WWW-Authenticate: Digest realm=\"" + Realm + "\", nonce=\"" + nonce + "\", qop=\"auth\", algorithm=MD5\r\n");
                return;
            }
            Dictionary<string, string> query = Query(target);
            string command;
            query.TryGetValue("Command", out command);
            if (target.StartsWith("/download/", StringComparison.OrdinalIgnoreCase))
            {
                string cookie;
                headers.TryGetValue("Cookie", out cookie);
                if (!HasSession(cookie))
                {
                    Respond(stream, "403 Forbidden", "text/plain", Encoding.ASCII.GetBytes("No session"), "");
                    return;
                }
                string id;
                LocalFile file = query.TryGetValue("id", out id) ? FindRecording(id) : null;
                if (file == null)
                {
                    Respond(stream, "404 Not Found", "text/plain", Encoding.ASCII.GetBytes("No such recording"), "");
                    return;
                }
                SendFile(stream, file.LocalPath);
            }
            else if (command == "QueryServer")
            {
                Respond(stream, "200 OK", "text/xml", QueryServer(), NewSession());
            }
            else if (command == "QueryContainer" && query.ContainsKey("Container") && query["Container"] == "/NowPlaying")
            {
                Respond(stream, "200 OK", "text/xml", NowPlaying(), NewSession());
            }
            else
            {
                Respond(stream, "404 Not Found", "text/plain", Encoding.ASCII.GetBytes("Unknown request"), "");
            }
        }

        private bool Authorized(string method, string authorization)
        {
            if (!authorization.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in SplitFields(authorization.Substring(7)))
            {
                int eq = part.IndexOf('=');
                if (eq > 0)
                {
                    fields[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim().Trim('"');
                }
            }
            string user, nonce, uri, response;
            if (!fields.TryGetValue("username", out user) || user != TivoCommon.TivoCommon.tivoUserName ||
                !fields.TryGetValue("nonce", out nonce) || !fields.TryGetValue("uri", out uri) || !fields.TryGetValue("response", out response))
            {
                return false;
            }
            lock (nonces)
            {
                if (!nonces.Contains(nonce))
                {
                    return false;
                }
            }
            string ha1 = Md5(user + ":" + Realm + ":" + mak);
            string ha2 = Md5(method + ":" + uri);
            string qop, nc, cnonce;
            string expected = fields.TryGetValue("qop", out qop) && fields.TryGetValue("nc", out nc) && fields.TryGetValue("cnonce", out cnonce)
                ? Md5(ha1 + ":" + nonce + ":" + nc + ":" + cnonce + ":" + qop + ":" + ha2)
                : Md5(ha1 + ":" + nonce + ":" + ha2);
            return string.Equals(expected, response, StringComparison.OrdinalIgnoreCase);
        }

        private static IEnumerable<string> SplitFields(string text)
        {
            StringBuilder current = new StringBuilder();
            bool quoted = false;
            foreach (char c in text)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                }
                if (c == ',' && !quoted)
                {
                    yield return current.ToString();
                    current.Length = 0;
                }
                else
                {
                    current.Append(c);
                }
            }
            yield return current.ToString();
        }

        private string NewSession()
        {
            string sid = Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant();
            lock (sessions) { sessions.Add(sid); }
            return "Set-Cookie: sid=" + sid + "; path=/; expires=" + DateTime.UtcNow.AddHours(4).ToString("ddd, dd-MMM-yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " GMT\r\n";
        }

        private bool HasSession(string cookie)
        {
            if (cookie == null)
            {
                return false;
            }
            foreach (string part in cookie.Split(';'))
            {
                string p = part.Trim();
                lock (sessions)
                {
                    if (p.StartsWith("sid=") && sessions.Contains(p.Substring(4)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private List<LocalFile> Recordings()
        {
            List<LocalFile> files = new List<LocalFile>();
            foreach (string path in Directory.GetFiles(folder, "*.tivo"))
            {
                TivoError error;
                LocalFile file = new LocalFile(path, out error);
                if (error == TivoError.NoError)
                {
                    files.Add(file);
                }
            }
            files.Sort((a, b) => string.CompareOrdinal(a.FileName, b.FileName));
            return files;
        }

        /// <summary>
        /// A recording's id stays the same from run to run: a hash of its file name.
        /// </summary>
        private static string RecordingId(LocalFile file)
        {
            uint hash = 17;
            foreach (char c in file.FileName)
            {
                hash = hash * 31 + c;
            }
            return (hash % 900000 + 100000).ToString();
        }

        private LocalFile FindRecording(string id)
        {
            return Recordings().Find(f => RecordingId(f) == id);
        }

        private byte[] QueryServer()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("TiVoServer", Calypso));
            // Both version elements are fixed text in this stub, whereas a real DVR reports the
            // software it runs.
            Add(root, "Version", "11.0k");
            Add(root, "InternalName", name);
            Add(root, "InternalVersion", "11.0k");
            Add(root, "Organization", "TiVo, Inc.");
            return Bytes(doc);
        }

        private byte[] NowPlaying()
        {
            List<LocalFile> files = Recordings();
            XmlDocument doc = new XmlDocument();
            XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("TiVoContainer", Calypso));
            XmlElement details = Add(root, "Details", null);
            Add(details, "ContentType", "x-tivo-container/tivo-videos");
            Add(details, "Title", "Now Playing");
            Add(details, "TotalItems", files.Count.ToString());
            // This stub always starts at item 0 and lists every recording in one flat list,
            // ignoring ItemCount, AnchorOffset and Recurse. A real TiVo pages its Now Playing list
            // and groups a series into a folder unless Recurse=Yes is asked.
            Add(root, "ItemStart", "0");
            Add(root, "ItemCount", files.Count.ToString());
            foreach (LocalFile file in files)
            {
                XmlElement item = Add(root, "Item", null);
                XmlElement d = Add(item, "Details", null);
                Add(d, "ContentType", "video/x-tivo-raw-tts");
                Add(d, "Title", file.Title);
                Add(d, "SourceSize", file.Size.ToString());
                Add(d, "Duration", ((long)file.Duration.TotalMilliseconds).ToString());
                long seconds = (long)(file.CaptureDate.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds;
                Add(d, "CaptureDate", "0x" + seconds.ToString("x"));
                Add(d, "EpisodeTitle", file.EpisodeTitle);
                Add(d, "Description", file.Description);
                Add(d, "SourceChannel", file.SourceChannel);
                Add(d, "SourceStation", file.SourceStation);
                // This stub always says No here, though LocalFile reads HighDefinition, and it
                // never writes CopyProtected. A real DVR reports Yes for an HD recording and marks
                // copy-protected recordings.
                Add(d, "HighDefinition", "No");
                Add(d, "SeriesId", file.SeriesId);
                if (file.EpisodeNumber >= 0)
                {
                    Add(d, "EpisodeNumber", file.EpisodeNumber.ToString());
                }
                XmlElement content = Add(Add(item, "Links", null), "Content", null);
                Add(content, "Url", "http://" + address + ":80/download/" + Uri.EscapeDataString(file.Title ?? "recording") +
                    ".TiVo?Container=%2FNowPlaying&id=" + RecordingId(file));
                Add(content, "ContentType", "video/x-tivo-raw-tts");
            }
            return Bytes(doc);
        }

        private static XmlElement Add(XmlElement parent, string element, string text)
        {
            XmlElement child = (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(element, Calypso));
            if (text != null)
            {
                child.InnerText = text;
            }
            return child;
        }

        private static byte[] Bytes(XmlDocument doc)
        {
            return Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + doc.OuterXml);
        }

        private void SendFile(Stream stream, string path)
        {
            using (FileStream file = File.OpenRead(path))
            {
                WriteHead(stream, "200 OK", "video/x-tivo-mpeg", file.Length, "");
                byte[] buffer = new byte[8192];
                int read;
                DateTime start = DateTime.UtcNow;
                long sent = 0;
                while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                {
                    stream.Write(buffer, 0, read);
                    sent += read;
                    if (rate > 0)
                    {
                        double ahead = sent / (double)rate - (DateTime.UtcNow - start).TotalSeconds;
                        if (ahead > 0)
                        {
                            Thread.Sleep(TimeSpan.FromSeconds(ahead));
                        }
                    }
                }
            }
        }

        private static void Respond(Stream stream, string status, string type, byte[] body, string extraHeaders)
        {
            WriteHead(stream, status, type, body.Length, extraHeaders);
            stream.Write(body, 0, body.Length);
        }

        private static void WriteHead(Stream stream, string status, string type, long length, string extraHeaders)
        {
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + length +
                "\r\nConnection: close\r\n" + extraHeaders + "\r\n");
            stream.Write(head, 0, head.Length);
        }

        private static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r')
                {
                    line.Append((char)b);
                }
            }
            return line.ToString();
        }

        private static Dictionary<string, string> Query(string target)
        {
            Dictionary<string, string> query = new Dictionary<string, string>();
            int q = target.IndexOf('?');
            if (q >= 0)
            {
                foreach (string pair in target.Substring(q + 1).Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq > 0)
                    {
                        query[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1));
                    }
                }
            }
            return query;
        }

        private static string Md5(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
            }
        }

        private static X509Certificate2 SelfSignedCertificate()
        {
            // Mono's TLS can't use a key with a private part that begins with a zero byte: take another.
            RSA rsa;
            RSAParameters key;
            do
            {
                rsa = new RSACryptoServiceProvider(2048);
                key = rsa.ExportParameters(true);
            }
            while (Array.Exists(new[] { key.D, key.P, key.Q, key.DP, key.DQ, key.InverseQ }, part => part[0] == 0));
            X509CertificateBuilder builder = new X509CertificateBuilder(3);
            // The serial is written as given: a first byte from 01 to 7F keeps it a positive INTEGER in its shortest form.
            byte[] serial = Guid.NewGuid().ToByteArray();
            serial[0] = (byte)(serial[0] % 0x7F + 1);
            builder.SerialNumber = serial;
            builder.IssuerName = builder.SubjectName = "CN=TiVo DVR";
            builder.NotBefore = DateTime.UtcNow.AddDays(-1);
            builder.NotAfter = DateTime.UtcNow.AddYears(1);
            builder.SubjectPublicKey = rsa;
            PKCS12 p12 = new PKCS12();
            p12.Password = "dvr";
            p12.AddCertificate(new Mono.Security.X509.X509Certificate(builder.Sign(rsa)));
            p12.AddPkcs8ShroudedKeyBag(rsa);
            return new X509Certificate2(p12.GetBytes(), "dvr");
        }
    }
}
