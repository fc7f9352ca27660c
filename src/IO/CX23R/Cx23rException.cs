using System;

namespace Quatezo.Common.IO.CX23R
{
    /// <summary>
    /// The device refused a request: invalid credentials, or a result other than success.
    /// </summary>
    public class Cx23rException : Exception
    {
        public Cx23rException()
        {
        }

        public Cx23rException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
