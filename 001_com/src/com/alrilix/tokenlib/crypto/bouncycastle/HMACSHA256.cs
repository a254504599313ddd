using Org.BouncyCastle.Crypto.Digests;

namespace com.alrilix.tokenlib.crypto.bouncycastle {
	/// <summary>
	/// HMAC with SHA-256 (RFC 2104); the tag is 32 bytes.
	/// </summary>
	public class HMACSHA256 : IHMACEngine {
		public virtual byte[] getHMAC(byte[] key, byte[] text) {
			return HMACHelper.hmac(new Sha256Digest(), key, text);
		}

		public virtual int getMACLength() {
			return 32;
		}

		/// <summary>
		/// The plain SHA-256 digest of data, no key.
		/// </summary>
		public virtual byte[] getHash(byte[] data) {
			return HMACHelper.hash(new Sha256Digest(), data);
		}
	}
}
