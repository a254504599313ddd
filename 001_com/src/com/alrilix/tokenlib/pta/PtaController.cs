/*
 * Manages PTA key material and device registration values in SecureStorage and hands uploads to a
 * background task. Keys are made per token, skipping demo and external tokens, and each new key
 * starts with its public-key-sent flag false and its counter at 0. generateMissingKeys runs that
 * once over all tokens, guarded by a stored MissingKeysGenerated flag. Platform, platform version
 * and notification id are each stored with a paired "Sent" flag that goes back to false whenever
 * the value changes. sign queues signatures in a shared in-memory TemporaryData, which each
 * background run passes with storage to SenderToProvisioning. getPtaState gathers a diagnostic
 * snapshot.
 */
using System;
using System.Collections.Generic;
using com.alrilix.tokenlib.commands.json;
using com.alrilix.tokenlib.pta.signing;
using com.alrilix.tokenlib.storage;
using com.alrilix.tokenlib.utils;
using com.alrilix.port;
using com.alrilix.tokencontroller;

namespace com.alrilix.tokenlib.pta
{
	public class PtaController
	{
	
		public PtaController()
		{
			// The delegate has to be bound before the task is built around it; the task must exist
			// before sendDataToProvisioningIfNeeded is called.
			this.sendDataToProvisioning = this.sendDataToProvisioningRun;

			this.sendDataToProvisioningTask = new com.alrilix.tokenlib.utils.RepeatableBackgroundTask(this.sendDataToProvisioning);
		}

		public virtual void generateKeysForToken(String tokenId)
		{
			// Without crypto support, no key is generated and nothing is reported to the caller.
			if (!Platform.getPort().isCryptoSupported())
			{
				return;
			}

			SecureStorage storage = SecureStorage.getInstance();

			generateKeysForToken_internal(storage, tokenId);
		}

		public virtual void generateMissingKeys()
		{
			if (!Platform.getPort().isCryptoSupported())
			{
				return;
			}

			SecureStorage storage = SecureStorage.getInstance();

			bool missingKeysGenerated = false;
			try
			{
				// A missing option reads as false, so the sweep runs on first use.
				missingKeysGenerated = Util.bytesToBoolean(storage.getOption("MissingKeysGenerated"));
			}
			catch (StorageProviderException_NotFound ignored)
			{
			}

			if (missingKeysGenerated)
			{
				return;
			}

			List<Object> tokenInfos = storage.getTokens();

			for (int i = 0; i < tokenInfos.Count; i++)
			{
				string tokenId = ((TokenInfo) tokenInfos[i]).getTokenId();

				// Only the presence of a sent-flag entry is checked, not its value; a token whose
				// flag is stored as false still counts as having keys.
				bool keyPublicExists = false;
				try
				{
					storage.getPtaPublicKeySent(tokenId);
					keyPublicExists = true;
				}
				catch (StorageProviderException_NotFound ignored)
				{
				}

				if (keyPublicExists)
				{
					continue;
				}

				/* we don't have even a public key for this token, so let's generate it */
				generateKeysForToken_internal(storage, tokenId);
			}

			// Set only after the loop finishes without throwing, so a failure part-way makes the
			// next call sweep again. Once set, tokens added later are never swept and need
			// generateKeysForToken.
			storage.setOption("MissingKeysGenerated", Util.booleanToBytes(true));
		}

		public virtual void setPlatformInfo(string platform, string platformVersion)
		{
			SecureStorage storage = SecureStorage.getInstance();

			// Nulls become "" because setValueWithSentFlag calls Equals on the value.
			setValueWithSentFlag(storage, "Platform", platform ?? "", "PlatformSent");
			setValueWithSentFlag(storage, "PlatformVersion", platformVersion ?? "", "PlatformVersionSent");
		}

        public virtual void setNotificationId(string notificationId)
        {
            SecureStorage storage = SecureStorage.getInstance();

            // notificationId must be non-null for the same reason: it goes to Equals unchanged.
            setValueWithSentFlag(storage, "NotificationId", notificationId, "NotificationIdSent");

            // The outdated flag is cleared even when the id is unchanged and the sent flag is
            // kept.
            storage.setOption("NotificationIdOutdated", Util.booleanToBytes(false));
        }

        public virtual void setNotificationIdOutdatedFlag()
        {
            SecureStorage storage = SecureStorage.getInstance();

            storage.setOption("NotificationIdOutdated", Util.booleanToBytes(true));
        }

        public virtual bool isNotificationIdMissing()
        {
            SecureStorage storage = SecureStorage.getInstance();

            bool hasNotificationId;
            try
            {
                hasNotificationId = storage.getOption("NotificationId") != null;
            }
            catch (StorageProviderException_NotFound ignored)
            {
                hasNotificationId = false;
            }

            bool outdated = false;
            try
            {
                byte[] outdatedValue = storage.getOption("NotificationIdOutdated");

                if (outdatedValue != null)
                {
                    outdated = Util.bytesToBoolean(outdatedValue);
                }
            }
            catch (StorageProviderException_NotFound ignored)
            {
                outdated = false;
            }

            // True when no id is stored or the outdated flag reads true. For example, a stored id
            // with no outdated entry gives false; a stored id with the flag set to true gives
            // true.
            return !hasNotificationId | outdated;
        }

        /// <summary>
        /// Shared between sign, which adds signatures, and the background run, which reads and
        /// removes them.
        /// </summary>
        private readonly TemporaryData temporaryData = new TemporaryData();
        private Action sendDataToProvisioning;
        private RepeatableBackgroundTask sendDataToProvisioningTask;

        public virtual void sign(String challengeJson, String tokenId)
        {
            SecureStorage storage = SecureStorage.getInstance();

            Signer signer = new Signer(storage);

            string signature = signer.sign(challengeJson, tokenId);

            // The signature is only queued here; it is uploaded on the next run started by
            // sendDataToProvisioningIfNeeded.
            temporaryData.addSignature(new Signature(tokenId, signature));
        }

        public virtual TokenLibPtaState getPtaState()
        {
            TokenLibPtaState result = new TokenLibPtaState();

            // Each probe has its own try, so one failure leaves the earlier and later fields
            // filled and this one at its default.
            try
            {
                result.appVersion = PlatformSettings.getBuildInfo();
            }
            catch (Exception e)
            {
            }

            try
            {
                ConnectionState state = Platform.getPort().getHTTPClient().getConnectionState();
                if (state != null)
                {
                    result.networkConnected = state.getConnected();
                    result.networkLoginRequired = state.getLoginRequired();
                }
            }
            catch (Exception e)
            {
            }

            result.cryptoSupported = Platform.getPort().isCryptoSupported();

            // A throwaway key pair signs three fixed bytes and verifies them. An exception or a
            // failed verification leaves cryptoFunctional false.
            try
            {
                CryptoProviderInterface cp = Platform.getPort().getCryptoProvider();
                byte[] privateKey = cp.generatePrivateKey();
                byte[] publicKey = cp.generatePublicKey(privateKey);
                byte[] message = new byte[] { 0x01, 0x02, 0x03 };
                byte[] signature = cp.signChallenge(privateKey, message);
                result.cryptoFunctional = cp.verifySignature(publicKey, message, signature);
            }
            catch (Exception e)
            {
            }

            SecureStorage storage = SecureStorage.getInstance();

            try
            {
                // Only the presence of ConfigURL is tested; its value is not used.
                storage.getOption("ConfigURL");
                result.applicationProvisioned = true;
            }
            catch (StorageProviderException_NotFound ignored)
            {
            }
            catch (StorageException e)
            {
                result.storageProblem = true;
            }

            List<Object> tokenInfos = storage.getTokens();

            for (int i = 0; i < tokenInfos.Count; i++)
            {
                String tokenId = ((TokenInfo) tokenInfos[i]).getTokenId();

                result.tokensTotal++;

                if (tokenCapableForPta(tokenId))
                {
                    result.tokensCapable++;
                }

                try
                {
                    // The key is read only to prove it exists, and its buffer is wiped right away.
                    var privateKey = storage.getPtaPrivateKey(tokenId);
                    privateKey.destroyData();
                    result.tokensGenerated++;
                }
                catch (StorageProviderException_NotFound ignored)
                {
                }
                catch (StorageException e)
                {
                    result.storageProblem = true;
                }

                try
                {
                    // Only tokens whose flag is true are counted; a stored false is neither a
                    // problem nor counted.
                    if (storage.getPtaPublicKeySent(tokenId))
                    {
                        result.tokensSent++;
                    }
                }
                catch (StorageProviderException_NotFound ignored)
                {
                }
                catch (StorageException e)
                {
                    result.storageProblem = true;
                }
            }

            result.signaturesWaiting = temporaryData.getSignaturesCount();

            try
            {
                result.notificationId = Util.bytesToString(storage.getOption("NotificationId"));
            }
            catch (StorageProviderException_NotFound ignored)
            {
            }
            catch (StorageException e)
            {
                result.storageProblem = true;
            }

            try
            {
                if (Util.bytesToBoolean(storage.getOption("NotificationIdSent")))
                {
                    result.notificationIdSent = true;
                }
            }
            catch (StorageProviderException_NotFound ignored)
            {
            }
            catch (StorageException e)
            {
                result.storageProblem = true;
            }

            try
            {
                result.platform = Util.bytesToString(storage.getOption("Platform"));
            }
            catch (StorageProviderException_NotFound ignored)
            {
            }
            catch (StorageException e)
            {
                result.storageProblem = true;
            }

            try
            {
                if (Util.bytesToBoolean(storage.getOption("PlatformSent")))
                {
                    result.platformSent = true;
                }
            }
            catch (StorageProviderException_NotFound ignored)
            {
            }
            catch (StorageException e)
            {
                result.storageProblem = true;
            }

            try
            {
                result.platformVersion = Util.bytesToString(storage.getOption("PlatformVersion"));
            }
            catch (StorageProviderException_NotFound ignored)
            {
            }
            catch (StorageException e)
            {
                result.storageProblem = true;
            }

            try
            {
                if (Util.bytesToBoolean(storage.getOption("PlatformVersionSent")))
                {
                    result.platformVersionSent = true;
                }
            }
            catch (StorageProviderException_NotFound ignored)
            {
            }
            catch (StorageException e)
            {
                result.storageProblem = true;
            }

            result.importantMessages = TokenLib.Logger.GetCollectedImportantMessages();

            return result;
        }

        /// <summary>
        /// When nothing is stored, oldValue is null and the new value is always written. An equal
        /// value writes nothing, so the sent flag keeps its state. For example, with "x" stored and
        /// sent true, passing "x" keeps true, while passing "y" stores "y" and sets the flag to
        /// false.
        /// </summary>
        private void setValueWithSentFlag(SecureStorage storage, string key, string value, string sentKey)
        {
            string oldValue = null;
            try
            {
                oldValue = Util.bytesToString(storage.getOption(key));
            }
            catch (StorageProviderException_NotFound ignored)
            {
            }

            if (!value.Equals(oldValue))
            {
                storage.setOption(key, Util.stringToBytes(value));
                storage.setOption(sentKey, Util.booleanToBytes(false));
            }
        }
        
        public virtual void sendDataToProvisioningIfNeeded(bool sendSynchronously)
        {
            // The run number returned by start is what waitFor waits on.
            int currentRun = sendDataToProvisioningTask.start();

            if (sendSynchronously)
            {
                try
                {
                    // Errors from waiting are swallowed, so a synchronous call returns normally
                    // even if the wait fails.
                    sendDataToProvisioningTask.waitFor(currentRun);
                }
                catch (Exception ignored)
                {
                }
            }
        }

		private void sendDataToProvisioningRun() {
			try
			{
				// This catch also absorbs the HTTPException the sender throws on a failed post, so
				// it reaches only the log.
				new SenderToProvisioning().sendDataToProvisioningIfNeeded(SecureStorage.getInstance(), temporaryData);
			}
			catch (Exception ex)
			{
				TokenLib.Logger.Log("error, sendDataToProvisioning, " + ex);
			}
        }

		private void generateKeysForToken_internal(SecureStorage storage, string tokenId)
		{
			if (!tokenCapableForPta(tokenId))
			{
				return;
			}

			/* we use SecureBuffer to avoid store the key in a string */
			SecureBuffer privateKeySecureBuffer = SecureBuffer.startManaging(
				Platform.getPort().getCryptoProvider().generatePrivateKey()
			);
			try
			{
				storage.setPtaPrivateKey(tokenId, privateKeySecureBuffer);
			}
			finally
			{
				privateKeySecureBuffer.destroyData();
			}

			// A false flag marks the new public key for the next upload to provisioning.
			storage.setPtaPublicKeySent(tokenId, false);

			storage.setPtaLastCounter(tokenId, 0);
		}

        /// <summary>
        /// Demo and external tokens are excluded; every other id counts as capable.
        /// </summary>
        private bool tokenCapableForPta(string tokenId)
		{
			if (TokenInfo.IsDemoToken(tokenId))
			{
				return false;
			}

			if (TokenInfo.IsExternalToken(tokenId))
			{
				return false;
			}

			return true;
		}
	}
}
