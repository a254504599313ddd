/*
 * Manages one AES key in the Android keystore that can only be used after user authentication,
 * along with the ciphers that use it to encrypt and decrypt a PIN string. DroidBiometricsHelper
 * saves a PIN by creating a cipher and the key, calling InitCipherEn, letting a fingerprint scan
 * authorise the cipher and then calling TryEncrypt, whose ciphertext and IV must both be stored.
 * To read the PIN back it uses CreateCipher, InitCipherDe with the stored IV, a scan, and then
 * TryDecrypt. Failures are logged under TAG and rethrown. The exceptions are that the two init
 * methods return false when the key needs authentication or has been invalidated, and that
 * DeleteKey swallows KeyStoreException.
 */
using System;
using Android.Content;
using Android.Security.Keystore;
using com.alrilix.tokenlib.config;
using Java.Security;
using Java.Security.Spec;
using Javax.Crypto;
using Javax.Crypto.Spec;
using static Android.Security.Keystore.KeyProperties;
using Exception = System.Exception;

namespace XToken.Droid.Biometrics
{
    class CryptoObjectHelper // Don't translate - UI elements handle it
    {
        private static readonly String TAG = "CryptoObjectHelper";
        /// <summary>
        /// Alias shared by CreateKey, GetKey and DeleteKey, so the app has a single biometrics key
        /// entry.
        /// </summary>
        private static readonly String KEY_NAME = "XToken.Droid.Biometrics.biometrics_key";

        /// <summary>
        /// Provider name used for both the KeyStore and the KeyGenerator, so generated keys live in
        /// the Android keystore.
        /// </summary>
        private static readonly String KEYSTORE_NAME = "AndroidKeyStore";

        private static readonly String KEY_ALGORITHM = KeyAlgorithmAes;
        private static readonly String BLOCK_MODE = BlockModeCbc;
        private static readonly String ENCRYPTION_PADDING = EncryptionPaddingPkcs7;
        /// <summary>
        /// Builds "AES/CBC/PKCS7Padding". The block mode and padding must match those CreateKey
        /// authorises for the key, or initialising a cipher with that key fails.
        /// </summary>
        private static readonly String TRANSFORMATION = KEY_ALGORITHM + "/" +
                                                        BLOCK_MODE + "/" +
                                                        ENCRYPTION_PADDING;

        // Don't translate - UI elements handle it
        public static KeyStore GetKeystore()
        {
            try
            {
                // The returned store still needs Load(null) before use, as GetKey and DeleteKey
                // do.
                return KeyStore.GetInstance(KEYSTORE_NAME);
            }
            catch (Exception ex)
            {
                TokenLib.Logger.LogImportant(TAG + ".GetKeystore", ex.ToString());
                throw;
            }
        }

        // Don't translate - UI elements handle it
        public static KeyGenerator GetKeyGenerator()
        {
            try
            {
                // Generating through the keystore provider keeps the key material inside the
                // keystore; this code only handles the alias.
                return KeyGenerator.GetInstance(KEY_ALGORITHM, KEYSTORE_NAME);
            }
            catch (NoSuchAlgorithmException e)
            {
                TokenLib.Logger.LogImportant(TAG + ".GetKeyGenerator", e.ToString());
                throw;
            }
            catch (NoSuchProviderException e)
            {
                TokenLib.Logger.LogImportant(TAG + ".GetKeyGenerator", e.ToString());
                throw;
            }
            catch (Exception ex)
            {
                TokenLib.Logger.LogImportant(TAG + ".GetKeyGenerator", ex.ToString());
                throw;
            }
        }

        // Don't translate - UI elements handle it
        public static Cipher CreateCipher()
        {
            try
            {
                // Returns an uninitialised cipher; InitCipherEn or InitCipherDe must run on it
                // before a scan or DoFinal.
                return Cipher.GetInstance(TRANSFORMATION);
            }
            catch (Exception ex)
            {
                TokenLib.Logger.LogImportant(TAG + ".CreateCipher", ex.ToString());
                throw;
            }
        }

        // Don't translate - UI elements handle it
        public bool InitCipherEn(Cipher cipher)
        {
            try
            {
                IKey key = GetKey();
                // No IV is passed because the key requires randomised encryption; the cipher picks
                // its own IV, which TryEncrypt later reads with GetIV.
                cipher.Init(CipherMode.EncryptMode, key);
                return true;
            }
            catch (UserNotAuthenticatedException)
            {
                // These two cases return false instead of throwing; every other failure below is
                // logged and rethrown.
                return false;
            }
            catch (KeyPermanentlyInvalidatedException)
            {
                return false;
            }
            catch (KeyStoreException e)
            {
                TokenLib.Logger.LogImportant(TAG + ".InitCipherEn", e.ToString());
                throw;
            }
            catch (Java.Security.Cert.CertificateException e)
            {
                TokenLib.Logger.LogImportant(TAG + ".InitCipherEn", e.ToString());
                throw;
            }
            catch (UnrecoverableKeyException e)
            {
                TokenLib.Logger.LogImportant(TAG + ".InitCipherEn", e.ToString());
                throw;
            }
            catch (Java.IO.IOException e)
            {
                TokenLib.Logger.LogImportant(TAG + ".InitCipherEn", e.ToString());
                throw;
            }
            catch (NoSuchAlgorithmException e)
            {
                TokenLib.Logger.LogImportant(TAG + ".InitCipherEn", e.ToString());
                throw;
            }
            catch (InvalidKeyException e)
            {
                TokenLib.Logger.LogImportant(TAG + ".InitCipherEn", e.ToString());
                throw;
            }
            catch (Exception ex)
            {
                TokenLib.Logger.LogImportant(TAG + ".InitCipherEn", ex.ToString());
                throw;
            }
        }

        // Don't translate - UI elements handle it
        public bool InitCipherDe(Cipher cipher, byte[] iv)
        {
            try
            {
                IKey key = GetKey();
                // This must be the IV that GetIV returned when the PIN was encrypted, because CBC
                // decryption uses it for the first block.
                IAlgorithmParameterSpec ivParameterSpec = new IvParameterSpec(iv);
                cipher.Init(CipherMode.DecryptMode, key, ivParameterSpec);
                return true;
            }
            catch (UserNotAuthenticatedException)
            {
                return false;
            }
            catch (KeyPermanentlyInvalidatedException)
            {
                return false;
            }
            catch (KeyStoreException e)
            {
                TokenLib.Logger.LogImportant(TAG + ".InitCipherDe", e.ToString());
                throw;
            }
            catch (Java.Security.Cert.CertificateException e)
            {
                TokenLib.Logger.LogImportant(TAG + ".InitCipherDe", e.ToString());
                throw;
            }
            catch (UnrecoverableKeyException e)
            {
                TokenLib.Logger.LogImportant(TAG + ".InitCipherDe", e.ToString());
                throw;
            }
            catch (Java.IO.IOException e)
            {
                TokenLib.Logger.LogImportant(TAG + ".InitCipherDe", e.ToString());
                throw;
            }
            catch (NoSuchAlgorithmException e)
            {
                TokenLib.Logger.LogImportant(TAG + ".InitCipherDe", e.ToString());
                throw;
            }
            catch (InvalidKeyException e)
            {
                TokenLib.Logger.LogImportant(TAG + ".InitCipherDe", e.ToString());
                throw;
            }
            catch (Exception ex)
            {
                TokenLib.Logger.LogImportant(TAG + ".InitCipherDe", ex.ToString());
                throw;
            }
        }

        // Don't translate - UI elements handle it
        private static IKey GetKey()
        {
            try
            {
                KeyStore keyStore = GetKeystore();
                // The Android keystore must be loaded, with no input stream, before entries can be
                // read.
                keyStore.Load(null);
                // Under the Java KeyStore contract this returns null when no entry has KEY_NAME as
                // its alias.
                return keyStore.GetKey(KEY_NAME, null);
            }
            catch (Exception ex)
            {
                TokenLib.Logger.LogImportant(TAG + ".GetKey", ex.ToString());
                throw;
            }
        }

        // Don't translate - UI elements handle it
        public static void DeleteKey()
        {
            try
            {
                var keyStore = GetKeystore();
                keyStore.Load(null);
                keyStore.DeleteEntry(KEY_NAME);
                TokenLib.Logger.Log(TAG + ".DeleteKey: Succeeded");
            }
            catch (KeyStoreException e)
            {
                // A KeyStoreException is only logged, so callers can go on to clear their stored
                // PIN data; any other exception is rethrown.
                TokenLib.Logger.LogImportant(TAG + ".DeleteKey", e.ToString());
            }
            catch (Exception ex)
            {
                TokenLib.Logger.LogImportant(TAG + ".DeleteKey", ex.ToString());
                throw;
            }
        }

        public static void CreateKey()
        {
            // Called outside the try because GetKeyGenerator logs its own failures before they
            // propagate.
            var keyGenerator = GetKeyGenerator();
            try
            {
                // The key may encrypt and decrypt, but only with CBC and PKCS7 padding, only after
                // user authentication, and only with an IV the keystore chooses on encryption.
                var keyGenParameterSpec = new KeyGenParameterSpec.Builder(KEY_NAME, KeyStorePurpose.Encrypt | KeyStorePurpose.Decrypt)
                    .SetBlockModes(BLOCK_MODE)
                    .SetEncryptionPaddings(ENCRYPTION_PADDING)
                    .SetUserAuthenticationRequired(true)
                    .SetRandomizedEncryptionRequired(true)
                    .Build();
                keyGenerator.Init(keyGenParameterSpec);
                keyGenerator.GenerateKey();
                TokenLib.Logger.Log(TAG + ".CreateKey: New key created for biometrics authentication.");
            }
            catch (Exception ex)
            {
                TokenLib.Logger.LogImportant(TAG + ".CreateKey", ex.ToString());
                throw;
            }
        }

        public static ValueTuple<byte[], byte[]> TryEncrypt(String pin, Cipher cipher)
        {
            try
            {
                // Bytes come from Encoding.Default, which TryDecrypt also uses, so the PIN
                // round-trips when both run with the same default. With 16-byte AES blocks and
                // PKCS7 padding, a PIN that encodes to 4 bytes gives 16 bytes of ciphertext, and
                // one of 16 bytes gives 32.
                byte[] encryptedPin = cipher.DoFinal(System.Text.Encoding.Default.GetBytes(pin));
                // The IV has to be stored with the ciphertext, because InitCipherDe needs it to
                // decrypt.
                byte[] iv = cipher.GetIV();
                TokenLib.Logger.Log(TAG + ".TryEncrypt: Succeeded");
                return new ValueTuple<byte[], byte[]>(encryptedPin, iv);
            }
            catch (BadPaddingException e)
            {
                TokenLib.Logger.LogImportant(TAG + ".TryEncrypt", "Failed to encrypt the data with the generated key. " + e.ToString());
                throw;
            }
            catch (IllegalBlockSizeException e)
            {
                TokenLib.Logger.LogImportant(TAG + ".TryEncrypt", "Failed to encrypt the data with the generated key. " + e.ToString());
                throw;
            }
            catch (Exception e)
            {
                TokenLib.Logger.LogImportant(TAG + ".TryEncrypt", "Failed to encrypt the data with the generated key. " + e.ToString());
                throw;
            }
        }

        public static String TryDecrypt(byte[] encryptedPin, Cipher cipher)
        {
            try
            {
                // Because the key requires user authentication, this expects a cipher initialised
                // by InitCipherDe and then authorised by a fingerprint scan.
                byte[] decryptedBytes = cipher.DoFinal(encryptedPin);
                TokenLib.Logger.Log(TAG + ".TryDecrypt: Succeeded");
                return System.Text.Encoding.Default.GetString(decryptedBytes);
            }
            catch (BadPaddingException e)
            {
                TokenLib.Logger.LogImportant(TAG + ".TryDecrypt", "Failed to decrypt the data with the generated key. " + e.ToString());
                throw;
            }
            catch (IllegalBlockSizeException e)
            {
                TokenLib.Logger.LogImportant(TAG + ".TryDecrypt", "Failed to decrypt the data with the generated key. " + e.ToString());
                throw;
            }
            catch (Exception e)
            {
                TokenLib.Logger.LogImportant(TAG + ".TryDecrypt", "Failed to decrypt the data with the generated key. " + e.ToString());
                throw;
            }
        }
    }
}
