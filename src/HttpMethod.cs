namespace JottiQ
{
    /// <summary>
    /// Request method for XmlHelper.getXmlResponse.
    /// </summary>
    public enum HttpMethod
    {
        Get,
        Post
    }
}
