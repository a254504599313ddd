/*
 * Defines how a token's secret, counter and settings are read and written, leaving raw storage to
 * subclasses through the abstract hooks. Settings are read by key with built-in defaults that
 * match the generator factory. getSharedSecret and setSharedSecret together hide the SecretLength
 * setting: bytes past that length are filled with random bytes when stored and read back as
 * zeroes. Both take ownership of the buffers they handle and destroy them on every path.
 */
using com.alrilix.tokenlib.utils;
using System;
using System.Linq;

namespace com.alrilix.tokenlib.authentication.hotp
{
    public abstract class TokenStatePersistencePolicy
    {
        /// <summary>
        /// Set once in the constructor and used by subclasses as the storage key.
        /// </summary>
        protected readonly String tokenId;

        public abstract String[] getChallengeFields();
        public abstract TokenStatePersistencePolicy.CounterWithValidity getCounter();
        public abstract void setCounter(byte[] counter);

        protected abstract SecureBuffer getRawSharedSecret();
        protected abstract void setRawSharedSecret(SecureBuffer sharedSecret_sink);
        protected abstract String getStringWithDefault(string keyName, string defaultValue);

        protected TokenStatePersistencePolicy(string tokenId)
        {
            this.tokenId = tokenId;
        }

        public virtual string getTokenId()
        {
            return tokenId;
        }

        public virtual string getWhitelist()
        {
            // The default allows only decimal digits.
            return getStringWithDefault("Whitelist", "0123456789");
        }

        public virtual int getOTPLength()
        {
            // The AutoLength value, defaulting to "6", is passed as the fallback for Length, so a
            // Length setting takes precedence over AutoLength.
            string lengthAsString = getStringWithDefault("AutoLength", "6");
            lengthAsString = getStringWithDefault("Length", lengthAsString);

            // A null setting throws FormatException; text that is not a number throws from
            // Convert.ToInt32 below.
            if (lengthAsString == null)
            {
                throw new FormatException(lengthAsString);
            }

            return Convert.ToInt32(lengthAsString);
        }

        public virtual int getTimeStep()
        {
            // Defaults to 30; TimeBasedPersistedOTP divides by this value, so it must be positive.
            string timeStepAsString = getStringWithDefault("TimeStep", "30");

            if (timeStepAsString == null)
            {
                throw new FormatException(timeStepAsString);
            }

            return Convert.ToInt32(timeStepAsString);
        }

        public virtual string getAlgorithmType()
        {
            // "OATH" and "sha1" defaults are the names OTPGeneratorFactory and HOTPOATHGenerator
            // accept.
            return getStringWithDefault("Type", "OATH");
        }

        public virtual string getHashAlgorithm()
        {
            return getStringWithDefault("HashAlgorithm", "sha1");
        }


        public virtual long getSecondsSinceEpoch()
        {
            // Whole milliseconds since the Unix epoch are divided by 1000 with integer division,
            // so fractions of a second are dropped.
            return (long)(DateTime.UtcNow - new DateTime(1970,1,1, 0,0,0, DateTimeKind.Utc)).TotalMilliseconds/1000L;
        }

        /// <summary>
        /// Returns a new buffer the caller owns, the same length as the stored secret, with every
        /// byte at or past SecretLength set to zero. For a stored 20-byte secret and SecretLength
        /// 16, bytes 16 to 19 come back as zero; with SecretLength -1 the whole secret is returned
        /// unchanged.
        /// </summary>
        public virtual SecureBuffer getSharedSecret()
        {
            SecureBuffer unpaddedSharedSecret = getRawSharedSecret();

            try
            {
                int secretLength = getSecretLength();
                // -1 means the setting is missing or unreadable, and the full stored length is
                // used.
                if (secretLength == -1)
                {
                    secretLength = unpaddedSharedSecret.lookAtData().Length;
                }

                SecureBuffer paddedSharedSecret = SecureBuffer.startManaging(new byte[unpaddedSharedSecret.lookAtData().Length]);

                try
                {
                    // A SecretLength larger than the stored secret keeps every byte, since the
                    // loop runs only over the stored length.
                    for (int i = 0; i < paddedSharedSecret.lookAtData().Length; ++i)
                    {
                        paddedSharedSecret.lookAtData()[i] = i < secretLength
                                                                     ? unpaddedSharedSecret.lookAtData()[i]
                                                                     : (byte)0;
                    }

                    // releaseData hands the bytes to a new buffer before the finally block
                    // destroys the working buffer, so the returned copy survives.
                    return SecureBuffer.startManaging(paddedSharedSecret.releaseData());
                }
                finally
                {
                    paddedSharedSecret.destroyData();
                }
            }
            finally
            {
                unpaddedSharedSecret.destroyData();
            }
        }

        /// <summary>
        /// Copies the caller's secret, fills any zero tail past SecretLength with random bytes,
        /// then stores it; the caller's buffer is destroyed in every case.
        /// </summary>
        public virtual void setSharedSecret(SecureBuffer sharedSecret_sink)
        {
            try
            {
                SecureBuffer fullSharedSecret = SecureBuffer.startManaging(new byte[sharedSecret_sink.lookAtData().Length]);

                try
                {
                    Array.Copy(sharedSecret_sink.lookAtData(), 0, fullSharedSecret.lookAtData(), 0, sharedSecret_sink.lookAtData().Length);

                    int secretLength = getSecretLength();
                    // Random fill happens only when SecretLength lies within the secret and every
                    // byte from there on is zero. For a 20-byte secret with SecretLength 16 and
                    // zero bytes 16 to 19, those four bytes are replaced; with -1, a length of 20
                    // or more, or a nonzero tail, the secret is stored as given.
                    if (0 <= secretLength && secretLength < fullSharedSecret.lookAtData().Length
                        && remainderAreZeroes(fullSharedSecret.lookAtData(), secretLength))
                    {
                        byte[] remainder = new byte[fullSharedSecret.lookAtData().Length - secretLength];

                        // getSharedSecret zeroes these bytes again on read, so the random fill
                        // never reaches callers.
                        PRNG.getBytes(remainder);
                        Array.Copy(
                            remainder,
                            0,
                            fullSharedSecret.lookAtData(),
                            secretLength, // dst
                            remainder.Length);
                    }

                    setRawSharedSecret(fullSharedSecret);
                }
                finally
                {
                    fullSharedSecret.destroyData();
                }
            }
            finally
            {
                sharedSecret_sink.destroyData();
            }
        }

        /// <summary>
        /// Returns true when from is at or past the end of the array.
        /// </summary>
        private bool remainderAreZeroes(byte[] bytes, int from)
        {
            for (int i = from; i < bytes.Length; ++i)
            {
                if (bytes[i] != 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Turns a missing or non-numeric SecretLength into -1, which both shared secret methods
        /// treat as using the full length.
        /// </summary>
        private int getSecretLength()
        {
            try
            {
                string lengthAsString = getStringWithDefault("SecretLength", "-1");

                if (lengthAsString == null)
                {
                    throw new FormatException(lengthAsString);
                }

                return Convert.ToInt32(lengthAsString);
            }
            catch (FormatException)
            {
                return -1;
            }
        }

        /// <summary>
        /// Counter bytes plus an optional time window; the window is set only by
        /// TimeBasedPersistedOTP.
        /// </summary>
        public class CounterWithValidity
        {
            public byte[] counter;
            public DateTime? validityBegin;
            public DateTime? validityEnd;
        }
    }
}
