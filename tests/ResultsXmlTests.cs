/*
 * Feeds hand-built Results documents to XmlHelper.LoadResultsFromXML and checks what it copies
 * into a JottiResult. The tests cover the result's own fields, the order and status of its
 * scanners, and refusing a malformed Detections count. They do this without any network.
 */
using System.Xml;
using Xunit;

namespace JottiQ.Tests
{
    public class ResultsXmlTests
    {
        /// <summary>
        /// Wraps the given Detections attribute text and raw Scanner markup in a finished Results
        /// element with fixed URL, scan ID, file name and times, then returns the root.
        /// </summary>
        private static XmlElement Results(string detections, string scanners)
        {
            var document = new XmlDocument();
            document.LoadXml(
                "<Results Finished=\"True\" Url=\"https://scan.example/results/abc\">" +
                "<ScanID>abc</ScanID><FileName>sample.exe</FileName>" +
                "<Detection Detections=\"" + detections + "\">" + scanners + "</Detection>" +
                "<TimeUploaded>2026-01-02 03:04:05</TimeUploaded><TimeFinished>2026-01-02 03:05:00</TimeFinished>" +
                "</Results>");
            return document.DocumentElement;
        }

        [Fact]
        public void FinishedResultFillsTheResultAndItsScanners()
        {
            var result = new JottiResult();
            // The scanners are written as Zeta, Alpha, Mu, so the name order checked below cannot
            // come from document order.
            bool loaded = XmlHelper.LoadResultsFromXML(Results("1",
                "<Scanner Name=\"Zeta\" ImageUrl=\"z.png\" Status=\"Clean\"></Scanner>" +
                "<Scanner Name=\"Alpha\" ImageUrl=\"a.png\" Status=\"Found\">Trojan.Test</Scanner>" +
                "<Scanner Name=\"Mu\" ImageUrl=\"m.png\" Status=\"Exploded\"></Scanner>"), result);

            Assert.True(loaded);
            Assert.True(result.Finished);
            Assert.Equal("https://scan.example/results/abc", result.URL);
            Assert.Equal("abc", result.ScanID);
            Assert.Equal(1, result.Detections);
            JottiScanner[] scanners = result.Scanners;
            // Scanners come back sorted by name, so index 0 is Alpha, 1 is Mu and 2 is Zeta in the
            // checks that follow.
            Assert.Equal(new[] { "Alpha", "Mu", "Zeta" }, System.Array.ConvertAll(scanners, s => s.Name));
            Assert.Equal(ScannerStatus.Found, scanners[0].Status);
            // A Found scanner's element text becomes its Value.
            Assert.Equal("Trojan.Test", scanners[0].Value);
            // A status the client does not know is kept as BadValue rather than failing the load.
            Assert.Equal(ScannerStatus.BadValue, scanners[1].Status);
            Assert.Equal(ScannerStatus.Clean, scanners[2].Status);
        }

        [Fact]
        public void DetectionsThatIsNotANumberIsRefused()
        {
            // The Detections value "many" does not parse as a number, so the load reports false
            // instead of throwing.
            Assert.False(XmlHelper.LoadResultsFromXML(Results("many", ""), new JottiResult()));
        }
    }
}
