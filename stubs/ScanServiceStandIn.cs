// Stand-in for the online malware-scanning service that JottiQ uses, which can't be reached from
// here: a small program that answers the service's XML requests on an HttpListener address, for
// tests and for trying the program on this machine. It keeps its scans in memory, and its scanners
// are stand-ins that look for fixed signatures; it is not the real service.
//
// Usage: ScanServiceStandIn [address] [scan seconds] [latest version]
//   address         listener prefix, by default http://127.0.0.1:8089/api/xml/
//   scan seconds    how long a new scan stays unfinished, by default 10
//   latest version  what version.php answers, by default 1.0.0
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace ScanServiceStandIn
{
    public class StandInService
    {
        public const long UploadSizeLimit = 20 * 1024 * 1024;

        private static readonly KeyValuePair<string, byte[]> eicar = Signature("EICAR-Test-File",
            @"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
        private static readonly KeyValuePair<string, byte[]> sample = Signature("StandIn-Sample", "STAND-IN-SAMPLE-SIGNATURE");

        /// <summary>
        /// The stand-in scanners and what each finds: all of them the EICAR test string, the last
        /// one also its own sample, so a file can be found by none, one or all of them.
        /// </summary>
        private static readonly Scanner[] scanners =
        {
            new Scanner("Alder", eicar),
            new Scanner("Birch", eicar),
            new Scanner("Cedar", eicar, sample),
        };

        private readonly HttpListener listener = new HttpListener();
        private readonly string address;
        private readonly TimeSpan scanTime;
        private readonly string latestVersion;
        private readonly List<Scan> scans = new List<Scan>();

        public StandInService(string address, TimeSpan scanTime, string latestVersion)
        {
            this.address = address;
            this.scanTime = scanTime;
            this.latestVersion = latestVersion;
        }

        public static void Main(string[] args)
        {
            string address = (args.Length > 0) ? args[0] : "http://127.0.0.1:8089/api/xml/";
            double seconds = (args.Length > 1) ? double.Parse(args[1], CultureInfo.InvariantCulture) : 10;
            string version = (args.Length > 2) ? args[2] : "1.0.0";

            new StandInService(address, TimeSpan.FromSeconds(seconds), version).Start();
            Console.WriteLine("Scanning service stand-in listening at " + address + "; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Prefixes.Add(address);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            XElement answer;
            try
            {
                answer = Route(context.Request);
            }
            catch (Exception e)
            {
                answer = Message("error", 500, e.Message);
            }

            byte[] body = Encoding.UTF8.GetBytes(answer.ToString());
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private XElement Route(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath;
            switch (path.Substring(path.LastIndexOf('/') + 1))
            {
                case "uploadsizelimit.php":
                    return new XElement("UploadSizeLimit", new XElement("Bytes", UploadSizeLimit));
                case "version.php":
                    return new XElement("Version", new XElement("Latest", latestVersion), new XElement("Url", address));
                case "hashsearch.php":
                    Scan known = Find(s => Same(s.Md5, request.QueryString["md5"]) && Same(s.Sha1, request.QueryString["sha1"]));
                    return (known != null) ? Results(known) : Message("notfound", 404, "No scan of this file is known.");
                case "results.php":
                    Scan scan = Find(s => s.Id == request.QueryString["scanid"]);
                    return (scan != null) ? Results(scan) : Message("error", 404, "No such scan.");
                case "fileupload.php":
                    return Upload(request);
                default:
                    return Message("error", 404, "No such page.");
            }
        }

        private XElement Upload(HttpListenerRequest request)
        {
            byte[] body;
            using (var buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }

            List<Part> parts = ParseMultipart(body, request.ContentType);
            Part file = parts.FirstOrDefault(p => p.Name == "file" && p.FileName != null);
            if (file == null)
                return Message("error", 400, "No file was uploaded; fields: " + string.Join(", ", parts.Select(p => p.Name)) + ".");
            if (file.Data.Length > UploadSizeLimit)
                return Message("error", 413, "The file is larger than the upload size limit.");

            var scan = new Scan
            {
                Id = Guid.NewGuid().ToString("N"),
                FileName = file.FileName,
                Md5 = Hash(MD5.Create(), file.Data),
                Sha1 = Hash(SHA1.Create(), file.Data),
                Uploaded = DateTime.UtcNow,
                Findings = scanners.Select(s => s.Scan(file.Data)).ToArray(),
            };
            lock (scans)
            {
                scans.Add(scan);
            }
            return Results(scan);
        }

        private XElement Results(Scan scan)
        {
            bool finished = DateTime.UtcNow >= scan.Uploaded + scanTime;
            var detection = new XElement("Detection",
                new XAttribute("Detections", finished ? scan.Findings.Count(f => f != null) : 0));
            for (int i = 0; i < scanners.Length; i++)
            {
                string status = !finished ? "Scanning" : (scan.Findings[i] != null) ? "Found" : "Clean";
                detection.Add(new XElement("Scanner",
                    new XAttribute("Name", scanners[i].Name),
                    new XAttribute("ImageUrl", address + "images/" + scanners[i].Name.ToLowerInvariant() + ".png"),
                    new XAttribute("Status", status),
                    finished ? scan.Findings[i] : null));
            }

            return new XElement("Results",
                new XAttribute("Finished", finished ? "True" : "False"),
                new XAttribute("Url", address + "results.php?scanid=" + scan.Id),
                new XElement("ScanID", scan.Id),
                new XElement("FileName", scan.FileName),
                detection,
                new XElement("TimeUploaded", Time(scan.Uploaded)),
                new XElement("TimeFinished", finished ? Time(scan.Uploaded + scanTime) : ""));
        }

        private static XElement Message(string type, int code, string text)
        {
            return new XElement("Message", new XElement("Type", type), new XElement("Code", code), new XElement("Text", text));
        }

        private Scan Find(Func<Scan, bool> match)
        {
            lock (scans)
            {
                return scans.FirstOrDefault(match);
            }
        }

        private static bool Same(string hash, string asked)
        {
            return string.Equals(hash, asked, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Times in UTC, without a zone, as the client reads them.
        /// </summary>
        private static string Time(DateTime utc)
        {
            return utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private static string Hash(HashAlgorithm algorithm, byte[] data)
        {
            using (algorithm)
            {
                return BitConverter.ToString(algorithm.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            }
        }

        private static KeyValuePair<string, byte[]> Signature(string name, string pattern)
        {
            return new KeyValuePair<string, byte[]>(name, Encoding.ASCII.GetBytes(pattern));
        }

        /// <summary>
        /// The parts of a multipart/form-data body, each with its field name, file name (or null)
        /// and data.
        /// </summary>
        private static List<Part> ParseMultipart(byte[] body, string contentType)
        {
            var parts = new List<Part>();
            Match boundary = Regex.Match(contentType ?? "", @"boundary=""?([^"";]+)");
            if (!boundary.Success)
                return parts;

            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary.Groups[1].Value);
            byte[] headersEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            int start = IndexOf(body, delimiter, 0);
            while (start >= 0)
            {
                // Past the delimiter's CRLF; after the closing delimiter's "--" no headers follow.
                int headersStart = start + delimiter.Length + 2;
                int dataStart = IndexOf(body, headersEnd, headersStart);
                int next = (dataStart < 0) ? -1 : IndexOf(body, delimiter, dataStart);
                if (next < 0)
                    break;

                string headers = Encoding.UTF8.GetString(body, headersStart, dataStart - headersStart);
                dataStart += headersEnd.Length;
                // The CRLF before a delimiter belongs to the delimiter.
                var data = new byte[Math.Max(0, next - 2 - dataStart)];
                Array.Copy(body, dataStart, data, 0, data.Length);
                parts.Add(new Part { Name = HeaderValue(headers, "name"), FileName = HeaderValue(headers, "filename"), Data = data });
                start = next;
            }
            return parts;
        }

        private static string HeaderValue(string headers, string key)
        {
            Match value = Regex.Match(headers, @"[;\s]" + key + @"=""([^""]*)""");
            return value.Success ? value.Groups[1].Value : null;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }

        private class Scanner
        {
            public readonly string Name;
            private readonly KeyValuePair<string, byte[]>[] signatures;

            public Scanner(string name, params KeyValuePair<string, byte[]>[] signatures)
            {
                Name = name;
                this.signatures = signatures;
            }

            /// <summary>
            /// The name of the first signature found in the data, or null.
            /// </summary>
            public string Scan(byte[] data)
            {
                return signatures.Where(s => IndexOf(data, s.Value, 0) >= 0).Select(s => s.Key).FirstOrDefault();
            }
        }

        private class Scan
        {
            public string Id, FileName, Md5, Sha1;
            public DateTime Uploaded;
            public string[] Findings;
        }

        private class Part
        {
            public string Name, FileName;
            public byte[] Data;
        }
    }
}
