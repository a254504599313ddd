/*
 * Keeps token records and global settings in named stores of a platform storage provider, and
 * encrypts each token's shared secret and PTA private key with an engine taken from a PIN-based
 * device key. One shared instance is created lazily under a static lock. init decides whether
 * storage exists by reading the PIN check digit and PIN length from the Config store. unlock must
 * then match a PIN against those values before the encrypted accessors work. Tokens can be parents
 * or children, and most per-token accessors send a child on to the parent named in its Parent
 * value.
 */
using com.alrilix.tokenlib.config;
using com.alrilix.tokenlib.crypto;
using com.alrilix.tokenlib.utils;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;

using com.alrilix.tokenlib.crypto.alrilix;
using com.alrilix.tokenlib.utils.codecs;
using com.alrilix.port;
using com.alrilix.tokenlib.pta;

/*
 * Class to provide storage support for ALRILIX tokens.
 * The class allows storing and fetching of general key paris as well
 * as ALRILIX token specific information.
 *
 * The data stored is encrypted and stored within the Record Stores provided
 * by the platform.
 *
 * The class supports setting an encryption pin used to protect the access
 * to the information stored. 
 */

namespace com.alrilix.tokenlib.storage
{
	public class SecureStorage
	{
		/// <summary>
		/// Created on first getInstance call and reused afterwards; delete reinitialises it in
		/// place rather than replacing it.
		/// </summary>
		private static SecureStorage instance = null;
		/// <summary>
		/// Backing store for every read and write; init fetches it again each time it runs,
		/// including after delete.
		/// </summary>
		private StorageProviderInterface provider;
		
		/// <summary>
		/// True once the Config store holds both a check digit and a PIN length, as written by
		/// create.
		/// </summary>
		private bool loaded;
		/// <summary>
		/// Starts true after init and create and is cleared only by a successful unlock; getReady
		/// reports false while it is set.
		/// </summary>
		private bool locked;
		
		/// <summary>
		/// Holds the current PIN; its encryption engine is used for every shared secret and PTA
		/// private key read or written.
		/// </summary>
		private DeviceKey deviceKey;
		
		/// <summary>
		/// While false, setMRUToken writes nothing and getMRUToken returns null.
		/// </summary>
		private static readonly bool ENABLE_MRU_TOKEN = false;
		
		/*
		 * Static getInstance method (for singleton pattern)
		 */
		static Object instanceLock = new Object();
		public static SecureStorage getInstance() {
			// The static lock keeps two first callers from building separate instances.
			lock(instanceLock) {
				if (instance == null) {
					instance = new SecureStorage();
				}
				return instance;
			}
		}
		
		/*
		 * Constructor
		 */
		private SecureStorage()
		{
			init();
		}
		
		/**
	     * Initialize in case not already initialized.
	     * 
	     * @throws StorageProviderException If provider initialization fails
	     */
		public void init()
		{
			// Resets all state to a fresh DeviceKey with no PIN set, locked, and not yet known to
			// be loaded.
			provider = Platform.getPort().getStorageProvider();

			deviceKey = new DeviceKey();
			
			locked = true;
			loaded = false;
			// Both reads must succeed; a StorageException from either, such as a missing entry,
			// means storage was never created, and create is what writes them.
			try {
				provider.getValue(StorageKeys.STORE_CONFIG, StorageKeys.CHECK_DIGIT);
				provider.getValue(StorageKeys.STORE_CONFIG, StorageKeys.PIN_LENGTH);
				loaded = true;
			} catch (StorageException e) {
				loaded = false;
			}
		}
		
		public virtual void invalidateCache(String reason) {
			lock (this)
			{
				provider.invalidateCache(reason);
			}
		}

		/// <summary>
		/// Only sets the flag; the device key keeps its PIN, but unlock must succeed again before
		/// getReady is true.
		/// </summary>
		public virtual void Lock()
		{
			lock (this)
			{
				locked = true;
			}
		}

		/// <summary>
		/// Config holds global settings rather than a token, so token listing skips this store.
		/// </summary>
		protected virtual bool isReservedStoreName(string storeName)
		{
			if (storeName.CompareTo(StorageKeys.STORE_CONFIG) == 0)
			{
				return true;
			}
			return false;
		}

		public virtual bool isLoaded()
		{
			lock (this)
			{
				return loaded;
			}
		}

		public virtual bool getReady()
		{
			lock (this)
			{
				// Encrypted values and the plain counter need both created storage and a
				// successful unlock.
				return !locked && isLoaded();
			}
		}

		/*
		 * Private helper functions.
		 */
		private bool decodeDeviceKey(string pin)
		{
			// The cheapest test comes first: a PIN whose length differs from the stored length
			// fails, e.g. "1234" against a stored length of 6.
			if (Util.bytesToInt(provider.getValue(StorageKeys.STORE_CONFIG, StorageKeys.PIN_LENGTH))
				!= pin.Length)
			{
				return false;
			}

			// Only the characters 0 to 9 pass; the empty string passes trivially, which lets
			// getPinRequired probe with "".
			if (!isNumeric(pin))
			{
				return false;
			}

			int storedCheckDigit = Util.bytesToInt(
				provider.getValue(StorageKeys.STORE_CONFIG, StorageKeys.CHECK_DIGIT));
			int pinCheckDigit = DeviceKey.getCheckDigit(pin);
			// The stored check digit lets a wrong PIN be rejected without trying to decrypt
			// anything.
			if (storedCheckDigit != pinCheckDigit)
			{
				return false;
			}

			// Side effect: on a match the device key now uses this PIN, even when the call was
			// only a probe from getPinRequired.
			deviceKey.setEncryptionPin(pin);
			return true;
		}

		private static bool isNumeric(string pin)
		{
			foreach(char c in pin)
			{
				if (c < '0' || c > '9')
					return false;
			}
			return true;
		}
		
		/*
		 * Public changePin 
		 */
		public virtual void changePin(string newPin)
		{
			// Re-encrypts every token's secrets under the new PIN: it reads them all with the old
			// key, rewrites the Config check values, switches the key and writes them back.
			lock (this) {
				// Only loaded is checked here, but the reads below need getReady, so locked
				// storage ends in a StorageNotReadyException from the first read, which the catch
				// blocks below do not handle.
				if (!isLoaded()) {
					throw new StorageNotReadyException();
				}
				
				// Child tokens are in this list, and their reads resolve to the parent, so a
				// parent's values can be read and rewritten once for each child.
				List<Object> saveTokens = getTokens();
				
				// These two lists stay aligned by index with saveTokens, and null marks a value
				// that could not be read.
				List<Object> ssValues = new List<Object>();
				List<Object> privateKeys = new List<Object>();
				try 
				{
					for (int i = 0; i < saveTokens.Count; i++) 
					{
						string tokenId = ((TokenInfo)saveTokens[i]).getTokenId();
						try 
						{
							SecureBuffer ss = getSharedSecret(tokenId);
							ssValues.Add(ss);
						}
						catch (StorageProviderException)
						{
							// A value the provider cannot supply is recorded as null and skipped
							// when writing back, so one missing secret does not stop the change.
							ssValues.Add(null);
						}
						try 
						{
							SecureBuffer priv = getPtaPrivateKey(tokenId);
							privateKeys.Add(priv);
						}
						catch (StorageProviderException)
						{
							privateKeys.Add(null);
						}
					}
					
					// unlock compares a PIN against these two Config values, so they must describe
					// the new PIN.
					int newCheckDigit = DeviceKey.getCheckDigit(newPin);
					provider.setValue(StorageKeys.STORE_CONFIG, 
						StorageKeys.CHECK_DIGIT, Util.intToBytes(newCheckDigit));
					provider.setValue(StorageKeys.STORE_CONFIG, 
						StorageKeys.PIN_LENGTH, Util.intToBytes(newPin.Length));
					
					// The key must switch before rewriting, because setSharedSecret and
					// setPtaPrivateKey encrypt with the device key's current engine.
					deviceKey.setEncryptionPin(newPin);
					for (int i = 0; i < saveTokens.Count; i++) {
						string tokenId = ((TokenInfo)saveTokens[i]).getTokenId();
						SecureBuffer ss = (SecureBuffer) ssValues[i];
						if (ss != null) {
							// setSharedSecret wipes the buffer it receives; the finally block
							// below also wipes every buffer, which covers values never written
							// back because of an exception.
							setSharedSecret(tokenId, ss);
						}
						SecureBuffer priv = (SecureBuffer) privateKeys[i];
						if (priv != null) {
							setPtaPrivateKey(tokenId, priv);
						}
					}
				} 
				finally 
				{
					//in case exception occurred...
					for (int i = 0; i < ssValues.Count; i++)
					{
						// Runs whether or not the rewrite finished, so no decrypted value is left
						// in memory.
						Object ss = ssValues[i];
						if (ss != null) {
							((SecureBuffer)ss).destroyData();
						}
					}
					for (int i = 0; i < privateKeys.Count; i++)
					{
						Object priv = privateKeys[i];
						if (priv != null) {
							((SecureBuffer)priv).destroyData();
						}
					}
				}

				// In case pin is removed, we clear IpApprovalRequired
				// flag, which will lead to always call identity verification
				// vs. PTA if pin is removed
				if(newPin == "")
				{
					SetIpApprovalRequired(false);
				}
			}
		}
		
		public virtual bool getPinRequired()
		{
			lock (this) 
			{
				// Probes with an empty PIN, so the result is false only when the stored length is
				// 0 and the empty PIN's check digit matches; a successful probe also sets the
				// device key to the empty PIN.
				return !decodeDeviceKey("");
			}
		}

		/*
		 * Public unlock
		 */
		public virtual bool unlock(string pin)
		{
			lock (this) {
				try {
					if (!isLoaded()) {
						throw new StorageNotReadyException();
					}
					
					// A wrong PIN locks storage again even if it was unlocked before; e.g. a
					// stored length of 4 with pin "12345" returns false and sets locked.
					locked = !decodeDeviceKey(pin);
					return !locked;
					
				} catch (StorageException e) {
					throw new StorageNotReadyException("Unable to unlock token", e);
				}
			}
		}
		
		/*
		 * Public setSharedSecrets
		 */
		public virtual void setSharedSecret(string tokenId, SecureBuffer value_sink)
		{
			// The method owns value_sink: the finally block wipes it on every path, including the
			// not-ready and redirected paths.
			lock (this) {
				try {
					if (!getReady()) {
						throw new StorageNotReadyException();
					}
					
					// Secrets live only in the parent store, so a child token writes through to
					// its parent.
					if (isChildToken(tokenId)) {
						setSharedSecret(getParentId(tokenId), value_sink);
						return;
					}
					try 
					{
						AESEngine engine = deviceKey.getEncryptionEngine();
						
						// Ciphertext stealing with the device key's AES engine produces the bytes
						// that getSharedSecret later decrypts with the same PIN.
						byte[] encrypted = CipherTextStealingWrapper.encrypt(value_sink.lookAtData(), engine);
						provider.setValue(tokenId, StorageKeys.TOKEN_SHARED_SECRET, encrypted);
					}
					catch (crypto.CryptoException e)
					{
						// Crypto failures become StorageException, so callers deal with one kind
						// of storage error.
						throw new StorageException(e);
					}
				} 
				finally 
				{
					value_sink.destroyData();
				}
			}
		}
		
		/*
		 * Public getSharedSecret
		 */
		public virtual SecureBuffer getSharedSecret(string tokenId)
		{
			// The caller owns the returned buffer and should call destroyData on it, as getToken
			// and changePin do.
			lock (this) {
				if (!getReady()) {
					throw new StorageNotReadyException();
				}
				
				if (isChildToken(tokenId)) {
					return getSharedSecret(getParentId(tokenId));
				}
				
				try 
				{
					AESEngine engine = deviceKey.getEncryptionEngine();
					
					// Only CryptoException is caught here, so a missing entry reaches the caller
					// as the provider's own exception.
					byte[] decrypted = CipherTextStealingWrapper.decrypt(provider.getValue(
						tokenId,
						StorageKeys.TOKEN_SHARED_SECRET), engine);
					return SecureBuffer.startManaging(decrypted);
				}
				catch (crypto.CryptoException e)
				{
					throw new StorageException(e);
				}
			}
		}

		/*
		 * Public methods to retrieve and set token encryption private keys
		 */
		public virtual SecureBuffer getPtaPrivateKey(string tokenId)
		{
			// Same readiness check, child redirection and buffer ownership as getSharedSecret, but
			// for the PrivateKey entry.
			lock (this) {
				if (!getReady()) {
					throw new StorageNotReadyException();
				}
				
				if (isChildToken(tokenId)) {
					return getPtaPrivateKey(getParentId(tokenId));
				}
				
				try 
				{
					AESEngine engine = deviceKey.getEncryptionEngine();
					
					byte[] decrypted = CipherTextStealingWrapper.decrypt(provider.getValue(
						tokenId,
						StorageKeys.TOKEN_PTA_PRIVATE_KEY), engine);
					return SecureBuffer.startManaging(decrypted);
				}
				catch (crypto.CryptoException e)
				{
					throw new StorageException(e);
				}
			}
		}
		
		/*
		 * Public setPrivateKeys
		 */
		public virtual void setPtaPrivateKey(string tokenId, SecureBuffer value_sink)
		{
			// Mirror of setSharedSecret for the PrivateKey entry, and it also wipes value_sink on
			// every path.
			lock (this) {
				try {
					if (!getReady()) {
						throw new StorageNotReadyException();
					}
					
					if (isChildToken(tokenId)) {
						setPtaPrivateKey(getParentId(tokenId), value_sink);
						return;
					}
					try 
					{
						AESEngine engine = deviceKey.getEncryptionEngine();
						
						byte[] encrypted = CipherTextStealingWrapper.encrypt(value_sink.lookAtData(), engine);
						provider.setValue(tokenId, StorageKeys.TOKEN_PTA_PRIVATE_KEY, encrypted);
					}
					catch (crypto.CryptoException e)
					{
						throw new StorageException(e);
					}
				} 
				finally 
				{
					value_sink.destroyData();
				}
			}
		}
		
		public virtual bool getPtaPublicKeySent(string tokenId) 
		{
			lock (this) {
				// Needs loaded storage but not an unlocked one, because this flag is stored
				// without encryption.
				if (!loaded) {
					throw new StorageNotReadyException();
				}
				
				if (isChildToken(tokenId)) 
				{
					return getPtaPublicKeySent(getParentId(tokenId));
				}
				
				// A missing flag reaches the caller as the provider's exception;
				// prepareDataToSendToProvisioning skips the token when that exception is
				// StorageProviderException_NotFound.
				return Util.bytesToBoolean(provider.getValue(tokenId, StorageKeys.TOKEN_PTA_PUBLIC_KEY_SENT));
			}
		}

		public virtual void setPtaPublicKeySent(string tokenId, bool value)
		{
			lock (this) {
				if (!loaded) {
					throw new StorageNotReadyException();
				}
				
				if (isChildToken(tokenId)) 
				{
					setPtaPublicKeySent(getParentId(tokenId), value);
					return;
				}
				
				provider.setValue(tokenId, StorageKeys.TOKEN_PTA_PUBLIC_KEY_SENT, Util.booleanToBytes(value));
			}
		}

		public virtual long getPtaLastCounter(string tokenId)
		{
			// Stored unencrypted as a long, so like the public-key flag it needs only loaded
			// storage; children resolve to their parent.
			lock (this) {
				if (!loaded) {
					throw new StorageNotReadyException();
				}
				
				if (isChildToken(tokenId)) 
				{
					return getPtaLastCounter(getParentId(tokenId));
				}
				return Util.bytesToLong(provider.getValue(tokenId, StorageKeys.TOKEN_PTA_LAST_COUNTER));
			}
		}

		public virtual void setPtaLastCounter(string tokenId, long value)
		{
			lock (this) {
				if (!loaded) {
					throw new StorageNotReadyException();
				}
				
				if (isChildToken(tokenId)) 
				{
					setPtaLastCounter(getParentId(tokenId), value);
					return;
				}
				provider.setValue(tokenId, StorageKeys.TOKEN_PTA_LAST_COUNTER, Util.longToBytes(value));
			}
		}
		
		/*
		 * Public getCounter
		 */
		public virtual byte[] getCounter(string tokenId)
		{
			// Unlike the PTA counter, this counter needs unlocked storage, even though its bytes
			// are stored exactly as given without encryption.
			lock (this) {
				if (!getReady()) {
					throw new StorageNotReadyException();
				}
				
				if (isChildToken(tokenId)) {
					return getCounter(getParentId(tokenId));
				}
				
				return provider.getValue(tokenId, StorageKeys.TOKEN_COUNTER);
			}
		}
		
		/*
		 * Public setCounter
		 */
		public virtual void setCounter(string tokenId, byte[] counter)
		{
			lock (this) {
				if (!getReady()) {
					throw new StorageNotReadyException();
				}
				
				if (isChildToken(tokenId)) {
					setCounter(getParentId(tokenId), counter);
					return;
				}
				
				provider.setValue(tokenId, StorageKeys.TOKEN_COUNTER, counter);
			}
		}
		
		/*
		 * Public set config option
		 */
		public virtual void setOption(string optionName, byte[] optionValue)
		{
			// Options pass through setValue, so the reserved entry names are refused for the
			// Config store too.
			lock (this) {
				setValue(StorageKeys.STORE_CONFIG, optionName, optionValue);
			}
		}
		
		/*
		 * Public set generic token value
		 */
		public virtual void setValue(string tokenId, string valueName, byte[] value)
		{
			lock (this) {
				if (!loaded) {
					throw new StorageNotReadyException();
				}
				
				// These entries have their own accessors with readiness checks or encryption, so a
				// generic write to them raises StorageException.
				if (valueName.Equals(StorageKeys.TOKEN_SHARED_SECRET)
					|| valueName.Equals(StorageKeys.TOKEN_COUNTER)
					|| valueName.Equals(StorageKeys.TOKEN_PTA_PRIVATE_KEY)
					|| valueName.Equals(StorageKeys.TOKEN_PTA_PUBLIC_KEY_SENT)) {
					throw new StorageException("Illegal key");
				}
				
				// Writes only to the named store; unlike getValue there is no parent fallback, so
				// a value set on a child stays on that child.
				provider.setValue(tokenId, valueName, value);
			}
		}
		
		/*
		 * Public get config option
		 */
		public virtual byte[] getOption(string optionName)
		{
			lock (this) {
				return getValue(StorageKeys.STORE_CONFIG, optionName);
			}
		}
		
		/*
		 * Public get generic token value
		 */
		public virtual byte[] getValue(string tokenId, string valueName)
		{		
			lock (this) {
				if (!loaded) {
					throw new StorageNotReadyException();
				}
				
				// Reads are also refused for Parent and NrChildren, which hold the parent and
				// child structure.
				if (valueName.Equals(StorageKeys.TOKEN_SHARED_SECRET)
					|| valueName.Equals(StorageKeys.TOKEN_COUNTER)
					|| valueName.Equals(StorageKeys.TOKEN_PTA_PRIVATE_KEY)
					|| valueName.Equals(StorageKeys.TOKEN_PTA_PUBLIC_KEY_SENT)
					|| valueName.Equals(StorageKeys.TOKEN_PARENT)
					|| valueName.Equals(StorageKeys.NUMBER_OF_CHILD_TOKENS)) {
					throw new StorageException("Illegal key");
				}
				
				//for child tokens, below fails with 'not found' if custom configuration
				//value is not specified, needing to check parent token then
				try 
				{
					// On any StorageException, the read is retried in the parent store; e.g. a
					// child with no Realm of its own reads the parent's, while a top-level token
					// rethrows the first error.
					return provider.getValue(tokenId, valueName);
				}
				catch (StorageException e)
				{
					string parentId = getParentId(tokenId);
					if (parentId != null) {
						return provider.getValue(parentId, valueName);
					}
					throw e;
				}
			}
		}
		
		/// <summary>
		/// Inserts before the first element that is greaterThan tokenInfo, so equal items keep
		/// their arrival order, and an empty list simply gets the item appended; sorting n tokens
		/// this way takes up to about n²/2 comparisons.
		/// </summary>
		public virtual void insertionSort(List<Object> tokens, TokenInfo tokenInfo)
		{
			lock (this) {
				bool found = false;
				for (int i = 0; i < tokens.Count && !found; i++) {
					if (((TokenInfo) tokens[i]).greaterThan(tokenInfo)) {
						tokens.Insert(i, tokenInfo);
						found = true;
					}
				}
				if (!found) {
					tokens.Add(tokenInfo);
				}
			}
		}
		
		public virtual bool tokenExists(string tokenId)
		{
			lock (this) {
				// Builds the full sorted list, so a token whose getToken call fails is absent and
				// reports false.
				List<Object> tokens = getTokens();
				foreach(TokenInfo token in tokens)
				{
					if(token.getTokenId().Equals(tokenId))
					{
						return true;
					}
				}
			}
			return false;
		}
		
		public virtual TokenInfo getToken(string tokenId)
		{
			lock (this) {
				// A child whose Parent value names a store without children counts as corrupted
				// storage.
				if (isChildToken(tokenId) && getParentId(tokenId) == null) {
					throw new StorageException(Translation.t("ERROR_STORAGE_CORRUPTED"));
				}
				// Parent stores only hold shared data for their children and are never listed as
				// tokens; getTokens_unsorted silently drops the token on this exception.
				if (isParentToken(tokenId)) {
					throw new StorageException("Can't get parent token");
				}
				
				// The name is required: if it is missing even after the parent fallback, the error
				// propagates and the token is left out of listings.
				string tokenName = Util.bytesToString(getValue(tokenId, StorageKeys.TOKEN_DESCRIPTION));
				string realm = "";
				string userName = "";
				// Realm, username and config URL are optional, and only a not-found error is
				// tolerated; other storage errors propagate.
				try 
				{
					realm = Util.bytesToString(getValue(tokenId, StorageKeys.TOKEN_REALM));
				}
				catch (StorageProviderException_NotFound e)
				{
					//do nothing
				}
				try 
				{
					userName = Util.bytesToString(getValue(tokenId, StorageKeys.TOKEN_USERNAME));
				}
				catch (StorageProviderException_NotFound e)
				{
					//do nothing
				}
				string cfgUrl = null;
				try
				{
					cfgUrl = Util.bytesToString(getValue(tokenId, StorageKeys.TOKEN_CONFIG_URL));
				}
				catch (StorageProviderException_NotFound)
				{
					// Fine - config URL is optional
				}

				// isEmpty is true for an empty decrypted secret or for any StorageException while
				// reading it, which includes locked storage.
				bool isEmpty = false;
				try {
					SecureBuffer sharedSecret = getSharedSecret(tokenId);
					try {
						isEmpty = sharedSecret.lookAtData().Length == 0;
					}
					finally {
						// Only the length is needed, so the decrypted secret is wiped straight
						// away.
						sharedSecret.destroyData();
					}
				}
				catch (StorageException e) //if secret doesn't exist
				{
					isEmpty = true;
				}
				
				if (isChildToken(tokenId)) {
					//we know ordering...
					string templateId = getChildTokenId(getParentId(tokenId), 0);
					string templateName = Util.bytesToString(getValue(templateId, StorageKeys.TOKEN_DESCRIPTION));
					//qualify child token name!
					string childTokenName = templateName + tokenId;
					return new TokenInfo(tokenId, tokenName, isEmpty, childTokenName, realm, userName, cfgUrl);
				}
				else {
					return new TokenInfo(tokenId, tokenName, isEmpty, tokenName, realm, userName, cfgUrl);
				}
			}
		}

		//we forego the MRU Token optimization for now, since it is not thread safe - it reorders the elements
		//of the list
		public virtual List<Object> getTokens()
		{
			// Reads the tokens unsorted under the lock, then sorts them into a new list; each
			// insertionSort call takes the lock again on its own.
			var tokens = this.getTokens_unsorted();

			var sortedTokens = new List<object>();
			foreach(TokenInfo token in tokens)
				this.insertionSort(sortedTokens, token);
			return sortedTokens;
		}

		private List<Object> getTokens_unsorted()
		{
			lock (this) {
				List<Object> tokens = new List<Object>();
				
				//iterate over all stores, considering them as token ids
				//and returning token info, ignoring reserved store names
				string[] tokenIds = provider.getRecordStores();
				// A null store list from the provider gives an empty result.
				for (int i = 0; tokenIds != null && i < tokenIds.Length; i++) {
					if (!isReservedStoreName(tokenIds[i])) {
						try 
						{
							// Each store name is tried as a token id; stores that fail getToken,
							// such as parent stores or stores without a name, are skipped.
							tokens.Add(getToken(tokenIds[i]));
						}
						catch (StorageException ex)
						{
							//this is not a valid token store, for some reason...
						}
					}
				}
				return tokens;
			}
		}
		
		/*
		 * Public create
		 */
		public virtual void create(string newPin)
		{
			lock (this) {
				PRNG.getBytes(new byte[16]);
				PRNG.getBytes(new byte[16]);
				try {
					// The new PIN becomes the device key, and its check digit and length are
					// written so that later init and unlock calls recognise it.
					deviceKey.setEncryptionPin(newPin);
					int checkdigit = DeviceKey.getCheckDigit(newPin);
					provider.setValue(StorageKeys.STORE_CONFIG, StorageKeys.CHECK_DIGIT, Util.intToBytes(checkdigit));
					provider.setValue(StorageKeys.STORE_CONFIG, StorageKeys.PIN_LENGTH, Util.intToBytes(newPin.Length));
					
					loaded = true;
					// Storage ends up created but locked, so unlock with the same PIN is still
					// needed before secrets can be read.
					locked = true;
				} catch (Exception e) {
					loaded = false;
					// Any failure marks storage as unloaded and reports a translated creation
					// error that carries the cause.
					throw new StorageException(Translation.t("ERROR_STORAGE_CREATION_FAILED"), e);
				}
				// Runs only on success, since the catch block always throws.
				invalidateCache("new storage created");
			}
		}
		
		/*
		 * Public delete
		 */
		public virtual void delete()
		{
			lock (this) {
				// Removes all stores through the provider; init then finds no Config entries, so
				// loaded becomes false and locked becomes true.
				provider.delete();
				init();
			}
		}

        public virtual void deleteToken(string tokenId)
		{
			lock (this) {
				if (isParentToken(tokenId)) {
					//...delete subtokens (templates?)...
					int nrChildren = Util.bytesToInt(provider.getValue(tokenId, StorageKeys.NUMBER_OF_CHILD_TOKENS));
					provider.deleteSubKey(tokenId);
					for (int i = 0; i < nrChildren; i++) {
						provider.deleteSubKey(getChildTokenId(tokenId, i));
					}					
				} else if (isChildToken(tokenId)) {
					//delete all descendants
					string parentId = getParentId(tokenId);
					// When the parent cannot be resolved, nothing is deleted for this child.
					if (parentId != null) {
						deleteToken(parentId);
					}
				}
				else {
					provider.deleteSubKey(tokenId);
				}
			}
		}
		
		public virtual string getChildTokenId(string parentId, int index)
		{
			lock (this) {
				// Child ids are the parent id plus an index suffix: parent A with index 2 gives
				// A_2.
				return parentId + "_" + index.ToString();
			}
		}
		
		public virtual string getParentId(string tokenId)
		{
			lock (this) {
				try
				{
					string parentTokenId = Util.bytesToString(provider.getValue(tokenId, StorageKeys.TOKEN_PARENT));
					//infos are structured: A_B_C -> parent: A_B; A_B -> parent: A; A -> parent: null
					if (isParentToken(parentTokenId)) {
						return parentTokenId;
					}
					else {
						return null;
					}
				}
				catch (StorageException e)
				{
					return null;
				}
			}
		}
		
		public virtual bool isParentToken(string tokenId)
		{
			lock (this) {
				try 
				{
					// A store is a parent when NrChildren reads as more than 0; a missing or zero
					// count means it is not a parent.
					int children = Util.bytesToInt(provider.getValue(tokenId, StorageKeys.NUMBER_OF_CHILD_TOKENS));
					return children > 0;
				}
				catch (StorageException e)
				{
					return false;
				}
			}
		}
		
		public virtual bool isChildToken(string tokenId)
		{
			lock (this) {
				try
				{
					string parentTokenId = Util.bytesToString(provider.getValue(tokenId, StorageKeys.TOKEN_PARENT));
					// Any non-empty Parent value marks a child, without checking that the parent
					// exists; getToken performs that check.
					return parentTokenId.Length > 0;
				}
				catch (StorageException e)
				{
					return false;
				}
			}
		}

		void setMRUToken(string tokenId)
		{
			if(ENABLE_MRU_TOKEN)
				this.setOption("MRUToken", Encoding.UTF8.GetBytes(tokenId));
		}

		string getMRUToken()
		{
			if(!ENABLE_MRU_TOKEN)
				return null;
			try
			{
				return getOption("MRUToken").ToString();
			}
			catch(StorageException e)
			{
				return null;
			}
		}

		public virtual string getStringWithDefault(string tokenId, string key, string defaultValue)
		{
			lock (this) {
				try
				{
					// Any StorageException gives defaultValue, including a refused reserved name
					// and storage that is not loaded.
					return Util.bytesToString(getValue (tokenId, key));
				}
				catch(StorageException e)
				{
					return defaultValue;
				}
			}
		}
		
		public virtual string getOptionWithDefault(string key, string defaultValue)
		{
			lock (this) {
				return getStringWithDefault(StorageKeys.STORE_CONFIG, key, defaultValue);
			}
		}
        
		public virtual string[] getChallengeFields(string tokenId)
		{
			lock (this) {
				// The fields come from splitting the Challenges value on '|'; an empty result or
				// any empty field is rejected with InvalidAlgorithmException.
				string[] challengeFields = Util.splitStringToArray(Util.bytesToString(
                    getValue(tokenId, StorageKeys.PASSWORD_CHALLENGES)), '|');
				if (challengeFields.Length == 0)
				{
					throw new InvalidAlgorithmException("No challenges specified");
				}

				for (int i = 0; i < challengeFields.Length; i++)
				{
					if (challengeFields[i].Length == 0)
					{
						throw new InvalidAlgorithmException("Empty challenge specified");
					}
				}
				return challengeFields;
			}
		}
		
		public virtual bool isLocked() {
			lock (this) {
				return locked;
			}
		}

		public virtual StorageDataToSend prepareDataToSendToProvisioning()
		{
			lock (this) {
				StorageDataToSend result = new StorageDataToSend();

				// Locked or unloaded storage returns the result exactly as constructed.
				if (!getReady())
					return result;

				try
				{
					// Each registration value whose Sent flag is false forces a registration send;
					// the current value is copied into the result in every case.
					if (!Util.bytesToBoolean(getOption(StorageKeys.PTA_PLATFORM_SENT)))
					{
						result.needsRegistrationSending = true;
					}
					result.platform = Util.bytesToString(getOption(StorageKeys.PTA_PLATFORM));

					if (!Util.bytesToBoolean(getOption(StorageKeys.PTA_PLATFORM_VERSION_SENT)))
					{
						result.needsRegistrationSending = true;
					}
					result.platformVersion = Util.bytesToString(getOption(StorageKeys.PTA_PLATFORM_VERSION));

					if (!Util.bytesToBoolean(getOption(StorageKeys.PTA_NOTIFICATION_ID_SENT)))
					{
						result.needsRegistrationSending = true;
					}
					result.notificationId = Util.bytesToString(getOption(StorageKeys.PTA_NOTIFICATION_ID));

					// Reached only when all six Config entries were found; any not-found error
					// returns early before this flag is set.
					result.registrationComplete = true;
				}
				catch (StorageProviderException_NotFound)
				{
					// Unfortunately our platform sent detection demands to
					// perform a registration run even before the registration run
					// had been finished, so there's a high chance during development
					// that we don't have everything registered; in this case, we
					// finish off a potentially ongoing registration run first
					return result;
				}

				foreach(TokenInfo t in this.getTokens_unsorted())
				{
					var tokenId = t.getTokenId();
					// Only tokens with a config URL take part; a token whose public key is not yet
					// marked as sent has its key derived and queued together with its shared
					// secret.
					var cfgUrl = GetTokenConfigUrl_OrNull(t);
					if (cfgUrl != null)
					{
						try
						{
							if (!this.getPtaPublicKeySent(tokenId))
							{
								var privateKey = this.getPtaPrivateKey(tokenId);
								byte[] publicKey = null;
								try
								{
									var cryptoProvider = Platform.getPort().getCryptoProvider();
									// The public key is derived from the decrypted private key,
									// which is wiped immediately afterwards.
									publicKey = cryptoProvider.generatePublicKey(privateKey.lookAtData());
								}
								finally
								{
									privateKey.destroyData();
								}
								var ss = this.getSharedSecret(tokenId);
								try
								{
									result.needsTokensSending = true;
									result.needsRegistrationSending = true;
									// Entries are keyed by token id; markDataSentToProvisioning
									// later compares each entry's key with a freshly derived one.
									result.tokens_tokenIdToKey[tokenId] = new PtaPublicKeyTransferData(publicKey, ss.lookAtData(), cfgUrl);
								}
								finally
								{
									ss.destroyData();
								}
							}
							// Reached for tokens already sent and newly queued alike; a not-found
							// error for this token skips both lines.
							result.hasTokensUsableForPta = true;
							result.phoneIds.Add(cfgUrl);
						}
						catch(StorageProviderException_NotFound)
						{
							// ignore
						}
					}
				}

				return result;
			}
		}

		public virtual void markDataSentToProvisioning(StorageDataToSend data)
		{
			lock (this) {
				var checkPlatform = Util.bytesToString(this.getOption(StorageKeys.PTA_PLATFORM));
				// A value that changed after prepare was called keeps its Sent flag unchanged, so
				// it is sent again on the next run.
				bool sendPlatform = !data.platform.Equals(checkPlatform);

				var checkPlatformVersion = Util.bytesToString(this.getOption(StorageKeys.PTA_PLATFORM_VERSION));
				bool sendPlatformVersion = !data.platformVersion.Equals(checkPlatformVersion);

				var checkNotificationId = Util.bytesToString(this.getOption(StorageKeys.PTA_NOTIFICATION_ID));
				bool sendNotificationId = !data.notificationId.Equals(checkNotificationId);

					// If there was no update in the meantime
				if(!sendPlatform)
					this.setOption(StorageKeys.PTA_PLATFORM_SENT, Util.booleanToBytes(true));

				if(!sendPlatformVersion)
					this.setOption(StorageKeys.PTA_PLATFORM_VERSION_SENT, Util.booleanToBytes(true));

				if(!sendNotificationId)
					this.setOption(StorageKeys.PTA_NOTIFICATION_ID_SENT, Util.booleanToBytes(true));

				foreach(var tokenId in data.tokens_tokenIdToKey.Keys.ToList())
				{
					// Any failure for one token, including locked storage, leaves that token's
					// flag false and moves on to the next token.
					try
					{
						var privateKey = this.getPtaPrivateKey(tokenId);
						byte[] publicKey = null;
						try
						{
							var cryptoProvider = Platform.getPort().getCryptoProvider();
							publicKey = cryptoProvider.generatePublicKey(privateKey.lookAtData());
						}
						finally
						{
							privateKey.destroyData();
						}
						// The Base64 form of the freshly derived public key is compared with the
						// key that was sent; a mismatch means the private key changed, and the
						// flag stays false.
						var sentKey = Util.bytesToString(Base64.encode(publicKey));

						// Only if key was not updated in the meantime
						if(data.tokens_tokenIdToKey[tokenId].key.Equals(sentKey))
							this.setPtaPublicKeySent(tokenId, true);
					}
					catch(Exception)
					{
						// ignore
					}
				}
			}
		}

		/// <summary>
		/// Only Alrilix tokens get a URL: the token's own value if it is set, otherwise the global
		/// config value, otherwise null.
		/// </summary>
		public string GetTokenConfigUrl_OrNull(TokenInfo token)
		{
			if(TokenInfo.IsAlrilixToken(token.getTokenId()))
			{
				var tokenCfgUrl = token.getConfigUrl();
				if(!string.IsNullOrEmpty(tokenCfgUrl))
					return tokenCfgUrl;

				try
				{
					// Storage errors other than not-found, such as storage that is not loaded,
					// propagate to the caller.
					var globalCfgUrl = Util.bytesToString(this.getOption(StorageKeys.CONFIG_URL));
					if(!string.IsNullOrEmpty(globalCfgUrl))
						return globalCfgUrl;
				}
				catch(StorageProviderException_NotFound)
				{
					// ignore
				}
			}
			return null;
		}

		public string GetMostRecentConfigUrl_OrNull()
		{
			string result = null;

			// Last token with a config URL, otherwise null
			foreach(TokenInfo t in this.getTokens_unsorted())
			{
				// The last match in the provider's store order wins, not the last in sorted order.
				var cfgUrl = this.GetTokenConfigUrl_OrNull(t);
				if(cfgUrl != null)
					result = cfgUrl;
			}

			return result;
		}

		/*
		 * BIOMETRIC APPROVAL
		 */

		public byte[] GetSecuredBiometricsPinData()
		{
			lock (this) {
				// These biometric and approval accessors go straight to the provider, with no
				// loaded or unlocked check and no encryption by this class.
				return this.provider.getValue(
					StorageKeys.STORE_CONFIG,
					StorageKeys.BIOMETRICS_SECURED_PIN_DATA
				);
			}
		}

		public void SetSecuredBiometricsPinData(byte[] data)
		{
			lock (this) {
				this.provider.setValue(
					StorageKeys.STORE_CONFIG,
					StorageKeys.BIOMETRICS_SECURED_PIN_DATA,
					data
				);
			}
		}

		public byte[] GetSecuredBiometricsPinIv()
		{
			lock (this) {
				return this.provider.getValue(
					StorageKeys.STORE_CONFIG,
					StorageKeys.BIOMETRICS_SECURED_PIN_IV
				);
			}
		}

		public void SetSecuredBiometricsPinIv(byte[] iv)
		{
			lock (this) {
				this.provider.setValue(
					StorageKeys.STORE_CONFIG,
					StorageKeys.BIOMETRICS_SECURED_PIN_IV,
					iv
				);
			}
		}

		public bool GetBiometricsSet()
		{
			lock (this) {
				return Util.bytesToBoolean(
					this.provider.getValue(
						StorageKeys.STORE_CONFIG,
						StorageKeys.BIOMETRICS_SET
					)
				);
			}
		}

		public void SetBiometricsSet(bool set)
		{
			lock (this) {
				this.provider.setValue(
					StorageKeys.STORE_CONFIG,
					StorageKeys.BIOMETRICS_SET,
					Util.booleanToBytes(set)
				);
			}
		}

		public bool GetIpApprovalRequired()
		{
			lock (this) {
				try {
					return Util.bytesToBoolean(
						this.provider.getValue(
							StorageKeys.STORE_CONFIG,
							StorageKeys.IP_APPROVAL_REQUIRED
						)
					);
				} catch {
					// Any failure, including a missing entry, reads as not required.
					return false;
				}
			}
		}

		public void SetIpApprovalRequired(bool required)
		{
			lock (this) {
				this.provider.setValue(
					StorageKeys.STORE_CONFIG,
					StorageKeys.IP_APPROVAL_REQUIRED,
					Util.booleanToBytes(required)
				);
			}
		}

		public bool GetBiometricsAllowed()
		{
			lock (this) {
				return Util.bytesToBoolean(
					this.provider.getValue(
						StorageKeys.STORE_CONFIG,
						StorageKeys.BIOMETRICS_ALLOWED
					)
				);
			}
		}

		public void SetBiometricsAllowed(bool allowed)
		{
			lock (this) {
				this.provider.setValue(
					StorageKeys.STORE_CONFIG,
					StorageKeys.BIOMETRICS_ALLOWED,
					Util.booleanToBytes(allowed)
				);
			}
		}

		public bool TryGetBiometricsAllowed() {
			try {
				return this.GetBiometricsAllowed();
			} catch (StorageProviderException_NotFound) {
				// A missing entry counts as allowed; other errors propagate.
				return true;
			}
		}

		public bool TryGetBiometricsSet() {
			// A missing entry counts as not set; other errors propagate.
			bool result = false;
			try {
				result = this.GetBiometricsSet();
			} catch (StorageProviderException_NotFound) {
				// ignore
			}
			return result;
		}
    }
}
