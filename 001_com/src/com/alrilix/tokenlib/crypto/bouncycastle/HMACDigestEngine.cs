/*
 * Computes HMACs and plain hashes with the BouncyCastle digest that a subclass supplies, creating
 * a new digest for every call.
 */
using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;

namespace com.alrilix.tokenlib.crypto.bouncycastle {
	/// <summary>
	/// HMAC (RFC 2104) over the digest that the subclass names; getHash is the plain digest.
	/// </summary>
	public abstract class HMACDigestEngine : IHMACEngine {
		/// <summary>
		/// A factory, so each call gets a fresh digest and no state is shared between calls.
		/// </summary>
		private readonly Func<IDigest> newDigest;

		protected HMACDigestEngine(Func<IDigest> newDigest) {
			this.newDigest = newDigest;
		}

		public virtual byte[] getHMAC(byte[] key, byte[] text) {
			HMac mac = new HMac(newDigest());
			mac.Init(new KeyParameter(key));
			mac.BlockUpdate(text, 0, text.Length);
			byte[] ret = new byte[mac.GetMacSize()];
			mac.DoFinal(ret, 0);
			return ret;
		}

		public virtual int getMACLength() {
			// Builds a digest only to read its size: 20 bytes for SHA-1, 32 for SHA-256 and 64 for
			// SHA-512.
			return newDigest().GetDigestSize();
		}

		public virtual byte[] getHash(byte[] data) {
			IDigest digest = newDigest();
			digest.BlockUpdate(data, 0, data.Length);
			byte[] ret = new byte[digest.GetDigestSize()];
			digest.DoFinal(ret, 0);
			return ret;
		}
	}
}
