namespace com.alrilix.tokenlib.crypto
{
    /// <summary>
    /// This interface defines the methods required for a HMAC engine.
    /// </summary>
    public interface IHMACEngine
    {
        byte[] getHMAC(byte[] key, byte[] text);
        /// <summary>
        /// Byte length of the tag from getHMAC. For an engine built on SHA-1, this is 20.
        /// </summary>
        int getMACLength();
        byte[] getHash(byte[] data);
    }
}
