namespace JottiQ
{
    /// <summary>
    /// One scanner's verdict within a scan result.
    /// </summary>
    public class JottiScanner
    {
        public JottiScanner(string name, string imageUrl, ScannerStatus status, string value)
        {
            Name = name;
            ImageUrl = imageUrl;
            Status = status;
            Value = value;
        }

        public string Name { get; private set; }
        public string ImageUrl { get; private set; }
        public ScannerStatus Status { get; private set; }
        /// <summary>
        /// What the scanner found, or empty.
        /// </summary>
        public string Value { get; private set; }
    }
}
