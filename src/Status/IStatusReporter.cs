namespace JottiQ.Status
{
    /// <summary>
    /// Detailed status of a running operation on a queue item, shown beside its status message.
    /// </summary>
    public interface IStatusReporter
    {
    }
}
