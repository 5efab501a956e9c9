namespace JottiQ
{
    /// <summary>
    /// Status of one scanner in a scan, as the scanning service names it (the names are matched
    /// case-sensitively). BadValue stands for any name the service sends that is not listed here.
    /// </summary>
    public enum ScannerStatus
    {
        Scanning,
        Clean,
        Found,
        Error,
        BadValue
    }
}
