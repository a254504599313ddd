/*
 * Derives an AES key from a PIN by SHA-256 over its UTF-8 bytes and hands out one AES engine set
 * to that key. It also computes a Verhoeff check digit for a PIN, with -1 for an empty PIN.
 */
using com.alrilix.tokenlib.crypto.alrilix;
using com.alrilix.tokenlib.crypto;
using com.alrilix.tokenlib.utils.checksums;
using System;
using System.Text;

namespace com.alrilix.tokenlib.storage
{
    public class DeviceKey
    {
        /// <summary>
        /// One engine per instance; getEncryptionEngine rekeys and returns this same object on
        /// every call.
        /// </summary>
        private readonly AESEngine aesEngine = new AESEngine();
        private const int EMPTY_PIN_CHECK_DIGIT = -1;

        private byte[] key;

        public virtual AESEngine getEncryptionEngine()
        {
            // The key is reapplied on each call, so a later setEncryptionPin takes effect the next
            // time the engine is fetched; before any PIN is set the key is null.
            aesEngine.setKey(key, null);
            return aesEngine;
        }

        /// <summary>
        /// A null PIN throws NullReferenceException from pin.Length.
        /// </summary>
        public static int getCheckDigit(String pin)
        {
            return pin.Length == 0
                       ? EMPTY_PIN_CHECK_DIGIT
                       : VerhoeffChecker.calculateCheckDigit(pin);
        }

        public virtual void setEncryptionPin(String pin)
        {
            byte[] pinHash = Hashes.doSHA256(Encoding.UTF8.GetBytes(pin));
            key = new byte[pinHash.Length];
            Array.Copy(pinHash, 0, key, 0, pinHash.Length);
        }
    }
}
