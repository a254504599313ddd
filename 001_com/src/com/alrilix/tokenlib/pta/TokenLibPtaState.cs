/*
 * Plain diagnostic snapshot filled by PtaController.getPtaState. A probe that failed leaves its
 * field at the default, and the two nullable network flags stay null when no connection state was
 * obtained.
 */
namespace com.alrilix.tokenlib.pta
{
	public class TokenLibPtaState
	{
		public string appVersion;
		public bool? networkConnected;
		public bool? networkLoginRequired;
		public bool cryptoSupported;
		public bool cryptoFunctional;
		public bool storageProblem;
		public bool applicationProvisioned;
		/// <summary>
		/// Counted per stored token: every token, tokens that are neither demo nor external, tokens
		/// with a private key, and tokens whose sent flag is true.
		/// </summary>
		public int tokensTotal;
		public int tokensCapable;
		public int tokensGenerated;
		public int tokensSent;
		public int signaturesWaiting;
		public string notificationId;
		public bool notificationIdSent;
		public string platform;
        public bool platformSent;
        public string platformVersion;
        public bool platformVersionSent;
        public string importantMessages;
	}

}
