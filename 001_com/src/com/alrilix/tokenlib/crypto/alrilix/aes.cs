/*
 * Wraps a single CBC cipher built on AESLightEngine with a held key, offering block-aligned
 * encryption and decryption of whole byte arrays. setKey must run first; encrypt and decrypt call
 * checkKey and throw if no key of 16, 24 or 32 bytes is set. Each call resets and re-inits the
 * shared cipher, so chaining starts fresh every time and no state carries between calls except the
 * key. Plaintext is zero-padded to whole blocks, so decrypt returns the padded length, and callers
 * must trim it.
 */
using System;
using com.alrilix.tokenlib.crypto.bouncycastle;

namespace com.alrilix.tokenlib.crypto.alrilix {
	class SelectedAESEngine : AESLightEngine {
		public SelectedAESEngine() : base() {
		}
	}

	public class AESEngine {
		public const int BLOCK_SIZE = 16;

		private readonly CBCBlockCipher aes = new CBCBlockCipher(new SelectedAESEngine());
		
		private byte[] keyData;

		private void checkKey () {
			if (keyData == null) {
				throw new CryptoException("key == null");
			}
	
			if (keyData.Length != BLOCK_SIZE &&
				keyData.Length != 24 &&
				keyData.Length != 32) {
				throw new CryptoException("incorrect key length");
			}
		}

		public virtual void setKey(byte[] rawKey, byte[] salt)	{

			if (rawKey.Length > 32) {
				throw new CryptoException("Key too long");
			}

			// Valid AES key lengths pass as is; others are rounded up to the next multiple of 8
			// above the length, minimum 16, and zero-filled: 10 bytes gives 16, 17 gives 24, 25
			// gives 32.
			int len = (rawKey.Length == BLOCK_SIZE || rawKey.Length == 24 || rawKey.Length == 32)? rawKey.Length: Math.Max(BLOCK_SIZE, (rawKey.Length / 8 + 1) * 8);
			keyData = new byte[len];
			System.Array.Copy(rawKey, 0, keyData, 0, rawKey.Length);
			for(int i = rawKey.Length; i < len; i++) {
				keyData[i] = 0;
			}
			checkKey();		
		}

		public virtual byte[]	padPlainText(byte[] plainText) {

			byte[] ret;
			// Pads with zeros to the next block boundary: 20 bytes become 32, while 32 stay 32 and
			// empty input stays empty.
			if (plainText.Length % BLOCK_SIZE != 0) { //last chunk requires padding
				ret = new byte[(1 + plainText.Length / BLOCK_SIZE) * BLOCK_SIZE];
			} else {
				ret = new byte[plainText.Length];
			}
			System.Array.Copy(plainText, 0, ret, 0, plainText.Length);

			for(int i = plainText.Length; i < ret.Length; i++) {
				ret[i] = 0;
			}
			return ret;
		}
		
		public virtual byte[]	encrypt(byte[] plainText) {

			checkKey();
			aes.reset();
			byte[] padded_plainText = padPlainText(plainText);

			aes.init(true, keyData);
	
			byte[] cipherText = new byte[padded_plainText.Length];
	
			// Stepping by BLOCK_SIZE up to the unpadded length still reaches every padded block,
			// because the padded length is that length rounded up; 20 bytes process offsets 0 and
			// 16.
			for(int j=0; j < plainText.Length; j+=BLOCK_SIZE) {
				aes.processBlock(padded_plainText, j, cipherText, j);
			}

			return cipherText;
		}

		public virtual byte[]	decrypt(byte[] cipherText) {

			checkKey();
			aes.reset();

			// Only whole blocks can be decrypted, so callers such as CipherTextStealingWrapper
			// must rebuild a full last block first.
			if (cipherText.Length % BLOCK_SIZE != 0) {
				throw new CryptoException("Invalid cipher text length");
			}
	
			byte[] ret = new byte[cipherText.Length];
	
			aes.init(false, keyData);
	
			for(int j=0; j < cipherText.Length; j+=BLOCK_SIZE) {
				aes.processBlock(cipherText, j, ret, j);
			}

			return ret;
		}

	}

}
