// Jobs of issue 6, run through the host as a person would, against the provisioning server
// stand-in (stubs/ProvisioningServer): activation from links and from a scan, the data the app
// sends after activation, push approval in front and in the background, and growing counters.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace AndroidHost.Tests
{
    public class ProvisioningJobsTests
    {
        [Fact]
        public void ActivationFromLinksOnStartAndWhileRunningWithWaitScreenAndErrors()
        {
            JsonNode totp = NewCode("totp"), hotp = NewCode("hotp");
            // The https app link converts through the server (App.translateToActivationUrl).
            using (var phone = new HostSession((string)totp["link"]))
            {
                Assert.Contains("page: WaitPage", phone.Do("tap " + phone.Number("(I accept)")));
                Assert.Contains("Test TOTP " + totp["code"], Answer(phone, "No"));
                // While running, the custom-scheme form: esetesa://127.0.0.1:PORT/config/CODE.
                phone.Do("open " + hotp["schemeLink"]);
                Assert.Contains("Test HOTP " + hotp["code"], Answer(phone, "No"));

                Assert.Contains("No tokens are available for this device.", phone.Do("open " + Server.Url + "/p/TUNKNOWN1"));
                Answer(phone, "OK");
                Assert.Contains("This device is not known to the server.", phone.Do("open " + Server.Url + "/p/bad"));
                Answer(phone, "OK");
                var silent = new TcpListener(IPAddress.Loopback, 0);
                silent.Start();   // takes connections and never answers
                int port = ((IPEndPoint)silent.LocalEndpoint).Port;
                try
                {
                    // The screen comes once the host's settle cap has passed (the download still runs).
                    var waiting = phone.Do($"open esetesa://127.0.0.1:{port}/config/TWAIT1");
                    Assert.StartsWith("page: WaitPage \"Get tokens\"", waiting);
                    Assert.Contains("Downloading the token configuration", waiting);
                    Assert.Contains("The operation was cancelled.", phone.Do("tap " + phone.Number("<title_back.png>")));
                }
                finally { silent.Stop(); }
                Assert.StartsWith("page: HomePage", Answer(phone, "OK"));
                // The same port, now closed: the server is down.
                Assert.Contains("Could not connect to the server.", phone.Do($"open esetesa://127.0.0.1:{port}/config/TDOWN1"));
            }
        }

        [Fact]
        public void ScanningAnActivationLinkAddsTheToken()
        {
            var code = NewCode("totp");
            using (var phone = new HostSession())
            {
                phone.Do("tap " + phone.Number("(I accept)"));
                phone.Do("tap " + phone.Number("<plus_button.png>"));
                Assert.StartsWith("page: CustomScanPage", phone.Do("allow"));
                // A host that only begins like a link host is no activation link.
                Assert.Contains("The QR code does not contain a valid activation link.", phone.Do("scan https://m.token.example.org/p/" + code["code"]));
                Answer(phone, "OK");
                Assert.StartsWith("page: CustomScanPage", phone.Do("tap " + phone.Number("<plus_button.png>")));
                // The link host CustomScanPage accepts, reached through a proxy that tunnels it to 127.0.0.1.
                HttpClient.DefaultProxy = new LinkHostProxy();
                var shown = phone.Do("scan " + Server.Url.Replace("127.0.0.1", "m.token.example") + "/p/" + code["code"]);
                Assert.Contains("page: WaitPage", shown);
                Assert.Contains("Test TOTP " + code["code"], Answer(phone, "No"));
            }
        }

        [Fact]
        public void AfterActivationTheServerHasTheRegistrationPushTokenAndCheckedKey()
        {
            using (var phone = Activated(out string tokenId))
            {
                var state = Server.Call("GET", "/test/state");
                var token = state["tokens"].AsArray().Single(t => (string)t["tokenId"] == tokenId);
                Assert.Equal("key checked", (string)token["keyResult"]);
                Assert.NotNull((string)token["publicKey"]);
                var registration = state["registrations"].AsArray().Single(r => r["phoneIds"].AsArray().Any(p => (string)p == (string)token["configUrl"]));
                Assert.Equal("xandroid", (string)registration["platform"]);
                Assert.False(string.IsNullOrEmpty((string)registration["notificationId"]));
            }
        }

        [Fact]
        public void PushApprovalInFrontInBackgroundWithPinAndNewIpAddresses()
        {
            using (var phone = Activated(out string token))
            {
                // A message without its keyHandle is dropped.
                Assert.StartsWith("page: HomePage", phone.Do("push {\"key\":\"x\"}"));
                Assert.DoesNotContain("!! the app threw", phone.Screen);
                var c = Challenge(token);
                Assert.StartsWith("page: ConfirmPtaPage \"LOGIN REQUEST\"", phone.Do("push " + c.Push));
                Assert.Contains("toast: Response sent.", phone.Do("tap " + Area(phone, "Approve")));
                Assert.Equal("approved signature verified", State(c.Id));
                c = Challenge(token);
                phone.Do("push " + c.Push);
                Assert.Contains("toast: Login request rejected.", phone.Do("tap " + Area(phone, "Reject")));
                Assert.Equal("open ", State(c.Id));

                phone.Do("sleep");
                c = Challenge(token);
                Assert.Contains("192.0.2.10", phone.Do("push " + c.Push));
                Assert.Contains("toast: Response sent.", Notification(phone, "Approve"));
                Assert.Equal("approved signature verified", State(c.Id));
                c = Challenge(token);
                phone.Do("push " + c.Push);
                Assert.Contains("toast: Login request rejected.", Notification(phone, "Reject"));
                Assert.Equal("open ", State(c.Id));
                phone.Do("resume");

                // A PIN, then IP approval on (it needs the PIN): an IP not seen asks first.
                phone.Do("tap " + phone.Number("<title_menu.png>"));
                phone.Do("toggle " + phone.Number("switch off"));
                phone.Do("type " + phone.Number("entry \"\"") + " 4711");
                phone.Do("type " + phone.Number("entry \"\"") + " 4711");
                phone.Do("tap " + phone.Number("(OK)"));
                phone.Do("tap " + phone.Number("<title_menu.png>"));
                Assert.Contains("switch on", phone.Do("toggle " + Number(phone, "switch off", "Approve new IP addresses")));
                phone.Do("back");
                string ip = "198.51.100.7";
                for (int i = 0; i < 3; i++)
                {
                    c = Challenge(token, ip);
                    phone.Do("push " + c.Push);
                    var shown = phone.Do("tap " + Area(phone, "Approve"));
                    // The first time and after the reset the dialog asks; Approve remembers the address.
                    Assert.Equal(i != 1, shown.Contains("dialog \"New IP address\""));
                    if (i != 1) shown = Answer(phone, "Approve");
                    Assert.Contains("toast: Response sent.", shown);
                    Assert.Equal("approved signature verified", State(c.Id));
                    if (i == 1)
                    {
                        phone.Do("tap " + phone.Number("<title_menu.png>"));
                        phone.Do("tap " + Area(phone, "Forget approved IP addresses"));
                        Answer(phone, "Delete");
                        phone.Do("back");
                    }
                }

                // In the background with a PIN: Approve opens the app for the PIN, then signs.
                phone.Do("sleep");
                c = Challenge(token, ip);
                phone.Do("push " + c.Push);
                Assert.StartsWith("page: CurrentPinPage \"ENTER PIN\"", Notification(phone, "Approve"));
                Assert.Equal("open ", State(c.Id));
                phone.Do("type " + phone.Number("entry") + " 4711");
                Assert.Contains("toast: Response sent.", phone.Do("tap " + phone.Number("(OK)")));
                Assert.Equal("approved signature verified", State(c.Id));
            }
        }

        [Fact]
        public void ASecondApprovalCarriesAHigherCounterAndVerifies()
        {
            using (var phone = Activated(out string token))
            {
                var counters = new long[2];
                for (int i = 0; i < 2; i++)
                {
                    var c = Challenge(token);
                    phone.Do("push " + c.Push);
                    Assert.Contains("toast: Response sent.", phone.Do("tap " + Area(phone, "Approve")));
                    Assert.Equal("approved signature verified", State(c.Id));
                    counters[i] = (long)Server.Call("GET", "/test/challenge/" + c.Id)["counter"];
                }
                Assert.True(counters[1] > counters[0], $"counters {counters[0]}, {counters[1]}");
            }
        }

        // ---- helpers ----

        static JsonNode NewCode(string type) => Server.Call("POST", "/test/code?type=" + type);

        /// <summary>A fresh phone activated from the https link of a new TOTP code, without a PIN.</summary>
        static HostSession Activated(out string tokenId)
        {
            var code = NewCode("totp");
            var phone = new HostSession((string)code["link"]);
            phone.Do("tap " + phone.Number("(I accept)"));
            Assert.Contains("Test TOTP " + code["code"], Answer(phone, "No"));
            tokenId = (string)Server.Call("GET", "/test/state")["codes"].AsArray().Single(c => (string)c["code"] == (string)code["code"])["tokenId"];
            return phone;
        }

        static (string Push, string Id) Challenge(string tokenId, string ip = null)
        {
            var message = Server.Call("POST", "/test/challenge?token=" + tokenId + (ip == null ? "" : "&ip=" + ip));
            return (message.ToJsonString(), (string)JsonNode.Parse((string)message["key"])["challengeId"]);
        }

        static string State(string id)
        {
            var c = Server.Call("GET", "/test/challenge/" + id);
            return c["state"] + " " + c["reason"];
        }

        /// <summary>Taps the button "(k) label" of the top dialog.</summary>
        static string Answer(HostSession phone, string label) => phone.Do("answer " + Choice(phone.Screen, label));

        /// <summary>Taps the action "(k) label" of the last notification.</summary>
        static string Notification(HostSession phone, string label) =>
            phone.Do("notification " + Regex.Matches(phone.Screen, @"^notification (\d+):", RegexOptions.Multiline).Last().Groups[1].Value + " " + Choice(phone.Screen, label));

        static string Choice(string screen, string label) =>
            Regex.Matches(screen, @"\((\d+)\) " + Regex.Escape(label) + "(?=  |$)", RegexOptions.Multiline).Last().Groups[1].Value;

        /// <summary>The [N] of the first element showing text below the line showing after.</summary>
        static int Number(HostSession phone, string text, string after)
        {
            var lines = phone.Screen.Split('\n').SkipWhile(l => !l.Contains(after));
            return int.Parse(Regex.Match(lines.First(l => l.Contains(text) && Regex.IsMatch(l, @"\[\d+\]")), @"\[(\d+)\]").Groups[1].Value);
        }

        /// <summary>The [N] of the tappable area that holds a line showing text.</summary>
        static int Area(HostSession phone, string text)
        {
            var lines = phone.Screen.Split('\n').TakeWhile(l => !l.Trim().Equals(text)).Reverse();
            return int.Parse(Regex.Match(lines.First(l => l.EndsWith("(tap):")), @"\[(\d+)\]").Groups[1].Value);
        }
    }

    /// <summary>
    /// A proxy for the link host m.token.example alone, so that the app's HttpClient reaches the
    /// server without an /etc/hosts line: a CONNECT forwarder on 127.0.0.1 that answers 200 and then
    /// copies bytes both ways to the port asked for on 127.0.0.1. TLS still checks the server's name.
    /// </summary>
    sealed class LinkHostProxy : IWebProxy
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public LinkHostProxy()
        {
            listener.Start();
            Task.Run(async () => { while (true) _ = Tunnel(await listener.AcceptTcpClientAsync()); });
        }

        public ICredentials Credentials { get; set; }
        public Uri GetProxy(Uri destination) => new Uri("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        public bool IsBypassed(Uri host) => host.Host != "m.token.example";

        static async Task Tunnel(TcpClient client)
        {
            using (client)
            using (var server = new TcpClient())
            {
                var stream = client.GetStream();
                // "CONNECT m.token.example:PORT HTTP/1.1", headers, a blank line; the client sends nothing more before the answer.
                var request = new StreamReader(stream, leaveOpen: true);
                int port = new Uri("http://" + (await request.ReadLineAsync()).Split(' ')[1]).Port;
                while (!string.IsNullOrEmpty(await request.ReadLineAsync())) { }
                await server.ConnectAsync(IPAddress.Loopback, port);
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                await Task.WhenAny(stream.CopyToAsync(server.GetStream()), server.GetStream().CopyToAsync(stream));
            }
        }
    }

    /// <summary>
    /// The provisioning server stand-in, one for the whole run (the process's trusted roots may be
    /// cached): the built ProvisioningServer.dll as a child process on a free loopback port; its
    /// certificate is trusted through SSL_CERT_FILE before the first HTTPS call; killed at exit.
    /// </summary>
    static class Server
    {
        static readonly Lazy<string> url = new Lazy<string>(Start);
        static readonly HttpClient http = new HttpClient();
        public static string Url => url.Value;

        public static JsonNode Call(string method, string path)
        {
            var response = http.Send(new HttpRequestMessage(new HttpMethod(method), Url + path));
            return JsonNode.Parse(response.Content.ReadAsStringAsync().Result);
        }

        // OpenSSL reads SSL_CERT_FILE from the native environment, which Environment.SetEnvironmentVariable leaves alone.
        [DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);

        static string Start()
        {
            string dll = typeof(Server).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ProvisioningServer").Value;
            string pem = Path.Combine(Path.GetTempPath(), "provisioning-" + Guid.NewGuid().ToString("N") + ".pem");
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                ArgumentList = { dll, "--port", "0", "--cert", pem },
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            var listening = new TaskCompletionSource<string>();
            var server = new Process { StartInfo = start };
            server.OutputDataReceived += (s, e) => { if (e.Data?.StartsWith("listening ") == true) listening.TrySetResult(e.Data.Substring(10)); };
            server.Start();
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { server.Kill(); File.Delete(pem); };
            if (!listening.Task.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("ProvisioningServer did not start: " + dll);
            setenv("SSL_CERT_FILE", pem, 1);
            return listening.Task.Result;
        }
    }
}
