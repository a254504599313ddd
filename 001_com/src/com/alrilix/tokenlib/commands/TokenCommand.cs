/*
 * Turns one parsed JSON command, or a postponed token's stored values, into a token. parse pulls
 * the id, seed and verification code out of the value map and leaves the rest to be stored as they
 * are. saveInitialTokenConfig writes those values and the seed under the token id. unlock feeds
 * the seed to the generator, together with the user key when a verification code exists.
 * completeSave reads the secret and counter from the generator, so it follows unlock, and then
 * blanks the stored seed.
 */
using System;
using System.Collections.Generic;
using com.alrilix.tokenlib.authentication;
using com.alrilix.tokenlib.authentication.hotp;
using com.alrilix.tokenlib.pta;
using com.alrilix.tokenlib.storage;
using com.alrilix.tokenlib.utils;
using com.alrilix.tokenlib.utils.codecs;

namespace com.alrilix.tokenlib.commands
{
	/// <summary>
	/// One new token: its values are stored first (the token is listed, still postponed), then
	/// unlock builds the generator from the seed and completeSave stores secret and counter.
	/// </summary>
	public class TokenCommand
	{
		private readonly string tokenId;
		private readonly Dictionary<string, string> values;
		private readonly string configUrl;
		/// <summary>
		/// Raw key bytes decoded from hex or from '!'-prefixed base64; destroyData zeroes this
		/// array.
		/// </summary>
		private readonly byte[] seed;
		/// <summary>
		/// Null when the command has no verification code, and that decides whether a user key is
		/// required.
		/// </summary>
		private readonly byte[] verification;
		private readonly string userKeyEncoding;
		/// <summary>
		/// Chosen from the type and hash algorithm at construction; unlock fills it, and
		/// completeSave reads the secret and counter from it.
		/// </summary>
		private IOTPGenerator generator;

		private TokenCommand(string tokenId, Dictionary<string, string> values, string configUrl, byte[] seed, byte[] verification, string type, string hashAlgorithm, string userKeyEncoding)
		{
			// Checked first, so an empty seed, such as the one completeSave stores, fails here.
			if (seed.Length < 8)
			{
				throw new InvalidCommandException("Seed too short");
			}
			this.tokenId = tokenId;
			this.values = values;
			this.configUrl = configUrl;
			this.seed = seed;
			this.verification = verification;
			this.userKeyEncoding = userKeyEncoding;
			try
			{
				// An unknown type or hash is rethrown as InvalidCommandException, so command
				// readers handle one exception type.
				generator = OTPGeneratorFactory.create(type, hashAlgorithm);
			}
			catch (InvalidAlgorithmException e)
			{
				throw new InvalidCommandException("Invalid algorithm", e);
			}
		}

		internal static TokenCommand parse(Dictionary<object, object> command, string configUrl)
		{
			Dictionary<string, string> values = new Dictionary<string, string>();
			foreach (KeyValuePair<object, object> entry in command)
			{
				// Nested objects and arrays are rejected. Every other value becomes a string: 6
				// gives "6", true gives "True" and null gives "".
				if (entry.Value is Dictionary<object, object> || entry.Value is List<object>)
				{
					throw new InvalidCommandException("Invalid value of " + entry.Key);
				}
				values[(string)entry.Key] = entry.Value == null ? "" : entry.Value.ToString();
			}

			// take removes the key from values, so these fields are not stored again as ordinary
			// values. When both id keys are present, only the new-token id is taken and the plain
			// id stays in values.
			string tokenId = take(values, StorageKeys.COMMANDKEY_NEW_TOKEN_ID) ?? take(values, StorageKeys.COMMANDKEY_TOKEN_ID);
			string seed = take(values, StorageKeys.COMMANDKEY_TOKEN_SEED);
			string verification = take(values, StorageKeys.COMMANDKEY_VERIFICATION_CODE);
			if (string.IsNullOrEmpty(tokenId) || seed == null)
			{
				throw new InvalidCommandException("Token id or seed missing");
			}

			string value;
			// Missing type, hash and encoding fall back to OATH, sha1 and ASCII. These keys are
			// only read, not removed, so they are stored with the other values.
			return new TokenCommand(tokenId, values, configUrl, decode(seed),
				string.IsNullOrEmpty(verification) ? null : decode(verification),
				values.TryGetValue(StorageKeys.ALGO_TYPE, out value) ? value : StorageValues.ALGO_OATH,
				values.TryGetValue(StorageKeys.HASH_ALGORITHM, out value) ? value : "sha1",
				values.TryGetValue(StorageKeys.USER_KEY_ENCODING, out value) ? value : StorageValues.ENCODING_ASCII);
		}

		/// <summary>
		/// The verification code is optional, so its not-found case leaves it null, while a missing
		/// seed propagates. Values and config URL stay empty because they were stored earlier.
		/// </summary>
		internal static TokenCommand load(string tokenId)
		{
			SecureStorage storage = SecureStorage.getInstance();
			byte[] verification = null;
			try
			{
				verification = storage.getValue(tokenId, StorageKeys.COMMANDKEY_VERIFICATION_CODE);
			}
			catch (StorageProviderException_NotFound)
			{
			}
			return new TokenCommand(tokenId, new Dictionary<string, string>(), null, storage.getValue(tokenId, StorageKeys.COMMANDKEY_TOKEN_SEED), verification,
				storage.getStringWithDefault(tokenId, StorageKeys.ALGO_TYPE, StorageValues.ALGO_OATH),
				storage.getStringWithDefault(tokenId, StorageKeys.HASH_ALGORITHM, "sha1"),
				storage.getStringWithDefault(tokenId, StorageKeys.USER_KEY_ENCODING, StorageValues.ENCODING_ASCII));
		}

		/// <summary>
		/// Like TryGetValue, but removes the key it finds; returns null when the key is absent.
		/// </summary>
		private static string take(Dictionary<string, string> values, string key)
		{
			string value;
			if (values.TryGetValue(key, out value))
			{
				values.Remove(key);
				return value;
			}
			return null;
		}

		/// <summary>
		/// A '!' prefix marks base64, anything else is hex.
		/// </summary>
		private static byte[] decode(string data)
		{
			try
			{
				// Any decoder failure is rethrown as InvalidCommandException.
				return data.StartsWith("!") ? Base64.decode(data.Substring(1)) : Util.hexToBytes(data);
			}
			catch (Exception e)
			{
				throw new InvalidCommandException("Invalid key data", e);
			}
		}

		public virtual string getTokenId()
		{
			return tokenId;
		}

		public virtual bool isUserKeyRequired()
		{
			return verification != null;
		}

		public virtual string getUserResponseEncoding()
		{
			return userKeyEncoding;
		}

		public virtual void saveInitialTokenConfig()
		{
			SecureStorage storage = SecureStorage.getInstance();
			// Every remaining command value is stored as bytes under the token id, which lets load
			// rebuild the command later.
			foreach (KeyValuePair<string, string> entry in values)
			{
				storage.setValue(tokenId, entry.Key, Util.stringToBytes(entry.Value));
			}
			if (configUrl != null)
			{
				storage.setValue(tokenId, StorageKeys.TOKEN_CONFIG_URL, Util.stringToBytes(configUrl));
			}
			storage.setValue(tokenId, StorageKeys.COMMANDKEY_TOKEN_SEED, seed);
			if (verification != null)
			{
				storage.setValue(tokenId, StorageKeys.COMMANDKEY_VERIFICATION_CODE, verification);
			}
		}

		public virtual void unlock(byte[] userKey)
		{
			if (isUserKeyRequired())
			{
				// A hex user key arrives as typed text, so its bytes are read back as a string and
				// then converted to the bytes that text spells.
				if (userKeyEncoding == StorageValues.ENCODING_HEX)
				{
					userKey = Util.hexToBytes(Util.bytesToString(userKey));
				}
				// With a verification code, the generator derives its state from the seed, the
				// user key and that code; without one, the seed itself is deserialised.
				generator.generate(seed, userKey, verification);
			}
			else
			{
				generator.deserialise(seed);
			}
		}

		/// <summary>
		/// Stores the unlocked secret and counter, drops the stored seed and makes the token's
		/// push keys.
		/// </summary>
		public virtual void completeSave()
		{
			EventBasedPersistedOTP policy = new EventBasedPersistedOTP(tokenId);
			policy.setSharedSecret(generator.getSharedSecret());
			policy.setCounter(generator.getCounter());
			// The seed is overwritten with an empty array once the secret and counter are held by
			// the policy.
			SecureStorage.getInstance().setValue(tokenId, StorageKeys.COMMANDKEY_TOKEN_SEED, new byte[0]);
			new PtaController().generateKeysForToken(tokenId);
		}

		public virtual void destroyData()
		{
			try
			{
				// Errors are ignored, so callers can destroy data during cleanup without handling
				// exceptions.
				generator.destroyData();
				Array.Clear(seed, 0, seed.Length);
			}
			catch (Exception)
			{
			}
		}
	}
}
