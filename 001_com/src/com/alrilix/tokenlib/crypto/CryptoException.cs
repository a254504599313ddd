/*
 * Crypto failure carrying a translated default message, a given message or a wrapped cause.
 */
using com.alrilix.tokenlib.config;

namespace com.alrilix.tokenlib.crypto {
	public class CryptoException : AlrilixTokenException {
		public CryptoException() :
			base(Translation.t("ERROR_CRYPTO_FAILED")) {

		}

		public CryptoException(string msg) :
			base(msg) {

		}

		public CryptoException(System.Exception cause) :
			base(cause) {

		}
	}
}
