/*
 * Exercises the client's network code against a local HTTP service that one StandInFixture starts
 * for the whole class. The address ends in /api/xml/, and each test adds a script name to it. The
 * tests check GET and multipart POST requests through XmlHelper.getXmlResponse, and they parse
 * live answers with LoadResultsFromXML. They also check a checksum lookup after an upload and
 * Updater.NewerVersionUrl against the version the service names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using JottiQ.Utility;
using ScanServiceStandIn;
using Xunit;

namespace JottiQ.Tests
{
    /// <summary>
    /// IClassFixture makes xUnit build one StandInFixture for all tests here and dispose it after
    /// the last one.
    /// </summary>
    public class ScanServiceTests : IClassFixture<StandInFixture>
    {
        private readonly string address;

        public ScanServiceTests(StandInFixture standIn)
        {
            address = standIn.Address;
        }

        [Fact]
        public void SizeLimitIsRead()
        {
            // More requests than the connections allowed to one host: each must give its own back.
            for (int i = 0; i < 3; i++)
            {
                // The fields argument is null because this GET needs no parameters.
                XmlElement root = XmlHelper.getXmlResponse(address + "uploadsizelimit.php", HttpMethod.Get, null).DocumentElement;

                Assert.Equal("UploadSizeLimit", root.Name);
                // Bytes[1] selects the first Bytes child of the root, and its text must equal the
                // limit the service was built with.
                Assert.Equal(StandInService.UploadSizeLimit, Convert.ToInt64(root.SelectSingleNode("Bytes[1]").InnerText));
            }
        }

        [Fact]
        public void UploadedEicarFileIsFoundByEveryScannerAndByItsChecksums()
        {
            // The content is split over two literals, and the first is verbatim so its backslash
            // stays a plain character.
            byte[] content = Encoding.ASCII.GetBytes(@"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
            // A GUID in the name keeps parallel or repeated runs from sharing a temp file, and the
            // finally block deletes it even when the upload fails.
            string path = Path.Combine(Path.GetTempPath(), "eicar-" + Guid.NewGuid().ToString("N") + ".com");
            File.WriteAllBytes(path, content);
            var uploaded = new JottiResult();
            try
            {
                var answer = new XmlDocument();
                // WebClient.UploadFile sends the file as a multipart POST by default, and the
                // reply bytes are read as UTF-8 XML.
                answer.LoadXml(Encoding.UTF8.GetString(new WebClient().UploadFile(address + "fileupload.php", path)));
                Assert.True(XmlHelper.LoadResultsFromXML(answer.DocumentElement, uploaded));
            }
            finally
            {
                File.Delete(path);
            }

            var fields = new Dictionary<string, object> { { "scanid", uploaded.ScanID } };
            XmlElement root = XmlHelper.getXmlResponse(address + "results.php", HttpMethod.Get, fields).DocumentElement;
            var result = new JottiResult();
            Assert.True(XmlHelper.LoadResultsFromXML(root, result));
            // The fixture's scans finish at once, so this first results request already finds the
            // scan finished with every scanner's verdict.
            Assert.True(result.Finished);
            // The three detections are one from each of the service's three scanners, each naming
            // the same signature.
            Assert.Equal(3, result.Detections);
            Assert.Equal(3, result.Scanners.Length);
            Assert.All(result.Scanners, s => Assert.Equal(ScannerStatus.Found, s.Status));
            Assert.All(result.Scanners, s => Assert.Equal("EICAR-Test-File", s.Value));

            // The upload is known by its checksums from then on.
            fields = new Dictionary<string, object> { { "md5", Hex(MD5.Create(), content) }, { "sha1", Hex(SHA1.Create(), content) } };
            // The checksums are lowercase hex of the same bytes that were uploaded, so the lookup
            // must return the scan ID from the upload.
            root = XmlHelper.getXmlResponse(address + "hashsearch.php", HttpMethod.Get, fields).DocumentElement;
            var known = new JottiResult();
            Assert.True(XmlHelper.LoadResultsFromXML(root, known));
            Assert.Equal(uploaded.ScanID, known.ScanID);
        }

        [Fact]
        public void MultipartPostOfPlainFieldsGetsTheErrorMessageBack()
        {
            // The object values let an int such as 3 be sent next to strings.
            var fields = new Dictionary<string, object> { { "note", "hello" }, { "count", 3 } };
            XmlElement root = XmlHelper.getXmlResponse(address + "fileupload.php", HttpMethod.Post, fields).DocumentElement;

            Assert.Equal("Message", root.Name);
            Assert.Equal("error", root.SelectSingleNode("Type").InnerText);
            Assert.Equal("400", root.SelectSingleNode("Code").InnerText);
            // The error text lists the received field names in the order they were added, "note,
            // count".
            Assert.Contains("note, count", root.SelectSingleNode("Text").InnerText);
        }

        [Fact]
        public void UpdateCheckOffersTheDownloadPageOnlyForANewerVersion()
        {
            XmlDocument answer = XmlHelper.getXmlResponse(address + "version.php", HttpMethod.Get, null);

            Assert.Equal(address, Updater.NewerVersionUrl(answer, new Version(1, 0, 0, 0)));
            Assert.Null(Updater.NewerVersionUrl(answer, new Version(99, 0, 0, 0)));
        }

        private static string Hex(HashAlgorithm algorithm, byte[] data)
        {
            // BitConverter gives "0A-1B"-style text, so removing the dashes and lowering case
            // gives "0a1b".
            return BitConverter.ToString(algorithm.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }
}
