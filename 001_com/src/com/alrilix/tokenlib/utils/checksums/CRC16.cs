namespace com.alrilix.tokenlib.utils.checksums
{
	public class CRC16
	{
		private const int POLYNOMIAL = 0x1021; // CRC-CCITT polynomial.
		private static readonly short INIT = unchecked((short) 0xFFFF); // Initial Value.

		private static readonly short[] crcTable = new short[256];
		private static short crc = INIT;

		/// <summary>
		/// Calculate a CRC16 for the given byte array.
		/// </summary>
		public static short calculate(byte[] bytes)
		{
			// The result is signed, so CRCs above 0x7FFF come back negative. The running value
			// is shared, so one calculation runs at a time.
			lock (crcTable)
			{
				reset();
				update(bytes);
				return crc;
			}
		}

		static CRC16()
		{
			for (int i = 0; i < 256; i++)
			{
				// Entry i is the MSB-first CRC of byte i under 0x1021, so update handles one byte
				// per lookup.
				int crc = (i & 0xFF) << 8;

				for (int j = 8; j > 0; j--)
				{
					if ((crc & 0x8000) != 0)
					{
						crc = ((crc << 1) ^ POLYNOMIAL);
					}
					else
					{
						crc <<= 1;
					}
				}

				crcTable[i] = (short) crc;
			}
		}

		/// <summary>
		/// Update the CRC-16 value with the given byte array.
		/// </summary>
		private static void update(byte[] buffer)
		{
			for (int i = 0; i < buffer.Length; i++)
			{
				// Masking with 0xFF removes the sign bits that crc >> 8 brings in from a negative
				// short.
				int tmp = buffer[i] ^ (crc >> 8);
				crc = (short) (crcTable[tmp & 0xFF] ^ (crc << 8));
			}
		}

		/// <summary>
		/// Reset the CRC-16.
		/// </summary>
		private static void reset()
		{
			crc = INIT;
		}

	}
}
