// Jobs 6 (PIN) and 7 (fingerprint) of issue 5, run through the host as a person would.
// The idle lock (Theme.ini INACTIVITY_DELAY, 300 s) is left out: ActivityTimer reads the delay
// once, from the embedded theme, when MainApplication starts, so a test can't shorten it.
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AndroidHost.Tests
{
    public class PinJobsTests
    {
        /// <summary>
        /// A TOTP link given on the command line, so each session starts with one account whose
        /// label the tests look for on the home page.
        /// </summary>
        const string Link = "otpauth://totp/Example:alice?secret=JBFHX9CSUMMI2IFV&issuer=Example";

        /// <summary>Fills both entries of the choose-PIN page and taps its button.</summary>
        static string Choose(HostSession phone, string pin, string confirm)
        {
            // Takes the two entry numbers in screen order: the first entry gets the PIN, the
            // second its confirmation.
            var entries = Regex.Matches(phone.Screen, @"\[(\d+)\] entry").Select(m => m.Groups[1].Value).ToArray();
            phone.Do($"type {entries[0]} {pin}");
            phone.Do($"type {entries[1]} {confirm}");
            // The button reads (OK) when a PIN is chosen and (Change) when it is changed, so one
            // pattern serves both pages.
            return phone.Do("tap " + Regex.Match(phone.Screen, @"\[(\d+)\] \((OK|Change)\)").Groups[1].Value);
        }

        /// <summary>Types the PIN on the enter-PIN page and taps OK.</summary>
        static string Enter(HostSession phone, string pin)
        {
            // Checked first so that a wrong page fails here, with a clear message, rather than
            // inside Number.
            Assert.StartsWith("page: CurrentPinPage \"ENTER PIN\"", phone.Screen);
            // The pattern entry followed by a quote picks the entry line by its quoted text.
            phone.Do($"type {phone.Number("entry \"")} {pin}");
            return phone.Do("tap " + phone.Number("(OK)"));
        }

        static string SleepAndResume(HostSession phone)
        {
            // Sleep and resume make the app leave and return to the front, which is when the lock
            // is asked for.
            phone.Do("sleep");
            return phone.Do("resume");
        }

        /// <summary>
        /// Picks the switch on the line right after the text ending in "instead of the PIN.",
        /// telling the fingerprint switch apart from the others on settings.
        /// </summary>
        static string FingerprintSwitch(string screen) =>
            Regex.Match(screen, @"instead of the PIN\.\n\s*\[(\d+)\] switch").Groups[1].Value;

        [Fact]
        public void APinIsSetAskedForAfterSleepChangedAndRemoved()
        {
            using (var phone = new HostSession(Link))
            {
                phone.Do("tap " + phone.Number("(I accept)"));
                Assert.StartsWith("page: ChoosePinPage \"CHOOSE PIN\"", phone.Do("answer 1"));
                // Mismatched entries give an error dialog; answer 1 dismisses it and the page is
                // filled again.
                Assert.Contains("dialog \"Error\": The PINs do not match.", Choose(phone, "1234", "1235"));
                phone.Do("answer 1");
                Choose(phone, "1234", "1234");
                // Answer 2 declines the fingerprint offer that follows a new PIN, and the account
                // is then listed.
                Assert.Contains("alice", phone.Do("answer 2"));

                // After resume the account is hidden behind the enter-PIN page until the right PIN
                // is typed.
                Assert.DoesNotContain("alice", SleepAndResume(phone));
                Assert.Contains("dialog \"Error\": Incorrect PIN.", Enter(phone, "9999"));
                phone.Do("answer 1");
                Assert.Contains("alice", Enter(phone, "1234"));

                phone.Do("tap " + phone.Number("<title_menu.png>"));
                phone.Do("tap " + phone.Number("Change PIN"));
                // Change PIN first asks for the current PIN, then shows the choose page titled
                // CHANGE PIN.
                Assert.StartsWith("page: ChoosePinPage \"CHANGE PIN\"", Enter(phone, "1234"));
                Assert.StartsWith("page: HomePage", Choose(phone, "5678", "5678"));
                SleepAndResume(phone);
                Assert.Contains("Incorrect PIN.", Enter(phone, "1234"));
                phone.Do("answer 1");
                Assert.Contains("alice", Enter(phone, "5678"));

                phone.Do("tap " + phone.Number("<title_menu.png>"));
                // Switching the PIN off asks for it once more; afterwards resume goes straight
                // home and Change PIN is gone.
                phone.Do("toggle " + phone.Number("switch on"));
                Assert.StartsWith("page: HomePage", Enter(phone, "5678"));
                Assert.StartsWith("page: HomePage", SleepAndResume(phone));
                var settings = phone.Do("tap " + phone.Number("<title_menu.png>"));
                Assert.Contains("switch off", settings);
                Assert.DoesNotContain("Change PIN", settings);
            }
        }

        [Fact]
        public void FingerprintIsEnabledUnlocksAfterSleepRefusesAnotherFingerAndIsDisabled()
        {
            using (var phone = new HostSession(Link))
            {
                phone.Do("tap " + phone.Number("(I accept)"));
                phone.Do("answer 1");
                // With a new PIN the app offers fingerprint unlock; declining here lets the test
                // enable it from settings instead.
                Assert.Contains("dialog \"Enable fingerprint unlock?\"", Choose(phone, "1234", "1234"));
                phone.Do("answer 2");
                phone.Do("tap " + phone.Number("<title_menu.png>"));
                phone.Do("toggle " + FingerprintSwitch(phone.Screen));
                // Enabling fingerprint needs the PIN first, then a matching finger.
                Assert.Contains("dialog \"Fingerprint\": Confirm your fingerprint", Enter(phone, "1234"));
                Assert.Contains("Fingerprint recognised.", phone.Do("finger ok"));
                var settings = phone.Do("wait 1");
                Assert.Contains("toast: Biometric unlock is on.", settings);
                Assert.Contains($"[{FingerprintSwitch(settings)}] switch on", settings);

                phone.Do("back");
                Assert.Contains("Touch the fingerprint sensor.", SleepAndResume(phone));
                // A failed finger keeps the prompt; after waiting the PIN page shows, yet a good
                // finger still unlocks.
                Assert.Contains("Fingerprint not recognised. Try again.", phone.Do("finger fail"));
                Assert.StartsWith("page: CurrentPinPage", phone.Do("wait 2"));
                phone.Do("finger ok");
                Assert.StartsWith("page: HomePage", phone.Do("wait 1"));

                phone.Do("tap " + phone.Number("<title_menu.png>"));
                // Turning fingerprint off also needs a finger.
                phone.Do("toggle " + FingerprintSwitch(phone.Screen));
                phone.Do("finger ok");
                settings = phone.Do("wait 1");
                Assert.Contains($"[{FingerprintSwitch(settings)}] switch off", settings);
                phone.Do("back");
                // With fingerprint off, resume shows only the PIN page and no fingerprint prompt.
                var locked = SleepAndResume(phone);
                Assert.StartsWith("page: CurrentPinPage", locked);
                Assert.DoesNotContain("Fingerprint", locked);
            }
        }
    }
}
