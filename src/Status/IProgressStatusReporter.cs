namespace JottiQ.Status
{
    /// <summary>
    /// A status that is shown as a progress bar running from Min to Max.
    /// </summary>
    public interface IProgressStatusReporter : IStatusReporter
    {
        long Min { get; }
        long Max { get; }
        long Progress { get; }
    }
}
