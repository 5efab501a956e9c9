using System;

namespace JottiQ
{
    /// <summary>
    /// Thrown when the user (or pausing the queue) stops an operation part way.
    /// </summary>
    public class UserCanceledException : Exception
    {
        public UserCanceledException(string message)
            : base(message)
        { }
    }
}
