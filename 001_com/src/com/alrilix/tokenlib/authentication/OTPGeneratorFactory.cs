/*
 * Maps an algorithm type string to a generator: "FF2" gives the FF2 generator, which ignores
 * hashAlgorithm, and "OATH" gives the OATH generator built from hashAlgorithm. Matching is exact
 * and case-sensitive, so "oath" or any other value throws InvalidAlgorithmException.
 */
using com.alrilix.tokenlib.authentication.hotp;
using com.alrilix.tokenlib.authentication.hotp.ff;
using com.alrilix.tokenlib.authentication.hotp.oath;
using com.alrilix.tokenlib.storage;
using System;

namespace com.alrilix.tokenlib.authentication
{
    public class OTPGeneratorFactory
    {
        public static IOTPGenerator create(String algorithmType, String hashAlgorithm)
        {
            IOTPGenerator otpGenerator = null;

            // A null algorithmType throws NullReferenceException here rather than
            // InvalidAlgorithmException.
            if (algorithmType.Equals("FF2"))
            {
                otpGenerator = new HOTPFF2Generator();
            }
            else if (algorithmType.Equals("OATH"))
            {
                otpGenerator = new HOTPOATHGenerator(hashAlgorithm);
            }
            else
            {
                throw new InvalidAlgorithmException("Expected OTP generator");
            }

            return otpGenerator;
        }
    }
}
