/*
 * Declares an OTP generator that holds a shared secret in a SecureBuffer together with a counter.
 * It produces automatic codes and challenge responses, and can destroy its data now or later.
 */
using com.alrilix.tokenlib.utils;

namespace com.alrilix.tokenlib.authentication.hotp
{
    public interface IOTPGenerator
    {
        SecureBuffer getSharedSecret();
        byte[] getCounter();
        void setKeyAndCounter(byte[] counter, SecureBuffer key_sink);

        void generate(byte[] installerKey, byte[] userKey, byte[] verificationCode);
        void deserialise(byte[] keyAndCounter);
        long getAutoOTP();
        long getResponse(byte[] challenge);
        void destroyData();
        void destroyDataLate();
    }
}
