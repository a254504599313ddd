/*
 * Binds HMACDigestEngine to SHA-512, which gives 64-byte MACs and hashes.
 */
using Org.BouncyCastle.Crypto.Digests;

namespace com.alrilix.tokenlib.crypto.bouncycastle {
	public class HMACSHA512 : HMACDigestEngine {
		public HMACSHA512() : base(() => new Sha512Digest()) {
		}
	}
}
