namespace JottiQ
{
    /// <summary>
    /// Processing stage of a queue item, in the order the upload threads take it through.
    /// </summary>
    public enum ItemState
    {
        Fresh,
        NeedNumberCheck,
        NeedScan,
        NeedResults,
        Done,
        Error,
        Inactive
    }
}
