using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;

namespace com.alrilix.tokenlib.crypto.bouncycastle {
	/// <summary>
	/// The shared part of HMACSHA1, HMACSHA256 and HMACSHA512.
	/// </summary>
	internal static class HMACHelper {
		public static byte[] hmac(Org.BouncyCastle.Crypto.IDigest digest, byte[] key, byte[] text) {
			HMac mac = new HMac(digest);
			mac.Init(new KeyParameter(key));
			mac.BlockUpdate(text, 0, text.Length);
			byte[] ret = new byte[mac.GetMacSize()];
			mac.DoFinal(ret, 0);
			return ret;
		}

		public static byte[] hash(Org.BouncyCastle.Crypto.IDigest digest, byte[] data) {
			digest.BlockUpdate(data, 0, data.Length);
			byte[] ret = new byte[digest.GetDigestSize()];
			digest.DoFinal(ret, 0);
			return ret;
		}
	}
}
