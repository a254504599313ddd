/*
 * Returns digests of byte arrays via the bouncycastle HMACSHA256 and HMACSHA1 getHash methods.
 */
using com.alrilix.tokenlib.crypto.bouncycastle;

namespace com.alrilix.tokenlib.crypto {
	public class Hashes {
		public static byte[] doSHA256(byte[] data) {
			return new HMACSHA256().getHash(data);
		}

		public static byte[] doSHA1(byte[] data) {
			return new HMACSHA1().getHash(data);
		}
	}
}
