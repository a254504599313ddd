namespace com.alrilix.tokenlib.crypto.bouncycastle
{
    public interface IAESEngine
    {
        /// <summary>
        /// Must be called before processBlock. The flag picks encryption or decryption with the
        /// given key.
        /// </summary>
        void init(bool encrypting, byte[] key);
        void reset();
        /// <summary>
        /// AES works on 16-byte blocks, so both arrays need 16 bytes available from their offsets.
        /// </summary>
        int processBlock(byte[] inBuf, int inOff, byte[] outBuf,
            int outOff);
        // returns int A positive or zero(NB: Not the same count value as the Java crypto library returns) value - the number of bytes decrypted.<br> A negative value
        // - some error occurred - see implementations of setAndValidatePadding(byte[] in, int inOff, int len) for error codes returned.
    }
}
