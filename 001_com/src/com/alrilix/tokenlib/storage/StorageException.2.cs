using System;

namespace com.alrilix.tokenlib.storage
{
    public class StorageProviderException : Exception
    {
        public StorageProviderException(string message) : base(message) { }

        public StorageProviderException(string message, Exception e) : base(message, e) { }

        /// <summary>
        /// The code goes in front of the message. For example, 5 and "x" give "errorCode:5, x".
        /// </summary>
        public StorageProviderException(string message, int errorCode) : base("errorCode:"+errorCode + ", "+message) { }
    }

    /// <summary>
    /// Thrown when the store exists but the key does not, so callers can catch that case apart from
    /// other storage errors.
    /// </summary>
    public class StorageProviderException_NotFound : StorageProviderException
    {
        public StorageProviderException_NotFound(string message) : base(message) { }
    }
}
