using System;
using System.Text;

namespace com.alrilix.tokenlib.utils.codecs
{
	/// <summary>
	/// Standard Base64 alphabet with '=' padding.
	/// </summary>
	public class Base64
	{
		/// <summary>
		/// Returns the encoded text as ASCII bytes.
		/// </summary>
		public static byte[] encode(byte[] data)
		{
			return Encoding.ASCII.GetBytes(Convert.ToBase64String(data));
		}

		/// <summary>
		/// Whitespace is skipped.
		/// </summary>
		/// <exception cref="StringEncodingException"> if encoded is null or not valid Base64 </exception>
		public static byte[] decode(string encoded)
		{
			if (encoded == null)
			{
				throw new StringEncodingException("Base64 input is null");
			}
			try
			{
				return Convert.FromBase64String(encoded);
			}
			catch (FormatException e)
			{
				throw new StringEncodingException("Invalid Base64: " + e.Message);
			}
		}
	}
}
