using com.alrilix.tokencontroller;
using com.alrilix.tokenlib.commands.json;
using com.alrilix.tokenlib.utils;
using System;
using System.IO;
using System.Linq;
using System.Text;
using TokenLib.Standard;

namespace com.alrilix.tokenlib.commands
{
    public static class ThirdPartyCommands
    {
        public const string ExternalTokenPrefix = "external_";

        public static string GAUrlToAlrilixCommand(string gaUrl)
        {
            // otpauth://TYPE/LABEL?PARAMETERS
            var uri = new Uri(gaUrl);

            // scheme
            if (uri.Scheme.ToLowerInvariant() != "otpauth")
                throw new Exception("Invalid scheme");

            // host - token type
            bool totp = false;
            // The host carries the token type. Only hotp and totp are accepted, in any case.
            if (uri.Host.ToLowerInvariant() == "hotp")
                totp = false;
            else if (uri.Host.ToLowerInvariant() == "totp")
                totp = true;
            else
                throw new Exception("Invalid host");

            // query
            var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
         
            JSONBuilder builder = new JSONBuilder();
            builder.beginObject();

            builder.writeKey("NewToken");
            // Each call creates a fresh id, so importing the same URI twice produces two tokens.
            builder.writeStringValue(ExternalTokenPrefix + Guid.NewGuid().ToString());

            // fixed type
            builder.writeKey("Type");
            builder.writeStringValue("OATH");

            // issuer
            string issuer = query["issuer"];

            // username
            string username = null;

            // account name (label) from uri.path (incl. or not the "issuer:")
            string label = uri.GetComponents(UriComponents.Path, UriFormat.Unescaped).Trim();
            // Splits at the first colon only, so "a:b:c" gives "a" and "b:c".
            var parsedLabel = label.Split(new char[] { ':' }, 2).Select(p => p.Trim()).ToArray();

            // two strings provided, the first is the same as issuer, or nothing is defined
            if (parsedLabel.Length == 2 &&
                (string.IsNullOrEmpty(issuer) || (parsedLabel[0] == issuer)))
            {
                // The label prefix becomes the issuer only if it matches the issuer parameter or
                // none was given. Otherwise the whole label, colon included, is the username.
                issuer = parsedLabel[0];
                username = parsedLabel[1];
            }
            else
            {
                // or all the label is the username  
                username = label;
            }


            // TokenName
            string name = null;
            string subName = null;


            // The issuer is preferred as TokenName, and the username then moves to Username. If
            // both are empty, TokenName is written as null.
            if(!string.IsNullOrEmpty(issuer) && !string.IsNullOrEmpty(username))
            {
                name = issuer;
                subName = username;
            }
            else if (!string.IsNullOrEmpty(issuer))
            {
                name = issuer;
            }
            else if (!string.IsNullOrEmpty(username))
            {
                name = username;
            }

            builder.writeKey("TokenName");
            builder.writeStringValue(name);

            if (subName != null)
            {
                builder.writeKey("Username");
                builder.writeStringValue(subName);
            }

            // code length (digits)
            uint digits = 6;
            string digitsStr = query["digits"];
            // Defaults to 6. uint.Parse throws on a non-numeric or negative value.
            if (digitsStr != null)
                digits = uint.Parse(digitsStr);

            builder.writeKey("AutoLength");
            builder.writeStringValue(digits.ToString());

            // hash algorithm
            builder.writeKey("HashAlgorithm");
            // Defaults to sha1. Any case is accepted, but only sha1, sha256 and sha512 pass.
            string algorithm = query["algorithm"] ?? "sha1";
            algorithm = algorithm.ToLowerInvariant();
            if (!(algorithm == "sha1" || algorithm == "sha256" || algorithm == "sha512"))
                throw new Exception("Invalid algorithm: " + algorithm);

            builder.writeStringValue(algorithm);

            // seed = counter+secret
            builder.writeKey("Seed");

            int counterLength = 8;

            byte[] secret = Base32.ToBytes(query["secret"]);
            // must be at least 20-bytes long for sha1, 32-bytes for sha256/512
            int secretLength = secret.Length;
            // A secret shorter than 20 bytes is zero-padded inside seed, because the array is
            // sized to 20 and starts zeroed. For example, a 10-byte secret gives a 28-byte seed
            // with bytes 18 to 27 set to zero.
            const int minSecretLength = 20; // for now prepare for sha1
            if (secretLength < minSecretLength)
                secretLength = minSecretLength;

            // Layout is an 8-byte big-endian counter followed by the secret. For example, counter
            // 1 with a 20-byte secret gives 28 bytes starting 00 00 00 00 00 00 00 01.
            byte[] seed = new byte[counterLength + secretLength];

            // convert counter to big endian byte array
            ulong counter = 1;
            string counterStr = query["counter"];
            // The default of 1 applies to totp URIs too.
            if (counterStr != null)
                counter = ulong.Parse(counterStr);

            byte[] counterb = BitConverter.GetBytes(counter);
            // BitConverter uses machine byte order, so the bytes are reversed on little-endian
            // hosts. A ulong always yields 8 bytes, which fills the counter field.
            if (BitConverter.IsLittleEndian)
                counterb = counterb.Reverse().ToArray();

            // NOTE must be padded with zeros to length of 8 !
            Array.Copy(counterb, seed, counterb.Length);
            Array.Copy(secret, 0, seed, counterLength, secret.Length);

            // base64
            // NOTE to be used in seed EXTERNALLY, so we have to add a '!' prefix !!! to mark base64 data in SC customizer...
            builder.writeStringValue("!" + Convert.ToBase64String(seed));

            // time step
            if (totp)
            {
                // period defaults to 30 and is written only for totp tokens.
                uint timeStep = 30;
                string timeStepStr = query["period"];
                if (timeStepStr != null)
                    timeStep = uint.Parse(timeStepStr);

                builder.writeKey("TimeStep");
                builder.writeStringValue(timeStep.ToString());
            }

            builder.endObject();
            return builder.ToString();
        }
    }
}
