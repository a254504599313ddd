using System;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace com.alrilix.tokenlib.crypto.bouncycastle {
	/// <summary>
	/// CBC over an IAESEngine, using BouncyCastle's CbcBlockCipher. The IV is all zeros and the
	/// chain restarts from it on every init and reset, so each message is encrypted on its own
	/// (CipherTextStealingWrapper relies on a lone block decrypting as plain AES).
	/// </summary>
	public class CBCBlockCipher : IAESEngine {
		private const int BLOCK_SIZE = 16;

		private readonly CbcBlockCipher cbc;

		public CBCBlockCipher(IAESEngine engine) {
			cbc = new CbcBlockCipher(new EngineAdapter(engine));
		}

		public virtual void init(bool encrypting, byte[] key) {
			try {
				cbc.Init(encrypting, new ParametersWithIV(new KeyParameter(key), new byte[BLOCK_SIZE]));
			} catch (CryptoException) {
				throw;
			} catch (Exception e) {
				throw new CryptoException(e.Message);
			}
		}

		public virtual void reset() {
			cbc.Reset();
		}

		/// <summary>
		/// Returns the block size, 16.
		/// </summary>
		public virtual int processBlock(byte[] inBuf, int inOff, byte[] outBuf, int outOff) {
			try {
				return cbc.ProcessBlock(inBuf, inOff, outBuf, outOff);
			} catch (CryptoException) {
				throw;
			} catch (Exception e) {
				throw new CryptoException(e.Message);
			}
		}

		/// <summary>
		/// Lets BouncyCastle's CBC mode drive an IAESEngine.
		/// </summary>
		private class EngineAdapter : Org.BouncyCastle.Crypto.IBlockCipher {
			private readonly IAESEngine engine;

			public EngineAdapter(IAESEngine engine) {
				this.engine = engine;
			}

			public string AlgorithmName {
				get { return "AES"; }
			}

			public bool IsPartialBlockOkay {
				get { return false; }
			}

			public int GetBlockSize() {
				return BLOCK_SIZE;
			}

			public void Init(bool forEncryption, Org.BouncyCastle.Crypto.ICipherParameters parameters) {
				engine.init(forEncryption, ((KeyParameter)parameters).GetKey());
			}

			public int ProcessBlock(byte[] inBuf, int inOff, byte[] outBuf, int outOff) {
				return engine.processBlock(inBuf, inOff, outBuf, outOff);
			}

			public void Reset() {
				engine.reset();
			}
		}
	}
}
