// Stand-in for the Android keystore and Java crypto (Java.Security, Javax.Crypto,
// Android.Security.Keystore) and the fingerprint sensor (Android.Hardware.Fingerprints,
// AndroidX.Core.Hardware.Fingerprint): real AES-CBC with PKCS7 padding over .NET, keys kept as
// files in the app's data folder so they outlast a restart; the sensor is present, has a finger
// enrolled, and calls back when the person touches it (Phone.TouchFingerprint).
using System;
using System.IO;
using System.Security.Cryptography;
using Android.OS;
using Android.Stub;
using Java.Lang;
using Java.Security;
using Java.Security.Spec;
using Javax.Crypto;

namespace Java.Security
{
    /// <summary>
    /// Imitates the keystore, AES cipher and fingerprint manager the app uses. KeyGenerator writes
    /// a random 256-bit key to a file named by the spec's alias, KeyStore reads it back as a
    /// StoredKey, and Cipher runs .NET AES-CBC on it. Phone.TouchFingerprint settles the single
    /// pending FingerprintManager session.
    /// </summary>
    public interface IKey { }

    sealed class StoredKey : Java.Lang.Object, IKey
    {
        public StoredKey(byte[] bytes) { Bytes = bytes; }
        public byte[] Bytes { get; }
    }

    /// <summary>Only "AndroidKeyStore": one file per alias under DATA/.keystore.</summary>
    public class KeyStore : Java.Lang.Object
    {
        bool loaded;
        KeyStore() { }

        internal static string PathOf(string alias) => Path.Combine(Phone.DataFolder, ".keystore", alias + ".key");

        public static KeyStore GetInstance(string type) =>
            type == "AndroidKeyStore" ? new KeyStore() : throw new KeyStoreException(type + " not found");

        public void Load(object param) => loaded = true;

        public IKey GetKey(string alias, char[] password)
        {
            if (!loaded) throw new KeyStoreException("Uninitialized keystore");
            var path = PathOf(alias);
            return File.Exists(path) ? new StoredKey(File.ReadAllBytes(path)) : null;
        }

        public void DeleteEntry(string alias)
        {
            if (!loaded) throw new KeyStoreException("Uninitialized keystore");
            File.Delete(PathOf(alias));
        }
    }

    public class KeyStoreException : Java.Lang.Exception { public KeyStoreException(string message) : base(message) { } }
    public class UnrecoverableKeyException : Java.Lang.Exception { }
    public class NoSuchAlgorithmException : Java.Lang.Exception { public NoSuchAlgorithmException(string message) : base(message) { } }
    public class NoSuchProviderException : Java.Lang.Exception { public NoSuchProviderException(string message) : base(message) { } }
    public class InvalidKeyException : Java.Lang.Exception { public InvalidKeyException(string message) : base(message) { } }
}

namespace Java.Security.Cert
{
    public class CertificateException : Java.Lang.Exception { }
}

namespace Java.Security.Spec
{
    public interface IAlgorithmParameterSpec { }
}

namespace Javax.Crypto
{
    public enum CipherMode { EncryptMode = 1, DecryptMode = 2 }

    public class BadPaddingException : Java.Lang.Exception { public BadPaddingException(string message) : base(message) { } }
    public class IllegalBlockSizeException : Java.Lang.Exception { public IllegalBlockSizeException(string message) : base(message) { } }

    /// <summary>Only "AES/CBC/PKCS7Padding". Encryption makes a random IV; decryption takes it in an IvParameterSpec.</summary>
    public class Cipher : Java.Lang.Object
    {
        CipherMode mode;
        byte[] key, iv;
        Cipher() { }

        public static Cipher GetInstance(string transformation) =>
            string.Equals(transformation, "AES/CBC/PKCS7Padding", StringComparison.OrdinalIgnoreCase)
                ? new Cipher() : throw new NoSuchAlgorithmException("Cannot find any provider supporting " + transformation);

        public void Init(CipherMode opmode, IKey key) => Init(opmode, key, null);

        /// <summary>
        /// Android keystore keys built with SetRandomizedEncryptionRequired(true) refuse a caller's
        /// IV when encrypting, and keys built with SetUserAuthenticationRequired(true) cannot be
        /// used before the user authenticates; this stub checks neither, so any stored key works in
        /// either mode.
        /// </summary>
        public void Init(CipherMode opmode, IKey key, IAlgorithmParameterSpec @params)
        {
            if (!(key is StoredKey k)) throw new InvalidKeyException("No AES key");
            var given = (@params as Spec.IvParameterSpec)?.IV;
            if (opmode == CipherMode.DecryptMode && given == null) throw new InvalidKeyException("IV required when decrypting");
            if (given != null && given.Length != 16) throw new InvalidKeyException("IV must be 16 bytes");
            mode = opmode;
            this.key = k.Bytes;
            iv = given ?? RandomNumberGenerator.GetBytes(16);
        }

        public byte[] GetIV() => (byte[])iv?.Clone();

        public byte[] DoFinal(byte[] input)
        {
            if (key == null) throw new InvalidOperationException("Cipher not initialized");
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                if (mode == CipherMode.EncryptMode) return aes.EncryptCbc(input, iv, PaddingMode.PKCS7);
                if (input.Length % 16 != 0) throw new IllegalBlockSizeException("Input length not a multiple of 16 bytes");
                try { return aes.DecryptCbc(input, iv, PaddingMode.PKCS7); }
                catch (CryptographicException e) { throw new BadPaddingException(e.Message); }
            }
        }
    }

    /// <summary>Only AES in "AndroidKeyStore": GenerateKey stores a new 256-bit key under the spec's alias.</summary>
    public class KeyGenerator : Java.Lang.Object
    {
        string alias;
        KeyGenerator() { }

        public static KeyGenerator GetInstance(string algorithm, string provider)
        {
            if (provider != "AndroidKeyStore") throw new NoSuchProviderException(provider);
            if (algorithm != "AES") throw new NoSuchAlgorithmException(algorithm);
            return new KeyGenerator();
        }

        public void Init(IAlgorithmParameterSpec @params) => alias = ((Android.Security.Keystore.KeyGenParameterSpec)@params).KeystoreAlias;

        public IKey GenerateKey()
        {
            var bytes = RandomNumberGenerator.GetBytes(32);
            var path = KeyStore.PathOf(alias);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return new StoredKey(bytes);
        }
    }
}

namespace Javax.Crypto.Spec
{
    public class IvParameterSpec : Java.Lang.Object, IAlgorithmParameterSpec
    {
        public IvParameterSpec(byte[] iv) { IV = (byte[])iv?.Clone(); }
        internal byte[] IV { get; }
    }
}

namespace Android.Security.Keystore
{
    public static class KeyProperties
    {
        public const string KeyAlgorithmAes = "AES";
        public const string BlockModeCbc = "CBC";
        public const string EncryptionPaddingPkcs7 = "PKCS7Padding";
    }

    [Flags] public enum KeyStorePurpose { Encrypt = 1, Decrypt = 2 }

    public class UserNotAuthenticatedException : InvalidKeyException { public UserNotAuthenticatedException(string message) : base(message) { } }
    public class KeyPermanentlyInvalidatedException : InvalidKeyException { public KeyPermanentlyInvalidatedException(string message) : base(message) { } }

    public class KeyGenParameterSpec : Java.Lang.Object, IAlgorithmParameterSpec
    {
        KeyGenParameterSpec() { }
        public string KeystoreAlias { get; private set; }
        public KeyStorePurpose Purposes { get; private set; }
        public string[] BlockModes { get; private set; }
        public string[] EncryptionPaddings { get; private set; }
        public bool IsUserAuthenticationRequired { get; private set; }
        public bool IsRandomizedEncryptionRequired { get; private set; }

        public class Builder
        {
            readonly KeyGenParameterSpec spec = new KeyGenParameterSpec();
            public Builder(string keystoreAlias, KeyStorePurpose purposes) { spec.KeystoreAlias = keystoreAlias; spec.Purposes = purposes; }
            public Builder SetBlockModes(params string[] blockModes) { spec.BlockModes = blockModes; return this; }
            public Builder SetEncryptionPaddings(params string[] paddings) { spec.EncryptionPaddings = paddings; return this; }
            public Builder SetUserAuthenticationRequired(bool required) { spec.IsUserAuthenticationRequired = required; return this; }
            public Builder SetRandomizedEncryptionRequired(bool required) { spec.IsRandomizedEncryptionRequired = required; return this; }
            public KeyGenParameterSpec Build() => spec;
        }
    }
}

namespace Android.Hardware.Fingerprints
{
    public enum FingerprintState { AcquiredInsufficient = 2, AcquiredTooFast = 5, ErrorCanceled = 5, ErrorLockout = 7 }

    /// <summary>One authentication listens at a time; Phone.TouchFingerprint answers it, cancelling it reports ErrorCanceled.</summary>
    public class FingerprintManager : Java.Lang.Object
    {
        sealed class Session { public CryptoObject Crypto; public AuthenticationCallback Callback; }
        static Session current;

        /// <summary>
        /// Always true here, unlike Android, where it reflects whether the device has a fingerprint
        /// sensor.
        /// </summary>
        public bool IsHardwareDetected => true;
        public bool HasEnrolledFingerprints => Phone.FingerprintEnrolled;

        /// <summary>
        /// The flags and handler are ignored: success and failure callbacks run on whatever thread
        /// calls Touch, and a cancel runs on the main loop, whereas Android delivers callbacks
        /// through the given handler's looper.
        /// </summary>
        public void Authenticate(CryptoObject crypto, CancellationSignal cancel, int flags, AuthenticationCallback callback, Handler handler)
        {
            var session = new Session { Crypto = crypto, Callback = callback };
            current = session;
            if (cancel != null) cancel.Cancelled += () =>
            {
                if (current != session) return;
                current = null;
#pragma warning disable CS0618
                MainLoop.Post(() => callback.OnAuthenticationError(FingerprintState.ErrorCanceled, new CharSequence("Fingerprint operation canceled.")));
#pragma warning restore CS0618
            };
        }

        internal static bool Listening => current != null;

        internal static bool Touch(bool ok)
        {
            var s = current;
            if (s == null) return false;
#pragma warning disable CS0618
            // Failed touches are not counted, so ErrorLockout never comes, unlike Android, which
            // locks the sensor after repeated failures.
            if (ok) { current = null; s.Callback.OnAuthenticationSucceeded(new AuthenticationResult(s.Crypto)); }
            else s.Callback.OnAuthenticationFailed();
#pragma warning restore CS0618
            return true;
        }

        public class CryptoObject : Java.Lang.Object
        {
            public CryptoObject(Cipher cipher) { Cipher = cipher; }
            public Cipher Cipher { get; }
        }

        public class AuthenticationResult : Java.Lang.Object
        {
            internal AuthenticationResult(CryptoObject crypto) { CryptoObject = crypto; }
            public CryptoObject CryptoObject { get; }
        }

        public abstract class AuthenticationCallback : Java.Lang.Object
        {
            [Obsolete("deprecated")] public virtual void OnAuthenticationError(FingerprintState errorCode, ICharSequence errString) { }
            [Obsolete("deprecated")] public virtual void OnAuthenticationHelp(FingerprintState helpCode, ICharSequence helpString) { }
            [Obsolete("deprecated")] public virtual void OnAuthenticationFailed() { }
            [Obsolete("deprecated")] public virtual void OnAuthenticationSucceeded(AuthenticationResult result) { }
        }
    }
}

namespace AndroidX.Core.Hardware.Fingerprint
{
    public class FingerprintManagerCompat : Java.Lang.Object
    {
        FingerprintManagerCompat() { }
        public static FingerprintManagerCompat From(Android.Content.Context context) => new FingerprintManagerCompat();
        public bool IsHardwareDetected => true;
    }
}
