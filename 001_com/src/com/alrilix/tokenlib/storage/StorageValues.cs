/*
 * Holds string constants for algorithm names, password character whitelists and user-key
 * encodings.
 */
namespace com.alrilix.tokenlib.storage
{
	public class StorageValues
	{
		public const string ALGO_FF2 = "FF2";
		public const string ALGO_OATH = "OATH";
		
		public const string WHITELIST_DIGITS = "0123456789";
		public const string WHITELIST_ALPHABET = "bcdfghjkmnpqrtvwxyz2346789";

        public const string ENCODING_ASCII = "ASCII";
        public const string ENCODING_HEX = "Hex";
	}
}
