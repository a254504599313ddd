/*
 * Holds an HMAC key and a 64-bit counter and turns them into one-time values by HMAC plus
 * truncation. Subclasses fill key and counter either in generate, from provisioning inputs, or
 * through setKeyAndCounter and deserialise, from stored state. Each getAutoOTP or getResponse call
 * uses the current counter and then advances it by one. The key lives in a SecureBuffer the
 * instance owns until destroyData or destroyDataLate.
 */
using com.alrilix.tokenlib.storage;
using com.alrilix.tokenlib.utils;
using System;

namespace com.alrilix.tokenlib.authentication.hotp.ff
{
    public abstract class FFBase : IOTPGenerator
    {
        /// <summary>
        /// Null until setKeyAndCounter runs; getSharedSecret and OTP generation need it set.
        /// </summary>
        private SecureBuffer staticKey;
        /// <summary>
        /// Counter as a long, converted to and from 8 bytes with Util helpers.
        /// </summary>
        private long dynamicKey;
        protected const int counterSize = 8;

        private readonly crypto.IHMACEngine HMACEngine;
        public abstract void generate(byte[] installerKey, byte[] userKey, byte[] verificationCode);

        public FFBase(crypto.IHMACEngine HMACEngine)
        {
            this.HMACEngine = HMACEngine;
        }

        protected crypto.IHMACEngine GetEngine()
        {
            return HMACEngine;
        }

        /// <summary>
        /// Takes ownership of key_sink and destroys it. An existing staticKey is reused only when
        /// it has the new key's length.
        /// </summary>
        public virtual void setKeyAndCounter(byte[] counter, SecureBuffer key_sink)
        {
            try
            {
                // The counter is read before the key is checked, so a failing conversion still
                // reaches the finally and destroys key_sink.
                dynamicKey = com.alrilix.tokenlib.utils.Util.bytesToLong(counter);
                int keyLength = key_sink.lookAtData().Length;

                if (staticKey == null || staticKey.lookAtData()?.Length != keyLength)
                {
                    if (staticKey != null)
                    {
                        staticKey.destroyData();
                    }

                    staticKey = SecureBuffer.startManaging(new byte[keyLength]);
                }

                System.Array.Copy(key_sink.lookAtData(), 0, staticKey.lookAtData(), 0, keyLength);
            }
            finally
            {
                key_sink.destroyData();
            }
        }

        /// <summary>
        /// Expects the layout counter then key: the first 8 bytes become the counter and the rest
        /// the key. A 28-byte input gives a 20-byte key.
        /// </summary>
        public virtual void deserialise(byte[] keyAndCounter)
        {
            GetEngine();
            byte[] counter = new byte[FFBase.counterSize];
            System.Array.Copy(keyAndCounter, 0, counter, 0, FFBase.counterSize);
            SecureBuffer key = SecureBuffer.startManaging(new byte[keyAndCounter.Length - FFBase.counterSize]);
            try
            {
                System.Array.Copy(keyAndCounter, FFBase.counterSize, key.lookAtData(), 0, key.lookAtData().Length);
                setKeyAndCounter(counter, key);
            }
            finally
            {
                key.destroyData();
            }
        }

        public virtual SecureBuffer getSharedSecret()
        {
            // Returns a copy, so the caller's buffer can be destroyed without touching staticKey.
            return SecureBuffer.startManagingCopy(staticKey.lookAtData());
        }

        public virtual byte[] getCounter()
        {
            return com.alrilix.tokenlib.utils.Util.longToBytes(dynamicKey);
        }

        public virtual long getAutoOTP()
        {
            // Post-increment: with dynamicKey 5 the HMAC covers the bytes of 5 and dynamicKey
            // becomes 6.
            return generateOTP(Util.longToBytes(dynamicKey++));
        }

        public virtual long getResponse(byte[] challenge)
        {
            // Message is the 8 counter bytes followed by the challenge; a 4-byte challenge gives a
            // 12-byte message. The counter advances just as in getAutoOTP.
            byte[] message = new byte[counterSize + challenge.Length];
            System.Array.Copy(com.alrilix.tokenlib.utils.Util.longToBytes(dynamicKey++), 0, message, 0, counterSize);
            System.Array.Copy(challenge, 0, message, counterSize, challenge.Length);

            return generateOTP(message);
        }

        private long generateOTP(byte[] message)
        {
            byte[] hash = GetEngine().getHMAC(staticKey.lookAtData(), message);
            return dynamicTruncate(hash);
        }

        /// <summary>
        /// Builds a non-negative 63-bit value from 8 bytes of the HMAC, starting at an offset taken
        /// from the low 5 bits of the last byte.
        /// </summary>
        protected virtual long dynamicTruncate(byte[] bytes)
        {
            int offset = bytes[bytes.Length - 1] & 31;
            long bin_code = 0;
            for (int i = offset; i < offset + 8; i++)
            {
                // Masking the first byte to 7 bits keeps the top bit of the long clear, so the
                // result is never negative.
                int mask = (i == offset) ? 127 : 255;
                // Indexes wrap modulo length minus one. For a 32-byte HMAC with offset 30, the
                // bytes read are 30, 0, 1, 2, 3, 4, 5 and 6.
                bin_code = (bin_code << 8) + (bytes[i % (bytes.Length - 1)] & mask);
            }

            return bin_code;
        }

        public virtual void destroyData()
        {
            destroyDataInternal();
        }

        public virtual void destroyDataLate()
        {
            destroyDataInternalLate();
        }

        protected virtual void finalize()
        {
            destroyDataInternalLate();
        }

        private void destroyDataInternal()
        {
            if (staticKey != null)
            {
                staticKey.destroyData();
            }
        }

        private void destroyDataInternalLate()
        {
            if (staticKey != null)
            {
                staticKey.destroyDataLate();
            }
        }
    }
}
