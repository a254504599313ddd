/*
 * Exception whose message is the given text prefixed with "AndroidStorageException: ".
 */
using System;

namespace XToken.Droid.AndroidStorage
{
    internal class AndroidStorageException : Exception
    {
        public AndroidStorageException(string message) : base("AndroidStorageException: " + message)
        {
        }
    }
}
