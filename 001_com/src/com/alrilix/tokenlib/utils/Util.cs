using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace com.alrilix.tokenlib.utils
{

	using Base64 = com.alrilix.tokenlib.utils.codecs.Base64;

	public class Util
	{

		private static string[] hexAlphabet = new string[]{"0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "a", "b", "c", "d", "e", "f"};
		/// <summary>
		/// Checks if two byte arrays are equal or not.
		/// </summary>
		/// <param name="left">   One of the byte arrays </param>
		/// <param name="right">  The other byte array </param>
		/// <returns> True if they are equal, else false </returns>
		public static bool areByteArraysEqual(byte[] left, byte[] right)
		{
			// If either (but not both) are null, they are not equal
			if (left == null ^ right == null)
			{
				return false;
			}

			// If they are both null, they are equal
			if (left == null && right == null)
			{
				return true;
			}

			// If they have different lengths, they are not equal
			if (left.Length != right.Length)
			{
				return false;
			}

			// Check the byte arrays content byte by byte.
			for (int i = 0; i < left.Length; i++)
			{
				if (left[i] != right[i])
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Converts a byte string to a boolean, the bytes MUST have size 1, containing
		/// either 0 or 1
		/// </summary>
		public static bool bytesToBoolean(byte[] bytes)
		{
			// Any length other than 1, or any value but 0x01, gives false, e.g. {0x02}.
			return bytes.Length == 1 && bytes[0] == 0x01;
		}

		/// <summary>
		/// Converts a byte string to a (signed) integer, the bytes MUST have size 4
		/// </summary>
		public static int bytesToInt(byte[] bytes)
		{
			return bytesToInt(bytes, 0);
		}

		/// <summary>
		/// Converts a byte string to a (signed) integer, the bytes MUST have size 4
		/// </summary>
		public static int bytesToInt(byte[] bytes, int pos)
		{
			int value = 0;
			for (int i = 0; i < 4; i++)
			{
				// Big-endian: {0x00, 0x00, 0x01, 0x02} gives 258; a first byte of 0x80 or above
				// gives a negative value. Needs pos + 4 <= bytes.Length.
				value = (value << 8) + (bytes[i + pos] & 0xFF);
			}

			return value;
		}

		/// <summary>
		/// Converts a byte string to a (signed) long, the bytes MUST have size 8
		/// </summary>
		public static long bytesToLong(byte[] bytes)
		{
			long value = 0L;
			for (int i = 0; i < 8; i++)
			{
				// Big-endian over bytes 0 to 7; any further bytes are ignored, and a shorter array
				// throws.
				value = (value << 8) + (bytes[i] & 0xFF);
			}

			return value;
		}

		/// <summary>
		/// Converts a byte string to string using UTF-8.
		/// </summary>
		public static string bytesToString(byte[] bytes)
		{
			if (bytes == null)
			{
				return "";
			}

			return new string(Encoding.UTF8.GetChars(bytes));
		}

		/// <summary>
		/// Converts a string to a byte string, using UTF-8
		/// </summary>
		public static byte[] stringToBytes(string s)
		{
			return Encoding.UTF8.GetBytes(s);
		}

		/// <summary>
		/// Converts a string to a byte string, using UTF-8.
		/// Used when inflating JSON SecureBuffers.
		/// </summary>
		public static byte[] stringToBytesForceUTF8(string s)
		{
			return Encoding.UTF8.GetBytes(s);
		}

		/// <summary>
		/// Converts a byte string to a hex string
		/// </summary>
		public static string bytesToHex(byte[] bytes)
		{
			if (bytes == null || bytes.Length == 0)
			{
				return "";
			}

			StringBuilder sb = new StringBuilder(bytes.Length * 2);
			for (int i = 0; i < bytes.Length; i++)
			{
				// High nibble first, lower case: {0x0A, 0xFF} gives "0aff".
				byte bits = (byte)(bytes[i] & 0xF0);
				bits >>= 4;
				bits = (byte)(bits & 0x0F);
				sb.Append(hexAlphabet[bits]);
				bits = (byte)(bytes[i] & 0x0F);
				sb.Append(hexAlphabet[bits]);
			}
			return sb.ToString();
		}


		/// <summary>
		/// Convert a hex digit in character to it's corresponding value.
		/// Note that the char must be 0-9, a-f or A-F.
		/// </summary>
		private static byte toNibble(char c)
		{
			if (('0' <= c) && (c <= '9'))
			{
				return (byte)(c - '0');
			}
			if (('a' <= c) && (c <= 'f'))
			{
				return (byte)(c - 'a' + 10);
			}
			if (('A' <= c) && (c <= 'F'))
			{
				return (byte)(c - 'A' + 10);
			}

			throw new UtilException("Illegal hex letter");
		}

		/// <summary>
		/// Converts a hex string to a byte string
		/// </summary>
		public static byte[] hexToBytes(string hexString)
		{
			// Remove optional leading 0x
			if (hexString.StartsWith("0x") || hexString.StartsWith("0X"))
			{
				// The prefix is removed before the length is measured, so "0x0a" yields one byte.
				hexString = hexString.Substring(2);
			}

			int length = hexString.Length;
			byte[] res = new byte[length / 2];
			// With an odd length the last digit is never read: "abc" gives {0xAB}.
			for (int i = 0; i < (length - 1); i += 2)
			{
				int j = i / 2;
				// toNibble throws UtilException for any character outside 0-9, a-f and A-F.
				res[j] = (byte)((toNibble(hexString[i]) << 4) + (toNibble(hexString[i + 1])));
			}

			return res;
		}

		/// <summary>
		/// Splits a string into a list of strings using the specified separator
		/// character.
		/// </summary>
		public static List<object> splitString(string stringToSplit, char seperator)
		{
			// Empty fields are skipped: "a,,b," split on ',' gives [a, b], and an empty input
			// gives an empty list.
			List<object> list = new List<object>();

			int next = 0;
			do
			{
				int last = stringToSplit.IndexOf(seperator, next);
				if (last == -1)
				{
					// We have reached the end of the line
					if (stringToSplit.Length > next)
					{
						list.Add(stringToSplit.Substring(next));
					}
					next = -1;
				}
				else
				{
					// Found another seperator
					if (last - next >= 1)
					{
						list.Add(stringToSplit.Substring(next, last - next));
					}
					next = last + 1;
				}
			}
			while (next < stringToSplit.Length && next != -1);

			return list;
		}

		/// <summary>
		/// Splits a string into an array of strings using the specified separator
		/// character.
		/// </summary>
		public static string[] splitStringToArray(string stringToSplit, char seperator)
		{
			List<object> split = splitString(stringToSplit, seperator);

			object[] objects = split.ToArray();
			string[] returnStrings = new string[split.Count];
			// Array.Copy casts each object to string; every entry here is a string.
			Array.Copy(objects, 0, returnStrings, 0, split.Count);
			return returnStrings;
		}

		/// <summary>
		/// Converts a boolean to a byte string of length 1
		/// </summary>
		public static byte[] booleanToBytes(bool b)
		{
			return new byte[] {b ? (byte)0x01 : (byte)0x00};
		}

		/// <summary>
		/// Converts an integer to a byte string of length 4, this is a native
		/// integer so this method is platform trait
		/// </summary>
		public static byte[] intToBytes(int nr)
		{
			byte[] data = new byte[4];

			for (int i = 3; i >= 0; i--)
			{
				// Big-endian inverse of bytesToInt: 258 gives {0, 0, 1, 2}; negative values keep
				// their two's-complement bytes.
				data[i] = (byte)(nr & 0xFF);
				nr >>= 8;
			}

			return data;
		}

		/// <summary>
		/// Converts a long to a byte string of length 8, this is a native long so
		/// this method is platform trait
		/// </summary>
		public static byte[] longToBytes(long nr)
		{
			byte[] data = new byte[8];

			for (int i = 7; i >= 0; i--)
			{
				// Same big-endian layout as intToBytes; inverse of bytesToLong.
				data[i] = (byte)(nr & 0xFF);
				nr >>= 8;
			}

			return data;
		}

		public static byte[] base64Decode(string encoded)
		{
			return Base64.decode(encoded);
		}

		public static List<object> getKeys(Dictionary<object, object> dictionary)
		{
			return dictionary.Keys.ToList();
		}

		/// <summary>
		/// Group size is 3, else the first of 4, 5 and 2 that divides the length, else 3 again.
		/// "123456" gives "123 456", "12345678" gives "1234 5678", "1234567" gives "123 456 7".
		/// </summary>
		public static string spacify(string pwd)
		{
			StringBuilder pin = new StringBuilder(pwd);

			int spaceEveryX = 3;

			if (pwd.Length % 3 != 0)
			{
				if ((pwd.Length % 4) == 0)
				{
					spaceEveryX = 4;
				}
				else if ((pwd.Length % 5) == 0)
				{
					spaceEveryX = 5;
				}
				else if ((pwd.Length % 2) == 0)
				{
					spaceEveryX = 2;
				}
			}

			// Each insert lengthens pin by one, hence the step of spaceEveryX + 1 and the bound on
			// the live pin.Length.
			for (int i = 0; i + spaceEveryX < pin.Length; i = i + spaceEveryX + 1)
			{
				pin.Insert(i + spaceEveryX, " ");
			}

			return pin.ToString();
		}

		public static bool isNumeric(string data)
		{
			// Accepts ASCII digits only; an empty string counts as numeric.
			for (int i = 0; i < data.Length; i++)
			{
				char c = data[i];
				if (c > '9' || c < '0')
				{
					return false;
				}
			}
			return true;
		}
	}
}
