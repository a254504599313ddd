namespace com.alrilix.port
{
    /// <summary>
    /// Should wrap and round up crypto functionality of the port - platform.
    /// crypt, sign etc.
    /// </summary>
    public interface CryptoProviderInterface
    {
        /// <summary>
        /// Keys pass as raw byte arrays, and their format is up to the platform implementation.
        /// </summary>
        byte[] generatePrivateKey();
        byte[] generatePublicKey(byte[] privateKey);
        byte[] signChallenge(byte[] privateKey, byte[] challenge);
        bool verifySignature(byte[] publicKey, byte[] challenge, byte[] signature);

        // isn't a signature operation, but would be more robust to move this job to the port
        byte[] sha512(byte[] data);   
    }
}
