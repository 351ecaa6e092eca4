using System;

namespace Ixnetix.Tools
{
    /// <summary>
    /// An error whose message is already written for the user, so callers show it as it is.
    /// </summary>
    public class ExceptionProcessed : Exception
    {
        public ExceptionProcessed(string message) : base(message)
        {
        }
    }
}
