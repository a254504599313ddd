/*
 * Builds and posts one JSON message to provisioning that holds pending registration data, public
 * keys and queued signatures, then updates what counts as sent. Snapshots from storage and
 * TemporaryData are taken first. Nothing is posted unless registration is complete, a PTA-usable
 * token exists and at least one section is pending. After the post, the snapshot's signatures
 * leave the queue whatever the result; storage is marked sent on 200, 201 or 412; and any other
 * result throws HTTPException.
 */
using System;
using System.Linq;
using com.alrilix.port;
using com.alrilix.tokenlib.commands.json;
using com.alrilix.tokenlib.storage;
using com.alrilix.tokencontroller;

namespace com.alrilix.tokenlib.pta
{
	public class SenderToProvisioning
	{
		public virtual void sendDataToProvisioningIfNeeded(SecureStorage storage, TemporaryData temporaryData)
		{
            TokenLib.Logger.Log("sendDataToProvisioningIfNeeded, collecting");

			StorageDataToSend storageDataToSend = storage.prepareDataToSendToProvisioning();

            // Signatures added after this snapshot are not in the message and stay queued for a
            // later run.
            TemporaryDataToSend temporaryDataToSend = temporaryData.prepareDataToSendToProvisioning();

			if (!storageDataToSend.registrationComplete)
			{
				return;
			}

			if (!storageDataToSend.hasTokensUsableForPta)
			{
				return;
			}

            if (!storageDataToSend.needsRegistrationSending && !storageDataToSend.needsTokensSending && !temporaryDataToSend.needsSignaturesSending)
			{
				return;
			}

            // The last phone id is passed as the base for the address; Last() throws if the list
            // is empty.
            string url = getPhoneMessageURL(storageDataToSend.phoneIds.Last());

            JSONBuilder builder = new JSONBuilder();

			builder.beginObject();
			
			builder.writeKey("schemaVersion");
			builder.writeIntValue(2);

			if (storageDataToSend.needsRegistrationSending)
			{
				builder.writeKey("registration");

				builder.beginObject();

				builder.writeKey("platform");
				builder.writeStringValue(storageDataToSend.platform);

				builder.writeKey("platformVersion");
				builder.writeStringValue(storageDataToSend.platformVersion);

				builder.writeKey("notificationId");
				builder.writeStringValue(storageDataToSend.notificationId);

                builder.writeKey("phoneIds");
                builder.beginArray();
                // Duplicates are dropped so each phone id appears once in the registration.
                foreach (var phoneId in storageDataToSend.phoneIds.Distinct())
                {
                    builder.writeStringValue(phoneId);
                }
                builder.endArray();

                builder.endObject();
			}

			if (storageDataToSend.needsTokensSending)
			{
				builder.writeKey("tokens");

				builder.beginArray();

                foreach (var tokenId in storageDataToSend.tokens_tokenIdToKey.Keys.ToList())
                {
					PtaPublicKeyTransferData key = storageDataToSend.tokens_tokenIdToKey[tokenId];

					builder.beginObject();
					
					builder.writeKey("tokenId");
					builder.writeStringValue(tokenId);
					
					builder.writeKey("key");
					// The key object is serialized to a JSON string and stored as a string value,
					// so it is nested as text, not as an object.
					builder.writeStringValue(key.GetJson());
					
					builder.writeKey("phoneId");
					builder.writeStringValue(key.phoneId);
					
					builder.endObject();

				}

				builder.endArray();

			}

			if (temporaryDataToSend.needsSignaturesSending)
			{
				builder.writeKey("signatures");
				
				builder.beginArray();

				for (int i = 0; i < temporaryDataToSend.signatures.Count; i++)
				{
					Signature signature = (Signature) temporaryDataToSend.signatures[i];

					builder.beginObject();
					
					builder.writeKey("tokenId");
					builder.writeStringValue(signature.getTokenId());
					
					builder.writeKey("signature");
					builder.writeStringValue(signature.getSignature());
					
					builder.endObject();
				}

				builder.endArray();
			}

			builder.endObject();

			// actual sending
			
			bool success = false;
			bool notRegistered = false;
			int status = 0;
			
			try
			{
                TokenLib.Logger.Log(String.Format("sending, keys: {0}, signatures: {1}", storageDataToSend.tokens_tokenIdToKey.Count, (temporaryDataToSend.signatures.Count)));

				HTTPResponse response = Platform.getPort().getHTTPClient().doPost(url, builder.ToString());

                TokenLib.Logger.Log(String.Format(
                    "sent, keys: {0}, signatures: {1}, result: {2}", 
                    storageDataToSend.tokens_tokenIdToKey.Count, 
                    (temporaryDataToSend.signatures.Count), 
                    response.code
                ));

                // 412 is not a success, so the exception below is still thrown, but storage is
                // marked sent as well.
                success = response.code == 200 || response.code == 201;
				notRegistered = response.code == 412;
				status = response.code;
				
			}
			catch (Exception e)
			{
				TokenLib.Logger.Log("sending, exception: " + e);
				success = false;
				notRegistered = false;
                /* let's keep success and notRegistered as false so the data won't be cleared from the storage */
			}

			// This runs even after an exception, so the snapshot's signatures are not kept for
			// another attempt.
			temporaryData.markDataSentToProvisioning(temporaryDataToSend);

			if (success || notRegistered)
			{
				storage.markDataSentToProvisioning(storageDataToSend);
			}

            if (temporaryDataToSend.needsSignaturesSending)
            {
                // The result is shown only when this message carried signatures.
                TokenController.getInstance().showPtaResponseInfo(success);
            }

            if (!success)
			{
				// status stays 0 when the post itself threw.
				throw new HTTPException("Invalid status: " + status);
			}
		}

		/// <summary>
		/// If the value has no "//", a fixed default is returned. Otherwise everything from the
		/// first slash after the host is cut off and /phone/message appended; with no such slash,
		/// the suffix is appended to the whole value.
		/// </summary>
		public static String getPhoneMessageURL(string configURL) {
			int doubleSlash = configURL.IndexOf("//");

			if (doubleSlash < 0) {
				return "https://provisioning.example/phone/message";
			}

			int firstSlashAfterProtocol = configURL.IndexOf("/", doubleSlash + 2);

			if (firstSlashAfterProtocol < 0) {
				return configURL + "/phone/message";
			}

			configURL = configURL.Substring(0, firstSlashAfterProtocol);

			return configURL + "/phone/message";
		}
	}
}
