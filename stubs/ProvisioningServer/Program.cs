// Small working replacement of the provisioning server for this project's runs and tests (the
// real server is not available here). HTTPS only, on 127.0.0.1, because the app's
// DefaultHttpClient turns every http:// into https://. At start it makes a self-signed
// certificate and writes it as PEM; the app's run trusts it with SSL_CERT_FILE=<that file>.
// State is kept in memory; the work is in Provisioning.cs. Each request is printed on one line.
//
//   ProvisioningServer [--port N] [--cert PATH] [--conversion-path /activation/] [--code CODE]...
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using ProvisioningServer;

int port = 0;
string certPath = "provisioning-cert.pem";
string conversionPath = "/activation/"; // Theme.ini URL_CONVERSION_URL_PATH
var presetCodes = new List<string>();
for (int i = 0; i < args.Length; i += 2)
{
    string value = i + 1 < args.Length ? args[i + 1] : null;
    bool ok = value != null;
    if (ok && args[i] == "--port") ok = int.TryParse(value, out port);
    else if (ok && args[i] == "--cert") certPath = value;
    else if (ok && args[i] == "--conversion-path") conversionPath = "/" + value.Trim('/') + "/";
    else if (ok && args[i] == "--code") presetCodes.Add(value);
    else ok = false;
    if (!ok)
    {
        Console.Error.WriteLine("usage: ProvisioningServer [--port N] [--cert PATH] [--conversion-path /activation/] [--code CODE]...");
        return 2;
    }
}

// Names: loopback, the link hosts CustomScanPage accepts, MainActivity's app-link hosts and
// SenderToProvisioning's fallback host.
var names = new SubjectAlternativeNameBuilder();
foreach (string host in new[] { "localhost", "m.token.example", "m.tokenbeta.example", "m.tokenrs.example", "m.token-beta.example", "provisioning.example" })
    names.AddDnsName(host);
names.AddIpAddress(IPAddress.Loopback);
X509Certificate2 certificate;
using (ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
{
    var request = new CertificateRequest("CN=ProvisioningServer stand-in", key, HashAlgorithmName.SHA256);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    // Reloaded from PFX so the TLS stack gets a usable private key.
    certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
}
certPath = Path.GetFullPath(certPath);
File.WriteAllText(certPath, certificate.ExportCertificatePem() + "\n");

var provisioning = new Provisioning(conversionPath);
foreach (string code in presetCodes)
    Console.WriteLine("code " + code + ": " + provisioning.NewCode(null, null, code, null, null).Note);

WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = new string[0] });
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
WebApplication app = builder.Build();

app.Use(async (HttpContext c, Func<Task> next) =>
{
    await next();
    c.Items.TryGetValue("note", out object note);
    Console.WriteLine(c.Request.Method + " " + c.Request.Path + c.Request.QueryString + " -> " + c.Response.StatusCode + ": " + (note ?? "no such endpoint"));
});

string Base(HttpContext c) => "https://" + c.Request.Host.Value;
string Q(HttpContext c, string name) => c.Request.Query[name];
Task Send(HttpContext c, Provisioning.Reply reply)
{
    c.Items["note"] = reply.Note;
    c.Response.StatusCode = reply.Status;
    c.Response.ContentType = reply.ContentType;
    return c.Response.WriteAsync(reply.Body);
}

app.MapGet(conversionPath + "{code}", (HttpContext c, string code) => Send(c, provisioning.Convert(Base(c), code)));
app.MapGet("/config/{code}", (HttpContext c, string code) => Send(c, provisioning.Download(Base(c), code, Q(c, "t"))));
app.MapPost("/phone/message", async (HttpContext c) =>
    await Send(c, provisioning.PhoneMessage(await new StreamReader(c.Request.Body).ReadToEndAsync())));
app.MapPost("/test/code", (HttpContext c) => Send(c, provisioning.NewCode(Base(c), Q(c, "type"), Q(c, "code"), Q(c, "name"), Q(c, "user"))));
app.MapPost("/test/challenge", (HttpContext c) => Send(c, provisioning.MakeChallenge(Q(c, "token"), Q(c, "code"), Q(c, "ip"), Q(c, "user"), Q(c, "realm"), Q(c, "component"))));
app.MapGet("/test/challenge/{id}", (HttpContext c, string id) => Send(c, provisioning.ChallengeState(id)));
app.MapGet("/test/state", (HttpContext c) => Send(c, provisioning.State()));

await app.StartAsync();
Console.WriteLine("certificate " + certPath);
Console.WriteLine("listening " + app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First().TrimEnd('/'));
await app.WaitForShutdownAsync();
return 0;
