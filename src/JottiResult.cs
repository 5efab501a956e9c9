using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace JottiQ
{
    /// <summary>
    /// The scanning service's results for one scan, as XmlHelper.LoadResultsFromXML reads them.
    /// </summary>
    public class JottiResult : INotifyPropertyChanged
    {
        private readonly List<JottiScanner> scanners = new List<JottiScanner>();

        public bool Finished { get; set; }
        /// <summary>
        /// Link to the scan's results page.
        /// </summary>
        public string URL { get; set; }
        public string ScanID { get; set; }
        public string FileName { get; set; }
        public int Detections { get; set; }
        public DateTime TimeUploaded { get; set; }
        public DateTime TimeFinished { get; set; }

        /// <summary>
        /// A copy of the scanner list, since an upload thread may refill it while the list's
        /// tooltip reads it.
        /// </summary>
        public JottiScanner[] Scanners
        {
            get { lock (scanners) { return scanners.ToArray(); } }
        }

        public void ClearScanners()
        {
            lock (scanners) { scanners.Clear(); }
        }

        public void AddScanner(JottiScanner scanner)
        {
            lock (scanners) { scanners.Add(scanner); }
        }

        /// <summary>
        /// Sorts the scanners by name. Called once the list is complete, so it also tells
        /// listeners that Scanners changed.
        /// </summary>
        public void SortScanners()
        {
            lock (scanners)
            {
                scanners.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            }
            var handlers = PropertyChanged;
            if (handlers != null)
            {
                handlers(this, new PropertyChangedEventArgs("Scanners"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
