using System;

namespace com.alrilix.tokenlib.utils.codecs
{
	public class StringEncoder
	{
		/// <summary>
		/// Encodes a non-negative long into a string of exactly nrCharacters characters,
		/// most significant character first, padded with alphabet[0].
		/// </summary>
		/// <exception cref="StringEncodingException">
		///             if nr is negative or the alphabet is empty </exception>
		public static string encodeFromAlphabet(long nr, string alphabet, int nrCharacters)
		{
			if (nr < 0)
			{
				throw new StringEncodingException("Value must be >= 0");
			}
			if (alphabet.Length == 0)
			{
				throw new StringEncodingException("Empty alphabet");
			}
			
			char[] characters = new char[nrCharacters];

			// Fills digits from the right and keeps only the low nrCharacters digits: 37 with
			// alphabet "0123456789" and 3 characters gives "037".
			for (int i = 0; i < nrCharacters; i++)
			{
				int which = (int)(nr % alphabet.Length);
				nr /= alphabet.Length;

				characters[nrCharacters - 1 - i] = alphabet[which];
			}

			return new string(characters);
		}

		/// <summary>
		/// Decodes a ASCII string into a long integer
		/// </summary>
		public static long decodeASCII(string encoded)
		{
			// Big-endian bytes of the UTF-8 form: "AB" gives 0x4142. Only the last 8 bytes survive
			// the shifts.
			byte[] characters = System.Text.Encoding.UTF8.GetBytes(encoded);

			long nr = 0;
			int pos;
			for (pos = 0; pos < characters.Length; pos++)
			{
				nr = (nr << 8) + characters[pos];
			}
			return nr;
		}

		/// <summary>
		/// Decodes a string to an integer representation, the string must not be
		/// longer than 8 bytes (64bits)
		/// </summary>
		/// <exception cref="StringEncodingException">
		///             if any of the characters in the input string in not in the
		///             defined alphabet </exception>
		public static long decodeFromAlphabet(string encoded, string alphabet)
		{
			long nr = 0;
			for (int i = 0; i < encoded.Length; i++)
			{
				int letter = alphabet.IndexOf(encoded[i]);
				if (letter == -1)
				{
					throw new StringEncodingException("Invalid position");
				}
				// Inverse of encodeFromAlphabet: "037" gives 37. A character that appears twice in
				// the alphabet decodes as its first position.
				nr = nr * alphabet.Length + letter;
			}
			return nr;
		}
	}
}
