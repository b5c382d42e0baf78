using System;

namespace Brarovo.Common.DeliveryRestrictions.Models.Exceptions
{
    /// <summary>
    /// A server's service failed to answer.
    /// </summary>
    public class ServiceException : Exception
    {
        public ServiceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The server is unavailable or cannot be reached.
    /// </summary>
    public class ServiceConnectionException : ServiceException
    {
        public ServiceConnectionException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
