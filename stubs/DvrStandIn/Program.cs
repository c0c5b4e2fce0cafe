// Stand-in for a TiVo DVR (a device): plays one DVR on a loopback address. It sends discovery
// beacons to the service, and answers QueryServer and the NowPlaying container over HTTPS on
// port 443 and the recordings' bytes over HTTP on port 80, behind digest authentication (user
// tivo, password the media access key) and a sid session cookie. The recordings are the .tivo
// files of a folder; their details come from each file's public XML.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DvrStandIn
{
    public static class Program
    {
        private const string Usage =
            "DvrStandIn --address 127.0.0.2 --name NAME --identity TSN --mak MAK --folder DIR [--service 127.0.0.1] [--rate BYTES_PER_SECOND]\n" +
            "DvrStandIn sample FILE TITLE EPISODE_TITLE EPISODE_NUMBER SERIES_ID CAPTURE_TIME KILOBYTES";

        public static int Main(string[] args)
        {
            if (args.Length == 8 && args[0] == "sample")
            {
                SampleRecording.Write(args[1], SampleRecording.PublicXml(SecurityElementEscape(args[2]), SecurityElementEscape(args[3]),
                    int.Parse(args[4]), args[5], args[6]), int.Parse(args[7]) * 1024);
                return 0;
            }
            Dictionary<string, string> options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i].TrimStart('-')] = args[i + 1];
            }
            foreach (string required in new[] { "address", "name", "identity", "mak", "folder" })
            {
                if (!options.ContainsKey(required))
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
            }
            IPAddress address = IPAddress.Parse(options["address"]);
            if (!IPAddress.IsLoopback(address))
            {
                Console.Error.WriteLine("The stand-in plays a DVR on a loopback address only.");
                return 2;
            }
            IPAddress service = IPAddress.Parse(options.ContainsKey("service") ? options["service"] : "127.0.0.1");
            if (!IPAddress.IsLoopback(service))
            {
                Console.Error.WriteLine("Beacons go to a loopback address only.");
                return 2;
            }
            DvrServer server = new DvrServer(address, options["name"], options["mak"], options["folder"],
                options.ContainsKey("rate") ? long.Parse(options["rate"]) : 0);
            server.Start();
            Console.WriteLine("DVR " + options["name"] + " (" + options["identity"] + ") on " + address + ", recordings in " + options["folder"]);

            string beacon = "tivoconnect=1\nmethod=broadcast\nplatform=tcd/Series3\nmachine=" + options["name"] +
                "\nidentity=" + options["identity"] + "\nservices=TiVoMediaServer:80/http\nswversion=11.0k\n";
            byte[] packet = Encoding.ASCII.GetBytes(beacon);
            using (UdpClient udp = new UdpClient(new IPEndPoint(address, 0)))
            {
                while (true)
                {
                    udp.Send(packet, packet.Length, new IPEndPoint(service, 2190));
                    Thread.Sleep(5000);
                }
            }
        }

        private static string SecurityElementEscape(string text)
        {
            return System.Security.SecurityElement.Escape(text);
        }
    }
}
