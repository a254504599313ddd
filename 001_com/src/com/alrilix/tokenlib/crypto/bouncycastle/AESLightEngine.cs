using System;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace com.alrilix.tokenlib.crypto.bouncycastle {
	/// <summary>
	/// Plain AES (ECB, one 16-byte block at a time) over BouncyCastle's AesLightEngine. Keys of
	/// 16, 24 or 32 bytes. Errors (bad key, use before init, short buffers) come out as
	/// CryptoException.
	/// </summary>
	public class AESLightEngine : IAESEngine {
		private readonly AesLightEngine engine = new AesLightEngine();

		public AESLightEngine() {
		}

		public virtual void init(bool encrypting, byte[] key) {
			try {
				engine.Init(encrypting, new KeyParameter(key));
			} catch (Exception e) {
				throw new CryptoException(e.Message);
			}
		}

		public virtual void reset() {
			engine.Reset();
		}

		/// <summary>
		/// Returns the block size, 16.
		/// </summary>
		public virtual int processBlock(byte[] inBuf, int inOff, byte[] outBuf, int outOff) {
			try {
				return engine.ProcessBlock(inBuf, inOff, outBuf, outOff);
			} catch (Exception e) {
				throw new CryptoException(e.Message);
			}
		}
	}
}
