using com.alrilix.tokenlib.config;

namespace com.alrilix.tokenlib.crypto {
	public class CryptoException : AlrilixTokenException {
		public CryptoException() :
			base(Translation.t("ERROR_CRYPTO_FAILED")) {

		}

		public CryptoException(string str) :
			base(str) {

		}

		public CryptoException(System.Exception t) :
			base(t) {

		}
	}
}
