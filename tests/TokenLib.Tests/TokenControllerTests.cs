/*
 * Drives TokenController end to end through RecordingView over real file storage. Each test gets a
 * fresh instance: the constructor starts the platform, wipes secure storage, resets the controller
 * singleton, initialises it with the view and unlocks to the main menu. otpauth links go through
 * ThirdPartyCommands and are fed to getURLSucceeded as a 200 answer. Expected codes come from the
 * local Hotp helper, so the TOTP check is keyed to the validity start the view recorded instead of
 * the current clock.
 */
using System;
using System.Security.Cryptography;
using com.alrilix.port;
using com.alrilix.tokencontroller;
using com.alrilix.tokenlib;
using com.alrilix.tokenlib.config;
using com.alrilix.tokenlib.storage;
using com.alrilix.tokenlib.utils;
using com.alrilix.tokenlib.commands;
using Xunit;

namespace TokenLib.Tests
{
    /// <summary>
    /// Tokens come in as the UI hands them on: a link converted to a command and handed to the
    /// controller as a 200 answer, over a real storage folder.
    /// </summary>
    public class TokenControllerTests
    {
        // RFC 4226 / RFC 6238 secret "12345678901234567890".
        private const string Secret = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ";

        /// <summary>
        /// xUnit builds a new class instance per test, so every test starts with an empty
        /// RecordingView.
        /// </summary>
        private readonly RecordingView view = new RecordingView();
        private readonly TokenController controller;

        public TokenControllerTests()
        {
            TestPlatformTools.Start();
            // Storage is wiped before the controller is reset, so the new controller finds no
            // tokens from earlier tests.
            SecureStorage.getInstance().delete();
            TokenController.reset();
            controller = TokenController.getInstance();
            controller.initialise(view);
            // Unlocking to the main menu sets view.Tokens, and the first test relies on that list
            // being present and empty.
            controller.unlock(OnUnlockCommand.SelectMainMenu);
        }

        private void addLink(string link)
        {
            controller.getURLSucceeded(new HTTPResponse(200, ThirdPartyCommands.GAUrlToAlrilixCommand(link)), null);
        }

        [Fact]
        public void TotpLinkBecomesListedTokenWithRfc6238Code()
        {
            Assert.Empty(view.Tokens);
            addLink("otpauth://totp/Issuer:alice?secret=" + Secret + "&digits=8&issuer=Issuer");

            Assert.Empty(view.Errors);
            // The one prompt is the optional-PIN question; AnswerYes is false by default, so no
            // PIN is set and the token stays usable.
            Assert.Single(view.Prompts);
            TokenInfo token = (TokenInfo)Assert.Single(view.Tokens);
            Assert.Equal("Issuer", token.getDescription());
            Assert.False(token.isPostponed());

            controller.selectToken(0);
            // The cast binds to TotalSeconds before the division, so the division is on whole
            // seconds: a validity start 1,111,111,109 seconds after the epoch gives 1111111109 /
            // 30 = 37037036.
            long counter = (long)(view.ValidityBegin.Value - DateTime.UnixEpoch).TotalSeconds / 30;
            Assert.Equal(Hotp(counter, 8), view.Otp);
        }

        [Fact]
        public void HotpTokenFollowsRfc4226AsCounterAdvances()
        {
            addLink("otpauth://hotp/bob?secret=" + Secret + "&counter=0");

            // Each selectToken shows the next code and advances the counter, so these values must
            // come in order for counters 0 to 3.
            foreach (string expected in new[] { "755224", "287082", "359152", "969429" })
            {
                controller.selectToken(0);
                Assert.Equal(expected, view.Otp);
            }
            // HOTP codes carry no validity window, so showOtp received a null start.
            Assert.Null(view.ValidityBegin);
        }

        [Fact]
        public void CorruptedCommandEndsInCorruptedCommandError()
        {
            // The three commands are truncated JSON, a token with no Seed, and a token with an
            // unknown Type.
            controller.getURLSucceeded(new HTTPResponse(200, "{\"NewToken\": \"t1\", \"Seed\": "), null);
            controller.getURLSucceeded(new HTTPResponse(200, "{\"NewToken\": \"t2\"}"), null);
            controller.getURLSucceeded(new HTTPResponse(200, "{\"NewToken\": \"t3\", \"Seed\": \"00000000000000003132\", \"Type\": \"XX\"}"), null);

            Assert.Equal(3, view.Errors.Count);
            Assert.All(view.Errors, e => Assert.Equal(Translation.t("ERROR_CORRUPTED_COMMAND"), e));
            Assert.Empty(SecureStorage.getInstance().getTokens());

            // A listed token with neither secret nor stored command: the error leads to the main menu.
            SecureStorage.getInstance().setValue("t4", StorageKeys.TOKEN_DESCRIPTION, Util.stringToBytes("Broken"));
            controller.selectToken(0);
            Assert.Equal(Translation.t("ERROR_CORRUPTED_COMMAND"), view.Errors[3]);
            Assert.Equal(TokenController.CALLBACK_MAIN_MENU, view.ErrorCallback);
        }

        [Fact]
        public void PinIsSetOnlyWhenConfirmedAndWrongPinIsRefused()
        {
            Assert.False(controller.doChangePin("1234", "1235", false));
            Assert.Equal(Translation.t("ERROR_PINS_DO_NOT_MATCH"), view.Errors[0]);
            // The message of this second refusal is Errors[1], which is why the wrong-PIN error is
            // read from Errors[2].
            Assert.False(controller.doChangePin("12a4", "12a4", false));
            Assert.False(SecureStorage.getInstance().getPinRequired());

            Assert.True(controller.doChangePin("1234", "1234", false));
            Assert.True(SecureStorage.getInstance().getPinRequired());
            // Once a PIN is required, lockIfNeeded locks the storage.
            controller.lockIfNeeded(false);
            Assert.True(SecureStorage.getInstance().isLocked());

            Assert.False(controller.verifyPin("9999", false));
            Assert.Equal(Translation.t("ERROR_INCORRECT_PIN"), view.Errors[2]);
            Assert.True(SecureStorage.getInstance().isLocked());
            Assert.True(controller.verifyPin("1234", false));
            Assert.False(SecureStorage.getInstance().isLocked());
        }

        private static string Hotp(long counter, int digits)
        {
            // The counter is written as 8 big-endian bytes; BitConverter gives little-endian bytes
            // on common platforms, hence the reverse.
            byte[] message = BitConverter.GetBytes(counter);
            Array.Reverse(message);
            byte[] hash = new HMACSHA1(System.Text.Encoding.ASCII.GetBytes("12345678901234567890")).ComputeHash(message);
            // Dynamic truncation: the low 4 bits of the last hash byte choose where the four bytes
            // start, and masking the first with 0x7f keeps the value positive.
            int offset = hash[hash.Length - 1] & 0xf;
            int binary = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
            // The value is reduced modulo 10^digits and left-padded with zeros, so with 6 digits a
            // remainder of 1234 becomes "001234".
            return (binary % (int)Math.Pow(10, digits)).ToString().PadLeft(digits, '0');
        }
    }
}
