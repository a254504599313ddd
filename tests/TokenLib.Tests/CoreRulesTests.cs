/*
 * Checks library rules directly, without the host: JSON writing and parsing, the key=value
 * Properties reader, AES with cipher-text stealing, the approved-IP store on disk, the
 * notification challenge text check, a repeatable background task and CRC-16. Tests that touch
 * platform services call TestPlatformTools.Start first. The IP store test works in its own temp
 * folder and reopens the store to check what reached the disk.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using com.alrilix.tokenlib.commands.json;
using com.alrilix.tokenlib.config;
using com.alrilix.tokenlib.crypto;
using com.alrilix.tokenlib.crypto.alrilix;
using com.alrilix.tokenlib.pta;
using com.alrilix.tokenlib.utils;
using com.alrilix.tokenlib.utils.checksums;
using TokenLib.Standard;
using Xunit;

namespace TokenLib.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public void JsonBuilderOutputParsesBackAndBadJsonThrowsParseException()
        {
            JSONBuilder builder = new JSONBuilder();
            builder.beginObject();
            builder.writeKey("text");
            // Quotes, a backslash and a newline must survive escaping and unescaping, and a null
            // string must come back as null.
            builder.writeStringValue("a \"quoted\"\\ line\n");
            builder.writeKey("none");
            builder.writeStringValue(null);
            builder.writeKey("list");
            builder.beginArray();
            builder.writeIntValue(7);
            builder.writeLongValue(1L << 40);
            builder.endArray();
            builder.endObject();

            // parse yields a sequence whose first item is the root; objects read back as
            // Dictionary<object, object> and arrays as List<object>.
            var root = (Dictionary<object, object>)new JSONParser().parse(builder.ToString())[0];
            Assert.Equal("a \"quoted\"\\ line\n", root["text"]);
            Assert.Null(root["none"]);
            var list = (List<object>)root["list"];
            Assert.Equal(7, list[0]);
            // 2^40 is 1 099 511 627 776, which does not fit an int; Convert.ToInt64 accepts
            // whichever numeric type the parser boxes it as.
            Assert.Equal(1L << 40, System.Convert.ToInt64(list[1]));

            // In order: empty text, an unclosed object, a missing value, a trailing comma, a
            // missing colon, an unterminated string and text after the root; each must throw
            // JSONParseException specifically.
            foreach (string bad in new[] { "", "{", "{\"a\":}", "[1,]", "{\"a\" 1}", "\"open", "{} x" })
            {
                Assert.Throws<JSONParseException>(() => new JSONParser().parse(bad));
            }
        }

        [Fact]
        public void PropertiesReadKeyValueLinesInOrder()
        {
            // The comment, the blank line and the line without '=' are skipped, spaces around '='
            // are trimmed, and keys keep the order they have in the text.
            Properties properties = new Properties("# comment\nB = two\nA=1\nCOLOUR=0x1A2B3C\n\nbad line\n");
            Assert.Equal(new[] { "B", "A", "COLOUR" }, properties.keys());
            Assert.Equal(new[] { "two", "1", "0x1A2B3C" }, properties.values());
            Assert.Equal("two", properties.getString("B"));
            Assert.Equal(1, properties.getInteger("A"));
            // getInteger reads the 0x prefix as hex, so 0x1A2B3C gives 1 715 004.
            Assert.Equal(0x1A2B3C, properties.getInteger("COLOUR"));
            Assert.Null(properties.getString("missing"));
            Assert.Null(properties.getInteger("missing"));
            Assert.Empty(new Properties(null).keys());
        }

        [Fact]
        public void CipherTextStealingRoundTripsEveryLength()
        {
            AESEngine engine = new AESEngine();
            // A 32-byte key; every tested length is longer than one 16-byte block, and only 32 is
            // a whole number of blocks.
            engine.setKey(Encoding.ASCII.GetBytes("0123456789abcdef0123456789abcdef"), null);
            foreach (int length in new[] { 17, 31, 32, 33, 50 })
            {
                byte[] plain = Enumerable.Range(0, length).Select(i => (byte)i).ToArray();
                byte[] encrypted = CipherTextStealingWrapper.encrypt(plain, engine);
                // Stealing needs no padding, so the cipher text is exactly as long as the plain
                // text.
                Assert.Equal(length, encrypted.Length);
                Assert.NotEqual(plain, encrypted);
                Assert.Equal(plain, CipherTextStealingWrapper.decrypt(encrypted, engine));
            }
        }

        [Fact]
        public void ApprovedIpsSurviveAndOnlyATruncatedFileIsDropped()
        {
            TestPlatformTools.Start();
            string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ipstore-" + System.Guid.NewGuid());
            System.IO.Directory.CreateDirectory(root);
            string file = System.IO.Path.Combine(root, "ip_token_data_store.xml");
            IPTokenDataStore store = new IPTokenDataStore(root);
            store.Add("192.0.2.1");
            store.Save();
            // A new store on the same folder must read back what Save wrote.
            Assert.True(new IPTokenDataStore(root).Exists("192.0.2.1"));

            string saved = System.IO.File.ReadAllText(file);
            // A file cut in half must load as an empty store, whereas a file broken by bad markup
            // must make the constructor throw.
            System.IO.File.WriteAllText(file, saved.Substring(0, saved.Length / 2));
            Assert.False(new IPTokenDataStore(root).Exists("192.0.2.1"));

            System.IO.File.WriteAllText(file, saved.Replace("192.0.2.1", "<bad>"));
            Assert.ThrowsAny<System.Exception>(() => new IPTokenDataStore(root));
        }

        [Fact]
        public void NotificationChallengeLinesAreCheckedWithEitherLineEnding()
        {
            TestPlatformTools.Start();
            string data = "{\"userName\": \"alice\", \"IPaddress\": \"192.0.2.1\"}";
            // The accepted text is the identicon of the data, a line break, then "user / IP"; both
            // line endings must pass, while a wrong user or text before the identicon must throw
            // UtilException.
            string identicon = PtaChallengeData.generateIdenticon(data);
            foreach (string newLine in new[] { "\r\n", "\n" })
            {
                NotificationChecker.ChallengeTest(data, identicon + newLine + "alice / 192.0.2.1");
                Assert.Throws<UtilException>(() => NotificationChecker.ChallengeTest(data, identicon + newLine + "bob / 192.0.2.1"));
            }
            Assert.Throws<UtilException>(() => NotificationChecker.ChallengeTest(data, "x" + identicon + "\nalice"));
        }

        [Fact]
        public void ABackgroundRunThatThrowsStillCompletesAndLaterRunsGoOn()
        {
            TestPlatformTools.Start();
            int runs = 0;
            // The first run throws; waitFor must still return, and the next start must run the
            // action again, so runs ends at 2. Wait(5000) turns a hang into a failure.
            RepeatableBackgroundTask task = new RepeatableBackgroundTask(() => { if (++runs == 1) throw new System.InvalidOperationException("first run"); });
            Assert.True(System.Threading.Tasks.Task.Run(() => task.waitFor(task.start())).Wait(5000));
            Assert.True(System.Threading.Tasks.Task.Run(() => task.waitFor(task.start())).Wait(5000));
            Assert.Equal(2, runs);
        }

        [Fact]
        public void Crc16IsCcittAndStaysRightOnParallelThreads()
        {
            // 0x29B1 is the CCITT check value for "123456789"; the mask compares the short result
            // as an unsigned 16-bit value.
            Assert.Equal(0x29B1, CRC16.calculate(Encoding.ASCII.GetBytes("123456789")) & 0xFFFF);
            // There are 64 inputs of distinct lengths; the expected values are computed on one
            // thread, and any state shared between parallel calls would then show up as a mismatch
            // in the 20 000 checks.
            byte[][] inputs = Enumerable.Range(0, 64).Select(i => Enumerable.Repeat((byte)i, 64 + i).ToArray()).ToArray();
            short[] expected = inputs.Select(CRC16.calculate).ToArray();
            System.Threading.Tasks.Parallel.For(0, 20000, i => Assert.Equal(expected[i % 64], CRC16.calculate(inputs[i % 64])));
        }
    }
}
