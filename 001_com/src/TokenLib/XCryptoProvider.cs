/*
 * Implements the port's crypto interface with BouncyCastle, using ECDSA on the prime256v1 curve
 * with SHA-512. A private key is passed around as exactly 32 raw big-endian bytes, while public
 * keys are DER-encoded SubjectPublicKeyInfo. Each method rebuilds the curve domain from the curve
 * name, and the two private helpers at the end convert between the 32-byte form and BouncyCastle's
 * signed BigInteger. generatePublicKey, signChallenge and verifySignature all take keys in the
 * formats that generatePrivateKey and generatePublicKey produce.
 */
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;

namespace TokenLib
{
    public class XCryptoProvider : com.alrilix.port.CryptoProviderInterface
    {
        /// <summary>
        /// prime256v1 is a 256-bit curve, which is why private keys fit in the fixed 32-byte form
        /// used below.
        /// </summary>
        private const String CURVE = "prime256v1";
        private const String ALGORITHM = "SHA-512withECDSA";

        public byte[] generatePrivateKey()
        {
            X9ECParameters curve;
            ECDomainParameters ecSpec;
            createEcSpec(out curve, out ecSpec);

            // A key pair is generated over the curve domain, but only the private scalar D is kept
            // and returned as a fixed 32-byte array.
            var keyGen = GeneratorUtilities.GetKeyPairGenerator("ECDH");
            keyGen.Init(new ECKeyGenerationParameters(ecSpec, buildRandom()));

            ECPrivateKeyParameters privateKey = (ECPrivateKeyParameters)keyGen.GenerateKeyPair().Private;
            return privateKey_BigIntegerToBytes(privateKey.D);
        }

        public byte[] generatePublicKey(byte[] privateKey)
        {
            X9ECParameters curve;
            ECDomainParameters ecSpec;
            createEcSpec(out curve, out ecSpec);

            Org.BouncyCastle.Math.BigInteger bigIntPrivKey = privateKey_BytesToBigInteger(privateKey);
            // The public point is computed as the generator multiplied by the private scalar, so
            // the same private bytes always give the same public key.
            var pubKeyPoint = ecSpec.G.Multiply(bigIntPrivKey);
            ECPublicKeyParameters publicKey = new ECPublicKeyParameters(pubKeyPoint, ecSpec);
            // The point is wrapped as SubjectPublicKeyInfo, and verifySignature reads this same
            // encoding back through PublicKeyFactory.
            var publicKeyInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey);

            return publicKeyInfo.GetEncoded();
        }

        public byte[] sha512(byte[] data)
        {
            // Returns the 64-byte SHA-512 digest of the whole input array.
            Sha512Digest digest = new Sha512Digest();
            digest.BlockUpdate(data, 0, data.Length);
            byte[] hashResult = new byte[digest.GetDigestSize()];
            digest.DoFinal(hashResult, 0);

            return hashResult;
        }

        public byte[] signChallenge(byte[] privateKey, byte[] challenge)
        {
            X9ECParameters curve;
            ECDomainParameters ecSpec;
            createEcSpec(out curve, out ecSpec);

            Org.BouncyCastle.Math.BigInteger bigIntPrivKey = privateKey_BytesToBigInteger(privateKey);
            ECPrivateKeyParameters priKey = new ECPrivateKeyParameters(bigIntPrivKey, ecSpec);

            // The signer hashes the challenge with SHA-512 inside the ECDSA operation, so callers
            // pass the raw challenge and not a digest.
            var sig = Org.BouncyCastle.Security.SignerUtilities.GetSigner(ALGORITHM);
            sig.Init(true, priKey);
            sig.BlockUpdate(challenge, 0, challenge.Length);

            return sig.GenerateSignature();
        }

        public bool verifySignature(byte[] publicKey, byte[] challenge, byte[] signature)
        {
            X9ECParameters curve;
            ECDomainParameters ecSpec;
            createEcSpec(out curve, out ecSpec);

            var sig = Org.BouncyCastle.Security.SignerUtilities.GetSigner(ALGORITHM);
            // The public key must be the encoded SubjectPublicKeyInfo from generatePublicKey; init
            // false puts the signer in verify mode.
            sig.Init(false, Org.BouncyCastle.Security.PublicKeyFactory.CreateKey(publicKey));
            sig.BlockUpdate(challenge, 0, challenge.Length);

            return sig.VerifySignature(signature);
        }


        private void createEcSpec(out X9ECParameters ecP, out ECDomainParameters ecSpec)
        {
            ecP = Org.BouncyCastle.Asn1.X9.X962NamedCurves.GetByName(CURVE);
            ecSpec = new ECDomainParameters(ecP.Curve, ecP.G, ecP.N, ecP.H, ecP.GetSeed());
        }

        private static SecureRandom buildRandom()
        {
            // Builds an SP 800-90 hash DRBG over SHA-256. Its 32-byte nonce comes from a digest
            // generator seeded with the current clock ticks and 32 bytes from
            // ThreadedSeedGenerator.
            var bldr = new SP800SecureRandomBuilder();
            var dig = new Sha256Digest();
            byte[] nonce = new byte[dig.GetDigestSize()];
            var drbg = new DigestRandomGenerator(dig);
            drbg.AddSeedMaterial(DateTime.Now.Ticks);
            drbg.AddSeedMaterial(new ThreadedSeedGenerator().GenerateSeed(32, true));
            drbg.NextBytes(nonce);

            return bldr.BuildHash(dig, nonce, true);
        }

        //There is some odity in bouncy castle that they add extra leading 0 if they deem a number is "negative"
        //This method uses the same logic, but then "undoes" that normalization

        private static byte[] privateKey_BigIntegerToBytes(Org.BouncyCastle.Math.BigInteger bi)
        {
            byte[] unknownLengthBytes = bi.ToByteArray();

            byte[] fixedLengthBytes = new byte[32]; //has to be 32
            //leading 0's will be set

            //stripping out this bugus leading 0
            int start;
            // ToByteArray is signed big-endian, so a value whose top bit is set gets an extra
            // leading zero byte. That zero is accepted only when the next byte is above 127 and
            // the total length is at most 33. For example, a 33-byte array starting 00 9F has its
            // zero skipped, and 32 bytes are copied to offset 0.
            if (unknownLengthBytes.Length >= 2 && unknownLengthBytes[0] == 0)
            {
                if (unknownLengthBytes.Length > 33)
                {
                    throw new Exception("Unexpected private key bytes");
                }
                if (unknownLengthBytes[1] <= 127)
                {
                    throw new Exception("Unexpected private key bytes");
                }
                start = 1;
            }
            else
            {
                if (unknownLengthBytes.Length > 32)
                {
                    throw new Exception("Unexpected private key bytes");
                }
                // Without a leading zero, a first byte above 127 would mean a negative number, so
                // it is rejected.
                if (unknownLengthBytes[0] > 127)
                {
                    throw new Exception("Unexpected private key bytes"); //should have been negative, unsound data
                }
                start = 0;
            }

            //copy bytes to output
            Array.Copy(unknownLengthBytes, start, fixedLengthBytes, fixedLengthBytes.Length - unknownLengthBytes.Length + start, unknownLengthBytes.Length - start);
            // Shorter values are right-aligned and padded with leading zeros; a 31-byte value, for
            // example, is copied to offset 1 and byte 0 stays zero.
            return fixedLengthBytes;
        }

        private static Org.BouncyCastle.Math.BigInteger privateKey_BytesToBigInteger(byte[] bytes)
        {
            if (bytes.Length > 32 || bytes.Length == 0)
            {
                throw new Exception("Unexpected private key bytes");
            }

            // The BigInteger constructor reads bytes as signed, so a first byte above 127, such as
            // 0x80, gets a zero prepended to keep the scalar positive.
            if (bytes[0] > 127)
            {
                //has to be positive, so preceed with 0 and add that to the number
                byte[] extraBytes = new byte[bytes.Length + 1];
                extraBytes[0] = 0;
                Array.Copy(bytes, 0, extraBytes, 1, bytes.Length);
                return new Org.BouncyCastle.Math.BigInteger(extraBytes);
            }

            return new Org.BouncyCastle.Math.BigInteger(bytes);
        }
    }
}
