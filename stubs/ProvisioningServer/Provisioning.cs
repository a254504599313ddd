// Part of the provisioning server stand-in (see Program.cs): what it keeps in memory and the work
// of each endpoint, in the formats of the app's ConfigConnection/TokenCommand, SenderToProvisioning,
// PtaPublicKeyTransferData, Signer, XCryptoProvider, PtaChallengeData and MessagingService.
//
// Code rule: T or H, then 4 to 40 letters or digits (case ignored). T issues a TOTP token
// (TimeStep 30), H a HOTP token (counter 0); OATH, SHA-1, 6 digits, a fresh random 20-byte secret.
// A code is known once made by POST /test/code or --code, and issues one token, once.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ProvisioningServer
{
    public class Provisioning
    {
        public class Reply { public int Status; public string Body, Note, ContentType = "application/json"; }

        private class Code { public string Value, Name, User, TokenId; public bool Totp; }
        private class Token
        {
            public string Id, Code, Name, User, ConfigUrl, PublicKey, PhoneId, KeyResult = "no key received";
            public bool Totp;
            public byte[] Secret;
            public long LastCounter;
        }
        private class Challenge { public string Id, TokenId, Json, State = "open", Reason = ""; public long Counter; }

        private static readonly Regex CodeFormat = new Regex("^[TH][A-Z0-9]{4,40}$");
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly object gate = new object();
        private readonly string conversionPath;
        private readonly Dictionary<string, Code> codes = new Dictionary<string, Code>();
        private readonly Dictionary<string, Token> tokens = new Dictionary<string, Token>();
        private readonly Dictionary<string, JsonNode> registrations = new Dictionary<string, JsonNode>();
        private readonly Dictionary<string, Challenge> challenges = new Dictionary<string, Challenge>();

        public Provisioning(string conversionPath) { this.conversionPath = conversionPath; }

        private static Reply Answer(int status, object body, string note) =>
            new Reply { Status = status, Body = JsonSerializer.Serialize(body, Json), Note = note };

        private static Reply Error(int status, string note) => Answer(status, new { error = note }, note);

        private static string Hex(int bytes) => System.Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

        /// <summary>POST /test/code?type=totp|hotp&amp;code=&amp;name=&amp;user=: a new code and the links carrying it.</summary>
        public Reply NewCode(string baseUrl, string type, string code, string name, string user)
        {
            if (string.IsNullOrEmpty(code))
                code = (type != null && type.StartsWith("h", StringComparison.OrdinalIgnoreCase) ? "H" : "T")
                    + new string(RandomNumberGenerator.GetItems<char>("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 10));
            code = code.ToUpperInvariant();
            if (!CodeFormat.IsMatch(code)) return Error(400, "malformed code " + code);
            bool totp = code[0] == 'T';
            lock (gate)
            {
                if (codes.ContainsKey(code)) return Error(409, "code " + code + " exists already");
                codes[code] = new Code
                {
                    Value = code, Totp = totp, User = string.IsNullOrEmpty(user) ? "alice" : user,
                    Name = string.IsNullOrEmpty(name) ? (totp ? "Test TOTP " : "Test HOTP ") + code : name,
                };
            }
            return Answer(200, new
            {
                code, type = totp ? "totp" : "hotp", link = baseUrl + "/p/" + code,
                schemeLink = "esetesa://" + baseUrl?.Substring(8) + "/config/" + code, configUrl = baseUrl + "/config/" + code,
            }, "new " + (totp ? "TOTP" : "HOTP") + " code " + code);
        }

        /// <summary>
        /// GET conversionPath + code (App.translateToActivationUrl): the body is the bare config URL.
        /// Any code converts; the download judges it, so the app shows the download's 401/410.
        /// </summary>
        public Reply Convert(string baseUrl, string code)
        {
            string url = baseUrl + "/config/" + Uri.EscapeDataString(code);
            bool known;
            lock (gate) known = codes.ContainsKey(code.ToUpperInvariant());
            return new Reply { Status = 200, Body = url, ContentType = "text/plain", Note = "converted " + (known ? "" : "unknown ") + "code " + code + " to " + url };
        }

        /// <summary>
        /// GET /config/{code}?t=MILLIS (ConfigConnection; t is the app's clock in ms, there only to
        /// make each URL distinct): a new-token command as ThirdPartyCommands writes one.
        /// </summary>
        public Reply Download(string baseUrl, string rawCode, string t)
        {
            string code = rawCode.ToUpperInvariant();
            string tNote = long.TryParse(t, out long ms) ? ", t=" + t + " (" + (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ms) + " ms ago)" : ", no t";
            if (!CodeFormat.IsMatch(code)) return Error(401, "malformed code " + rawCode + tNote);
            lock (gate)
            {
                if (!codes.TryGetValue(code, out Code c)) return Error(410, "unknown code " + code + tNote);
                if (c.TokenId != null) return Error(410, "code " + code + " already issued token " + c.TokenId + tNote);
                var token = new Token
                {
                    Id = "prov" + Hex(8), Code = code, Name = c.Name, User = c.User, Totp = c.Totp,
                    Secret = RandomNumberGenerator.GetBytes(20), ConfigUrl = baseUrl + "/config/" + rawCode,
                };
                c.TokenId = token.Id;
                tokens[token.Id] = token;
                // Seed: 8-byte big-endian counter (0), then the secret; '!' marks base64.
                var command = new Dictionary<string, string>
                {
                    { "NewToken", token.Id }, { "Type", "OATH" }, { "TokenName", token.Name }, { "Username", token.User },
                    { "AutoLength", "6" }, { "HashAlgorithm", "sha1" }, { "Seed", "!" + System.Convert.ToBase64String(new byte[8].Concat(token.Secret).ToArray()) },
                };
                if (token.Totp) command["TimeStep"] = "30";
                return Answer(200, command, "issued " + (token.Totp ? "TOTP" : "HOTP") + " token " + token.Id + " for code " + code + tNote);
            }
        }

        /// <summary>
        /// POST /phone/message (SenderToProvisioning, schemaVersion 2). 200 when every part is
        /// accepted, 412 when it names a token never issued here (the app's "not registered"), 403
        /// when a checkHash or signature fails, 400 when unreadable. Good parts are kept anyway.
        /// </summary>
        public Reply PhoneMessage(string body)
        {
            var notes = new List<string>();
            bool unknown = false, failed = false;
            try
            {
                JsonNode root = JsonNode.Parse(body);
                if ((int)root["schemaVersion"] != 2) return Error(400, "schemaVersion is not 2");
                lock (gate)
                {
                    if (root["registration"] is JsonObject reg)
                    {
                        // {platform, platformVersion, notificationId, phoneIds: the tokens' config URLs}
                        reg["received"] = DateTime.UtcNow;
                        registrations[(string)reg["notificationId"] ?? ""] = reg.DeepClone();
                        notes.Add("registration " + reg["platform"] + " " + reg["platformVersion"] + " notificationId " + reg["notificationId"]
                            + " phoneIds " + string.Join(" ", (reg["phoneIds"] as JsonArray ?? new JsonArray()).Select(p => (string)p)));
                    }
                    foreach (JsonNode t in root["tokens"] as JsonArray ?? new JsonArray())
                    {
                        string id = (string)t["tokenId"];
                        if (id == null || !tokens.TryGetValue(id, out Token token))
                        {
                            unknown = true;
                            notes.Add("key of unknown token " + id);
                            continue;
                        }
                        // "key" is a JSON string: {"key": base64 DER SubjectPublicKeyInfo,
                        // "checkHash": base64 SHA-512(shared secret, then those DER bytes)}.
                        JsonNode key = JsonNode.Parse((string)t["key"]);
                        byte[] hash = SHA512.HashData(token.Secret.Concat(System.Convert.FromBase64String((string)key["key"])).ToArray());
                        bool ok = CryptographicOperations.FixedTimeEquals(hash, System.Convert.FromBase64String((string)key["checkHash"]));
                        if (ok)
                        {
                            // A new key means the app restarted its counter at 0.
                            token.PublicKey = (string)key["key"];
                            token.PhoneId = (string)t["phoneId"];
                            token.LastCounter = 0;
                        }
                        failed |= !ok;
                        token.KeyResult = ok ? "key checked" : "checkHash mismatch";
                        notes.Add("key of " + id + ": " + token.KeyResult);
                    }
                    foreach (JsonNode s in root["signatures"] as JsonArray ?? new JsonArray())
                        failed |= !Verify((string)s["tokenId"], (string)s["signature"], notes, ref unknown);
                }
            }
            catch (Exception e)
            {
                notes.Add("unreadable: " + e.Message);
                return Error(400, string.Join("; ", notes));
            }
            int status = unknown ? 412 : failed ? 403 : 200;
            return Answer(status, new { result = status == 200 ? "ok" : "refused", details = notes }, notes.Count == 0 ? "empty message" : string.Join("; ", notes));
        }

        /// <summary>
        /// One signature entry: a JSON string {challengeId, counter, signature: base64 DER ECDSA}
        /// from Signer, over UTF-8(challenge JSON + counter), SHA-512 on P-256.
        /// </summary>
        private bool Verify(string tokenId, string signatureJson, List<string> notes, ref bool unknown)
        {
            JsonNode answer = JsonNode.Parse(signatureJson);
            string challengeId = (string)answer["challengeId"];
            long counter = (long)answer["counter"];
            if (tokenId == null || !tokens.TryGetValue(tokenId, out Token token))
            {
                unknown = true;
                notes.Add("signature of unknown token " + tokenId);
                return false;
            }
            if (challengeId == null || !challenges.TryGetValue(challengeId, out Challenge challenge) || challenge.TokenId != tokenId)
            {
                notes.Add("signature of " + tokenId + " for unknown challenge " + challengeId);
                return false;
            }
            string reason = null;
            if (token.PublicKey == null) reason = "no checked key";
            else
            {
                using ECDsa ec = ECDsa.Create();
                ec.ImportSubjectPublicKeyInfo(System.Convert.FromBase64String(token.PublicKey), out _);
                byte[] signed = Encoding.UTF8.GetBytes(challenge.Json + counter.ToString(CultureInfo.InvariantCulture));
                if (!ec.VerifyData(signed, System.Convert.FromBase64String((string)answer["signature"]), HashAlgorithmName.SHA512, DSASignatureFormat.Rfc3279DerSequence))
                    reason = "signature invalid";
                else if (counter <= token.LastCounter)
                    reason = "counter did not grow (last " + token.LastCounter + ")";
            }
            if (reason == null) token.LastCounter = counter;
            // Only the first answer decides; later ones are reported and change nothing.
            bool first = challenge.State == "open";
            if (first)
            {
                challenge.State = reason == null ? "approved" : "rejected";
                challenge.Reason = reason ?? "signature verified";
                challenge.Counter = counter;
            }
            notes.Add("challenge " + challengeId + " of " + tokenId + " counter " + counter + ": "
                + (reason ?? "signature verified") + ", challenge " + (first ? "" : "stays ") + challenge.State);
            return reason == null;
        }

        /// <summary>
        /// POST /test/challenge?token=ID (or code=CODE)&amp;ip=&amp;user=&amp;realm=&amp;component=: a
        /// push challenge, as the Firebase data message MessagingService reads:
        /// {"key": the challenge JSON as a string, "keyHandle": token id}.
        /// </summary>
        public Reply MakeChallenge(string tokenId, string code, string ip, string user, string realm, string component)
        {
            lock (gate)
            {
                if (string.IsNullOrEmpty(tokenId) && code != null && codes.TryGetValue(code.ToUpperInvariant(), out Code c)) tokenId = c.TokenId;
                if (tokenId == null || !tokens.TryGetValue(tokenId, out Token token)) return Error(404, "no issued token " + (tokenId ?? code));
                var challenge = new Challenge { Id = Hex(16), TokenId = token.Id };
                challenge.Json = JsonSerializer.Serialize(new Dictionary<string, string>
                {
                    { "notificationType", "pushChallenge" }, { "challengeId", challenge.Id },
                    { "timestamp", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) },
                    { "username", string.IsNullOrEmpty(user) ? token.User : user },
                    { "realm", string.IsNullOrEmpty(realm) ? "EXAMPLE" : realm },
                    { "componentIdNew", string.IsNullOrEmpty(component) ? "windows_login" : component },
                    { "IPaddress", string.IsNullOrEmpty(ip) ? "192.0.2.10" : ip },
                }, Json);
                challenges[challenge.Id] = challenge;
                return Answer(200, new { key = challenge.Json, keyHandle = token.Id },
                    "challenge " + challenge.Id + " for " + token.Id + (token.PublicKey == null ? " (no checked key yet)" : ""));
            }
        }

        /// <summary>GET /test/challenge/{id}: state open, approved (valid signature, counter grew) or rejected.</summary>
        public Reply ChallengeState(string id)
        {
            lock (gate)
                return challenges.TryGetValue(id, out Challenge c) ? Answer(200, ChallengeJson(c), "challenge " + id + " " + c.State) : Error(404, "unknown challenge " + id);
        }

        private static object ChallengeJson(Challenge c) =>
            new { challengeId = c.Id, tokenId = c.TokenId, state = c.State, reason = c.Reason, counter = c.Counter, challenge = c.Json };

        /// <summary>GET /test/state: everything kept, as plain JSON.</summary>
        public Reply State()
        {
            lock (gate)
                return Answer(200, new
                {
                    conversionPath,
                    codes = codes.Values.Select(c => new { code = c.Value, type = c.Totp ? "totp" : "hotp", name = c.Name, username = c.User, tokenId = c.TokenId }),
                    tokens = tokens.Values.Select(t => new
                    {
                        tokenId = t.Id, code = t.Code, type = t.Totp ? "totp" : "hotp", name = t.Name, username = t.User, secret = System.Convert.ToHexStringLower(t.Secret),
                        configUrl = t.ConfigUrl, keyResult = t.KeyResult, publicKey = t.PublicKey, phoneId = t.PhoneId, lastCounter = t.LastCounter,
                    }),
                    registrations = registrations.Values,
                    challenges = challenges.Values.Select(ChallengeJson),
                }, "state: " + tokens.Count + " tokens, " + registrations.Count + " registrations, " + challenges.Count + " challenges");
        }
    }
}
