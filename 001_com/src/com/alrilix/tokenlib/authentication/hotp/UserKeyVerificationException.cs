using System;

namespace com.alrilix.tokenlib.authentication.hotp
{
    /// <summary>
    /// Thrown when activation input is missing, malformed or fails its checksum.
    /// </summary>
    public class UserKeyVerificationException : AlrilixTokenException
    {
        public UserKeyVerificationException(String msg) : base(msg)
        {
        }
    }
}
