using System;

namespace Brarovo.Framework.Common
{
    /// <summary>
    /// An error of the product's own logic.
    /// </summary>
    public class BrarovoException : Exception
    {
        public BrarovoException(string message)
            : base(message)
        {
        }

        public BrarovoException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
