// Stands in for the product's control server: the HTTPS API (ControlServer) at server.json's Origin,
// trusted through the certificate server.json names, and the exit peer (ExitPeer) at the ingress
// endpoint control-server.json names, until the process is stopped.
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using DorroTia.Client.Contracts;
using DorroTia.Stubs;

var folder = typeof(ControlServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Folder").Value!;
var server = PublicServerConfiguration.Load(Path.Combine(folder, "server.json"));
var settings = JsonSerializer.Deserialize<ControlSettings>(File.ReadAllBytes(Path.Combine(folder, "control-server.json")))!;
// The certificate and the public copy server.json names are kept here; a missing one is made anew.
var pfx = Path.Combine(folder, "control-server.pfx");
var ca = Path.Combine(folder, server.CertificateFile!);
if (!File.Exists(pfx) || !File.Exists(ca))
{
    using var made = ProductServer.CreateCertificate(TimeSpan.FromDays(3650));
    File.WriteAllBytes(pfx, made.Export(X509ContentType.Pfx));
    File.WriteAllText(ca, made.ExportCertificatePem());
}
var origin = new Uri(server.Origin);
var address = Dns.GetHostAddresses(origin.Host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
var control = new ControlServer(Path.Combine(folder, "rules"), settings);
using var exit = new ExitPeer(IPEndPoint.Parse(settings.Ingress), control);
using var api = new ProductServer(control.Answer, new IPEndPoint(address, origin.Port), X509CertificateLoader.LoadPkcs12FromFile(pfx, null));
Console.WriteLine($"Control server stand-in on {origin} ({address}), trusted through {ca}; exit peer on udp {settings.Ingress}.");
await Task.Delay(Timeout.Infinite);
