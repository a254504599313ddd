/*
 * Raised when an algorithm type or hash name is not recognised, for example by OTPGeneratorFactory
 * and HOTPOATHGenerator.
 */
using System;

namespace com.alrilix.tokenlib.storage
{
    public class InvalidAlgorithmException : AlrilixTokenException
    {
        public InvalidAlgorithmException(String msg) : base(msg)
        {
        }

        public InvalidAlgorithmException(Exception cause) : base(cause)
        {
        }
    }
}
