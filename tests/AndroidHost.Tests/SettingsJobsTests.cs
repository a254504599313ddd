// Jobs 8-10 of issue 5, run through the host as a person would: Settings and About, the debug
// page, the migration of the old app's storage (.rms files).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace AndroidHost.Tests
{
    /// <summary>
    /// Tests reach the app only through HostSession: Do sends one text command and returns the
    /// screen it leads to, Screen rereads the current screen, and Number gives the value the tap
    /// command takes for a shown label.
    /// </summary>
    public class SettingsJobsTests
    {
        /// <summary>
        /// Walks Settings, then About and its two web pages, and back again, then checks that the
        /// forget-IP dialog changes the store file only when confirmed.
        /// </summary>
        [Fact]
        public void SettingsAboutItsPagesAndTheIpApprovalReset()
        {
            using (var phone = new HostSession())
            {
                // The EULA must be accepted before the main page can be reached; the menu image
                // then opens Settings, whose screen lists the IP reset entry.
                Tap(phone, "(I accept)");
                Assert.Contains("Forget approved IP addresses", Tap(phone, "<title_menu.png>"));
                var about = Tap(phone, "About");
                foreach (var line in new[] { "Alrilix Authenticator, build 1, 2026-12-13", "Version 1.0.0", "Copyright (c) 2026 Alrilix" })
                    Assert.Contains(line, about);
                // Opened from About, the licence is read-only, so the accept button shown at first
                // start must not appear.
                var eula = Tap(phone, "Licence agreement");
                Assert.Contains("web: End-user licence agreement", eula);
                Assert.DoesNotContain("(I accept)", eula);
                Assert.StartsWith("page: AboutPage", phone.Do("back"));
                Assert.Contains("web: Third-party software", Tap(phone, "Third-party software"));
                // Two backs are needed after the third-party page: one returns to About, the
                // second leaves About for Settings.
                phone.Do("back");
                Assert.StartsWith("page: SettingsPage", phone.Do("back"));

                // The store is written while Settings is open, in the XML array-of-string form;
                // the first tappable item on Settings is the reset entry.
                var ips = Path.Combine(phone.DataDir, "ip_token_data_store.xml");
                File.WriteAllText(ips, "<ArrayOfstring xmlns=\"http://schemas.microsoft.com/2003/10/Serialization/Arrays\"><string>127.0.0.1</string></ArrayOfstring>");
                Assert.Contains("dialog \"Forget IP addresses\": Remove all remembered IP addresses?", Tap(phone, "(tap):"));
                phone.Do("answer 2"); // Cancel
                // Cancel must leave the address on disk; only the Delete answer below removes it.
                Assert.Contains("127.0.0.1", File.ReadAllText(ips));
                Tap(phone, "(tap):");
                phone.Do("answer 1"); // Delete
                Assert.DoesNotContain("127.0.0.1", File.ReadAllText(ips));
            }
        }

        /// <summary>
        /// Checks the debug page's info block for a fresh install with no tokens, then the Copy,
        /// Share, Enable and Disable buttons of its three sections.
        /// </summary>
        [Fact]
        public void TheDebugPageFillsItsInfoAndCopiesSharesAndClearsTheLogs()
        {
            using (var phone = new HostSession())
            {
                Tap(phone, "(I accept)");
                var debug = OpenDebugPage(phone);
                Assert.Contains("app version: Alrilix Authenticator, build 1, 2026-12-13 Version 1.0.0", debug);
                Assert.Contains("tokens (total/push capable/keys generated/keys sent): 0/0/0/0", debug);
                // This text on the screen would mean the app threw while the page was being
                // filled.
                Assert.DoesNotContain("!! the app threw", debug);

                // Copy raises a confirmation dialog that must be answered before the next press;
                // Share raises none, so nothing is answered after it.
                Assert.Contains("clipboard: \"ALRILIX debug info:\nplatform: xandroid", Press(phone, "Info", "(Copy)"));
                phone.Do("answer 1");
                Assert.Contains("opened: share ALRILIX debug info:", Press(phone, "Info", "(Share)"));
                Assert.Contains("entry, OnCreate", Press(phone, "System log", "(Copy)"));
                Assert.Contains("dialog \"System Log\": Copied to clipboard.", phone.Screen);
                phone.Do("answer 1");
                Assert.Contains("opened: share", Press(phone, "System log", "(Share)"));

                // The internal log starts off and empty, so Copy yields the placeholder text.
                Assert.Contains("No internal log messages collected.", Press(phone, "Internal log", "(Copy)"));
                phone.Do("answer 1");
                Assert.Contains("toast: Internal log enabled", Press(phone, "Internal log", "(Enable)"));
                // Sleep and resume happen after logging is enabled, which gives the log the
                // lifecycle entries that are copied and shared below.
                phone.Do("sleep");
                phone.Do("resume");
                Assert.Contains("lifecycle, OnSleep", Press(phone, "Internal log", "(Copy)"));
                phone.Do("answer 1");
                Assert.Contains("lifecycle, OnResume", Press(phone, "Internal log", "(Share)"));
                // Disabling asks to clear first; answering 1 both disables and clears, so Copy is
                // empty again and no log.txt remains in the data folder.
                Assert.Contains("dialog \"Clear logs?\"", Press(phone, "Internal log", "(Disable)"));
                Assert.Contains("toast: Internal log disabled", phone.Do("answer 1"));
                Assert.Contains("No internal log messages collected.", Press(phone, "Internal log", "(Copy)"));
                Assert.False(File.Exists(Path.Combine(phone.DataDir, "log.txt")));
            }
        }

        /// <summary>
        /// Seeds old .rms storage and checks two outcomes at first start: a good set is migrated
        /// and its files are removed, while a set with one unconvertible store moves nothing and
        /// keeps every file.
        /// </summary>
        [Fact]
        public void OldStorageIsMigratedAndABrokenStoreShowsTheNoticeAndKeepsABackup()
        {
            WithOldStorage(null, phone =>
            {
                Tap(phone, "(I accept)");
                // The migrated token is listed under its old name, and tapping it shows its HOTP
                // code.
                Assert.Contains("      Old\n", phone.Screen);
                Assert.Contains("755 224", Tap(phone, "(tap):")); // RFC 4226 HOTP, counter 0
                Assert.Empty(Directory.GetFiles(phone.DataDir, "*.rms"));
            });
            // A store with an empty name reads, but cannot be converted: nothing is moved.
            WithOldStorage(dir => Rms(dir, "", ("TokenName", "Bad")), phone =>
            {
                var main = Tap(phone, "(I accept)");
                Assert.Contains("dialog \"Token migration\": Some tokens could not be moved", main);
                Assert.Contains("No accounts yet", main);
                // Config, 1001 and the nameless .rms file all stay, so even the good token was not
                // moved; the MigrationAttempted file records the exception.
                Assert.Equal(3, Directory.GetFiles(phone.DataDir, "*.rms").Length);
                Assert.Contains("ArgumentException", File.ReadAllText(Path.Combine(phone.DataDir, "MigrationAttempted")));
            });
        }

        [Fact]
        public void AnOldStoreThatCannotBeReadIsLeftInPlaceAndTheDebugPageTellsWhy()
        {
            // Four bytes that are not a serialised store make the reader fail, so nothing is
            // migrated, all three .rms files remain, and the debug page reports the read error.
            WithOldStorage(dir => File.WriteAllBytes(Path.Combine(dir, "Broken.rms"), new byte[] { 0, 0, 0, 5 }), phone =>
            {
                Assert.Contains("No accounts yet", Tap(phone, "(I accept)"));
                Assert.Contains("storage migration error: Unable to read: AndroidStorageException: Invalid file", OpenDebugPage(phone));
                Assert.Equal(3, Directory.GetFiles(phone.DataDir, "*.rms").Length);
            });
        }

        /// <summary>
        /// Taps the control that the label text is numbered by on the current screen and returns
        /// the screen that follows.
        /// </summary>
        static string Tap(HostSession phone, string text) => phone.Do("tap " + phone.Number(text));

        /// <summary>Taps the first [N] button showing text below the section's label line.</summary>
        static string Press(HostSession phone, string section, string text)
        {
            var lines = phone.Screen.Split('\n');
            // FindIndex gives -1 when the label is missing, and Skip(-1) skips nothing, so the
            // search then runs from the top; the label line itself is searched too, and First
            // throws when no line holds the text.
            var line = lines.Skip(Array.FindIndex(lines, l => l.Trim() == section)).First(l => l.Contains(text));
            return phone.Do("tap " + Regex.Match(line, @"\[(\d+)\]").Groups[1].Value);
        }

        /// <summary>From the main page: menu, About, then five taps on About's text (four leave it open).</summary>
        static string OpenDebugPage(HostSession phone)
        {
            Tap(phone, "<title_menu.png>");
            Tap(phone, "About");
            // Only the fifth tap on About's text opens the debug page; each of the first four must
            // leave About open.
            for (int i = 0; i < 4; i++)
                Assert.StartsWith("page: AboutPage", Tap(phone, "(tap):"));
            var debug = Tap(phone, "(tap):");
            Assert.StartsWith("page: DebugPage", debug);
            return debug;
        }

        /// <summary>Runs the app on a data folder holding the old app's storage without a PIN: the
        /// Config store and one HOTP token "Old" (the RFC 4226 secret, encrypted as the app does
        /// without a PIN: AES keyed by SHA-256 of "", cipher-text stealing), then what more adds.</summary>
        static void WithOldStorage(Action<string> more, Action<HostSession> run)
        {
            // Each call gets its own folder; finally removes it even when an assertion throws,
            // after the using has already closed the session.
            var dir = Path.Combine(Path.GetTempPath(), "xtoken-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // PinLength is four zero bytes; the token's Counter is eight zero bytes, so the
                // first HOTP code shown is the one for counter 0.
                Rms(dir, "Config", ("CheckDigit", new byte[] { 255, 255, 255, 255 }), ("PinLength", new byte[4]));
                Rms(dir, "1001", ("Type", "OATH"), ("TokenName", "Old"), ("Counter", new byte[8]),
                    ("SharedSecret", Convert.FromBase64String("ocibh5KtRmKwxkCI4LVzyX0FYK0=")));
                // Extra stores are written before the host starts, so they are present at first
                // launch.
                more?.Invoke(dir);
                using (var phone = new HostSession("--data", dir))
                    run(phone);
            }
            finally { Directory.Delete(dir, true); }
        }

        /// <summary>
        /// Writes dir/store.rms; a byte[] value is written as is and a string as ASCII, and any
        /// other value type fails the cast. An empty store name gives a file named just .rms.
        /// </summary>
        static void Rms(string dir, string store, params (string key, object value)[] records)
        {
            // A serialised javax.microedition.rms.detail.StoreContents (externalizable, no fields,
            // no superclass), its records in one long data block, as AndroidStorageReader reads it.
            var block = new List<byte>();
            // Block layout: a 4-byte record count, then for each record 8 zero bytes, the key as a
            // 2-byte length plus ASCII, a 4-byte value length and the value bytes.
            Put(block, records.Length, 4);
            foreach (var (key, value) in records)
            {
                var bytes = value as byte[] ?? Encoding.ASCII.GetBytes((string)value);
                Put(block, 0, 8); // next record id and record version, not read
                Put(block, key);
                Put(block, bytes.Length, 4);
                block.AddRange(bytes);
            }
            var file = new List<byte>();
            Put(file, 0xACED_0005_7372, 6); // magic, version 5, TC_OBJECT, TC_CLASSDESC
            Put(file, "javax.microedition.rms.detail.StoreContents");
            Put(file, unchecked((long)11159929308094464328UL), 8);
            // Class flags, a two-byte field count of zero, end of descriptor, a null superclass,
            // then the long block-data tag whose 4-byte length comes next.
            file.AddRange(new byte[] { 0x0C, 0, 0, 0x78, 0x70, 0x7A });
            Put(file, block.Count, 4);
            file.AddRange(block);
            // Closes the object's block data.
            file.Add(0x78);
            File.WriteAllBytes(Path.Combine(dir, store + ".rms"), file.ToArray());
        }

        /// <summary>
        /// Writes the low size bytes of value, most significant first: Put(to, 300, 4) adds 00 00
        /// 01 2C, and each cast to byte keeps the low 8 bits of the shift.
        /// </summary>
        static void Put(List<byte> to, long value, int size)
        {
            for (int i = size - 1; i >= 0; i--)
                to.Add((byte)(value >> 8 * i));
        }

        /// <summary>
        /// A two-byte length followed by the ASCII bytes, so "Old" becomes 00 03 and then three
        /// bytes; the length is a char count.
        /// </summary>
        static void Put(List<byte> to, string text)
        {
            Put(to, text.Length, 2);
            to.AddRange(Encoding.ASCII.GetBytes(text));
        }
    }
}
