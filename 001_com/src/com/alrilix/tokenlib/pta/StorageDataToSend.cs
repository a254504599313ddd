/*
 * Snapshot filled by storage.prepareDataToSendToProvisioning. Its flags decide which sections
 * SenderToProvisioning writes, and after a 200, 201 or 412 reply it is handed back to
 * storage.markDataSentToProvisioning.
 */
using System.Collections.Generic;

namespace com.alrilix.tokenlib.pta
{
	public class StorageDataToSend
	{
        public bool registrationComplete;
        public bool hasTokensUsableForPta;
        public bool needsRegistrationSending;
        public bool needsTokensSending;
        public string platform;
        public string platformVersion;
        public string notificationId;
        public List<string> phoneIds = new List<string>();
        public Dictionary<string, PtaPublicKeyTransferData> tokens_tokenIdToKey = new Dictionary<string, PtaPublicKeyTransferData>();
	}
}
