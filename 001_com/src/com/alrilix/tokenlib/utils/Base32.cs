using System;

namespace com.alrilix.tokenlib.utils
{
    /// <summary>
    /// RFC 4648 Base32 (A-Z, 2-7), as used for otpauth secrets.
    /// </summary>
    public static class Base32
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /// <summary>
        /// Letters in either case; the '=' padding is optional, but when present it must make the
        /// length a multiple of 8. "MZXW6===" and "mzxw6" both give "foo".
        /// </summary>
        /// <exception cref="UtilException"> for null or empty input, a character outside the
        /// alphabet, misplaced padding or a length no encoder produces </exception>
        public static byte[] ToBytes(string input)
        {
            if (input == null)
                throw new UtilException("Base32 input is null");

            string data = input.TrimEnd('=');
            int padding = input.Length - data.Length;
            // 1, 3 or 6 characters after the last full group cannot come from whole bytes.
            int rest = data.Length % 8;
            if (data.Length == 0 || rest == 1 || rest == 3 || rest == 6)
                throw new UtilException("Invalid Base32 length");
            if (padding > 0 && input.Length % 8 != 0)
                throw new UtilException("Invalid Base32 padding");

            byte[] ret = new byte[data.Length * 5 / 8];
            int buffer = 0;
            int bits = 0;
            int pos = 0;
            foreach (char c in data)
            {
                int value = Alphabet.IndexOf(char.ToUpperInvariant(c));
                if (value < 0)
                    throw new UtilException("Invalid Base32 character: '" + c + "'");

                buffer = (buffer << 5) | value;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    ret[pos++] = (byte)(buffer >> bits);
                    buffer &= (1 << bits) - 1;
                }
            }
            return ret;
        }
    }
}
