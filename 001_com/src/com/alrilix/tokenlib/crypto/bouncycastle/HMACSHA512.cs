using Org.BouncyCastle.Crypto.Digests;

namespace com.alrilix.tokenlib.crypto.bouncycastle {
	/// <summary>
	/// HMAC with SHA-512 (RFC 2104); the tag is 64 bytes.
	/// </summary>
	public class HMACSHA512 : IHMACEngine {
		public virtual byte[] getHMAC(byte[] key, byte[] text) {
			return HMACHelper.hmac(new Sha512Digest(), key, text);
		}

		public virtual int getMACLength() {
			return 64;
		}

		/// <summary>
		/// The plain SHA-512 digest of data, no key.
		/// </summary>
		public virtual byte[] getHash(byte[] data) {
			return HMACHelper.hash(new Sha512Digest(), data);
		}
	}
}
