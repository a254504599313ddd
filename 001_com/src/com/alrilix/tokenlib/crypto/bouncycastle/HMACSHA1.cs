/*
 * Binds HMACDigestEngine to SHA-1, which gives 20-byte MACs and hashes.
 */
using Org.BouncyCastle.Crypto.Digests;

namespace com.alrilix.tokenlib.crypto.bouncycastle {
	public class HMACSHA1 : HMACDigestEngine {
		public HMACSHA1() : base(() => new Sha1Digest()) {
		}
	}
}
