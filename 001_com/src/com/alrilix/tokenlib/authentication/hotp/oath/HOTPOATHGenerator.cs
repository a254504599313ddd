/*
 * Provisions an OATH token from a 40-byte installer key, a user key and a check value, then
 * computes values with the chosen HMAC and standard 31-bit dynamic truncation. The installer key
 * carries 8 counter bytes and a 32-byte AES-encrypted block; the block is decrypted with the
 * SHA-256 of the user key, checked by CRC16, and its first 20 bytes become the HMAC key. Counting
 * and key ownership follow FFBase.
 */
using com.alrilix.tokenlib.authentication.hotp.ff;
using com.alrilix.tokenlib.crypto;
using com.alrilix.tokenlib.crypto.bouncycastle;
using com.alrilix.tokenlib.crypto.alrilix;
using com.alrilix.tokenlib.storage;
using com.alrilix.tokenlib.utils;
using com.alrilix.tokenlib.utils.checksums;
using System;

namespace com.alrilix.tokenlib.authentication.hotp.oath
{
    public class HOTPOATHGenerator : FFBase
    {
        /// <summary>
        /// Null until the first value is generated; then holds the HMAC from the latest truncation.
        /// </summary>
        private byte[] lastHMAC;

        public HOTPOATHGenerator(string hashAlgorithm) : base(CreateEngine(hashAlgorithm))
        {
        }

        private static crypto.IHMACEngine CreateEngine(string hashAlgorithm)
        {
            // Names are matched exactly, so "SHA1" or "SHA-256" throw InvalidAlgorithmException;
            // null falls back to SHA-1.
            if (hashAlgorithm == null || hashAlgorithm == "sha1")
            {
                return new HMACSHA1();
            }
            else if (hashAlgorithm == "sha256")
            {
                return new HMACSHA256();
            }
            else if (hashAlgorithm == "sha512")
            {
                return new HMACSHA512();
            }
            else
            {
                throw new InvalidAlgorithmException("Invalid algorithm: " + hashAlgorithm);
            }
        }

        public virtual byte[] getLastHMAC()
        {
            // Returns the stored array itself, so changes by the caller affect it.
            return lastHMAC;
        }

        public override void generate(byte[] installerKey, byte[] userKey, byte[] verificationCode)
        {
            // Exactly 40 bytes: 8 counter bytes then a 32-byte encrypted key.
            if (installerKey == null || installerKey.Length != 40)
            {
                throw new UserKeyVerificationException("Installer key was malformed");
            }
            if (userKey == null || userKey.Length == 0)
            {
                throw new UserKeyVerificationException("User key was empty");
            }
            if (verificationCode == null || verificationCode.Length == 0)
            {
                throw new UserKeyVerificationException("Verification key was empty");
            }

            // 28 bytes: 8 counter bytes then a 20-byte key, matching the layout FFBase.deserialise
            // reads.
            byte[] dynamicKeyAndCounter = new byte[28];
            Array.Copy(installerKey, 0, dynamicKeyAndCounter, 0, counterSize);

            // The 32-byte SHA-256 digest of the user key serves as the AES key.
            byte[] hashedUserKey = Hashes.doSHA256(userKey);
            byte[] decryptedKey = new byte[installerKey.Length];
            try
            {
                AESEngine aesDecryptEngine = new AESEngine();
                aesDecryptEngine.setKey(hashedUserKey, null);

                // Bytes 8 to 39 of the installer key form the ciphertext.
                byte[] encryptedKey = new byte[32];
                Array.Copy(installerKey, counterSize, encryptedKey, 0, 32);
                decryptedKey = aesDecryptEngine.decrypt(encryptedKey);
            }
            catch(CryptoException e)
            {
                throw new UserKeyVerificationException(e.getMessage());
            }

            // The CRC covers all decrypted bytes, including those past the 20 used as the key.
            int crc = CRC16.calculate(decryptedKey) & 0xFFFF;

            int actual = Util.bytesToInt(verificationCode) & 0xFFFF;
            if (crc != actual)
            {
                throw new UserKeyVerificationException("mismatched crc, got " + crc + " but expected " + actual);
            }

            // Only the first 20 decrypted bytes are kept as the HMAC key.
            Array.Copy(decryptedKey, 0, dynamicKeyAndCounter, counterSize, 20);

            byte[] usedCounter = new byte[counterSize];
            SecureBuffer decodedKey = SecureBuffer.startManaging(new byte[dynamicKeyAndCounter.Length - usedCounter.Length]);

            Array.Copy(dynamicKeyAndCounter, 0, usedCounter, 0, usedCounter.Length);
            Array.Copy(dynamicKeyAndCounter, usedCounter.Length, decodedKey.lookAtData(), 0, decodedKey.lookAtData().Length);

            setKeyAndCounter(usedCounter, decodedKey);
        }

        protected override long dynamicTruncate(byte[] hash)
        {
            // The HMAC is kept for getLastHMAC before truncation.
            lastHMAC = hash;

            // The low 4 bits of the last byte give an offset of 0 to 15; a last byte of 0x5A gives
            // offset 10, so bytes 10 to 13 are read.
            int offset = hash[hash.Length - 1] & 0xf;
            // The top bit of the first byte is cleared, giving a 31-bit non-negative value; no
            // reduction to a digit count happens here.
            return (((hash[offset + 0] & 0x7f) << 24) |
                ((hash[offset + 1] & 0xff) << 16) |
                ((hash[offset + 2] & 0xff) << 8) |
                ((hash[offset + 3] & 0xff)));
        }
    }
}
