// Jobs 2-5 of issue 5, run through the host as a person would: add, open, show and delete tokens.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Xunit;

namespace AndroidHost.Tests
{
    /// <summary>
    /// Each test starts a fresh host session; where a token must exist from launch, its otpauth
    /// link is passed as a start argument.
    /// </summary>
    public class TokenJobsTests
    {
        /// <summary>
        /// One test appends &amp;period=2 to this link, and CodesSince relies on that 2-second
        /// period.
        /// </summary>
        const string Totp = "otpauth://totp/Example:alice?secret=JBFHX9CSUMMI2IFV&issuer=Example";
        static readonly byte[] Key = Convert.FromBase64String("SGVsbG8h3q2+7w=="); // base32 JBSWY3DPEHPK3PXP
        const string Hotp = "otpauth://hotp/Test:carol?secret=GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ&issuer=Test&counter=0";

        /// <summary>Starts the host and accepts the EULA.</summary>
        static HostSession Started(params string[] args)
        {
            var phone = new HostSession(args);
            phone.Do("tap " + phone.Number("(I accept)"));
            return phone;
        }

        /// <summary>Taps the button of the open dialog that shows text.</summary>
        static string Answer(HostSession phone, string text) =>
            phone.Do("answer " + Regex.Match(phone.Screen, @"\((\d+)\) " + text).Groups[1].Value);

        /// <summary>Answers No to the optional-PIN prompt when the app shows it (while no PIN is set, on each new token).</summary>
        static string NoPin(HostSession phone, string screen) => screen.Contains("dialog \"Create PIN\"") ? Answer(phone, "No") : screen;

        /// <summary>
        /// Counts the "(tap):" markers, which the home page shows one per token row.
        /// </summary>
        static int Tokens(string screen) => Regex.Matches(screen, @"\(tap\):").Count;

        /// <summary>The first code shown: its [N] and the code ("" when none is shown).</summary>
        static Match Shown(string screen) => Regex.Match(screen, @"\[(\d+)\] (\d{3} \d{3})\n");
        /// <summary>
        /// A failed match has an empty group, so Code returns "" when no code is shown; "755 224"
        /// becomes "755224".
        /// </summary>
        static string Code(string screen) => Shown(screen).Groups[2].Value.Replace(" ", "");

        /// <summary>The RFC 4226 code of key at counter (6 digits, HMAC-SHA1).</summary>
        static string Oath(byte[] key, long counter)
        {
            // The counter is hashed as 8 bytes with the most significant byte first, hence the
            // reverse on little-endian machines.
            var c = BitConverter.GetBytes(counter);
            if (BitConverter.IsLittleEndian) Array.Reverse(c);
            var h = new HMACSHA1(key).ComputeHash(c);
            // The low 4 bits of the last of the 20 hash bytes pick an offset from 0 to 15, so
            // bytes o to o+3 stay inside the hash; the top bit is masked off to give a 31-bit
            // number.
            int o = h[19] & 15;
            // A truncated value of 1234000042 leaves 42 after mod 10^6, and D6 prints it as
            // "000042".
            return (((h[o] & 0x7f) << 24 | h[o + 1] << 16 | h[o + 2] << 8 | h[o + 3]) % 1000000).ToString("D6");
        }

        /// <summary>
        /// Unix milliseconds; CodesSince divides by 2000 to get the step. For example, ms 10 100
        /// less 200 falls in step 4 and a Now of 13 500 in step 6, giving the codes of steps 4 to
        /// 6.
        /// </summary>
        static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>The RFC 6238 codes (period 2 s) of Totp's secret from ms (less 0.2 s) until now.</summary>
        static string[] CodesSince(long ms) =>
            Enumerable.Range(0, (int)(Now / 2000 - (ms - 200) / 2000) + 1).Select(i => Oath(Key, (ms - 200) / 2000 + i)).ToArray();

        /// <summary>
        /// Deny, then retry from the snackbar, then allow; once permission is granted, the plus
        /// button goes straight to the scanner.
        /// </summary>
        [Fact]
        public void ThePlusButtonAsksForTheCameraThenAScannedLinkAddsTheToken()
        {
            using (var phone = Started())
            {
                Assert.Contains("permission prompt: android.permission.CAMERA", phone.Do("tap " + phone.Number("<plus_button.png>")));
                Assert.Contains("dialog \"Camera access\": Without camera access the app cannot scan QR codes.", phone.Do("deny"));
                phone.Do("answer 1");

                // After a denial the plus button shows a snackbar instead of prompting, and
                // tapping the snackbar asks again.
                Assert.Contains("snackbar: Camera access is needed", phone.Do("tap " + phone.Number("<plus_button.png>")));
                Assert.Contains("permission prompt: android.permission.CAMERA", phone.Do("snackbar"));
                Assert.StartsWith("page: CustomScanPage \"SCAN QR CODE\"", phone.Do("allow"));
                // A scan that is not a link returns to home with an error dialog, which is
                // answered below before the next try.
                var bad = phone.Do("scan no link");
                Assert.StartsWith("page: HomePage", bad);
                Assert.Contains("dialog \"Invalid link\": The QR code does not contain a valid activation link.", bad);

                phone.Do("answer 1");
                Assert.StartsWith("page: CustomScanPage", phone.Do("tap " + phone.Number("<plus_button.png>")));
                // No PIN is set yet, so adding the first token offers to create one.
                Assert.Contains("dialog \"Create PIN\"", phone.Do("scan " + Totp));
                var main = Answer(phone, "No");
                Assert.StartsWith("page: HomePage", main);
                Assert.Matches(@"\(tap\):\s+Example\s+<token_arrow.png>\s+alice", main);
                Assert.DoesNotContain("No accounts yet", main);
            }
        }

        /// <summary>
        /// A link given at launch and then opened again must give one token; a different link adds
        /// a second token, and reopening it shows no dialog at all, not even the PIN offer.
        /// </summary>
        [Fact]
        public void AnOtpauthLinkOpenedOnStartOrWhileRunningAddsItsTokenOnce()
        {
            using (var phone = Started(Totp))
            {
                // Adding the start link raises the PIN offer on the screen reached by accepting
                // the EULA.
                Assert.Contains("dialog \"Create PIN\"", phone.Screen);
                Assert.Equal(1, Tokens(Answer(phone, "No")));
                Assert.Equal(1, Tokens(phone.Do("open " + Totp)));

                var two = NoPin(phone, phone.Do("open " + Hotp));
                Assert.Contains("carol", two);
                Assert.Equal(2, Tokens(two));
                var again = phone.Do("open " + Hotp);
                Assert.DoesNotContain("dialog", again);
                Assert.Equal(2, Tokens(again));
            }
        }

        [Fact]
        public void TappingATokenShowsItsCodeTotpRefreshesHotpCountsHoldingCopies()
        {
            // With period=2 a full code cycle fits in a short wait, and CodesSince uses the same
            // 2-second step.
            using (var phone = Started(Totp + "&period=2"))
            {
                Answer(phone, "No");
                var item = phone.Number("(tap):");
                long t = Now;
                var first = Code(phone.Do("tap " + item));
                // The expected set spans every step from just before the tap until now, so a step
                // boundary during the tap still passes.
                Assert.Contains(first, CodesSince(t));
                // The bar is ten = or - characters followed by a percentage.
                Assert.Matches(@"\[[=-]{10}\] \d+%", phone.Screen);
                t = Now;
                // Waiting a full period moves to the next step, so the code must change.
                var next = Code(phone.Do("wait 2"));
                Assert.Contains(next, CodesSince(t));
                Assert.NotEqual(first, next);

                var code = Shown(phone.Screen).Groups[1].Value;
                t = Now;
                // A slow machine may settle the press past the 0.5 s hold, so the toast can show in either screen.
                var copied = phone.Do("press " + code) + phone.Do("wait 1");
                Assert.Contains("toast: Code copied to the clipboard.", copied);
                // The six digits on the clipboard must be a current code, not just any number.
                Assert.Contains(Regex.Match(copied, "clipboard: \"(\\d{6})\"").Groups[1].Value, CodesSince(t));
                // Releasing keeps the code shown; tapping the row again hides it.
                Assert.NotEqual("", Code(phone.Do("release " + code)));
                Assert.Equal("", Code(phone.Do("tap " + item)));
            }
            using (var phone = Started(Hotp))
            {
                Answer(phone, "No");
                var item = phone.Number("(tap):");
                // Each show advances the counter by one from the link's counter=0, so these are
                // the codes for counters 0, 1 and 2; the second tap hides the code before the next
                // show.
                foreach (var want in new[] { "755224", "287082", "359152" })
                {
                    Assert.Equal(want, Code(phone.Do("tap " + item)));
                    phone.Do("tap " + item);
                }
            }
        }

        /// <summary>
        /// Opening a token shows its delete button; Keep must leave the token in place, while
        /// Remove must empty the list.
        /// </summary>
        [Fact]
        public void DeletingATokenAsksFirstThenTheTokenIsGone()
        {
            using (var phone = Started(Totp))
            {
                Answer(phone, "No");
                phone.Do("tap " + phone.Number("(tap):"));
                Assert.Contains("dialog: Remove this token?", phone.Do("tap " + phone.Number("<token_delete.png>")));
                Assert.Contains("alice", Answer(phone, "Keep"));

                phone.Do("tap " + phone.Number("<token_delete.png>"));
                var main = Answer(phone, "Remove");
                Assert.Contains("No accounts yet", main);
                Assert.DoesNotContain("alice", main);
            }
        }
    }
}
