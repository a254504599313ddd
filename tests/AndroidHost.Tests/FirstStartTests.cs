// Job 1 of issue 5, run through the host as a person would: the first start shows the EULA.
using System.IO;
using Xunit;

namespace AndroidHost.Tests
{
    public class FirstStartTests
    {
        [Fact]
        public void AcceptingTheEulaCreatesStorageAndShowsTheMainPageWithNoToken()
        {
            // Each session gets its own fresh temporary data folder, so the host starts at the
            // EULA and no storage file exists yet.
            using (var phone = new HostSession())
            {
                Assert.StartsWith("page: EulaPage \"LICENCE AGREEMENT\"", phone.Screen);
                Assert.Contains("(I accept)", phone.Screen);
                // Storage is written only once the EULA is accepted, so the file must still be
                // missing before the tap below.
                Assert.False(File.Exists(Path.Combine(phone.DataDir, "xtoken_data")));

                // Number reads the [N] of the line showing the accept button on the current
                // screen, so the test does not depend on element order.
                var main = phone.Do("tap " + phone.Number("(I accept)"));

                Assert.StartsWith("page: HomePage", main);
                Assert.Contains("No accounts yet", main);
                // No link was given on the command line, so the home page shows the empty-list
                // text and no ACCOUNTS header.
                Assert.DoesNotContain("ACCOUNTS", main);
                Assert.True(File.Exists(Path.Combine(phone.DataDir, "xtoken_data")));
            }
            // A second session in this process starts anew (own statics, own data folder).
            using (var again = new HostSession())
                Assert.StartsWith("page: EulaPage", again.Screen);
        }

        [Fact]
        public void ThePrivacyLinkOpensTheBrowserAndRejectingQuits()
        {
            using (var phone = new HostSession())
            {
                // Opening the link leaves the EULA page up, so the reject button can still be
                // found on the returned screen.
                var shown = phone.Do("tap " + phone.Number("Privacy policy"));
                Assert.Contains("opened: browser https://go.vendor.example/privacypolicylandingpage?lng=en", shown);
                Assert.StartsWith("page: EulaPage", shown);

                // Rejecting ends the host, and Do then returns its last words; no storage file was
                // ever created.
                Assert.Contains("The app closed.", phone.Do("tap " + phone.Number("(I do not accept)")));
                Assert.False(File.Exists(Path.Combine(phone.DataDir, "xtoken_data")));
            }
        }
    }
}
