/*
 * Encrypts and decrypts data of any length above one block without growing it, using AESEngine for
 * CBC over zero-padded blocks and then swapping the last two cipher blocks and cutting the result
 * back to the input length. encrypt pads short input, encrypts, swaps and truncates. decrypt
 * rebuilds the cut-off tail of the last block from a lone decryption of the block before it, swaps
 * back and decrypts the whole. Scratch buffers that hold full cipher or plain output are zeroed
 * before returning.
 */
using System;

namespace com.alrilix.tokenlib.crypto {

	public class CipherTextStealingWrapper {
	
		/// <summary>
		/// Exchanges the final two blockSize-sized blocks in place; bytes must hold at least two
		/// blocks.
		/// </summary>
		private static void swapLastBlocks(byte[] bytes, int blockSize) {

			byte[] penultimateBlock = new byte[blockSize];
			System.Array.Copy(bytes, bytes.Length - 2 * blockSize, penultimateBlock, 0, blockSize);
	
			byte[] lastBlock = new byte[blockSize];
			System.Array.Copy(bytes, bytes.Length - blockSize, lastBlock, 0, blockSize);

			System.Array.Copy(lastBlock, 0, bytes, bytes.Length - 2 * blockSize, blockSize);
			System.Array.Copy(penultimateBlock, 0, bytes, bytes.Length - blockSize, blockSize);
		}

		public static byte[] decrypt(byte[] encryptedData, alrilix.AESEngine cryptoEngine) {

			const int blockSize = alrilix.AESEngine.BLOCK_SIZE;
	
			// At least one byte beyond a full block is required, because the method needs a
			// penultimate block to work with.
			if (encryptedData == null || cryptoEngine == null || encryptedData.Length <= blockSize) {
				throw new CryptoException("Invalid ciphertext");
			}

			// Rounds the block count up, so for 20 bytes with 16-byte blocks this gives 2.
			int cipherTextBlocksCount = encryptedData.Length % blockSize == 0 ? encryptedData.Length / blockSize : encryptedData.Length / blockSize + 1;

			byte[] penultimateBlock = new byte[blockSize];
			System.Array.Copy(encryptedData, (cipherTextBlocksCount - 2) * blockSize, penultimateBlock, 0, blockSize);

			byte[] decryptedPenultimate = cryptoEngine.decrypt(penultimateBlock);
	
			byte[] cipherTextWithTruncatedLastBlock = new byte[cipherTextBlocksCount * blockSize];
			System.Array.Copy(encryptedData, 0, cipherTextWithTruncatedLastBlock, 0, encryptedData.Length);
	
			// Number of bytes the last block lost in encryption: for 20 bytes, 32 - 20 = 12; for
			// an exact multiple of the block size it is 0 and nothing is copied.
			int padLen = cipherTextWithTruncatedLastBlock.Length - encryptedData.Length;
			// Fills the missing tail of the last block with the matching tail of the lone
			// decryption of the penultimate block (bytes 4..15 into 20..31 in the 20-byte case).
			System.Array.Copy(decryptedPenultimate, blockSize - padLen, cipherTextWithTruncatedLastBlock, cipherTextWithTruncatedLastBlock.Length - padLen, padLen);

			// Undoes the swap done by encrypt, putting the blocks back in CBC order before the
			// full decryption.
			swapLastBlocks(cipherTextWithTruncatedLastBlock, blockSize);

			byte[] tmp = cryptoEngine.decrypt(cipherTextWithTruncatedLastBlock);
			byte[] ret = null;
			try {
				ret = new byte[encryptedData.Length];
				System.Array.Copy(tmp, 0, ret, 0, ret.Length);
			}
			finally {
				for (int i = 0; i < tmp.Length; ++i) {
					tmp[i] = 0;	
				}
			}
			return ret;
		}
		
		public static byte[] encrypt(byte[] plainText, alrilix.AESEngine cryptoEngine) {
	
			if (plainText == null || cryptoEngine == null) {
				throw new CryptoException("Invalid plaintext");
			}

			const int blockSize = alrilix.AESEngine.BLOCK_SIZE;
			// Input of one block or less is zero-filled to 20 bytes so the output spans two blocks
			// and the swap has a penultimate block; the ciphertext is then 20 bytes long.
			if (plainText.Length <= blockSize) {
				byte[] tmp = new byte[20];
				System.Array.Copy(plainText, tmp, plainText.Length);
				plainText = tmp;
			}
	
			byte[] cipherTextWithTruncatedLastBlock = cryptoEngine.encrypt(plainText);
			byte[] ret = null;
			try {
				// After the swap the full final block sits second to last and the block that is
				// cut short comes last, so truncating drops only bytes that decrypt can rebuild.
				swapLastBlocks(cipherTextWithTruncatedLastBlock, blockSize);
	
				ret = new byte[plainText.Length];
				System.Array.Copy(cipherTextWithTruncatedLastBlock, 0, ret, 0, ret.Length);
			}
			finally {
				for (int i = 0; i < cipherTextWithTruncatedLastBlock.Length; ++i) {
					cipherTextWithTruncatedLastBlock[i] = 0;	
				}
			}
			return ret;
		}
	}
}
