/*
 * Binds HMACDigestEngine to SHA-256, which gives 32-byte MACs and hashes.
 */
using Org.BouncyCastle.Crypto.Digests;

namespace com.alrilix.tokenlib.crypto.bouncycastle {
	public class HMACSHA256 : HMACDigestEngine {
		public HMACSHA256() : base(() => new Sha256Digest()) {
		}
	}
}
