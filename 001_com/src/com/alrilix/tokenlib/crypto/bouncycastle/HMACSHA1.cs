using Org.BouncyCastle.Crypto.Digests;

namespace com.alrilix.tokenlib.crypto.bouncycastle {
	/// <summary>
	/// HMAC with SHA-1 (RFC 2104); the tag is 20 bytes.
	/// </summary>
	public class HMACSHA1 : IHMACEngine {
		public virtual byte[] getHMAC(byte[] key, byte[] text) {
			return HMACHelper.hmac(new Sha1Digest(), key, text);
		}

		public virtual int getMACLength() {
			return 20;
		}

		/// <summary>
		/// The plain SHA-1 digest of data, no key.
		/// </summary>
		public virtual byte[] getHash(byte[] data) {
			return HMACHelper.hash(new Sha1Digest(), data);
		}
	}
}
