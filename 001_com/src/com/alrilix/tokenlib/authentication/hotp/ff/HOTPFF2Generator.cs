/*
 * Provisions the FF2 token from an installer key, a user key and a check value, then generates
 * values with HMAC-SHA256 through the FFBase methods. The user key is hashed and XORed with the
 * installer key into counter plus key bytes, which are accepted only if their CRC16 matches the
 * verification code.
 */
using com.alrilix.tokenlib.utils.checksums;
using com.alrilix.tokenlib.utils;
using System;

namespace com.alrilix.tokenlib.authentication.hotp.ff
{
    public class HOTPFF2Generator : FFBase
    {
        public HOTPFF2Generator() : base(new crypto.bouncycastle.HMACSHA256())
        {
        }

        public override void generate(byte[] installerKey, byte[] userKey, byte[] verificationCode)
        {
            if (installerKey == null || installerKey.Length == 0)
            {
                throw new UserKeyVerificationException("Installer key was empty");
            }
            if (userKey == null || userKey.Length == 0)
            {
                throw new UserKeyVerificationException("User key was empty");
            }
            if (verificationCode == null || verificationCode.Length == 0)
            {
                throw new UserKeyVerificationException("Verification key was empty");
            }

            // The buffer holds the engine's MAC length plus 8 counter bytes; if getMACLength
            // returns 32, it is 40 bytes.
            byte[] hashedUserKey = GetEngine().getHash(userKey);
            byte[] dynamicKeyAndCounter = new byte[GetEngine().getMACLength() + counterSize];

            for (int i = 0; i < dynamicKeyAndCounter.Length; i++)
            {
                // Both inputs repeat cyclically. With a 40-byte installer key and a 32-byte hash,
                // byte 35 is installerKey[35] XOR hash[3].
                dynamicKeyAndCounter[i] = (byte)(installerKey[i % installerKey.Length] ^ hashedUserKey[i % hashedUserKey.Length]);
            }

            // Both values are cut to 16 bits, and only the low 16 bits of the verification code
            // count. A mismatch throws before any key or counter is set.
            int crc = CRC16.calculate(dynamicKeyAndCounter) & 0xFFFF;

            int actual = Util.bytesToInt(verificationCode) & 0xFFFF;
            if (crc != actual)
            {
                throw new UserKeyVerificationException("mismatched crc, got " + crc + " but expected " + actual);
            }

            // The first 8 bytes become the counter and the rest the HMAC key, as in
            // FFBase.deserialise.
            byte[] usedCounter = new byte[counterSize];
            SecureBuffer decodedKey = SecureBuffer.startManaging(new byte[dynamicKeyAndCounter.Length - usedCounter.Length]);
            try
            {
                System.Array.Copy(dynamicKeyAndCounter, 0, usedCounter, 0, usedCounter.Length);
                System.Array.Copy(dynamicKeyAndCounter, usedCounter.Length, decodedKey.lookAtData(), 0, decodedKey.lookAtData().Length);

                setKeyAndCounter(usedCounter, decodedKey);
            }
            finally
            {
                decodedKey.destroyData();
            }
        }


    }
}
